/*
 * Acts as a COM-exposed Windows Forms control that asks a SOAP update service which updates apply
 * to an installed product, caches the updates it returns, downloads a chosen one on a worker
 * thread and checks the signature of the downloaded zip. A check fills the shared _latestUpdates
 * cache, and DownloadUpdate, DownloadFileURI and VerifyAndUnpack look updates up there by a
 * product, version and update key, so a check must come first. Each download gets a random request
 * id that keys both _downloads and a per-id event queue. The downloader thread only enqueues
 * events, and ProcessDownloadEvents drains them, on the caller's thread or on its own thread, and
 * raises the public events. Those events go through Control.Invoke to the thread that created the
 * window handle whenever InvokeRequired is true.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using System.Runtime.InteropServices;
using SysEnv = System.Environment;																	

using ICSharpCode.SharpZipLib.Zip;

using WsCheckFor = Sage.Ssdp.Security.Client.Sdk.CheckForUpdatesWS;

namespace Sage.Ssdp.Security.Client
{
	/// <summary>
	/// ClassInterfaceType.None means COM clients get no generated class interface and use the
	/// implemented interfaces instead. CallBackEventInterface is the event source interface that
	/// COM clients sink.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("94BB802A-C498-410A-8796-547DFC07106A")]
	[ProgId("Sage.Ssdp.Security.Client.AutoUpdateClient")]
	[ComSourceInterfaces(typeof(CallBackEventInterface))]
	public class AutoUpdateClient : System.Windows.Forms.Control, IAutoUpdateService, IDisposable
	{
		#region Fields

		/// <summary>
		/// Guards _downloads and _latestUpdates. It is static, so every instance shares it even
		/// though the dictionaries it guards belong to one instance.
		/// </summary>
		private static object _sharedSyncRoot = new object();
		/// <summary>
		/// Guards _raisedEvents, which downloader threads write and ProcessDownloadEvents drains.
		/// Because it is separate from _sharedSyncRoot, enqueuing never contends with cache or
		/// download lookups.
		/// </summary>
		private static object _raisedEventsSyncRoot = new object();
		/// <summary>
		/// Delegate field behind the ProgressUpdated event, changed only through the
		/// compare-and-swap accessors below.
		/// </summary>
		private AutoUpdateEvents.ProgressUpdatedEventTarget _progressUpdatedEvent;
		private AutoUpdateEvents.DownloadCompletedEventTarget _downloadCompletedEvent;
		/// <summary>
		/// Lower bound for the feed date, built by adding 1970 years to the zero DateTime.
		/// CheckForUpdatesExWithFeeds replaces any date whose year is below this one's year with
		/// this value.
		/// </summary>
		public static DateTime DEFAULT_DATE = new DateTime().AddYears(1970);
		
		/// <summary>
		/// Delegate field behind the LogMessage event. OnMessage(string) skips logging while it is
		/// null.
		/// </summary>
		private AutoUpdateEvents.LogMessageEventTarget _logMessageEvent;

		/// <summary>
		/// Proxy settings that GetProxy reads for each check and each downloader. UseProxy false
		/// makes GetProxy return null whatever the other settings are.
		/// </summary>
		[ComVisible(false)]
		private bool _useProxy = false;
		[ComVisible(false)]
		private bool _useDefaultProxy = true;
		[ComVisible(false)]
		private bool _useDefaultProxyCredentials = true;
		[ComVisible(false)]
		private string _proxyAddress = string.Empty;
		[ComVisible(false)]
		private string _proxyCredentialUsername = string.Empty;
		[ComVisible(false)]
		private string _proxyCredentialPassword = string.Empty;
		[ComVisible(false)]
		private string _proxyCredentialDomain = string.Empty;
		/// <summary>
		/// Default SOAP endpoint. CheckForUpdate copies UpdateServiceUri into the service URL on
		/// every check.
		/// </summary>
		[ComVisible(false)]
		private string _updateServiceUri = @"https://updates.example/au/services/UpdateService";
		/// <summary>
		/// Empty until DownloadDir is set, and DownloadUpdateInternal refuses to start a download
		/// while it is empty.
		/// </summary>
		[ComVisible(false)]
		private string _downloadDir = string.Empty;
		/// <summary>
		/// Values in milliseconds: the SOAP call timeout, the ConnectTimeout value handed to each
		/// UpdateDownloader, and the longest gap between downloader events that
		/// ProcessDownloadEvents tolerates.
		/// </summary>
		[ComVisible(false)]
		private int _checkTimeout = 30000;
		[ComVisible(false)]
		private int _connectTimeout = 10000;
		[ComVisible(false)]
		private int _downloadActivityTimeout = 60000;
		/// <summary>
		/// Cache of the last successful check, keyed by GetUpdateKey. Each key maps to both the
		/// client-side update and the web service object needed to download or verify it.
		/// </summary>
		[ComVisible(false)]
		private Dictionary<string, SoftwareUpdateReference> _latestUpdates = new Dictionary<string, SoftwareUpdateReference>();
		/// <summary>
		/// Active downloads by request id. An entry lives from DownloadUpdateInternal until
		/// ProcessDownloadEvents finishes that id.
		/// </summary>
		[ComVisible(false)]
		private Dictionary<int, DownloadReference> _downloads = new Dictionary<int, DownloadReference>();
		/// <summary>
		/// Per-request queues of downloader events. A missing key means the id is not, or is no
		/// longer, being processed, and the dl_ handlers drop events for it.
		/// </summary>
		[ComVisible(false)]
		private Dictionary<int, Queue<EventArgs>> _raisedEvents = new Dictionary<int, Queue<EventArgs>>();
		private bool isDisposed = false;

		#endregion

		#region Constructors

		/// <summary>
		/// Creating the handle at once gives Invoke a handle to marshal to, so events go to the
		/// thread that constructed the client.
		/// </summary>
		public AutoUpdateClient()
		{
			//create the hanlde
			CreateHandle();
			// This static property turns off the cross-thread access check for every control in
			// the process, not just this one.
			Control.CheckForIllegalCrossThreadCalls = false;
		}

		#endregion

		#region Cleanup

		/// <summary>
		/// Runs only when Dispose was not called, since Dispose suppresses finalization.
		/// </summary>
		~AutoUpdateClient()
		{
			Dispose(false);
		}

		/// <summary>
		/// Destroys the window handle on both the disposing and the finalizing path. Any exception
		/// from DestroyHandle is swallowed so that it does not escape cleanup, and no managed
		/// resources are released here.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// If disposing equals true, dispose all managed 
			// and unmanaged resources.
			if (disposing){}
			// Call the appropriate methods to clean up 
			// unmanaged resources here.
			// If disposing is false, 
			// only the following code is executed.
			// Indicate that the instance has been disposed.
			try
			{
				DestroyHandle();
			}
			catch{}
			isDisposed = true;
		}

		// Implement IDisposable.
		// Do not make this method virtual.
		// A derived class should not be able to override this method.
		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue 
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}
	

		#endregion

		#region Events

		/// <summary>
		/// Subscriptions change without locks. The accessor builds a new delegate from the value it
		/// last read and installs it with CompareExchange only if the field still holds that value;
		/// otherwise the loop retries with the value it found. For example, two threads adding B
		/// and C both read A; one installs A+B, the other's exchange fails, it rereads A+B and
		/// installs A+B+C.
		/// </summary>
		public event AutoUpdateEvents.ProgressUpdatedEventTarget ProgressUpdated
		{
			add
			{
				AutoUpdateEvents.ProgressUpdatedEventTarget _oldProgressUpdatedEvent = _progressUpdatedEvent;
				AutoUpdateEvents.ProgressUpdatedEventTarget _comparandProgressUpdatedEvent;
				AutoUpdateEvents.ProgressUpdatedEventTarget _newProgressUpdatedEvent;
				do
				{
					_comparandProgressUpdatedEvent = _oldProgressUpdatedEvent;
					_newProgressUpdatedEvent = (AutoUpdateEvents.ProgressUpdatedEventTarget)Delegate.Combine(
						_comparandProgressUpdatedEvent,
						value);
					_oldProgressUpdatedEvent = (AutoUpdateEvents.ProgressUpdatedEventTarget)Interlocked.CompareExchange(
						ref _progressUpdatedEvent, 
						_newProgressUpdatedEvent,
						_comparandProgressUpdatedEvent);
				} while ((object)_oldProgressUpdatedEvent != (object)_comparandProgressUpdatedEvent);
			}
			// Same retry loop as add, using Delegate.Remove. Removing a handler that was never
			// added leaves the list unchanged, and the loop ends on its first pass.
			remove
			{
				AutoUpdateEvents.ProgressUpdatedEventTarget _oldProgressUpdatedEvent = _progressUpdatedEvent;
				AutoUpdateEvents.ProgressUpdatedEventTarget _comparandProgressUpdatedEvent;
				AutoUpdateEvents.ProgressUpdatedEventTarget _newProgressUpdatedEvent;
				do
				{
					_comparandProgressUpdatedEvent = _oldProgressUpdatedEvent;
					_newProgressUpdatedEvent = (AutoUpdateEvents.ProgressUpdatedEventTarget)Delegate.Remove(
						_comparandProgressUpdatedEvent,
						value);
					_oldProgressUpdatedEvent = (AutoUpdateEvents.ProgressUpdatedEventTarget)Interlocked.CompareExchange(
						ref _progressUpdatedEvent,
						_newProgressUpdatedEvent,
						_comparandProgressUpdatedEvent);
				} while ((object)_oldProgressUpdatedEvent != (object)_comparandProgressUpdatedEvent);
			}
		}

		/// <summary>
		/// Raised once per download by OnDownloadCompleted, with either the downloader's result or
		/// a timeout. It uses the same compare-and-swap accessors as ProgressUpdated.
		/// </summary>
		public event AutoUpdateEvents.DownloadCompletedEventTarget DownloadCompleted
		{
			add
			{
				AutoUpdateEvents.DownloadCompletedEventTarget _oldDownloadCompletedEvent = _downloadCompletedEvent;
				AutoUpdateEvents.DownloadCompletedEventTarget _comparandDownloadCompletedEvent;
				AutoUpdateEvents.DownloadCompletedEventTarget _newDownloadCompletedEvent;
				do
				{
					_comparandDownloadCompletedEvent = _oldDownloadCompletedEvent;
					_newDownloadCompletedEvent = (AutoUpdateEvents.DownloadCompletedEventTarget)Delegate.Combine(
						_comparandDownloadCompletedEvent,
						value);
					_oldDownloadCompletedEvent = (AutoUpdateEvents.DownloadCompletedEventTarget)Interlocked.CompareExchange(
						ref _downloadCompletedEvent, 
						_newDownloadCompletedEvent,
						_comparandDownloadCompletedEvent);
				} while ((object)_oldDownloadCompletedEvent != (object)_comparandDownloadCompletedEvent);
			}
			remove
			{
				AutoUpdateEvents.DownloadCompletedEventTarget _oldDownloadCompletedEvent = _downloadCompletedEvent;
				AutoUpdateEvents.DownloadCompletedEventTarget _comparandDownloadCompletedEvent;
				AutoUpdateEvents.DownloadCompletedEventTarget _newDownloadCompletedEvent;
				do
				{
					_comparandDownloadCompletedEvent = _oldDownloadCompletedEvent;
					_newDownloadCompletedEvent = (AutoUpdateEvents.DownloadCompletedEventTarget)Delegate.Remove(
						_comparandDownloadCompletedEvent,
						value);
					_oldDownloadCompletedEvent = (AutoUpdateEvents.DownloadCompletedEventTarget)Interlocked.CompareExchange(
						ref _downloadCompletedEvent,
						_newDownloadCompletedEvent,
						_comparandDownloadCompletedEvent);
				} while ((object)_oldDownloadCompletedEvent != (object)_comparandDownloadCompletedEvent);
			}
		}

		/// <summary>
		/// Carries the progress text of checks, downloads and verification, with the same lock-free
		/// accessors as ProgressUpdated.
		/// </summary>
		public event AutoUpdateEvents.LogMessageEventTarget LogMessage
		{
			add
			{
				AutoUpdateEvents.LogMessageEventTarget _oldLogMessageEvent = _logMessageEvent;
				AutoUpdateEvents.LogMessageEventTarget _comparandLogMessageEvent;
				AutoUpdateEvents.LogMessageEventTarget _newLogMessageEvent;
				do
				{
					_comparandLogMessageEvent = _oldLogMessageEvent;
					_newLogMessageEvent = (AutoUpdateEvents.LogMessageEventTarget)Delegate.Combine(
						_comparandLogMessageEvent,
						value);
					_oldLogMessageEvent = (AutoUpdateEvents.LogMessageEventTarget)Interlocked.CompareExchange(
						ref _logMessageEvent, 
						_newLogMessageEvent,
						_comparandLogMessageEvent);
				} while ((object)_oldLogMessageEvent != (object)_comparandLogMessageEvent);
			}
			remove
			{
				AutoUpdateEvents.LogMessageEventTarget _oldLogMessageEvent = _logMessageEvent;
				AutoUpdateEvents.LogMessageEventTarget _comparandLogMessageEvent;
				AutoUpdateEvents.LogMessageEventTarget _newLogMessageEvent;
				do
				{
					_comparandLogMessageEvent = _oldLogMessageEvent;
					_newLogMessageEvent = (AutoUpdateEvents.LogMessageEventTarget)Delegate.Remove(
						_comparandLogMessageEvent,
						value);
					_oldLogMessageEvent = (AutoUpdateEvents.LogMessageEventTarget)Interlocked.CompareExchange(
						ref _logMessageEvent,
						_newLogMessageEvent,
						_comparandLogMessageEvent);
				} while ((object)_oldLogMessageEvent != (object)_comparandLogMessageEvent);
			}
		}

		#endregion

		#region Properties

		public bool UseProxy
		{
			get
			{
				return _useProxy;
			}
			set
			{
				_useProxy = value;
			}
		}

		public bool UseDefaultProxy
		{
			get
			{
				return _useDefaultProxy;
			}
			set
			{
				_useDefaultProxy = value;
			}
		}

		public bool UseDefaultProxyCredentials
		{
			get
			{
				return _useDefaultProxyCredentials;
			}
			set
			{
				_useDefaultProxyCredentials = value;
			}
		}

		public string ProxyAddress
		{
			get
			{
				return _proxyAddress;
			}
			set
			{
				_proxyAddress = value;
			}
		}

		public string ProxyCredentialUsername
		{
			get
			{
				return _proxyCredentialUsername;
			}
			set
			{
				_proxyCredentialUsername = value;
			}
		}

		/// <summary>
		/// The getter is internal, so callers outside the assembly can set the password but not
		/// read it back. GetProxy reads it to build the proxy credential.
		/// </summary>
		public string ProxyCredentialPassword
		{
			internal get
			{
				return _proxyCredentialPassword;
			}
			set
			{
				_proxyCredentialPassword = value;
			}
		}

		public string ProxyCredentialDomain
		{
			get
			{
				return _proxyCredentialDomain;
			}
			set
			{
				_proxyCredentialDomain = value;
			}
		}

		public string UpdateServiceUri
		{
			get
			{
				return _updateServiceUri;
			}
			set
			{
				_updateServiceUri = value;
			}
		}

		public int CheckTimeout
		{
			get
			{
				return _checkTimeout;
			}
			set
			{
				_checkTimeout = value;
			}
		}

		public int ConnectTimeout
		{
			get
			{
				return _connectTimeout;
			}
			set
			{
				_connectTimeout = value;
			}
		}

		/// <summary>
		/// ProcessDownloadEvents rereads this each time it resets its deadline, so a change affects
		/// running downloads from their next event batch onward.
		/// </summary>
		public int DownloadActivityTimeout
		{
			get
			{
				return _downloadActivityTimeout;
			}
			set
			{
				_downloadActivityTimeout = value;
			}
		}

		public string DownloadDir
		{
			get
			{
				return _downloadDir;
			}
			set
			{
				_downloadDir = value;
				// Appends a backslash so VerifyAndUnpack can join a file name directly. For
				// example, C:\dl becomes C:\dl\, while C:\dl\ stays as it is. A null value throws
				// NullReferenceException at EndsWith.
				if (!_downloadDir.EndsWith(@"\"))
					_downloadDir += @"\";
			}
		}

		#endregion

		#region Check for Updates Methods

		/// <summary>
		/// Validates the two ids, sets only them on a new AppInstall and runs the check through
		/// CheckForUpdatesEx.
		/// </summary>
		public ISoftwareUpdate[] CheckForUpdates(string productId, string versionId)
		{
			if (string.IsNullOrEmpty(productId)) { throw new ArgumentException("ProductID"); }
			if (string.IsNullOrEmpty(versionId)) { throw new ArgumentException("VersionID"); }
			AppInstall ai = new AppInstall();
			ai.ProductId = productId;
			ai.VersionId = versionId;

			return CheckForUpdatesEx(ai);
		}

		/// <summary>
		/// Returns only the update list. A failed check gives an error response rather than an
		/// exception, so a failure shows up only as whatever that response's Updates holds, with
		/// the details sent to LogMessage.
		/// </summary>
		public ISoftwareUpdate[] CheckForUpdatesEx(IApplicationInstall applicationInstall)
		{
			if (applicationInstall == null) { throw new ArgumentNullException("AppInstall"); }
			return CheckForUpdate(applicationInstall).Updates;
		}

		#endregion

		#region Download Methods

		/// <summary>
		/// Blocks the caller until the download completes or times out, raising events along the
		/// way, and then returns the request id.
		/// </summary>
		public int DownloadUpdate(ISoftwareUpdate update)
		{
			if (update == null) { throw new ArgumentNullException("Update"); }
			return DownloadUpdateInternal(update, false);
		}

		/// <summary>
		/// Returns the request id at once. Progress and completion arrive later through the events,
		/// matched by that id.
		/// </summary>
		public int DownloadUpdateAsync(ISoftwareUpdate update)
		{
			if (update == null) { throw new ArgumentNullException("Update"); }
			return DownloadUpdateInternal(update, true);
		}

		/// <summary>
		/// Looks the update up in the cache of the last check, so it throws if no check has
		/// returned it.
		/// </summary>
		public string DownloadFileURI(ISoftwareUpdate update)
		{
			if (update == null) { throw new ArgumentNullException("Update"); }
			WsCheckFor.SoftwareUpdate su = ResolveSoftwareUpdate(update);
			return su.UpdateFile.DownloadLink.URI;
		}

		/// <summary>
		/// Returns an empty string when the zip passes verification and an error text otherwise.
		/// Apart from the argument checks, errors reach the caller only through the return value
		/// and LogMessage, not as exceptions. fileName is relative to DownloadDir.
		/// </summary>
		public string VerifyAndUnpack(ISoftwareUpdate update, string fileName)
		{
			string verifyError = "";
			WsCheckFor.SoftwareUpdate su = null;

			if (update == null)
				throw new ArgumentNullException("update");
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("filename");
			}
			
			// ResolveSoftwareUpdate throws when the update is not in the cache, and that case is
			// reported as a download that cannot be verified.
			try
			{
				
				su = ResolveSoftwareUpdate(update);
			}
			catch (Exception)
			{
				OnMessage("No record matching this download can be located.");
				OnMessage("Please ensure a check for updates has been performed before calling VerifyAndUnpack");
				return "The integrity of the download cannot be verified. Please ensure a check for updates has been performed before calling VerifyAndUnpack";
			}

			if (su == null)
			{
				return "Could not resolve software update";
			}

			try
			{
				// The expected principal's signature comes from the service response held in the
				// cache, not from the downloaded file.
				string X509principalSignature = su.UpdateFile.DownloadVerification.Signature;
				OnMessage("Principal X.509 signature: " + X509principalSignature);


				// This relies on DownloadDir's trailing backslash. If DownloadDir is unset,
				// fileName stays as given.
				fileName = _downloadDir + fileName;

				// If opening the zip fails, the outer catch reports it and the file is not
				// deleted, because the inner finally has not yet been entered.
				ZipFile zipFile = new ZipFile(fileName);
				SignedZip sZip = new SignedZip(zipFile);
				sZip.SetOutputDirectory(this._downloadDir);
				sZip.SetPrincipalsSignature(X509principalSignature);

				Stream sevFile = null;
				try
				{
					// GetFile is the step whose success is logged as verified, and any exception
					// it throws becomes the returned error.
					sevFile = sZip.GetFile();

					OnMessage(fileName + " verfied successfully");

					verifyError = "";
				}
				catch (SecurityException e)
				{
					verifyError = "SecurityException: " + fileName + " " + e.Message;
					OnMessage("SecurityException: " + fileName + " " + e.Message);
				}
				catch (FileNotFoundException e)
				{
					verifyError = "FileNotFoundException :" + fileName + " " + e.Message;
					OnMessage("FileNotFoundException :" + fileName + " " + e.Message);
				}
				catch (Exception e)
				{
					verifyError = "Exception: " + fileName + " " + e.Message;
					OnMessage("Exception: " + fileName + " " + e.Message);
					if (e.InnerException != null)
					{
						OnMessage("\tMore information: " + e.InnerException.Message);
					}
				}
				finally
				{
					// Both the stream and the zip are closed before the delete below, because the
					// zip file stays open until zipFile.Close.
					if (sevFile != null)
					{
						sevFile.Close();
						sevFile.Dispose();
					}
					if (zipFile != null)
					{
						zipFile.Close();
					}

					// On any verification failure the downloaded zip is removed, so a later call
					// for the same name fails when it opens the file. A failed delete is ignored.
					if (!string.IsNullOrEmpty(verifyError))
					{
						try
						{
							File.Delete(fileName);
						}
						catch (Exception) { }
					}
				}
			}
			catch (Exception e)
			{
				verifyError = "General Exception :  " + e.Message;
				OnMessage("Unknown error: " + e.Message);
			}
			return verifyError;
		}

		#endregion

		#region Check for Updates with Feeds

		public ICheckForUpdateResponse CheckForUpdatesWithFeeds(string productId, string versionId, DateTime date)
		{
			if (string.IsNullOrEmpty(productId)) { throw new ArgumentException("ProductID"); }
			if (string.IsNullOrEmpty(versionId)) { throw new ArgumentException("VersionID"); }

			AppInstall ai = new AppInstall();
			ai.ProductId = productId;
			ai.VersionId = versionId;
			return CheckForUpdatesExWithFeeds(ai, date);
		}

		public ICheckForUpdateResponse CheckForUpdatesExWithFeeds(IApplicationInstall applicationInstall, DateTime date)
		{
			if (applicationInstall == null) { throw new ArgumentNullException("AppInstall"); }
			// The caller's attributes are copied into a longer array that is assigned back, so the
			// caller's object gains the date attribute. A second call with the same object adds
			// another one.
			IAttribute[] attrs = applicationInstall.Attributes;
			string datestring = "";

			if (attrs == null) attrs = new IAttribute[0];
			// Dates whose year is before DEFAULT_DATE's year, such as a default DateTime, are
			// replaced by DEFAULT_DATE.
			if (date.Year < DEFAULT_DATE.Year)
			{
				date = DEFAULT_DATE;
			}

			TimeZone zone = TimeZone.CurrentTimeZone;
			// The date is sent in UTC. A DateTime whose Kind is not Utc is treated as local time
			// and converted.
			date = zone.ToUniversalTime(date);
			// Numbers are not zero-padded and seconds are dropped. Month 3, day 5, hour 9 and
			// minute 7 produce 3/5/ followed by the year, then 9:7.
			datestring = date.Month + "/" + date.Day + "/" + date.Year + " " + date.Hour + ":" + date.Minute;

			IAttribute[] newattrs = new IAttribute[attrs.Length + 1];
			for (int i = 0; i < attrs.Length; i++)
			{
				newattrs[i] = attrs[i];
			}

			Attribute adt = new Attribute();
			adt.Key = "SSDPattrrequest";
			adt.Value = datestring;
			newattrs[attrs.Length] = adt;

			applicationInstall.Attributes = newattrs;

			// Unlike CheckForUpdatesEx, this returns the whole response, with both the updates and
			// the feed attributes.
			return CheckForUpdate(applicationInstall);
		}

		#endregion

		#region Cancel Methods

		/// <summary>
		/// Ids that are not registered, including those already finished, are ignored. The cancel
		/// call runs while _sharedSyncRoot is held.
		/// </summary>
		public void CancelDownload(int requestId)
		{
			lock (_sharedSyncRoot)
			{
				if (_downloads.ContainsKey(requestId))
				{
					_downloads[requestId].Downloader.Cancel();
				}
			}
		}

		#endregion

		#region Private Methods

		#region Download Processing Methods

		/// <summary>
		/// The event pump runs on a new background thread, or, when async is false, on the caller's
		/// thread, which then waits until the download ends.
		/// </summary>
		private int DownloadUpdateInternal(ISoftwareUpdate update, bool async)
		{
			if (update == null)
			{
				throw new Exception("Update is not specified.");
			}
			if (string.IsNullOrEmpty(this.DownloadDir))
			{
				throw new Exception("Download directory is not specified.");
			}

			// Resolving first means an update missing from the cache throws before any id is
			// registered or any thread is started.
			WsCheckFor.SoftwareUpdate su = this.ResolveSoftwareUpdate(update);

			// The id and its event queue must be registered before the handlers are attached and
			// the thread starts. The dl_ handlers drop the events of an id without a queue, such as
			// those that the downloader still raises after an activity timeout.
			int requestId = this.GetNewRequestId();

			OnMessage("Initializing download.");

			// The request id is passed in so that each event the downloader raises carries it,
			// which lets the shared dl_ handlers route the event to the right queue.
			UpdateDownloader dl = new UpdateDownloader(this.GetProxy(), su, this.DownloadDir, this.ConnectTimeout, requestId);
			lock (_sharedSyncRoot)
			{
				_downloads.Add(requestId, new DownloadReference(update, dl));
			}
			lock (_raisedEventsSyncRoot)
			{
				_raisedEvents.Add(requestId, new Queue<EventArgs>());
			}

			dl.Message += new AutoUpdateEvents.InternalLogMessageEventTarget(dl_Message);
			dl.ProgressUpdated += new AutoUpdateEvents.InternalProgressUpdatedEventTarget(dl_ProgressUpdated);
			dl.Complete += new AutoUpdateEvents.InternalDownloadCompletedEventTarget(dl_Complete);

			// The download runs on its own background thread, so that thread does not keep the
			// process alive.
			Thread thData = new Thread(new ThreadStart(dl.StartDownload));
			thData.IsBackground = true;
			thData.Start();

			// In async mode the pump thread does not own the handle. Each event it raises
			// therefore goes through Invoke and waits until the owning thread processes it.
			if (async)
			{
				ParameterizedThreadStart thdStart = new ParameterizedThreadStart(this.ProcessDownloadEvents);
				Thread thd = new Thread(thdStart);
				thd.IsBackground = true;
				thd.Start(requestId);
			}
			else
			{
				// In synchronous mode events are raised on the caller's thread. If that thread
				// owns the handle, they are called directly.
				this.ProcessDownloadEvents(requestId);
			}

			return requestId;
		}

		// Process events (logging and progress events)
		private void ProcessDownloadEvents(object state)
		{
			// Polls this id's queue every 10 ms until a completion event arrives or no event has
			// arrived for DownloadActivityTimeout milliseconds. With the default 60000 ms, a
			// downloader that stays silent for a minute is cancelled and reported as timed out.
			int requestId = (int)state;

			bool processingEnded = false;
			DateTime lastActivity = DateTime.UtcNow.AddMilliseconds(_downloadActivityTimeout);
			while (!processingEnded)
			{
				EventArgs args = null;

				EventArgs[] argsList = null;
				// Drains the whole queue into an array under the lock, so handlers run without
				// holding it and downloader threads can keep enqueuing meanwhile.
				lock (_raisedEventsSyncRoot)
				{
					Queue<EventArgs> queue = this._raisedEvents[requestId];
					if (queue.Count > 0)
					{
						argsList = new EventArgs[queue.Count];
						for (int i = 0; i < argsList.Length; i++)
						{
							argsList[i] = _raisedEvents[requestId].Dequeue();
						}
					}
				}

				if (argsList != null)
				{
					// Any batch of events, not only progress events, pushes the deadline forward.
					lastActivity = DateTime.UtcNow.AddMilliseconds(_downloadActivityTimeout);

					for (int i = 0; i < argsList.Length; i++)
					{
						args = argsList[i];
						if (args is EventArgs<DlMessage>)
						{
							this.OnMessage(((EventArgs<DlMessage>)args).EventData.LogMessage);
						}
						else if (args is EventArgs<DlProgressUpdated>)
						{
							EventArgs<DlProgressUpdated> ee = (EventArgs<DlProgressUpdated>)args;
							this.OnProgressUpdated(requestId, ee.EventData.Progress, ee.EventData.BytesReceived);
						}
						else if (args is EventArgs<DlDownloadCompleted>)
						{
							EventArgs<DlDownloadCompleted> ee = (EventArgs<DlDownloadCompleted>)args;
							this.OnDownloadCompleted(requestId, ee.EventData.Success, ee.EventData.Message);
							// Events that follow the completion in the same batch are still raised
							// before the loop ends.
							processingEnded = true;
						}
					}
				}

				if (lastActivity < DateTime.UtcNow)
				{
					// The downloader is cancelled too, so that it stops and removes its partial file.
					this.CancelDownload(requestId);
					OnDownloadCompleted(requestId, false, "Download has timed out.");
					processingEnded = true;
				}
				Thread.Sleep(10);
			}

			// Removal waits until the loop ends because OnDownloadCompleted and OnProgressUpdated
			// look the update up in _downloads. After removal, late events from the downloader are
			// dropped.
			lock (_sharedSyncRoot)
			{
				this._downloads.Remove(requestId);
			}
			lock (_raisedEventsSyncRoot)
			{
				this._raisedEvents.Remove(requestId);
			}
		}
		#endregion

		#region Mini Helpers

		private int GetNewRequestId()
		{
			// Each call creates a new generator seeded from a new GUID's hash rather than from the
			// clock.
			Random numberGen = new Random(Guid.NewGuid().GetHashCode());
			// Next(1, int.MaxValue) yields 1 through int.MaxValue - 1, so ids are never zero or
			// negative. A draw that is already in _downloads is redrawn.
			int reqId = numberGen.Next(1, int.MaxValue);
			bool containsKey = false;
			lock (_sharedSyncRoot)
			{
				containsKey = this._downloads.ContainsKey(reqId);
			}
			while (containsKey)
			{
				reqId = numberGen.Next(1, int.MaxValue);
				lock (_sharedSyncRoot)
				{
					containsKey = this._downloads.ContainsKey(reqId);
				}
			}
			return reqId;
		}

		// EventArgs handlers
		[ComVisible(false)]
		private void dl_Message(EventArgs<DlMessage> args)
		{
			// Runs on the downloader's thread and only queues the event. Raising it to subscribers
			// is left to ProcessDownloadEvents.
			lock (_raisedEventsSyncRoot)
			{
				if (_raisedEvents.ContainsKey(args.EventData.RequestId))
					_raisedEvents[args.EventData.RequestId].Enqueue(args);
			}
		}

		[ComVisible(false)]
		private void dl_ProgressUpdated(EventArgs<DlProgressUpdated> args)
		{
			// Same routing as dl_Message.
			lock (_raisedEventsSyncRoot)
			{
				if (_raisedEvents.ContainsKey(args.EventData.RequestId))
					_raisedEvents[args.EventData.RequestId].Enqueue(args);
			}
		}

		[ComVisible(false)]
		private void dl_Complete(EventArgs<DlDownloadCompleted> args)
		{
			lock (_raisedEventsSyncRoot)
			{
				// Same routing as dl_Message. This queued event is the one that ends the pump loop
				// for the id.
				if (_raisedEvents.ContainsKey(args.EventData.RequestId))
					_raisedEvents[args.EventData.RequestId].Enqueue(args);
			}
		}

		#endregion

		#region Check for Updates Helpers

		/// <summary>
		/// This is used to send a check for updates.
		/// Errors won't be thrown if done as such, and exceptions will be passed to user from this function. 
		/// </summary>
		/// <param name="ai"></param>
		/// <returns></returns>
		[ComVisible(false)]
		private ICheckForUpdateResponse CheckForUpdate(IApplicationInstall ai)
		{
			// The request mirrors the install's fields one for one, and the only additions are the
			// OS defaults below.
			WsCheckFor.CheckForUpdates sUpdate = new WsCheckFor.CheckForUpdates();

			//Application installation
			WsCheckFor.ApplicationInstallation appInstall = new WsCheckFor.ApplicationInstallation();
			appInstall.ProductID = ai.ProductId;
			appInstall.VersionID = ai.VersionId;
			appInstall.ClientID = ai.ClientId;
			appInstall.OS = ai.OS;
			appInstall.DetailedOS = ai.DetailedOS;
			appInstall.Locale = ai.Locale;
			appInstall.SerialNumber = ai.SerialNumber;
			appInstall.SDKVersionID = ai.SdkVersion;
			// Auto-fill OS fields if needed
			if (string.IsNullOrEmpty(appInstall.DetailedOS))
			{
				// Missing OS fields are filled from the running system. For OS version 6.1, the OS
				// field becomes Windows.6.1.
				appInstall.DetailedOS = SysEnv.OSVersion.VersionString;
			}
			if (string.IsNullOrEmpty(appInstall.OS))
			{
				int major = SysEnv.OSVersion.Version.Major;
				int minor = SysEnv.OSVersion.Version.Minor;
				appInstall.OS = "Windows." + major + "." + minor;
			}
			// Attributes are copied only when there is at least one, so an empty array leaves the
			// request's Attributes unset.
			if (ai.Attributes != null && ai.Attributes.Length > 0)
			{
				appInstall.Attributes = new WsCheckFor.Attribute[ai.Attributes.Length];
				for (int i = 0; i < ai.Attributes.Length; i++)
				{
					appInstall.Attributes[i] = new WsCheckFor.Attribute();
					appInstall.Attributes[i].Key = ai.Attributes[i].Key;
					appInstall.Attributes[i].Value = ai.Attributes[i].Value;
				}
			}
			sUpdate.oApplicationInstallation = appInstall;

			OnMessage("Initializing update check for " + appInstall.ProductID);

			// A new service proxy is created for each check, with the current URI, timeout and
			// proxy settings.
			Sdk.UpdateServiceSoapNotKeepAlive2 service = new Sdk.UpdateServiceSoapNotKeepAlive2();
			service.Url = this.UpdateServiceUri;
			service.Timeout = this.CheckTimeout;

			service.Proxy = GetProxy();

			WsCheckFor.SoftwareUpdateBundle[] bundles = null;
			WsCheckFor.Attribute[] feedAttributes = null;

			try
			{
				// Possible exceptions: SoapException, WebException, Exception

				//Get the list of applications
				WsCheckFor.CheckForUpdatesResponse resp = service.CheckForUpdates(sUpdate);

				bundles = resp.SoftwareUpdateBundle;
				feedAttributes = resp.Attributes;

				OnMessage("Response received from update service....");
				// The cache is cleared only after a response arrives, so a failed call keeps the
				// earlier updates available for download. From here on the cache holds only this
				// response's updates.
				lock (_sharedSyncRoot)
				{
					_latestUpdates.Clear();
				}
				OnMessage("Processing response...");
				// Process response
				CheckForUpdatesResponse response = new CheckForUpdatesResponse();
				List<SoftwareUpdateFile> updates = new List<SoftwareUpdateFile>();
				if (bundles != null && bundles.Length > 0)
				{
					foreach (WsCheckFor.SoftwareUpdateBundle bundle in bundles)
					{
						foreach (WsCheckFor.SoftwareUpdate su in bundle.SoftwareUpdate)
						{
							SoftwareUpdateFile suf = new SoftwareUpdateFile(bundle.Name, su);
							SoftwareUpdateReference suRef = new SoftwareUpdateReference(suf, su);
							lock (_sharedSyncRoot)
							{
								// Dictionary.Add throws on a duplicate key. The general catch then
								// returns an error response, and the cache keeps the entries added
								// before the duplicate.
								_latestUpdates.Add(GetUpdateKey(su), suRef);
							}
							OnMessage("Received update :" + suf.FriendlyName);
							updates.Add(suf);
						}
					}
					// Updates and Feeds are assigned only when the response has at least one
					// update or feed.
					response.Updates = updates.ToArray();
				}
				List<Attribute> attr = new List<Attribute>();

				if(feedAttributes != null && feedAttributes.Length > 0)
				{


					foreach (WsCheckFor.Attribute attribute in feedAttributes)
					{
						Attribute a = new Attribute();


						a.Key = attribute.Key;
						a.Value = attribute.Value;
						OnMessage("Received feed :" + a.Key);

						attr.Add(a);


					}

					response.Feeds = attr.ToArray();
				}
				OnMessage("Processed response...");
				return response;
			}
			// Exceptions that may be thrown on Web Service call:
			// - Web Service internal exceptions
			// - SoapHttpClientProtocol.CheckForAndHandleProtocolErrors()
			//   - Protocol errors (raises SoapException and WebException)
			// - SoapHttpClientProtocol.Invoke()
			//   - Web response returned null
			//   - Deserialization of XML response fails
			catch (SoapException ex)
			{
				// SoapException: Contains web services faults and deseralization errors
				OnMessage("Check unsuccessful: " + ex.Message);
				// Each failure returns a response that wraps the exception. The three catches
				// differ only in the exception type they pass on.
				return new CheckForUpdatesResponse(ex);
			}
			catch (WebException ex)
			{
				// WebException: Contains non-SOAP faults like HTTP errors such as 401
				OnMessage("Check unsuccessful: " + ex.Message);
				return new CheckForUpdatesResponse(ex);
			}
			catch (Exception ex)
			{
				OnMessage("Check unsuccessful: " + ex.Message);
				return new CheckForUpdatesResponse(ex);
			}
		}

		/// <summary>
		/// Maps a client-side update back to the web service object from the last check by
		/// rebuilding its key. It throws when that check did not return the update, or when a later
		/// check replaced the cache without it.
		/// </summary>
		private WsCheckFor.SoftwareUpdate ResolveSoftwareUpdate(ISoftwareUpdate update)
		{
			SoftwareUpdateReference su = null;
			lock (_sharedSyncRoot)
			{
				if (_latestUpdates != null)
				{
					_latestUpdates.TryGetValue(GetUpdateKey(update), out su);
				}
			}
			if (su == null)
			{
				throw new Exception("Software update specified can not be found in cached list of updates.");
			}
			return su.WsInstance;
		}

		private IWebProxy GetProxy()
		{
			// Returns null when no proxy is wanted or when no system default proxy exists.
			if (UseProxy == false)
				return null;

			IWebProxy proxy = null;
			if (UseDefaultProxy == false)
			{
				// Uses ProxyAddress, with local addresses bypassing the proxy.
				proxy = new WebProxy(ProxyAddress, true);
			}
			else
			{
				proxy = WebRequest.DefaultWebProxy;
				if (proxy == null)
				{
					return null;
				}
			}
			// Chooses between the logged-on user's credentials and the configured user name,
			// password and domain.
			if (UseDefaultProxyCredentials == true)
			{
				proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			else
			{
				proxy.Credentials = new NetworkCredential(ProxyCredentialUsername, ProxyCredentialPassword, ProxyCredentialDomain);
			}
			return proxy;
		}

		private string GetUpdateKey(ISoftwareUpdate update)
		{
			if (update == null)
			{
				return string.Empty;
			}
			// Concatenates the ids with no separator, so A, 12 and 3 give A123. The other overload
			// must build the same string for cache lookups to match.
			return string.Format("{0}{1}{2}", update.ProductId, update.VersionId, update.UpdateId);
		}

		private string GetUpdateKey(WsCheckFor.SoftwareUpdate update)
		{
			// Web service counterpart of the key above, used when the cache is filled.
			return string.Format("{0}{1}{2}", update.ProductID, update.VersionID, update.UpdateID);
		}

		#endregion

		#region Event Helpers

		[ComVisible(false)]
		protected virtual void OnDownloadCompleted(int requestId, bool success, string message)
		{
			// Does nothing without subscribers. Otherwise it looks up the update for the id, which
			// must still be in _downloads, and raises the event directly or through Invoke on the
			// handle's thread.
			if (_downloadCompletedEvent != null)
			{
				ISoftwareUpdate update = null;
				lock (_sharedSyncRoot)
				{
					update = this._downloads[requestId].Instance;
				}
				if (!InvokeRequired)
				{
					_downloadCompletedEvent(requestId, update, success, message);
				}
				else
				{
					this.Invoke(_downloadCompletedEvent, requestId, update, success, message);
				}
			}
		}

		[ComVisible(false)]
		protected virtual void OnProgressUpdated(int requestId, int progress, int bytesReceived)
		{
			if (_progressUpdatedEvent != null)
			{
				ISoftwareUpdate update = null;
				lock (_sharedSyncRoot)
				{
					update = this._downloads[requestId].Instance;
				}
				// A handler can set this through the ref parameter to cancel the download. Through
				// Invoke, the value comes back in the argument array.
				bool cancelDownload = false;
				if (!InvokeRequired)
				{
					_progressUpdatedEvent(requestId, update, progress, bytesReceived, ref cancelDownload);
				}
				else
				{
					object[] args = new object[] { requestId, update, progress, bytesReceived, cancelDownload };
					this.Invoke(_progressUpdatedEvent, args);
					cancelDownload = (bool)args[4];
				}
				// Cancelling happens after the handler returns, through CancelDownload, so it
				// works the same whether the handler ran directly or through Invoke.
				if (cancelDownload)
				{
					this.CancelDownload(requestId);
				}
			}
		}

		/// <summary>
		/// Raises LogMessage with an empty string on the calling thread, without the subscriber
		/// check or the Invoke path of the string overload.
		/// </summary>
		[ComVisible(false)]
		protected virtual void OnMessage()
		{
			// When the event is invoked, it may have run on a different thread and therefore it is the sepecific implementation's 
			// responsibility to implement the correct synchronisation ie. Invoke() etc.
			this._logMessageEvent(string.Empty);
		}

		[ComVisible(false)]
		protected virtual void OnMessage(string logMessage)
		{
			// Messages are dropped while no one subscribes; otherwise they are delivered on the
			// handle's thread.
			if (_logMessageEvent != null)
			{
				// When the event is invoked, it may have run on a different thread and therefore it is the sepecific implementation's 
				// responsibility to implement the correct synchronisation ie. Invoke() etc.
				if (!InvokeRequired)
				{
					_logMessageEvent(logMessage);
				}
				else
				{
					this.Invoke(_logMessageEvent, logMessage);
				}
			}
		}

		#endregion

		#endregion

	}
}
