using System;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    /// <summary>
    /// Class that holds the response of a check for updates.
    /// </summary>
    /// <remarks>Can't use property initializer support with ICheckForUpdateResponse because it is
    /// an interface, so that is why the assignments are in the constructor.
    /// </remarks>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("eaa8e45c-b608-4739-ac86-fffcfbc469ab")]
    public class CheckForUpdatesResponse : ICheckForUpdateResponse
    {
        private IAttribute[] _feeds;
        private ISoftwareUpdate[] _updates;
        private Exception _exception;

        /// <summary>
        /// Starts with empty arrays rather than null, so callers can read Length without a null
        /// check. The setters can still store null.
        /// </summary>
        public CheckForUpdatesResponse()
        {
            _feeds = new Attribute[0];
            _updates = new SoftwareUpdateFile[0];
        }

        /// <summary>
        /// Failure form: the arrays stay empty and CheckSuccessful becomes false. Passing null here
        /// gives a response that reports success.
        /// </summary>
        public CheckForUpdatesResponse(Exception ex) : this()
        {
            _exception = ex;
        }

        /// <summary>
        /// Gets whether or not the check was successful. If not successful the CheckException
        /// property will hold the exception.
        /// </summary>
        public bool CheckSuccessful
        {
            // Success depends only on whether an exception was stored. An empty Updates array
            // still counts as a successful check.
            get { return _exception == null; }
        }

        /// <summary>
        /// Gets the exception that occurred while checking for updates. Null unless CheckSuccessful
        /// is false.
        /// </summary>
        public Exception CheckException
        {
            get { return _exception; }
        }

        /// <summary>
        /// Gets feeds that were returned for the application install.
        /// </summary>
        public IAttribute[] Feeds
        {
            get { return _feeds; }
            set { _feeds = value; }
        }

        /// <summary>
        /// Gets a list of updates for the application install.
        /// </summary>
        public ISoftwareUpdate[] Updates
        {
            get { return _updates; }
            set { _updates = value; }
        }
    }
}
