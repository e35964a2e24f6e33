using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class SoftwareUpdate
  {
    public string UpdateID { get; set; }

    public string ProductID { get; set; }

    public string VersionID { get; set; }

    public string UpdateType { get; set; }

    public UpdateFile UpdateFile { get; set; }

    [XmlElement]
    public Attribute[] Attributes { get; set; }

    /// <summary>
    /// The name is singular but the type is an array. Every Dependency element becomes one entry,
    /// with no wrapper.
    /// </summary>
    [XmlElement]
    public Dependency[] Dependency { get; set; }
  }
}
