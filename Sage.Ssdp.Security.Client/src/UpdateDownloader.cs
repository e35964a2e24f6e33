/*
 * Downloads one update file over HTTP into a directory, then opens it as a zip and hands it to
 * SignedZip with the principal's signature to be checked and unpacked. StartDownload blocks its
 * caller: it starts WebClient's asynchronous download, waits up to the connect timeout for the
 * first progress report, then waits with no limit for completion or Cancel. WebClient callbacks
 * and Cancel can run on other threads and signal StartDownload through the volatile flags and the
 * two ManualResetEvents. StartDownload always ends in its finally block, which raises Complete
 * with the last logged message and deletes the downloaded file if the run failed.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Net;
using System.IO;
using System.Security;
using System.Threading;
using Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    class UpdateDownloader
    {
        #region Events

        /// <summary>
        /// Raised synchronously on whichever thread calls OnMessage, OnComplete or
        /// OnProgressChanged, including WebClient callback threads.
        /// </summary>
        public event AutoUpdateEvents.InternalLogMessageEventTarget Message;
        public event AutoUpdateEvents.InternalDownloadCompletedEventTarget Complete;
        public event AutoUpdateEvents.InternalProgressUpdatedEventTarget ProgressUpdated;

        #endregion

        /// <summary>
        /// _downloadedEvent is set by the completion callback or by Cancel; _connectEvent is set by
        /// the first progress report. StartDownload resets both before each transfer.
        /// </summary>
        private ManualResetEvent _downloadedEvent = new ManualResetEvent(false);
        private ManualResetEvent _connectEvent = new ManualResetEvent(false);
        /// <summary>
        /// The constructor always replaces this value with its connectTimeout argument, which
        /// WaitAny reads as milliseconds.
        /// </summary>
        private int _connectTimeout = 10000; // 10 seconds to connect or the download will be cancelled.
        /// <summary>
        /// Volatile because WebClient callback threads and Cancel write these flags while the
        /// thread blocked in StartDownload reads them.
        /// </summary>
        private volatile bool _connectSuccess = false;
        private volatile bool _cancelled = false;
        private volatile bool _errorOccured = false;
        private WebClient _client = null;

        private SoftwareUpdate _update;
        private string _downloadDir;

        private IWebProxy _proxy;

        private int _requestId;
        /// <summary>
        /// Non-null only if the constructor could not create the directory; StartDownload checks it
        /// first and stops.
        /// </summary>
        private string _directoryError;

        /// <summary>
        /// downloadDir must end with a directory separator, because file paths are built by plain
        /// concatenation. If the directory cannot be created, StartDownload reports that through
        /// Complete with success false and downloads nothing.
        /// </summary>
        public UpdateDownloader(IWebProxy proxy, SoftwareUpdate update, string downloadDir, int connectTimeout, int requestId)
        {
            this._proxy = proxy;
            this._update = update;
            this._downloadDir = downloadDir;
            this._connectTimeout = connectTimeout;
            this._requestId = requestId;

            try
            {
                if (!Directory.Exists(downloadDir))
                {
                    Directory.CreateDirectory(downloadDir);
                }
            }
            catch(Exception ex)
            {
                // The failure is stored rather than thrown, so construction succeeds and the error
                // reaches callers later through Message and Complete.
                this._directoryError = "Could not created download directory. " + ex.Message;
            }
        }

        /// <summary>
        /// Every OnMessage call overwrites this, and its value when StartDownload finishes becomes
        /// the Complete message, e.g. "Invalid file name: ..." when the name check fails.
        /// </summary>
        private string _lastMessage = string.Empty;

        public void StartDownload()
        {
            // Becomes true only when SignedZip.GetFile returns without throwing; the finally block
            // uses it to decide between reporting success and deleting the file.
            bool success = false;
            // reset state variables.
            this._cancelled = false;
            this._errorOccured = false;
            this._lastMessage = "Starting download.";

            string targetFile = String.Empty;
            ICSharpCode.SharpZipLib.Zip.ZipFile archive = null;
            try
            {
                // Returning here still runs the finally block, so Complete fires with the
                // directory error; targetFile is still empty, so nothing is deleted.
                if (this._directoryError != null)
                {
                    this.OnMessage(this._directoryError);
                    return;
                }
                string link = this._update.UpdateFile.DownloadLink.URI;
                this.OnMessage("Download link: " + link);

                // A new WebClient for each call; it is kept in a field so Cancel can reach the
                // active transfer.
                _client = new WebClient();
                _client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                _client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);

                try
                {
                    // Reset before starting so that signals left over from an earlier run on this
                    // instance do not end the waits below at once.
                    this._connectSuccess = false;
                    this._downloadedEvent.Reset();
                    this._connectEvent.Reset();                

                    string candidateFile = this._downloadDir + this._update.UpdateFile.FileName;
                    if (!this.IsInsideDownloadDir(candidateFile))
                    {
                        this.OnMessage("Invalid file name: " + this._update.UpdateFile.FileName);
                        return;
                    }
                    // Assigned only after the check, so a rejected name leaves targetFile empty
                    // and the finally block deletes nothing.
                    targetFile = candidateFile;
                    this._client.Proxy = this._proxy;
                    
                    // Returns at once; the transfer runs in the background and reports through the
                    // two handlers attached above. FriendlyName is passed as the user token.
                    _client.DownloadFileAsync(new Uri(link), 
                        targetFile, _update.UpdateFile.FriendlyName);

                    WaitHandle[] waitHandles = new WaitHandle[2];
                    waitHandles[0] = this._connectEvent;
                    waitHandles[1] = this._downloadedEvent;                    

                    // Wakes on the first progress report or on completion, whichever comes first,
                    // or after _connectTimeout milliseconds. The return value is ignored; the
                    // flags below decide what happened.
                    WaitHandle.WaitAny(waitHandles, _connectTimeout, false);
                    // A completion with an error sets _errorOccured before signalling, so the
                    // method stops here with success still false.
                    if (_errorOccured) return;

                    // If no progress report arrived before the wait ended, the download is
                    // cancelled and the method returns. A completion that came with no progress
                    // report also leaves _connectSuccess false and takes this path.
                    if (this.CancelAsyncDownloadIfTimedOut(this._client)) return;

                    // No timeout here: once progress has been reported, only completion or Cancel
                    // releases this wait.
                    this._downloadedEvent.WaitOne();
                    // Cancel signals _downloadedEvent itself, and a failed transfer signals it too,
                    // so this check keeps a partial file from being unpacked.
                    if (_cancelled || _errorOccured) return;
                }
                catch (Exception ex)
                {
                    // This message goes only to the console; only an inner exception's message is
                    // raised through Message and so can become the Complete message.
                    Console.WriteLine(ex.Message);
                    if (ex.InnerException != null)
                    {
                        this.OnMessage("\tMore information: " + ex.InnerException.Message);
                    }
                    return;
                }                              
                                
                this.OnMessage("Downloaded file to: " + targetFile);
                               
                // Read from the service object's verification data and handed to SignedZip
                // unchanged.
                string signature = this._update.UpdateFile.DownloadVerification.Signature;
                this.OnMessage("Principal X.509 signature: " + signature);

                archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(targetFile);

                // SignedZip writes its output into the download directory once the archive is
                // verified. A signature mismatch surfaces as SecurityException below.
                SignedZip signedZip = new SignedZip(archive);

                signedZip.SetOutputDirectory(this._downloadDir);
                signedZip.SetPrincipalsSignature(signature);

                FileStream stream = null;
                // Checked again because Cancel can arrive after the download wait has ended but
                // before extraction starts.
                if (this._cancelled) return;
                try
                {
                    // Any exception from verification or writing skips the next two lines, leaving
                    // success false, so the finally block reports failure and deletes the archive.
                    stream = signedZip.GetFile();


                    this.OnMessage(targetFile + " written successfully");
                    success = true;
                }
                catch (SecurityException ex)
                {
                    this.OnMessage("SecurityException: " + targetFile + " " + ex.Message);
                }
                catch (FileNotFoundException ex)
                {
                    this.OnMessage("FileNotFoundException :" + targetFile + " " + ex.Message);
                }
                catch (Exception ex)
                {
                    this.OnMessage("Exception: " + targetFile + " " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        this.OnMessage("\tMore information: " + ex.InnerException.Message);
                    }
                }
                finally
                {
                    // The stream returned by GetFile is only closed here; it is never passed back
                    // to StartDownload's caller.
                    if (stream != null)
                    {
                        // close the file we just created
                        try
                        {
                            stream.Close();
                            stream.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner handlers, such as a missing UpdateFile or
                // DownloadLink, or a file that ZipFile cannot open; success stays false.
                this.OnMessage("Unknown error: " + ex.Message);
            }
            finally
            {
                // Closing the archive releases its handle on the downloaded file before Complete
                // and the delete attempt below, early returns and a failed setup included.
                if (archive != null)
                {
                    archive.Close();
                }
                if (_client != null)
                {
                    _client.Dispose();
                }

                // Raised before the cleanup below, so handlers run while a failed download's file
                // is still on disk.
                this.OnComplete(success, this._lastMessage);

                if (!success)
                {
                    // try to clean up. not always successful since signedZip does not always 
                    // have a filename.
                    try
                    {
                        // Empty when StartDownload stopped before the name check passed, e.g. on a
                        // directory error.
                        if (!string.IsNullOrEmpty(targetFile))
                        {
                            File.Delete(targetFile);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private bool IsInsideDownloadDir(string path)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(this._downloadDir) ? "." : this._downloadDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true, after asking WebClient to cancel, when no progress report has arrived; the
        /// caller then returns and the finally block reports failure.
        /// </summary>
        private bool CancelAsyncDownloadIfTimedOut(WebClient client)
        {
            if (!this._connectSuccess)
            {
                this.OnMessage("A web file download request has timed out. Maybe set up a proxy server?");

                try
                {
                    client.CancelAsync();
                }
                catch (Exception ex)
                {
                    this.OnMessage(string.Format("An exception of type {0} was thrown while cancelling an connection that had timed out. The exception message is {1}",
                        ex.GetType().FullName,
                        ex.Message));
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Can be called from another thread while StartDownload waits. Setting _downloadedEvent
        /// itself releases the unbounded wait even if WebClient never reports completion. Calling
        /// it before StartDownload has no lasting effect, because StartDownload clears _cancelled
        /// and resets the event.
        /// </summary>
        public void Cancel()
        {
            this._cancelled = true;
            this.OnMessage("Download has been cancelled.");
            if (_client != null)
            {
                try
                {
                    _client.CancelAsync();
                }
                catch (Exception ex)
                {
                    this.OnMessage(string.Format("An exception of type {0} was thrown while cancelling a download. The exception message is {1}",
                        ex.GetType().FullName,
                        ex.Message));
                }
            }
            _downloadedEvent.Set();            
        }

        /// <summary>
        /// Sets _errorOccured only when there is an error; StartDownload detects a cancel through
        /// _cancelled, not e.Cancelled. The event is signalled last, after the flag is written, so
        /// the waiting thread sees the flag.
        /// </summary>
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this._errorOccured = true;
                this.OnMessage("Error occured: " + e.Error.Message);
                if (e.Error.InnerException != null)
                {
                    this.OnMessage("\tMore information: " + e.Error.InnerException.Message);
                }
            }
            else
            {
                if (e.Cancelled)
                {
                    this.OnMessage("Download cancelled.");
                }
                else
                {
                    this.OnMessage("Download complete.");
                }
            }
            _downloadedEvent.Set();
        }

        /// <summary>
        /// The first report marks the connection as made and releases the connect-timeout wait;
        /// later reports only forward progress.
        /// </summary>
        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (!this._connectSuccess)
            {
                this._connectSuccess = true;
                this._connectEvent.Set();
            }
            
            // BytesReceived is a long; taking it modulo Int32.MaxValue keeps the cast in range, so
            // counts above about 2 GB wrap back toward zero.
            OnProgressChanged(e.ProgressPercentage, ((int)(e.BytesReceived % Int32.MaxValue)));
        }

        internal int RequestId
        {
            get { return this._requestId; }
        }

        protected virtual void OnProgressChanged(int progress, int bytesReceived)
        {
            if (this.ProgressUpdated != null)
            {
                this.ProgressUpdated(new EventArgs<DlProgressUpdated>(new DlProgressUpdated(
                    this._requestId, progress, bytesReceived)));
            }
        }

        /// <summary>
        /// Every message becomes _lastMessage, even when no handler is attached. Exceptions from
        /// handlers are swallowed, so logging cannot end a download.
        /// </summary>
        protected virtual void OnMessage(string message)
        {
            this._lastMessage = message;

            if (this.Message != null)
            {
                try
                {
                    // some messages might note be necessary, so fail silently when we
                    // can't write to logs
                    this.Message(new EventArgs<DlMessage>(new DlMessage(
                        this._requestId, message)));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Exceptions from Complete handlers are not caught; one thrown here leaves StartDownload's
        /// finally block before the failure cleanup runs.
        /// </summary>
        protected virtual void OnComplete(bool success, string message)
        {
            if (this.Complete != null)
            {
                this.Complete(new EventArgs<DlDownloadCompleted>(new DlDownloadCompleted(
                    this._requestId, success, message)));
            }
        }
    }
}
