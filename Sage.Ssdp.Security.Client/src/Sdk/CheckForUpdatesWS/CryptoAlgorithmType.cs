using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [Serializable]
  [XmlType(Namespace = "http://update.au.ssdp.sage.com/types")]
  [GeneratedCode("System.Xml", "4.0.30319.1")]
  [ComVisible(false)]
  public enum CryptoAlgorithmType
  {
    x509,
    pgp,
    md5,
    sha1,
  }
}
