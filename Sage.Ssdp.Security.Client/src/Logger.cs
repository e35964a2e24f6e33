using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// SignedZip's log. Off until EnableLogger switches it on for the whole process; from then on
    /// Info and Error write through System.Diagnostics.Trace.
    /// </summary>
    [ComVisibleAttribute(false)]
    class Logger
    {
        private static volatile bool _enabled = false;

        public static void EnableLogger()
        {
            _enabled = true;
        }

        public static void Info(string message)
        {
            if (_enabled) Trace.TraceInformation(message);
        }

        public static void Error(string message)
        {
            if (_enabled) Trace.TraceError(message);
        }
    }
}
