/*
 * Describes an installed application as key strings plus key/value attributes, so that
 * CheckForUpdatesEx can take one object instead of a bare product and version.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("B5C2E359-8A33-45F5-91BB-B562200A85B3")]
  public interface IApplicationInstall
  {
    string ProductId { get; set; }

    string VersionId { get; set; }

    /// <summary>
    /// Read-only here, unlike the other strings.
    /// </summary>
    string SdkVersion { get; }

    string OS { get; set; }

    string DetailedOS { get; set; }

    string SerialNumber { get; set; }

    string ClientId { get; set; }

    string Locale { get; set; }

    IAttribute[] Attributes
    {
      // Returned to COM as a SAFEARRAY of IDispatch pointers.
      [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
      get;
      set;
    }

    void addAttribute(string key, string value);
  }
}
