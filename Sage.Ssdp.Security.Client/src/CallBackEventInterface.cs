/*
 * Lets the update client call COM clients back through a dispatch-only interface to report
 * download progress, completion and log text.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("BE3637FB-0274-42F0-9F07-291682734209")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface CallBackEventInterface
  {
    [DispId(1)]
    void ProgressUpdated(int requestId, ISoftwareUpdate update, int progress, int bytesReceived, ref bool cancel);

    [DispId(2)]
    void DownloadCompleted(int requestId, ISoftwareUpdate update, bool success, string message);

    [DispId(3)]
    void LogMessage(string logMessage);
  }
}
