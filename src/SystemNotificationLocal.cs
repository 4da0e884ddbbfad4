/*
 * Wraps a notification service implementation for in-process use. Each public operation is timed
 * through the trace log, bracketed by optional observer hooks and forwarded to an interceptor, and
 * any exception that is not a framework one is rewrapped as SystemNotificationException. OnInit
 * must run before any operation: it stores the credentials, obtains an implementation instance
 * through a creation strategy that is resolved once from configuration and shared by all wrappers,
 * wraps that instance in a SystemNotificationSecure delegator and attaches the delegator to a
 * freshly obtained interceptor. Static state, guarded by one shared lock, caches the
 * implementation class name, the strategy and the instance information across instances. OnDispose
 * and OnRelease pass the lifecycle on to the interceptor and log failures as warnings instead of
 * throwing.
 */
using System;
using System.Diagnostics;

using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.DAO.Notification;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using Stopwatch = BrariVan.Utility.Common.Stopwatch;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    /// <summary>
    /// Marked so that a debugger with Just My Code enabled steps over its members. Each instance
    /// holds its own credentials and interceptor, while the static fields below are shared by every
    /// instance in the process.
    /// </summary>
    [DebuggerNonUserCode]
	public sealed class SystemNotificationLocal : SystemNotification
	{
        #region Static Variables
        /// <summary>
        /// Single lock shared by all instances. It serializes strategy resolution, singleton
        /// reinitialization and the interceptor's register, dispose and release calls.
        /// </summary>
        private static object ObjectLock = new object();
        /// <summary>
        /// Set once from the deployment spec, by the call that resolves the creation strategy. It
        /// is passed to the strategy's GetInstance and reported in the instance information.
        /// </summary>
        private static string ImplementationClassName;
		/// <summary>
		/// Built on the first GetInstanceInformation call of any instance and returned unchanged
		/// afterwards, so a later Port change is not reflected in it.
		/// </summary>
		private static InstanceInformation InstanceInfo;
		/// <summary>
		/// Built from configuration once per process and then reused by every wrapper to obtain
		/// implementation instances.
		/// </summary>
		private static IInstanceCreationStrategy CreationStrategy;
		/// <summary>
		/// Flag for the double-checked lock in GetImplementationInstance. It stays false if
		/// resolution throws, so the next initialization tries again.
		/// </summary>
		private static bool IsCreationStrategyInitialized;
		/// <summary>
		/// Kept so that instances fetched after the first call, which skip the configuration read,
		/// still get the configured strategy type stamped on them.
		/// </summary>
		private static InstanceCreationStrategyType ConfiguredCreationStrategyType;
		/// <summary>
		/// These two static flags let OnDispose and OnRelease warn only once per run of consecutive
		/// failures, and a successful call sets the flag back to true. For example, three failing
		/// disposes in a row produce one warning, and a success followed by a failure produces
		/// another.
		/// </summary>
		private static bool _logOnDisposeError = true;
		private static bool _logOnReleaseError = true;
        #endregion

        #region Instance Variables
        /// <summary>
        /// Guards Dispose(bool), so the remoting helper cleanup and OnDispose run once per instance
        /// even if Dispose is called repeatedly.
        /// </summary>
        private bool _disposed;
		/// <summary>
		/// Credentials received by OnInit. They initialize the interceptor and any implementation
		/// instance this wrapper initializes, and OnReinit reuses them.
		/// </summary>
		private SecurityCredentials _credentials;
        /// <summary>
        /// Every public operation forwards here. It is null before OnInit and again after
        /// OnDispose.
        /// </summary>
        private SystemNotificationInterceptor _interceptor;
        private RemotingHelper _remotingHelper;
        /// <summary>
        /// Optional hook object; when it is null the Pre and Post callbacks are skipped.
        /// </summary>
        private AbstractSystemNotificationObserver _observer;
        /// <summary>
        /// Cached version string of the assembly containing this class, filled on first use.
        /// </summary>
        private string _implementationAssemblyVersion;
        #endregion

        #region Generated Properties
        /// <summary>
        /// Created lazily on first access, including after Dispose has cleared it, so reading Port
        /// or the instance information on a disposed wrapper creates a new helper.
        /// </summary>
        private RemotingHelper RemotingHelper
        {
            get
			{
                if (_remotingHelper == null)
                {
                    _remotingHelper = new RemotingHelper();
                };
				return _remotingHelper;
			}
        }


        public override AbstractSystemNotificationObserver Observer
        {
            get { return _observer; }
            set { _observer = value; }
        }

        /// <summary>
        /// Always reports the local machine name; assigned values are discarded.
        /// </summary>
        public override string Host
        {
            get { return System.Environment.MachineName; }
            set { ; }
        }

		/// <summary>
		/// Reads and writes the port held by the remoting helper, creating the helper if needed.
		/// </summary>
		public override int Port
		{
			get { return RemotingHelper.RemotingPort; }
			set { RemotingHelper.RemotingPort = value; }
		}


        /// <summary>
        /// The first call from any instance builds the shared record from the remoting helper's
        /// local URI, port and registration name, the implementation class name and this assembly's
        /// version. ImplementationClassName is still null at that point if no instance has been
        /// initialized yet.
        /// </summary>
        public override InstanceInformation GetInstanceInformation()
        {
            if (InstanceInfo == null)
            {
                InstanceInfo = new InstanceInformation("N/A",
                    "SystemNotification", "Service",
                    RemotingHelper.GetLocalURI(),
                    System.Environment.MachineName,
                    RemotingHelper.RemotingPort.ToString(),
                    RemotingHelper.RemotingRegistrationName,
                    ImplementationClassName,
                    ComponentInstanceType.Hosted.ToString(),
                    ImplementationAssemblyVersion);
            }
            return InstanceInfo;
        }

        private string ImplementationAssemblyVersion
        {
            get
            {
                if (_implementationAssemblyVersion == null)
                {
                    _implementationAssemblyVersion = BrariVan.Utility.Common.SystemUtility.GetAssemblyVersionAsString(this);
                }

                return _implementationAssemblyVersion;
            }
        }

        /// <summary>
        /// Reports true unconditionally; no state is checked.
        /// </summary>
        public override bool IsRunning
        {
            get { return true; }
        }

        #endregion Generated Properties

        #region Constructors

        /// <summary>
        /// No work is done here; the wrapper cannot forward operations until the framework calls
        /// OnInit with credentials.
        /// </summary>
        public SystemNotificationLocal()
		{ }


		/// <summary>
		/// Runs only if Dispose was not called. It passes false, so the remoting helper is not
		/// touched, though OnDispose still runs.
		/// </summary>
		~SystemNotificationLocal()
		{
			Dispose(false);
		}

        #endregion
        #region Generated Methods

        #region SendNotification Methods
        /// <summary>
        /// Every operation follows the same sequence: start a trace timer, call the observer's Pre
        /// hook, forward to the interceptor, call the Post hook, then stop the trace. If the
        /// interceptor or a hook throws, the Post hook and TraceOut are skipped. Observer is read
        /// separately for each hook, so if it is cleared mid-call, a Pre hook can run without its
        /// matching Post hook.
        /// </summary>
        public override int SendNotification(NotificationEngineType engineType, Message message)
        {
            int messageId;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if(Observer != null)
                {
                    Observer.PreSendNotification(engineType, message);
                }
                // The message id returned by the interceptor becomes the method's result
                // unchanged.
                messageId = _interceptor.SendNotification(engineType, message);
                if (Observer != null)
                {
                    Observer.PostSendNotification(engineType, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                // Rethrown with a bare throw so the original stack trace is kept and framework
                // exceptions are not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, whether raised inside the interceptor or the observer, is
                // turned into a SystemNotificationException built from the original exception.
                throw new SystemNotificationException(e);
            }

            return messageId;
        }

        /// <summary>
        /// Same sequence as the engine-type overload, but the engine is selected by name instead of
        /// by the enum.
        /// </summary>
        public override int SendNotification(string engineName, Message message)
        {
            int messageId;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if(Observer != null)
                {
                    Observer.PreSendNotification(engineName, message);
                }
                messageId = _interceptor.SendNotification(engineName, message);
                if (Observer != null)
                {
                    Observer.PostSendNotification(engineName, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return messageId;
        }

        /// <summary>
        /// The scheduled date is passed unchanged to both hooks and to the interceptor, and the
        /// returned id comes from the interceptor.
        /// </summary>
        public override int ScheduleNotification(string engineName, Message message, DateTime scheduledDate)
        {
            int messageId;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreScheduleNotification(engineName, message, scheduledDate);
                }
                messageId = _interceptor.ScheduleNotification(engineName, message, scheduledDate);
                if (Observer != null)
                {
                    Observer.PostScheduleNotification(engineName, message, scheduledDate);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return messageId;
        }

        /// <summary>
        /// Enum-based counterpart of the by-name scheduling call, with identical hook and exception
        /// handling.
        /// </summary>
        public override int ScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
            int messageId;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreScheduleNotification(engineType, message, scheduledDate);
                }
                messageId = _interceptor.ScheduleNotification(engineType, message, scheduledDate);
                if (Observer != null)
                {
                    Observer.PostScheduleNotification(engineType, message, scheduledDate);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return messageId;
        }

        /// <summary>
        /// Returns nothing, so success shows only as the absence of an exception from the
        /// interceptor or the hooks.
        /// </summary>
        public override void SendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreSendQueuedNotification(engineType, queuedMessage);
                }
                _interceptor.SendQueuedNotification(engineType, queuedMessage);
                if (Observer != null)
                {
                    Observer.PostSendQueuedNotification(engineType, queuedMessage);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }
        }

        /// <summary>
        /// By-name variant of the queued send, with the same trace, hook and wrapping steps.
        /// </summary>
        public override void SendQueuedNotification(string engineName, QueuedMessage queuedMessage)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreSendQueuedNotification(engineName, queuedMessage);
                }
                _interceptor.SendQueuedNotification(engineName, queuedMessage);
                if (Observer != null)
                {
                    Observer.PostSendQueuedNotification(engineName, queuedMessage);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }
        }

        /// <summary>
        /// The MAPI profile name and password are passed as given to both observer hooks and to the
        /// interceptor, and the boolean result is the interceptor's.
        /// </summary>
        public override bool SendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword)
        {
            bool bResult;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreSendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
                }
                bResult = _interceptor.SendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
                if (Observer != null)
                {
                    Observer.PostSendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return bResult;
        }

        #endregion SendNotification Methods

        #region Message Validation Methods

        /// <summary>
        /// Returns nothing; whatever the interceptor throws is passed on or wrapped exactly as in
        /// the send methods.
        /// </summary>
        public override void ValidateMessage(NotificationEngineType engineType, Message message)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreValidateMessage(engineType, message);
                }
                _interceptor.ValidateMessage(engineType, message);
                if (Observer != null)
                {
                    Observer.PostValidateMessage(engineType, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }
        }

        public override void ValidateMessage(string engineName, Message message)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreValidateMessage(engineName, message);
                }
                _interceptor.ValidateMessage(engineName, message);
                if (Observer != null)
                {
                    Observer.PostValidateMessage(engineName, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }
        }

        /// <summary>
        /// Returns the interceptor's verdict. An exception raised during the check is still
        /// rethrown or wrapped rather than turned into false.
        /// </summary>
        public override bool IsValidMessage(NotificationEngineType engineType, Message message)
        {
            bool bResult;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreIsValidMessage(engineType, message);
                }
                bResult = _interceptor.IsValidMessage(engineType, message);
                if (Observer != null)
                {
                    Observer.PostIsValidMessage(engineType, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return bResult;
        }

        public override bool IsValidMessage(string engineName, Message message)
        {
            bool bResult;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreIsValidMessage(engineName, message);
                }
                bResult = _interceptor.IsValidMessage(engineName, message);
                if (Observer != null)
                {
                    Observer.PostIsValidMessage(engineName, message);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return bResult;
        }

        #endregion Message Validation Methods

        #region Get Notification, Template Methods

        /// <summary>
        /// Looks up a message by id; the returned object comes straight from the interceptor.
        /// </summary>
        public override Message GetNotificationMessage(int messageId)
        {
            Message returnMessage;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreGetNotificationMessage(messageId);
                }
                returnMessage = _interceptor.GetNotificationMessage(messageId);
                if (Observer != null)
                {
                    Observer.PostGetNotificationMessage(messageId);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnMessage;
        }


        /// <summary>
        /// The caller's DBSession is forwarded to the hooks and the interceptor without being
        /// opened, closed or otherwise used here.
        /// </summary>
        public override Template GetTemplate(DBSession session, string templateName, int recipientType)
        {
            Template returnTemplate;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreGetTemplate(session, templateName, recipientType);
                }
                returnTemplate = _interceptor.GetTemplate(session, templateName, recipientType);
                if (Observer != null)
                {
                    Observer.PostGetTemplate(session, templateName, recipientType);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnTemplate;
        }

        /// <summary>
        /// The lookups below take only the session, or the session plus a group id, and return
        /// whatever collection the interceptor produces.
        /// </summary>
        public override ContentElementGroupInfoCollection FindAllContentElementGroupInfos(DBSession session)
        {
            ContentElementGroupInfoCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindAllContentElementGroupInfos(session);
                }
                returnCollection = _interceptor.FindAllContentElementGroupInfos(session);
                if (Observer != null)
                {
                    Observer.PostFindAllContentElementGroupInfos(session);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }


        public override ContentElementCollection FindAllContentElements(DBSession session)
        {
            ContentElementCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindAllContentElements(session);
                }
                returnCollection = _interceptor.FindAllContentElements(session);
                if (Observer != null)
                {
                    Observer.PostFindAllContentElements(session);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }


        public override ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session)
        {
            ContentElementInfoCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindContentElementInfosAvailableForSubject(session);
                }
                returnCollection = _interceptor.FindContentElementInfosAvailableForSubject(session);
                if (Observer != null)
                {
                    Observer.PostFindContentElementInfosAvailableForSubject(session);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }

        /// <summary>
        /// Group-filtered form of the subject lookup; the group id is passed through without any
        /// checks here.
        /// </summary>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
        {
            ContentElementInfoCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId);
                }
                returnCollection = _interceptor.FindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId);
                if (Observer != null)
                {
                    Observer.PostFindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }


        public override ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session)
        {
            ContentElementInfoCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindContentElementInfosAvailableForBody(session);
                }
                returnCollection = _interceptor.FindContentElementInfosAvailableForBody(session);
                if (Observer != null)
                {
                    Observer.PostFindContentElementInfosAvailableForBody(session);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }

        /// <summary>
        /// Body counterpart of the group-filtered subject lookup, with the group id passed through
        /// unchecked.
        /// </summary>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
        {
            ContentElementInfoCollection returnCollection;
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                {
                    Observer.PreFindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
                }
                returnCollection = _interceptor.FindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
                if (Observer != null)
                {
                    Observer.PostFindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
                }
                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }

            return returnCollection;
        }
        #endregion Get Notification, Template Methods

		#region Dispose Methods
        /// <summary>
        /// Routes through the shared Dispose(bool) path with managed cleanup enabled.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            // Take this object off the finalization queue
            // and prevent finalization code from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called with true from Dispose and with false from the finalizer.
        /// </summary>
        private void Dispose(bool disposeManagedResources)
        {
			// Make sure that Dispose doesn't get executed more than once.
			if (!_disposed)
			{
				// The remoting helper is released only on the explicit Dispose path, and the field
				// is cleared so that a later Port access builds a new helper.
				if (disposeManagedResources)
				{
					if (_remotingHelper != null)
					{
						_remotingHelper.Dispose();
						_remotingHelper = null;
					}
				}
				// Runs on both paths, so the interceptor is disposed and cleared, and the observer
				// detached, even when reached from the finalizer.
				OnDispose();
				// Set last, so that any later call to Dispose(bool) on this instance does nothing.
				_disposed = true;
			}
		}
        #endregion Dispose Methods

        #region Initialization Methods

        /// <summary>Inits the Notification Components with given credentials. Called from framework.</summary>
        public override void OnInit(object initData)
        {
            // The cast requires initData to be SecurityCredentials or null. Any other type throws
            // InvalidCastException before the try block, so that exception is not wrapped.
            _credentials = (SecurityCredentials)initData;
            try
            {
				// Failures that are not framework exceptions are reported with the
				// component-initialization error code and this component's name.
				InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e, ErrorCode.ComponentInitializationError, "SystemNotificationLocal");
            }
        }

        /// <summary>
        /// Only the singleton strategy is reinitialized here, because its instance is shared by all
        /// wrappers; with any other strategy this method does nothing. initData is not used; the
        /// credentials stored by OnInit are passed on instead. The lock keeps this from overlapping
        /// with first-time initialization in GetImplementationInstance.
        /// </summary>
        public override void OnReinit(object initData)
        {
			if(IsCreationStrategyInitialized && CreationStrategy is SingletonInstanceCreationStrategy)
			{
                lock (ObjectLock)
                {
                    SystemNotificationImpl impl = (SystemNotificationImpl)CreationStrategy.GetInstance(ImplementationClassName);
                    impl.OnReinit(_credentials);
                }
			}
        }

		/// <summary>
		/// Order matters here. The implementation instance is obtained and wrapped in the secure
		/// delegator first, then the interceptor is fetched and initialized with the credentials.
		/// Only then is the delegator attached, so the interceptor has both credentials and a
		/// target before an operation is forwarded to it.
		/// </summary>
		private void InitializeInterceptorInstance()
		{
			SystemNotificationImpl impl = GetImplementationInstance();
            ISystemNotificationSecureDelegator secureDelegator = new SystemNotificationSecure(impl);
			
			// Replaces any interceptor set by an earlier OnInit on this wrapper.
			_interceptor = InterceptorHelper.GetInterceptorInstance();
            _interceptor.OnInit(_credentials);
            _interceptor.SecureDelegator = secureDelegator;
		}

		/// <summary>
		/// Double-checked locking resolves the creation strategy once per process. With a singleton
		/// strategy, the first caller reads the deployment spec, builds the strategy, fetches the
		/// singleton, calls OnInit on it with its own credentials and then sets the flag; later
		/// callers skip the block, fetch the same instance at the bottom and do not initialize it
		/// again. With the always-create strategy, every call fetches a new instance and
		/// initializes it with the caller's credentials. With any other strategy, no fetched
		/// instance is initialized here.
		/// </summary>
		private SystemNotificationImpl GetImplementationInstance()
		{
			SystemNotificationImpl implementationInstance = null;
			// Read from configuration only by the call that resolves the strategy, which keeps it
			// in ConfiguredCreationStrategyType for every implementation instance.
			InstanceCreationStrategyType creationStrategyType = 0;

			if (!IsCreationStrategyInitialized)
			{
                lock (ObjectLock)
                {
                    // Checked again inside the lock because another thread may have finished
                    // resolution while this one waited.
                    if (!IsCreationStrategyInitialized)
                    {
                        ImplementationClassName = ConfigurationManager.DeploymentSpec.ImplementationClass;
                        creationStrategyType = ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;
                        ConfiguredCreationStrategyType = creationStrategyType;

                        ConfigurationSection section =
                            RampComponentConfiguration.GetComponentFrameworkConfigurationSection();
                        // The parameter name is the enum member's name followed by
                        // InstanceCreationStrategy, so a member named X is looked up as
                        // XInstanceCreationStrategy. Its Class attribute holds the type name to
                        // instantiate.
                        string creationStrategyRef =
                            section.GetParameter(
                                Enum.GetName(typeof(InstanceCreationStrategyType), creationStrategyType) +
                                "InstanceCreationStrategy"
                                ).GetAttribute("Class").Value;

                        // If the name cannot be resolved, Type.GetType returns null and
                        // CreateInstance throws. The created object must implement
                        // IInstanceCreationStrategy, or the cast throws.
                        Type type = Type.GetType(creationStrategyRef);
                        CreationStrategy = (IInstanceCreationStrategy)Activator.CreateInstance(type);

                        Log.Debug(ServiceLoggingCategory, "Using " + CreationStrategy + " to obtain instance of SystemNotificationImpl");
                    }

                    // Evaluated on every pass through the lock, including by a thread that waited
                    // and then found the flag already set.
                    if (CreationStrategy == null)
                    {
                        throw new SystemNotificationException(ErrorCode.ComponentInitializationError, "SystemNotification Strategy");
                    }

                    // The singleton is fetched and initialized inside the lock, and only while the
                    // flag is still false, so it is initialized only by the thread that resolved
                    // the strategy.
                    if (!IsCreationStrategyInitialized && CreationStrategy is SingletonInstanceCreationStrategy)
                    {
                        // Initialization: For the singleton instance, we must initialize it only once
                        implementationInstance = (SystemNotificationImpl) CreationStrategy.GetInstance(ImplementationClassName);
                        implementationInstance.OnInit(_credentials);
                    }

                    // Set only after everything above has succeeded. An exception leaves the flag
                    // false, so the next initialization repeats the whole resolution.
                    IsCreationStrategyInitialized = true;
                }
			}

            // The instance is null here unless this call just created and initialized the
            // singleton, so every other path fetches one from the strategy.
            if(implementationInstance == null)
            {
                implementationInstance = (SystemNotificationImpl)CreationStrategy.GetInstance(ImplementationClassName);
                // If AlwaysCreateInstanceCreationStrategy, need to init for every creation
                if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
                {
                    implementationInstance.OnInit(_credentials);
                }
            }

			// Uses the static copy because the local creationStrategyType is filled only on the
			// resolving call and otherwise keeps its default.
			implementationInstance.CreationStrategyType = ConfiguredCreationStrategyType;
			
			return implementationInstance;
		}

		#endregion Initialization Methods

        #region Component LifeCycle Methods
    	/// <summary>
    	/// Requires OnInit to have set the interceptor first. Registration runs under the shared
    	/// lock, so registrations from different wrappers never overlap.
    	/// </summary>
    	public override void OnRegister()
    	{
            try
            {
                lock (ObjectLock)
                {
                    _interceptor.OnRegister();
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SystemNotificationException(e);
            }
    	}

        /// <summary>
        /// Unlike the operations, this method swallows exceptions: a failure is logged as a warning
        /// only if the previous dispose did not also fail. The finally block clears the interceptor
        /// and the observer whether or not disposal succeeded, so the wrapper needs OnInit again
        /// before it can forward operations.
        /// </summary>
        public override void OnDispose()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                    {
                        _interceptor.OnDispose();
                    }
                    // Reached only after the interceptor call succeeded, which re-arms the warning
                    // for the next failure.
                    _logOnDisposeError = true;
                }
            }
            catch(Exception e)
            {
                if(_logOnDisposeError)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems disposing Local Wrapper. Details: " + e.Message);
                    _logOnDisposeError = false;
                }
            }
            finally
            {
                _interceptor = null;
                Observer = null;
            }
        }

        /// <summary>
        /// Uses the same swallow-and-warn-once scheme as OnDispose, with its own flag, but leaves
        /// the interceptor and observer in place.
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                    {
                        _interceptor.OnRelease();
                    }
                    _logOnReleaseError = true;
                }
            }
            catch (Exception e)
            {
                if(_logOnReleaseError)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems releasing Local Wrapper. Details: " + e.Message);
                    _logOnReleaseError = false;
                }
            }
        
        }
        #endregion Component LifeCycle Methods

        #endregion Generated Methods
	}
}
