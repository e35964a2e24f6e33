using System;
using System.Runtime.InteropServices;
using Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS;
using System.Security.Cryptography;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// COM-visible description of one update. The constructor copies the web service fields, so
    /// later changes to either object do not reach the other.
    /// </summary>
    [Guid("0CD3724C-2364-45C2-AB7F-600929F63889")]
    [ComDefaultInterface(typeof(ISoftwareUpdate))]
    [ClassInterface(ClassInterfaceType.None)]
    public class SoftwareUpdateFile : ISoftwareUpdate
    {
        private string _bundleName;
        private string _updateId;
        private string _productId;
        private string _versionId;
        private string _updateTypeId;
        private string _fileName;
        private long _fileLength;
        private string _mimeType;
        private string _friendlyName;
        private string _description;        
        private IAttribute[] _attributes;
        private IDependency[] _dependencies;

        /// <summary>
        /// Leaves every field null or zero. COM activation needs a public parameterless
        /// constructor.
        /// </summary>
        public SoftwareUpdateFile()
        {
        }

        /// <summary>
        /// u and u.UpdateFile must be non-null. Attributes and dependencies are copied element by
        /// element into new objects.
        /// </summary>
        public SoftwareUpdateFile(string bundleName, SoftwareUpdate u)
        {
            this.BundleName = bundleName;
            this.UpdateId = u.UpdateID;
            this.ProductId = u.ProductID;
            this.VersionId = u.VersionID;
            this.UpdateTypeId = u.UpdateType;
            this.FileName = u.UpdateFile.FileName;
            // FileLength is the size reported by the service, not the size of a downloaded file.
            this.FileLength = u.UpdateFile.FileSize;
            this.MimeType = u.UpdateFile.Mimetype;
            this.FriendlyName = u.UpdateFile.FriendlyName;
            this.Description = u.UpdateFile.Description;

            // A null or empty list from the service leaves Attributes null rather than an empty
            // array, so callers must check for null.
            if (u.Attributes != null
                && u.Attributes.Length > 0)
            {
                // The array's runtime type is Attribute[] behind an IAttribute[] field. Through
                // array covariance, storing a different IAttribute implementation into an element
                // throws ArrayTypeMismatchException.
                this._attributes = new Attribute[u.Attributes.Length];

                for (int i = 0; i < u.Attributes.Length; i++)
                {
                    this._attributes[i] = new Attribute()
                    {
                        Key = u.Attributes[i].Key,
                        Value = u.Attributes[i].Value
                    };
                }
            }

            // As with attributes, a null or empty list leaves Dependencies null. The runtime array
            // type is Dependency[], with the same covariance rule.
            if (u.Dependency != null
                && u.Dependency.Length > 0)
            {
                this._dependencies = new Dependency[u.Dependency.Length];

                for (int i = 0; i < u.Dependency.Length; i++)
                {
                    this._dependencies[i] = new Dependency()
                    {
                        ProductId = u.Dependency[i].ProductID,
                        VersionId = u.Dependency[i].VersionID
                    };
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the bundle that this is part of.
        /// </summary>
        public string BundleName
        {
            get { return _bundleName; }
            set { _bundleName = value; }
        }

        /// <summary>
        /// Gets or sets the update identifier.
        /// </summary>
        public string UpdateId
        {
            get { return _updateId; }
            set { _updateId = value; }
        }

        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        public string ProductId
        {
            get { return _productId; }
            set { _productId = value; }
        }

        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        public string VersionId
        {
            get { return _versionId; }
            set { _versionId = value; }
        }

        /// <summary>
        /// Gets or sets the update type id.
        /// </summary>
        public string UpdateTypeId
        {
            get { return _updateTypeId; }
            set { _updateTypeId = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>
        /// Gets or sets the length of the file.
        /// </summary>
        /// <value>The length of the file.</value>
        public long FileLength
        {
            get { return _fileLength; }
            set { _fileLength = value; }
        }

        /// <summary>
        /// Gets or sets the MIME type.
        /// </summary>
        /// <value>The MIME type.</value>
        public string MimeType
        {
            get { return _mimeType; }
            set { _mimeType = value; }
        }

        /// <summary>
        /// Gets or sets the friendly name.
        /// </summary>
        /// <value>The friendly name.</value>
        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        
        /// <summary>
        /// Gets or sets attributes.
        /// </summary>
        public IAttribute[] Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }

        /// <summary>
        /// Gets or set third-party dependencies such as databases or operating system.
        /// </summary>
        public IDependency[] Dependencies
        {
            get { return _dependencies; }
            set { _dependencies = value; }
        }        
    }
}
