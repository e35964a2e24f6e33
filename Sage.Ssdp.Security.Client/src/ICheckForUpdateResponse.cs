/*
 * Wraps the result of a check that also returns feeds: the updates, the feed entries as key/value
 * attributes, and whether the check succeeded.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("0c868106-0ac9-4cb7-b0b4-be2f9d0e1d36")]
  public interface ICheckForUpdateResponse
  {
    ISoftwareUpdate[] Updates
    {
      [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
      get;
      set;
    }

    IAttribute[] Feeds
    {
      [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
      get;
      set;
    }

    bool CheckSuccessful { get; }

    /// <summary>
    /// Kept out of COM, so COM callers can only read CheckSuccessful and never see the exception
    /// itself.
    /// </summary>
    [ComVisible(false)]
    Exception CheckException { get; }
  }
}
