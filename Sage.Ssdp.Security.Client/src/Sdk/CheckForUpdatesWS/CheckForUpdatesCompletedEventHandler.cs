using System.CodeDom.Compiler;

namespace Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS
{
  [GeneratedCode("System.Web.Services", "4.0.30319.1")]
  public delegate void CheckForUpdatesCompletedEventHandler(object sender, CheckForUpdatesCompletedEventArgs e);
}
