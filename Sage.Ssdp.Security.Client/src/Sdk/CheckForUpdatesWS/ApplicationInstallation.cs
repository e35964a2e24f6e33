using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class ApplicationInstallation
  {
    public string ProductID { get; set; }

    public string VersionID { get; set; }

    public string ClientID { get; set; }

    public string OS { get; set; }

    public string DetailedOS { get; set; }

    public string Locale { get; set; }

    public string SerialNumber { get; set; }

    public string SDKVersionID { get; set; }

    /// <summary>
    /// Written as repeated Attributes elements with no wrapping element. Each array entry is one
    /// element.
    /// </summary>
    [XmlElement]
    public Attribute[] Attributes { get; set; }
  }
}
