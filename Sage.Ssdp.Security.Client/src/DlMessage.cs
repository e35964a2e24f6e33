/*
 * Pairs one log line with the id of the download request that produced it;
 * UpdateDownloader.OnMessage builds one for each message it passes to Message handlers.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    internal class DlMessage
    {
        private int m_requestId;
        private string m_logMessage;

        public int RequestId
        {
            get { return m_requestId; }
            set { m_requestId = value; }
        }

        public string LogMessage
        {
            get { return m_logMessage; }
            set { m_logMessage = value; }
        }

        public DlMessage(int requestId, string logMessage)
        {
            this.RequestId = requestId;
            this.LogMessage = logMessage;
        }
    }
}
