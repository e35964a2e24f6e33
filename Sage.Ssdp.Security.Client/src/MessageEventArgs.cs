/*
 * An EventArgs subclass that carries one text message; unlike EventArgs<T>, its Message can be
 * replaced after construction through the public setter.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    class MessageEventArgs : EventArgs
    {
        string message;

        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        public MessageEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
