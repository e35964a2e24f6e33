using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [ComVisible(false)]
  public class DownloadVerification
  {
    /// <summary>
    /// The principal signature that SignedZip checks the signer of the archive against.
    /// </summary>
    public string Signature { get; set; }
  }
}
