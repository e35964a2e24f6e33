using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  /// <summary>
  /// Completion of an asynchronous CheckForUpdates call; Result holds the service's answer.
  /// </summary>
  [ComVisible(false)]
  public class CheckForUpdatesCompletedEventArgs : AsyncCompletedEventArgs
  {
    private object[] results;

    internal CheckForUpdatesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
      : base(exception, cancelled, userState)
    {
      this.results = results;
    }

    public CheckForUpdatesResponse Result
    {
      get
      {
        // Rethrows the call's error, or reports cancellation, before results[0] is read. A failed
        // call never reaches the cast.
        this.RaiseExceptionIfNecessary();
        return (CheckForUpdatesResponse)this.results[0];
      }
    }
  }
}
