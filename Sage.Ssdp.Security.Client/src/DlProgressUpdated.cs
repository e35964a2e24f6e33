/*
 * Holds the progress of one download request, built by UpdateDownloader.OnProgressChanged each
 * time WebClient reports progress.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    internal class DlProgressUpdated
    {
        private int m_requestId;
        private int m_progress;
        private int m_bytesReceived;

        public int RequestId
        {
            get { return m_requestId; }
            set { m_requestId = value; }
        }

        public int Progress
        {
            get { return m_progress; }
            set { m_progress = value; }
        }

        /// <summary>
        /// The downloader reduces the received byte count modulo Int32.MaxValue so it fits in an
        /// int; a 3,000,000,000-byte transfer reads as 852,516,353.
        /// </summary>
        public int BytesReceived
        {
            get { return m_bytesReceived; }
            set { m_bytesReceived = value; }
        }

        public DlProgressUpdated(int requestId, int progress, int bytesReceived)
        {
            this.RequestId = requestId;
            this.Progress = progress;
            this.BytesReceived = bytesReceived;
        }
    }
}
