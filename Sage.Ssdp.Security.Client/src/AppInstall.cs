using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// Represents a product install the must be updated.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4E42646C-A92A-41AF-BDCA-21AACDCFD196")]
    public class AppInstall : IApplicationInstall
    {
        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        /// <value>The product id.</value>
        public String ProductId { get; set; }

        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        /// <value>The version id.</value>
        public String VersionId { get; set; }

        /// <summary>
        /// Gets or sets the SDK version.
        /// </summary>
        /// <value>The SDK version.</value>
        public String SdkVersion
        {
            get
            {
                // Reports the version of this library's assembly, not the installed product's
                // version. It has no setter and changes only when the library is rebuilt.
                return this.GetType().Assembly.GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the operating system.
        /// </summary>
        /// <value>The operating system.</value>
        public String OS { get; set; }

        /// <summary>
        /// Gets or sets the OS detail.
        /// </summary>
        /// <value>The operating system detail.</value>
        public String DetailedOS { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>The serial number.</value>
        public String SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        /// <value>The client id.</value>
        public String ClientId { get; set; }

        /// <summary>
        /// Gets or sets the locale.
        /// </summary>
        /// <value>The locale.</value>
        public String Locale { get; set; }

        /// <summary>
        /// Gets or sets attributes.
        /// </summary>
        /// <value>Customer provided attributes.</value>
        public IAttribute[] Attributes { get; set; }

        /// <summary>
        /// Appends one key/value pair by copying the array into one a slot longer, then replacing
        /// Attributes. A null Attributes is treated as empty. Duplicate keys are added again, not
        /// replaced, and each call copies the whole array.
        /// </summary>
        public void addAttribute(String key, String value)
        {
            IAttribute[] existingAttributes = this.Attributes;
            if (existingAttributes == null)
                existingAttributes = new IAttribute[0];

            // Example: with two existing attributes the new array has three slots, and the new
            // pair goes at index 2.
            IAttribute[] newAttributes = new IAttribute[existingAttributes.Length + 1];
            for (int i = 0; i < existingAttributes.Length; i++)
            {
                newAttributes[i] = existingAttributes[i];
            }

            Attribute a = new Attribute();
            a.Key = key;
            a.Value = value;
            newAttributes[existingAttributes.Length] = a;

            this.Attributes = newAttributes;
        }
    }
}
