/*
 * Defines the update client contract. Proxy, timeout and download-directory settings come first.
 * Updates are then checked either by product and version or by an IApplicationInstall, and each
 * check returns ISoftwareUpdate objects that the download, file URI and unpack calls take back.
 * DownloadUpdateAsync returns an int that matches the requestId taken by CancelDownload and the
 * callback events. The WithFeeds variants return an ICheckForUpdateResponse with feeds and success
 * status rather than a bare array.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("AAB5A7E8-039A-4F11-9731-EC097246CE2B")]
  public interface IAutoUpdateService
  {
    bool UseProxy { get; set; }

    bool UseDefaultProxy { get; set; }

    bool UseDefaultProxyCredentials { get; set; }

    string ProxyAddress { get; set; }

    string ProxyCredentialUsername { get; set; }

    /// <summary>
    /// Write-only, so the password can be set but not read back through this interface.
    /// </summary>
    string ProxyCredentialPassword { set; }

    string ProxyCredentialDomain { get; set; }

    string UpdateServiceUri { get; set; }

    int CheckTimeout { get; set; }

    int ConnectTimeout { get; set; }

    int DownloadActivityTimeout { get; set; }

    string DownloadDir { get; set; }

    /// <summary>
    /// Both array-returning checks are returned to COM as SAFEARRAYs of IDispatch.
    /// </summary>
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
    ISoftwareUpdate[] CheckForUpdates(string productId, string versionId);

    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
    ISoftwareUpdate[] CheckForUpdatesEx(IApplicationInstall applicationInstall);

    int DownloadUpdate(ISoftwareUpdate update);

    int DownloadUpdateAsync(ISoftwareUpdate update);

    void CancelDownload(int requestId);

    string DownloadFileURI(ISoftwareUpdate update);

    string VerifyAndUnpack(ISoftwareUpdate update, string fullDownloadPath);

    ICheckForUpdateResponse CheckForUpdatesWithFeeds(string productId, string versionId, DateTime date);

    ICheckForUpdateResponse CheckForUpdatesExWithFeeds(IApplicationInstall applicationInstall, DateTime date);
  }
}
