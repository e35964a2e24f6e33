using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// Class representing attribute used in software update and app install.
    /// </summary>
    [Guid("81F96515-5556-4D09-855D-B790C7542D1A")]
    [ComDefaultInterface(typeof(IAttribute))]
    [ClassInterface(ClassInterfaceType.None)]
    public class Attribute : IAttribute
    {
        /// <summary>
        /// Plain key/value pair. Neither field is validated, so null or empty keys and values pass
        /// through. The same type serves as an install attribute, a feed and an update attribute.
        /// </summary>
        private string _key;
        private string _value;

        /// <summary>
        /// Gets or set the key.
        /// </summary>
        
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
