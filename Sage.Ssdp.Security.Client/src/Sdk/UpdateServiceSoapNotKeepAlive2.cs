using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Sage.Ssdp.Security.Client.Sdk
{
  using CheckForUpdatesWS;

  /// <summary>
  /// SOAP client of the update service (document/literal). Its requests go out without
  /// keep-alive, so no connection is left open between checks.
  /// </summary>
  [WebServiceBinding(Name = "UpdateServiceSoap", Namespace = TypesNamespace)]
  [ComVisible(false)]
  public class UpdateServiceSoapNotKeepAlive2 : SoapHttpClientProtocol
  {
    private const string TypesNamespace = "http://update.au.ssdp.sage.com/types";

    public UpdateServiceSoapNotKeepAlive2()
    {
      // The endpoint comes from application settings. Setting Url after construction points the
      // client elsewhere.
      this.Url = Properties.Settings.Default.Sage_Ssdp_Security_Client_CheckForUpdatesWS_UpdateService;
    }

    protected override WebRequest GetWebRequest(Uri uri)
    {
      // SoapHttpClientProtocol creates HTTP requests, so this cast holds for http and https URLs.
      HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
      request.KeepAlive = false;
      return request;
    }

    [SoapDocumentMethod("", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
    [return: XmlElement("CheckForUpdatesResponse", Namespace = TypesNamespace)]
    public CheckForUpdatesResponse CheckForUpdates([XmlElement("CheckForUpdates", Namespace = TypesNamespace)] CheckForUpdates checkForUpdates)
    {
      // Bare parameter style makes the CheckForUpdates object the whole SOAP body. The first
      // returned part is the response.
      return (CheckForUpdatesResponse)this.Invoke("CheckForUpdates", new object[] { checkForUpdates })[0];
    }
  }
}
