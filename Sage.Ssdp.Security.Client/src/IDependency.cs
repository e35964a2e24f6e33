/*
 * A product and version pair that ISoftwareUpdate lists as one of its dependencies.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("9225D49C-557C-43D3-BE41-C1B4C006A56D")]
  public interface IDependency
  {
    string ProductId { get; set; }

    string VersionId { get; set; }
  }
}
