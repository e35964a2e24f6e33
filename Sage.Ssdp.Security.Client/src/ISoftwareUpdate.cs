/*
 * Describes one available update. Update checks return it, and download and unpack calls take it
 * back. It holds identifiers, file name, size, MIME type and display text, and its attribute and
 * dependency arrays are exposed to COM through IDispatch.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [Guid("18B9C07E-7A4C-4E41-B8C1-2932A1578859")]
  public interface ISoftwareUpdate
  {
    string BundleName { get; set; }

    string UpdateId { get; set; }

    string ProductId { get; set; }

    string VersionId { get; set; }

    string UpdateTypeId { get; set; }

    string FileName { get; set; }

    /// <summary>
    /// A long, so sizes beyond the int range fit.
    /// </summary>
    long FileLength { get; set; }

    string MimeType { get; set; }

    string FriendlyName { get; set; }

    string Description { get; set; }

    IAttribute[] Attributes
    {
      [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
      get;
      set;
    }

    /// <summary>
    /// Like Attributes, returned to COM as a SAFEARRAY of IDispatch.
    /// </summary>
    IDependency[] Dependencies
    {
      [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
      get;
      set;
    }
  }
}
