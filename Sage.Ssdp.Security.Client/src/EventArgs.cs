/*
 * A System.EventArgs that carries one read-only payload of type T, set once in the constructor and
 * exposed through EventData.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    internal class EventArgs<T> : System.EventArgs
    {
        private T eventData;

        public EventArgs(T eventData)
        {
            this.eventData = eventData;
        }

        public T EventData
        {
            get { return this.eventData; }
        }
    }
}
