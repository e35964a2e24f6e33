/*
 * Pairs an ISoftwareUpdate with the UpdateDownloader that fetches it, so the two are kept
 * together. The constructor stores both references as given, with no null checks.
 */
namespace Sage.Ssdp.Security.Client
{
    class DownloadReference
    {
        private ISoftwareUpdate instance;
        private UpdateDownloader downloader;

        public ISoftwareUpdate Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        public UpdateDownloader Downloader
        {
            get { return downloader; }
            set { downloader = value; }
        }

        public DownloadReference(ISoftwareUpdate instance, UpdateDownloader downloader)
        {
            this.Instance = instance;
            this.Downloader = downloader;
        }
    }
}
