using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class CheckForUpdates
  {
    /// <summary>
    /// The property name is the XML element name, so renaming it changes the request.
    /// </summary>
    public ApplicationInstallation oApplicationInstallation { get; set; }
  }
}
