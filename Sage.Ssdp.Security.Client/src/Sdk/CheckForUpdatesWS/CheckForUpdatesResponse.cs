using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class CheckForUpdatesResponse
  {
    [XmlElement]
    public SoftwareUpdateBundle[] SoftwareUpdateBundle { get; set; }

    /// <summary>
    /// The news feeds of a check with feeds: Key is the title, Value the text.
    /// </summary>
    [XmlElement]
    public Attribute[] Attributes { get; set; }
  }
}
