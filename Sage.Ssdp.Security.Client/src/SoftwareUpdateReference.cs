/*
 * Links an ISoftwareUpdate exposed to callers with a SoftwareUpdate object from the update service
 * types. UpdateDownloader works on the service type, which carries the download link and
 * verification data.
 */
using Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS;

namespace Sage.Ssdp.Security.Client
{
    internal class SoftwareUpdateReference
    {
        private ISoftwareUpdate instance;
        private SoftwareUpdate wsInstance;

        public ISoftwareUpdate Instance
        {
          get { return instance; }
          set { instance = value; }
        }

        public SoftwareUpdate WsInstance
        {
            get { return wsInstance; }
            set { wsInstance = value; }
        }

        public SoftwareUpdateReference(ISoftwareUpdate instance, SoftwareUpdate wsInstance)
        {
            this.Instance = instance;
            this.WsInstance = wsInstance;
        }
    }
}
