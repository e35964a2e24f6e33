/*
 * A string key/value pair, exposed to COM only through IDispatch, used for attributes and feeds.
 */
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
  [Guid("064D732C-700C-4C53-824A-80727F28E902")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IAttribute
  {
    string Key { get; set; }

    string Value { get; set; }
  }
}
