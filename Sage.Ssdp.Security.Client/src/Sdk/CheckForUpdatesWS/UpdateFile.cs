using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class UpdateFile
  {
    public string FileName { get; set; }

    /// <summary>
    /// A long, so sizes above 2 GB fit. Non-integer text in the XML makes deserialization fail.
    /// </summary>
    public long FileSize { get; set; }

    public string Mimetype { get; set; }

    public string FriendlyName { get; set; }

    public string Description { get; set; }

    public DownloadLink DownloadLink { get; set; }

    public DownloadVerification DownloadVerification { get; set; }
  }
}
