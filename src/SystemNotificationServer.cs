/*
 * Hosts the notification service over .NET Remoting and builds its interceptors.
 * SystemNotificationServer.Start reads the URI, registration name and port through a lazily
 * created RemotingHelper, logs the configuration service's URI, enables the proxy, registers
 * SystemNotificationRemoteProxy as a single-call well-known type, and then reads the helper's
 * server channel, which creates and registers it. The static IsEnabled flag is the state the two
 * classes share: Start sets it before registration, Stop clears it, and the proxy constructor
 * refuses to run while it is false. Each proxy member gets a SystemNotification from
 * SystemNotificationFactory with the caller's credentials, forwards the call and disposes the
 * instance. InterceptorHelper resolves the configured interceptor type once under a lock and
 * creates a new instance on every call, or a plain SystemNotificationInterceptor when no class
 * name is configured.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl {
	#region SystemNotificationServer class

	/// <summary>
	/// Exposes the SystemNotification object as a remote object that can be activated 
	/// via remoting. Starting this class also RUNS this class in the plant server environment
	/// Instances can be created from multiple threads.
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	public sealed class SystemNotificationServer : IRemoteServer {

		#region Variables
		/// <summary>
		/// The thread that called Start. In server mode Start blocks on it, and Stop aborts it if
		/// it is still alive.
		/// </summary>
		private Thread _runningThread = null;
		private IChannel _remotingChannel = null;
		/// <summary>
		/// When true, a successful Start does not return but blocks its calling thread until that
		/// thread is aborted.
		/// </summary>
		private bool _enableServerMode = false;
		private bool _isRunning = false;
		private RemotingHelper _remotingHelper = null;
		#endregion Variables


		#region Properties


		/// <summary>
		/// Created on first use. The port, host, name and channel it loads are then cached in this
		/// one helper for the life of the server object.
		/// </summary>
		private RemotingHelper RemotingHelper {
			get {
				if (_remotingHelper == null)
					_remotingHelper = new RemotingHelper();
				return _remotingHelper;
			}
		}

		#endregion Properties

		#region IRemoteServer Members


		/// <summary>
		/// Passes initData to OnReinit on a factory instance obtained with null credentials, then
		/// disposes that instance.
		/// </summary>
		public void Reinitialize(object initData) {

			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(null)) {
				systemNotification.OnReinit(initData);
			}
		}

		public bool EnableServerMode {
			get {
				return _enableServerMode;
			}
			set {
				_enableServerMode = value;
			}
		}

		public bool IsRunning {
			get {
				return _isRunning;
			}
			// Set only by Start and Stop: true after a successful start, false after a failed
			// start, an abort or a stop.
			private set {
				_isRunning = value;
			}
		}

		public string ServiceName {
			get {
				return "SystemNotification";
			}
		}

		/// <summary>
		/// Returns the factory's information as it is, not the endpoint values that the proxy's
		/// GetInstanceInformation assembles.
		/// </summary>
		public InstanceInformation GetInstanceInformation() {
			return SystemNotificationFactory.GetInstanceInformation();
		}

		public string ImplementationAssemblyName {
			get {
				return "BrariVan.Core.SystemNotification.SystemNotificationImpl.dll";
			}
		}

		/// <summary>
		/// Order matters here. The proxy is enabled before its type is registered, and the channel,
		/// which opens the port, is registered only after that. Calls that arrive as soon as the
		/// port opens therefore find an enabled proxy.
		/// </summary>
		public void Start() {
			int remotingPort = 0;
			string remotingRegistrationName = "N/A";
			// Placeholders, so the error message still has a value if reading the configuration
			// fails before these are assigned.
			string remoteURI = "N/A";

			// Recorded so that Stop can abort this thread and server mode can block on it.
			_runningThread = Thread.CurrentThread;
			try {
				// Reading the URI first loads the channel type, host, port and registration name
				// from the deployment spec. A configuration error thrown here reaches the general
				// catch, which ends the process.
				remoteURI = RemotingHelper.GetRemoteURI();
				remotingRegistrationName = RemotingHelper.RemotingRegistrationName;
				remotingPort = RemotingHelper.RemotingPort;
				if (remotingPort <= 0) {
					throw new SystemNotificationException(ErrorCode.InvalidConfigurationValue, "Port Number = " + remotingPort);
				}

				string message = string.Format("*** Starting SystemNotification Service with URI = {0}", remoteURI);
				ConfigurationLog.Info(message);
				// Check Configuration Service...
				using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance()) {
					string serviceURI = configuration.GetInstanceInformation().Uri;
					Log.InfoForce(SystemNotification.ServiceLoggingCategory, string.Format("{0} accessing Configuration Service at {1}", message, serviceURI));
				}


				// Must come before the channel opens, because the proxy constructor throws a
				// SocketException while IsEnabled is false.
				SystemNotificationRemoteProxy.IsEnabled = true;
				// SingleCall creates a new proxy object for every incoming call, so per-proxy
				// caches such as _instanceInfo and _remotingHelper last for one call only.
				System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(SystemNotificationRemoteProxy), remotingRegistrationName, WellKnownObjectMode.SingleCall);
				// The getter either reuses an already registered channel with the same name or
				// creates one, turns custom errors off and registers it. Reading it here is what
				// starts listening on the port.
				_remotingChannel = RemotingHelper.RemotingServerChannel;

				// OnRegister runs only after the well-known type and the channel are both
				// registered.
				using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(null)) {
					systemNotification.OnRegister();
				}

				message = "*** Successfully started SystemNotification Service";
				ConfigurationLog.Info(message);
				IsRunning = true;
				if (EnableServerMode) {
					// Joining the current thread cannot finish on its own, so this call blocks
					// until the thread is aborted. Stop does that, and the abort lands in the
					// ThreadAbortException handler below.
					_runningThread.Join();
				}
			}
			catch (ThreadAbortException) {
				IsRunning = false;
				_runningThread = null;
				// Only the helper's cached reference is dropped. The channel stays registered with
				// ChannelServices, so a later read of the property finds it by name and reuses it.
				RemotingHelper.RemotingServerChannel = null;
				ConfigurationLog.Info("*** WARNING! Exiting SystemNotification server loop!");
			}
			catch (Exception ex) {
				// On any other failure, the error is logged with whatever URI was read and the
				// process exits with code -1, so Start does not return to its caller.
				IsRunning = false;
				RemotingHelper.RemotingServerChannel = null;
				string msg = string.Format("Could not start SystemNotification Service with URI = {0}", remoteURI);
				ConfigurationLog.Error(ex, msg);
				// After logging the error, we'll try to exit the application
				Environment.Exit(-1);
			}
		}
		/// <summary>
		/// Stops this instance, releases resources, nullifies variables, stops the thread.
		/// </summary>
		public void Stop() {
			// Cleared first, so IsRunning is false even when the release below throws.
			IsRunning = false;
			try {
				// Any exception from OnRelease or from disabling the proxy is swallowed, so that
				// the logging, the channel reset and the thread abort below still run.
				using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(null)) {
					systemNotification.OnRelease();
				}
				SystemNotificationRemoteProxy.IsEnabled = false;
			}
			catch { }

			{
				string msg = "*** Stopped SystemNotification Service.";
				ConfigurationLog.Info(msg);
				Log.InfoForce(SystemNotification.ServiceLoggingCategory, msg);

				// Drops the helper's reference without unregistering the channel. A later Start
				// finds the registered channel by its port-based name and reuses it.
				RemotingHelper.RemotingServerChannel = null;
				// Unless we are here because of thread abort exception we need to abort thread separately.
				if (_runningThread != null && _runningThread.IsAlive) {
					// Wakes a thread blocked in Start's Join by raising ThreadAbortException in
					// it. That thread then runs Start's abort handler, which also clears IsRunning
					// and the channel reference.
					_runningThread.Abort();
					_runningThread = null;
				}
			}
		}

		#endregion
	}
	#endregion SystemNotificationServer class

	#region class SystemNotificationRemoteProxy : MarshalByRefObject, ISystemNotification, IDisposable
	/// <summary>
	/// Remote proxy for SystemNotification. Serves as a remoting boundary between client-side of SystemNotification and 
	/// SystemNotificationImpl. Can also hold additional services not available to our clients and used by
	/// OTHER impl modules. In our case, it's mostly for reporting server-side stuff, but NOT for propagating
	/// classes from other impl modules. Exposes 
	/// the SystemNotificationImpl object as a remote object that can be activated 
	/// via remoting.
	/// Instances can be created from multiple threads.
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	internal sealed class SystemNotificationRemoteProxy : MarshalByRefObject
					, ISystemNotificationSecureDelegator, IDisposable {

		#region Variables
		/// <summary>
		/// Static, so it is shared by every proxy instance. It is written by the server's Start and
		/// Stop and read in the constructor.
		/// </summary>
		private static bool _isEnabled = false;
		private RemotingHelper _remotingHelper = null;
		private InstanceInformation _instanceInfo = null;
		#endregion Variables

		#region Properties
		public static bool IsEnabled {
			get {
				return _isEnabled;
			}
			set {
				_isEnabled = value;
			}
		}

		/// <summary>
		/// Each proxy builds its own helper. With SingleCall activation its host, port and name are
		/// read again on every call, while the deployment spec and channel type stay cached in
		/// RemotingHelper's static fields.
		/// </summary>
		private RemotingHelper RemotingHelper {
			get {
				if (_remotingHelper != null)
					return _remotingHelper;
				_remotingHelper = new RemotingHelper();
				return _remotingHelper;
			}
		}

		/// <summary>
		/// Writes affect only this proxy's helper. An empty host is stored as null, so the next
		/// read falls back to the deployment spec or the machine name.
		/// </summary>
		public string Host {
			get {
				return RemotingHelper.RemotingHost;
			}
			set {
				RemotingHelper.RemotingHost = value;
			}
		}

		/// <summary>
		/// A port of zero or less set here is not kept: the next read loads the port from the
		/// deployment spec again and throws if that value is not positive.
		/// </summary>
		public int Port {
			get {
				return RemotingHelper.RemotingPort;
			}
			set {
				RemotingHelper.RemotingPort = value;
			}
		}

		#endregion Properties

		#region Constructors
		/// <summary>
		/// Rejects activation while the service is disabled and reports the configured port as the
		/// socket error code. If the port itself is invalid, the configuration exception is thrown
		/// instead.
		/// </summary>
		public SystemNotificationRemoteProxy() {
			if (false == IsEnabled) {
				throw new System.Net.Sockets.SocketException(RemotingHelper.RemotingPort);
			}
		}
		#endregion Constructors

		#region IRemoteServerProxy Members

		/// <summary>
		/// Built on first request and cached until OnDispose. The URI, machine name, port and
		/// registration name come from the helper, and the class name and assembly version come
		/// from the factory's information. The URI uses the local machine name rather than the
		/// configured host.
		/// </summary>
		public InstanceInformation GetInstanceInformation() {
			if (_instanceInfo != null)
				return _instanceInfo;
			InstanceInformation implementationInfo = SystemNotificationFactory.GetInstanceInformation();
			_instanceInfo = new InstanceInformation("N/A", "SystemNotification", "Service"
				, RemotingHelper.GetLocalURI(), Environment.MachineName
				, RemotingHelper.RemotingPort.ToString(), RemotingHelper.RemotingRegistrationName
				, implementationInfo.ImplementationClassName, ComponentInstanceType.Remoting.ToString()
				, implementationInfo.ImplementationAssemblyVersion);
			return _instanceInfo;
		}

		#endregion IRemoteServerProxy Members

		#region ISystemNotification Members
		/// <summary>
		/// Answers from a fresh factory instance, not from the server's IsRunning flag.
		/// </summary>
		public bool IsRunning {
			get {
				using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(null)) {
					return systemNotification.IsRunning;
				}
			}
		}

		/// <summary>
		/// Every forwarding member from here on follows one pattern: get an instance for the
		/// caller's credentials, call the method of the same name, and dispose the instance. A
		/// result is kept in a local and returned after disposal, and exceptions reach the remote
		/// caller after the instance is disposed.
		/// </summary>
		public int SendNotification(SecurityCredentials credentials
			, NotificationEngineType engineType
			, BrariVan.Core.BOM.Notification.Message message) {
			int result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.SendNotification(engineType, message);
			}
			return result;
		}

		public int SendNotification(SecurityCredentials credentials
			, string engineName
			, BrariVan.Core.BOM.Notification.Message message) {
			int result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.SendNotification(engineName, message);
			}
			return result;
		}

		public int ScheduleNotification(SecurityCredentials credentials
			, string engineName
			, BrariVan.Core.BOM.Notification.Message message
			, DateTime scheduledDate) {
			int result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.ScheduleNotification(engineName, message, scheduledDate);
			}
			return result;
		}

		public int ScheduleNotification(SecurityCredentials credentials
			, NotificationEngineType engineType
			, BrariVan.Core.BOM.Notification.Message message
			, DateTime scheduledDate) {
			int result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.ScheduleNotification(engineType, message, scheduledDate);
			}
			return result;
		}

		public void SendQueuedNotification(SecurityCredentials credentials
			, NotificationEngineType engineType
			, BrariVan.Core.BOM.Notification.QueuedMessage queuedMessage) {
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				systemNotification.SendQueuedNotification(engineType, queuedMessage);
			}
		}

		public void SendQueuedNotification(SecurityCredentials credentials
			, string engineName
			, BrariVan.Core.BOM.Notification.QueuedMessage queuedMessage) {
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				systemNotification.SendQueuedNotification(engineName, queuedMessage);
			}
		}

		public bool SendClientSideMapiMailMessage(SecurityCredentials credentials
			, BrariVan.Core.BOM.Notification.Message message, string mapiProfileName
			, string mapiProfilePassword) {
			bool result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.SendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
			}
			return result;
		}

		public void ValidateMessage(SecurityCredentials credentials
			, NotificationEngineType engineType
			, BrariVan.Core.BOM.Notification.Message message) {
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				systemNotification.ValidateMessage(engineType, message);
			}
		}

		public void ValidateMessage(SecurityCredentials credentials
			, string engineName
			, BrariVan.Core.BOM.Notification.Message message) {
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				systemNotification.ValidateMessage(engineName, message);
			}
		}

		public bool IsValidMessage(SecurityCredentials credentials
			, NotificationEngineType engineType
			, BrariVan.Core.BOM.Notification.Message message) {
			bool result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.IsValidMessage(engineType, message);
			}
			return result;
		}

		public bool IsValidMessage(SecurityCredentials credentials
			, string engineName
			, BrariVan.Core.BOM.Notification.Message message) {
			bool result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.IsValidMessage(engineName, message);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.Message
			GetNotificationMessage(SecurityCredentials credentials
				, int messageId) {
			BrariVan.Core.BOM.Notification.Message result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.GetNotificationMessage(messageId);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.Template GetTemplate(SecurityCredentials credentials
			, DBSession session
			, string templateName
			, int recipientType) {
			BrariVan.Core.BOM.Notification.Template result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.GetTemplate(session, templateName, recipientType);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementGroupInfoCollection
			FindAllContentElementGroupInfos(SecurityCredentials credentials
					, DBSession session) {
			BrariVan.Core.BOM.Notification.ContentElementGroupInfoCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindAllContentElementGroupInfos(session);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementCollection
			FindAllContentElements(SecurityCredentials credentials
			, DBSession session) {
			BrariVan.Core.BOM.Notification.ContentElementCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindAllContentElements(session);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementInfoCollection
			FindContentElementInfosAvailableForSubject(SecurityCredentials credentials
				, DBSession session) {
			BrariVan.Core.BOM.Notification.ContentElementInfoCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindContentElementInfosAvailableForSubject(session);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementInfoCollection
			FindContentElementInfosAvailableForSubjectByGroup(SecurityCredentials credentials
			, DBSession session, int contentElementGroupId) {
			BrariVan.Core.BOM.Notification.ContentElementInfoCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindContentElementInfosAvailableForSubjectByGroup(session
						, contentElementGroupId);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementInfoCollection
			FindContentElementInfosAvailableForBody(SecurityCredentials credentials
			, DBSession session) {
			BrariVan.Core.BOM.Notification.ContentElementInfoCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindContentElementInfosAvailableForBody(session);
			}
			return result;
		}

		public BrariVan.Core.BOM.Notification.ContentElementInfoCollection
			FindContentElementInfosAvailableForBodyByGroup(SecurityCredentials credentials
						, DBSession session, int contentElementGroupId) {
			BrariVan.Core.BOM.Notification.ContentElementInfoCollection result;
			using (SystemNotification systemNotification = SystemNotificationFactory.GetInstance(credentials)) {
				result = systemNotification.FindContentElementInfosAvailableForBodyByGroup(session
										, contentElementGroupId);
			}
			return result;
		}
		#endregion ISystemNotification Members

		#region IAPICApplication Members

		/// <summary>
		/// Only clears the cached instance information and helper through OnDispose. The other
		/// lifecycle hooks do nothing in the proxy.
		/// </summary>
		public void Dispose() {
			OnDispose();
		}

		public void OnInit(object initData) { /* NOOP */}
		public void OnReinit(object initData) { /* NOOP */ }
		public void OnRegister() {  /* NOOP */ }
		public void OnDispose() {
			_instanceInfo = null;
			_remotingHelper = null;
		}
		public void OnRelease() {  /* NOOP */ }
		#endregion IAPICApplication Members
	}
	#endregion class SystemNotificationRemoteProxy : MarshalByRefObject, ISystemNotification, IDisposable
}

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl {
	#region class InterceptorHelper
	/// <summary>
	/// Builds custom interceptor instances from configuration values. If the interceptor class
	/// is blank or not specified, it returns a default interceptor class.
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	internal static class InterceptorHelper {
		/// <summary>
		/// Ensures that only one thread at a time reads the configuration and resolves the type.
		/// </summary>
		private static Object _interceptorCreationLock = new Object();
		private static Type _interceptorClassReflectedType = null;
		/// <summary>
		/// Volatile, so a thread that sees true outside the lock also sees the type that was stored
		/// before the flag was set.
		/// </summary>
		private static volatile bool _interceptorClassInitialized = false;

		/// <summary>
		/// Example: with an empty InterceptorClass, the type stays null, the flag becomes true, and
		/// every call returns a new SystemNotificationInterceptor. With a name that Type.GetType
		/// cannot resolve, the call throws, the flag stays false, and the next call tries again.
		/// </summary>
		public static SystemNotificationInterceptor GetInterceptorInstance() {
			SystemNotificationInterceptor result = null;

			if (_interceptorClassInitialized == false) {
				lock (_interceptorCreationLock) {
					if (_interceptorClassInitialized == false) {
						try {
							string interceptorClassName = SystemNotification.ConfigurationManager.DeploymentSpec.InterceptorClass;
							if (ValueUtility.IsNotEmptyOrNullString(interceptorClassName)) {
								// This overload returns null when the type is not found. Without
								// an assembly-qualified name it searches only the calling assembly
								// and mscorlib.
								_interceptorClassReflectedType = Type.GetType(interceptorClassName);
								if (_interceptorClassReflectedType == null) {
									throw new SystemNotificationException(ErrorCode.ComponentInitializationError, "Service Interceptor type: " + interceptorClassName);
								}
							}
							// Set once the type is resolved, so no thread takes the default in its
							// place and a failed resolution is tried again on the next call.
							_interceptorClassInitialized = true;
						}
						catch (BaseException) {
							// A BaseException passes through unchanged. Any other exception is
							// wrapped as a component initialization error for the interceptor.
							throw;
						}
						catch (Exception exception) {
							throw new SystemNotificationException(exception, ErrorCode.ComponentInitializationError, "Service Interceptor");
						}
					}
				} // lock
			} // if (_interceptorClassInitialized == false)

			if (_interceptorClassReflectedType != null) {
				// Creates a new instance on every call. This needs a public parameterless
				// constructor, and the cast fails unless the type is or derives from
				// SystemNotificationInterceptor.
				result = (SystemNotificationInterceptor) Activator.CreateInstance(_interceptorClassReflectedType);
			} else {
				result = new SystemNotificationInterceptor();
			}
			return result;
		}
	}
	#endregion class InterceptorHelper
}
