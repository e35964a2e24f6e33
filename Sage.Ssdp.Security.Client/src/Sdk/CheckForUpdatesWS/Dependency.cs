using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class Dependency
  {
    /// <summary>
    /// Product and version pair listed under a SoftwareUpdate.
    /// </summary>
    public string ProductID { get; set; }

    public string VersionID { get; set; }
  }
}
