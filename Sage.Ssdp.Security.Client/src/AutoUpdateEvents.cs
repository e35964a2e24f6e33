/*
 * Groups the delegate types for download notifications. The public ones take plain values and an
 * ISoftwareUpdate. The internal ones take one EventArgs payload, such as DlMessage,
 * DlProgressUpdated or DlDownloadCompleted, and are the types of UpdateDownloader's events.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// This class does not contain event definitions so it has minimal COM
    /// interop footprint.
    /// </summary>
    [ComVisibleAttribute(false)]
    public class AutoUpdateEvents
    {
        [ComVisibleAttribute(false)]
        public delegate void LogMessageEventTarget(string logMessage);
        /// <summary>
        /// Because cancel is passed by reference, a value a handler assigns to it is visible to the
        /// caller once the call returns.
        /// </summary>
        [ComVisibleAttribute(false)]
        public delegate void ProgressUpdatedEventTarget(int requestId, ISoftwareUpdate update, int progress, int bytesReceived, ref bool cancel);
        [ComVisibleAttribute(false)]
        public delegate void DownloadCompletedEventTarget(int requestId, ISoftwareUpdate update, bool success, string message);

        [ComVisibleAttribute(false)]
        internal delegate void InternalLogMessageEventTarget(EventArgs<DlMessage> args);
        [ComVisibleAttribute(false)]
        internal delegate void InternalProgressUpdatedEventTarget(EventArgs<DlProgressUpdated> args);
        [ComVisibleAttribute(false)]
        internal delegate void InternalDownloadCompletedEventTarget(EventArgs<DlDownloadCompleted> args);
    }
}
