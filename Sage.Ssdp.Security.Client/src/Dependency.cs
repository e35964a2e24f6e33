/*
 * Holds the product id and version id of one dependency of an update; SoftwareUpdateFile fills an
 * array of these from the service response, one per entry.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E8EC39FD-E530-41B1-B015-017F0BEC78F8")]
    public class Dependency : IDependency
    {
        private string _productId;
        private string _versionId;

        public string ProductId
        {
            get { return this._productId; }
            set { this._productId = value; }
        }

        public string VersionId
        {
            get { return this._versionId; }
            set { this._versionId = value; }
        }
    }
}
