/*
 * Carries the outcome of one download request: its request id, whether it succeeded and a closing
 * message. UpdateDownloader.OnComplete wraps one in EventArgs for its Complete event.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    internal class DlDownloadCompleted
    {
        private int m_requestId;
        private bool m_success;
        private string m_message;

        public int RequestId
        {
            get { return m_requestId; }
            set { m_requestId = value; }
        }

        public bool Success
        {
            get { return m_success; }
            set { m_success = value; }
        }

        /// <summary>
        /// Filled from the downloader's last logged message, so it names the last step that was
        /// reported before completion.
        /// </summary>
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        public DlDownloadCompleted(int requestId, bool success, string message)
        {
            this.RequestId = requestId;
            this.Success = success;
            this.Message = message;
        }
    }
}
