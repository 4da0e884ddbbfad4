using System;
using System.Runtime.Remoting;


using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Core.Credential;

using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
	/// <summary>
	/// Class that acts as the remote wrapper when the Remote Flavor is being used in Service Interface.
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	public sealed class SystemNotificationRemote : SystemNotification
	{
		#region fields
		/// <summary>
		/// Shared by every instance, so timing entries from all remote wrappers carry the same
		/// "Remote" marker.
		/// </summary>
		private static LoggingMarker TimingMarker = new LoggingMarker("Remote");
		/// <summary>
		/// One static lock for all instances. It guards the proxy lookup and the release and
		/// dispose steps. Monitor locks are re-entrant, so OnDispose can hold it while OnRelease
		/// and CleanUp take it again on the same thread.
		/// </summary>
		private static object ObjectLock = new object();
		/// <summary>
		/// Static, so one instance's failed dispose stops the warning for every instance until some
		/// dispose succeeds and sets it back to true.
		/// </summary>
		private static bool _logOnDisposeError = true;
		/// <summary>
		/// Static in the same way as the dispose flag, but for release failures.
		/// </summary>
		private static bool _logOnReleaseError = true;

		/// <summary>
		/// Set only at the end of Dispose(bool), so a second Dispose or the finalizer after an
		/// explicit Dispose does nothing.
		/// </summary>
		private bool _disposed = false;
		/// <summary>
		/// Set by OnInit and passed to the interceptor in InitializeInterceptorInstance and
		/// OnReinit. It stays null until OnInit runs.
		/// </summary>
		private SecurityCredentials _credentials = null;
		/// <summary>
		/// Null until OnRegister succeeds, and null again after OnDispose. Every member that
		/// forwards a call dereferences it, so calling one before registration or after disposal
		/// throws.
		/// </summary>
		private SystemNotificationInterceptor _interceptor = null;
		/// <summary>
		/// Built once and kept until CleanUp clears it. InitializeInterceptorInstance reuses it
		/// rather than asking for a new proxy.
		/// </summary>
		private SystemNotificationRemoteProxy _serviceRemoteProxy = null;
		private RemotingHelper _remotingHelper = null;
		/// <summary>
		/// Host, Port and the URI in error messages all go through this property. Reading any of
		/// them, even after Dispose, creates a new helper.
		/// </summary>
		private RemotingHelper RemotingHelper
		{
			get 
			{
				// -- Lazy construction
				if (_remotingHelper == null)
				{
					// Not locked, so two threads touching a new instance at once may each build a
					// helper, and only the last one is kept.
					_remotingHelper = new RemotingHelper();
				}
				return _remotingHelper;
			}
		}
		#endregion

		#region constructor/destructor
		/// <summary>
		/// Default constructor for this class.
		/// </summary>
		public SystemNotificationRemote()
		{
		}

		/// <summary>
		/// Destructor for this class.
		/// </summary>
		~SystemNotificationRemote()
		{
			// -- Do not re-create Dispose clean-up code to avoid performance issues
			// -- with the Garbage Collection (C# Wizard Pages 77-78)
            Dispose(false);
		}
		#endregion

		#region SystemNotification Members

		#region Getter/setters
		/// <summary>
		/// Optional. Every forwarding method checks for null before calling the pre and post hooks.
		/// OnDispose sets it back to null.
		/// </summary>
		private AbstractSystemNotificationObserver _observer = null;
		public override AbstractSystemNotificationObserver Observer
		{
			get
			{
				return _observer;
			}
			set
			{
				_observer = value;
			}
		}

		/// <summary>
		/// Stored on the remoting helper, which builds the remote URI from it. Set it before
		/// OnRegister, because the proxy is bound to that URI once and later changes do not move an
		/// existing proxy.
		/// </summary>
		public override string Host
		{
			get
			{
				return this.RemotingHelper.RemotingHost;
			}
			set
			{
				this.RemotingHelper.RemotingHost = value;
			}
		}

		/// <summary>
		/// Same rule as Host: the port is read when the proxy URI is built during registration.
		/// </summary>
		public override int Port
		{
			get
			{
				return this.RemotingHelper.RemotingPort;
			}
			set
			{
				this.RemotingHelper.RemotingPort = value;
			}
		}

		/// <summary>
		/// Needs OnRegister to have run first, since the interceptor is created there.
		/// </summary>
		public override InstanceInformation GetInstanceInformation()
		{
			return _interceptor.GetInstanceInformation();
		}

		/// <summary>
		/// Checks in with the Service Interface to see if it has been initialized.
		/// </summary>
		public override bool IsRunning
		{
			get
			{
				// Reads the interceptor directly, with no observer hooks, timing or exception
				// translation, so an unregistered instance throws instead of returning false.
				return _interceptor.IsRunning;
			}
		}
		#endregion

		#region SendNotification

		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override int SendNotification(NotificationEngineType engineType, Message message)
		{
			// Assigned only inside the try. Every catch path throws, so the return below runs only
			// after a successful call.
			int outgoingMsgId;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                // TraceIn can return no stopwatch. One is created here only when timing logging is
                // on for the category, so a null timer means no timing or trace-out entry is
                // written.
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreSendNotification(engineType,message); }
				// -- Interface with the service via the interceptor...
				outgoingMsgId = _interceptor.SendNotification(engineType, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostSendNotification(engineType,message); }
				// This block and the post hook are reached only when the service call returns
				// normally. A failed call leaves no timing or trace-out entry.
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				// Framework exceptions pass through unchanged, keeping their own error codes.
				// Without this clause the general catch below would wrap them again.
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				// The socket clause must come before the general catch. A refused or unreachable
				// connection is reported as an initialization error that names the URI, not as a
				// wrapped generic failure.
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				// Any other failure is wrapped, so callers see only framework exceptions from this
				// method.
				throw new SystemNotificationException(e);
			}
			return outgoingMsgId;
		}

		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override int SendNotification(string engineName, Message message)
		{
			// Same flow as the engine-type overload; only the engine is chosen by name.
			int outgoingMsgId;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                // Null-timer rule as above: the stopwatch exists only when timing logging is
                // enabled.
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreSendNotification(engineName, message); }
				// -- Interface with the service via the interceptor...
				outgoingMsgId = _interceptor.SendNotification(engineName, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostSendNotification(engineName,message); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return outgoingMsgId;
		}
		#endregion

		#region ScheduleNotification
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override int ScheduleNotification(string engineName, Message message, DateTime scheduledDate)
		{
			// The scheduled date goes unchanged to both observer hooks and the service.
			int outgoingMsgId;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreScheduleNotification(engineName, message, scheduledDate); }
				// -- Interface with the service via the interceptor...
				outgoingMsgId = _interceptor.ScheduleNotification(engineName, message, scheduledDate);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostScheduleNotification(engineName, message, scheduledDate); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return outgoingMsgId;
		}
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override int ScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
		{
			// Engine-type variant of the schedule call. Exception translation is identical.
			int outgoingMsgId;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreScheduleNotification(engineType, message, scheduledDate); }
				// -- Interface with the service via the interceptor...
				outgoingMsgId = _interceptor.ScheduleNotification(engineType, message, scheduledDate);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostScheduleNotification(engineType,message,scheduledDate); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return outgoingMsgId;
		}
		#endregion

		#region SendQueuedNotification
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override void SendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
		{
			// No result is returned. Success means only that the interceptor call did not throw.
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreSendQueuedNotification(engineType, queuedMessage); }
				// -- Interface with the service via the interceptor...
				_interceptor.SendQueuedNotification(engineType, queuedMessage);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostSendQueuedNotification(engineType, queuedMessage); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
		}

		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override void SendQueuedNotification(string engineName, QueuedMessage queuedMessage)
		{
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreSendQueuedNotification(engineName, queuedMessage); }
				// -- Interface with the service via the interceptor...
				_interceptor.SendQueuedNotification(engineName, queuedMessage);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostSendQueuedNotification(engineName, queuedMessage); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
		}
		#endregion

		#region SendClientSideMapiMailMessage
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override bool SendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword)
		{
			// The profile name and password are also handed to both observer hooks.
			bool results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreSendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.SendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostSendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region ValidateMessage
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override void ValidateMessage(NotificationEngineType engineType, Message message)
		{
			// Validation failure is expected to come back as an exception from the interceptor.
			// Framework exceptions pass through unchanged, and others are wrapped.
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreValidateMessage(engineType, message); }
				// -- Interface with the service via the interceptor...
				_interceptor.ValidateMessage(engineType, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostValidateMessage(engineType, message); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
		}

		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override void ValidateMessage(string engineName, Message message)
		{
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreValidateMessage(engineName, message); }
				// -- Interface with the service via the interceptor...
				_interceptor.ValidateMessage(engineName, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostValidateMessage(engineName, message); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
		}
		#endregion

		#region IsValidMessage
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// <para>Returns true if the message is valid, false otherwise.</para>
		/// </summary>
		public override bool IsValidMessage(NotificationEngineType engineType, Message message)
		{
			// Unlike ValidateMessage, this reports validity as a value. A failed call still throws
			// rather than returning false.
			bool results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreIsValidMessage(engineType, message); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.IsValidMessage(engineType, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostIsValidMessage(engineType, message); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}

		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override bool IsValidMessage(string engineName, Message message)
		{
			bool results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreIsValidMessage(engineName, message); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.IsValidMessage(engineName, message);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostIsValidMessage(engineName, message); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region GetNotificationMessage
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override Message GetNotificationMessage(int messageId)
		{
			// Whatever the interceptor returns is passed straight back, with no null check here.
			Message results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreGetNotificationMessage(messageId); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.GetNotificationMessage(messageId);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostGetNotificationMessage(messageId); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region GetTemplate
		/// <summary>
		/// Same forwarding pattern. The session, name and recipient type reach the observer hooks
		/// unchanged.
		/// </summary>
		public override Template GetTemplate(DBSession session, string templateName, int recipientType)
		{
			Template results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
				if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreGetTemplate(session, templateName, recipientType); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.GetTemplate(session, templateName, recipientType);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostGetTemplate(session, templateName, recipientType); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch (System.Net.Sockets.SocketException)
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindAllContentElementGroupInfos
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override ContentElementGroupInfoCollection FindAllContentElementGroupInfos(DBSession session)
		{
			// The session is passed through as given. The collection comes back unchanged from the
			// interceptor.
			ContentElementGroupInfoCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindAllContentElementGroupInfos(session); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindAllContentElementGroupInfos(session);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindAllContentElementGroupInfos(session); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindAllContentElements
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override ContentElementCollection FindAllContentElements(DBSession session)
		{
			ContentElementCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindAllContentElements(session); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindAllContentElements(session);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindAllContentElements(session); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindContentElementInfosAvailableForSubject
		/// <summary>
		/// Subject variant of the content element lookup; same hooks and exception rules.
		/// </summary>
		public override ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session)
		{
			ContentElementInfoCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
				if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindContentElementInfosAvailableForSubject(session); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindContentElementInfosAvailableForSubject(session);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindContentElementInfosAvailableForSubject(session); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch (System.Net.Sockets.SocketException)
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindContentElementInfosAvailableForSubjectByGroup
		/// <summary>
		/// The group id is forwarded without range checks. What an unknown id yields is up to the
		/// service.
		/// </summary>
		public override ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
		{
			ContentElementInfoCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
				if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindContentElementInfosAvailableForSubjectByGroup(session,contentElementGroupId);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch (System.Net.Sockets.SocketException)
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindContentElementInfosAvailableForBody
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session)
		{
			// Body variant of the content element lookup.
			ContentElementInfoCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindContentElementInfosAvailableForBody(session); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindContentElementInfosAvailableForBody(session);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindContentElementInfosAvailableForBody(session); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion

		#region FindContentElementInfosAvailableForBodyByGroup
		/// <summary>
		/// Pipes the notification to the SystemNotificationInterceptor.  This in turn will interface with the Service Interface.
		/// </summary>
		public override ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
		{
			// The group id is forwarded unchecked, as in the subject variant.
			ContentElementInfoCollection results;
			try
			{
				// -- Track timing information...
				Stopwatch timer = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && null == timer) { timer = new Stopwatch(); }
				// -- Handle PreLog...
				if (null != Observer) { Observer.PreFindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId); }
				// -- Interface with the service via the interceptor...
				results = _interceptor.FindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
				// -- Handle PostLog...
				if (null != Observer) { Observer.PostFindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId); }
				if (null != timer)
				{
					timer.Stop();
					Log.Timing(TimingMarker, ServiceLoggingCategory, timer, "");
					Log.TraceOut(ServiceLoggingCategory, timer);
				}
			}
			catch (BaseException)
			{
				throw;
			}
			catch(System.Net.Sockets.SocketException) 
			{
				string msg = "Could not contact SystemNotification Service at " + this.RemotingHelper.GetRemoteURI();
				throw new SystemNotificationException(ErrorCode.ComponentInitializationError, msg);
			}
			catch (Exception e)
			{
				throw new SystemNotificationException(e);
			}
			return results;
		}
		#endregion
		#endregion

		#region BrariVan.Framework.Remote.Remoteable Members

		#region Dispose
		/// <summary>
		/// Releases all resources used by this class.  Calls the Dispose(bool) method on this
		/// class, and suppresses Finalization for this object.  This is the .NET dispose pattern,
		/// as recommended by the C# Wizard Pages 77-78.
		/// </summary>
		public override void Dispose()
		{
			// -- Call Dispose(bool)
			this.Dispose(true);
			// -- Prevent the finalizer from running for this object.
			//    This prevents the finalizer from finalizing this object (we've explicitly
			//    disposed), and thus removes the extra work at garbage collection time that
			//    we normally incur by having a finalizer.  (C# Wizard Pages 81-83)
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// This Dispose method is used to encapsulate all of the clean-up code in this class.  It
		/// is required because of the way that the Dispose method is used in .NET.  The finalizer
		/// must not reference other objects safely (indeed, they should not even exist by the time
		/// it is called -- the order in which objects are finalized is unknown).  In addition, in the
		/// normal Dispose pattern, the finalizer can never get called since we call
		/// GC.SuppressFinalize(this).  This method allows us to use the same clean-up code, yet
		/// still differentiate in the method call whether to reference other objects.
		/// <para>Note: Dispose is guaranteed to be called once and only once per Dispose pattern.</para>
		/// </summary>
		/// <param name="disposeManagedResources">TRUE to indicate any managed resources should be disposed.</param>
		private void Dispose(bool disposeManagedResources)
		{
			// Guards against running cleanup twice, whether through Dispose or the finalizer.
			if (!_disposed)
			{
				// -- Release all your resources here (C# Wizard Pages 77-78)
				if (disposeManagedResources)
				{
					// The helper is released only on the explicit Dispose path. From the finalizer
					// the helper may already have been finalized.
					if (null != _remotingHelper)
					{
						// Clearing the field means a later access through the property builds a
						// fresh helper.
						_remotingHelper.Dispose();
						_remotingHelper = null;
					}
				}
				// -- Call cleanup method
				OnDispose();
				// -- Mark state variables as disposed
				_disposed = true;
			}
		}
		#endregion

		#region OnInit/OnReinit/OnRegister
		/// <summary>
		/// Called when the application server connects this component to the instance of the server component.
		/// </summary>
		public override void OnInit(object initData)
		{
			// Any exception other than a framework one, including a failed cast of initData, is
			// wrapped in a SystemNotificationException.
			try
			{
				// initData must be SecurityCredentials. A null value passes the cast and leaves
				// the credentials null.
				_credentials = (SecurityCredentials)initData;
				// Registration follows straight away, so OnInit both stores the credentials and
				// connects.
				OnRegister();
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
		/// Called when we must reinitialize our connection to the server component.
		/// </summary>
		public override void OnReinit(object initData)
		{
			// Does nothing until OnRegister has created the interceptor. Any error from the
			// interceptor propagates unwrapped.
			if (null != _interceptor)
			{
				Log.Debug("Requesting component reinitialization...");
				// Reuses the credentials saved by OnInit; initData is ignored here.
				_interceptor.OnReinit(_credentials);
			}
		}

		/// <summary>
		/// Registers this object with our channel.
		/// </summary>
		public override void OnRegister()
		{
			// Non-framework failures are reported as component initialization errors naming this
			// wrapper.
			try
			{
				// -- Register with the channel...
				Log.Debug("Registering with remoting channel {0}", this.RemotingHelper.GetRemoteURI());
				// Calling this again replaces the interceptor but keeps the cached proxy.
				this.InitializeInterceptorInstance();
			}
			catch (BaseException)
			{
				throw;
			}
			catch (Exception e)
			{
                // Keeps the original exception as the cause while adding the initialization error
                // code.
                throw new SystemNotificationException(e, ErrorCode.ComponentInitializationError, "SystemNotificationRemote");
			}
		}

		/// <summary>
		/// Get the proxy first, so a failure there leaves any existing interceptor in place.
		/// </summary>
		private void InitializeInterceptorInstance()
		{
			// Activator.GetObject only builds a transparent proxy and does not contact the server.
			// Connection failures show up on the first forwarded call, as the SocketException
			// handlers there expect.
			SystemNotificationRemoteProxy remoteProxy = this.GetServiceRemoteProxy();
			// -- Create an interceptor that will ensure that when the original instance is asked to do something 
			//    (be it in terms of an event, a triggered any form of response, or whatever), 
			//    that execution is brought here for the responder instance's code to perform our required action.
			_interceptor = InterceptorHelper.GetInterceptorInstance();
			// -- Initialize it with this instance's credentials...
			_interceptor.OnInit(_credentials);
			// -- Pass the remoting proxy to the "real" instance that this instance is proxying as the way of communication...
			_interceptor.SecureDelegator = remoteProxy;
		}

		/// <summary>
		/// Returns the specific instance of the SystemNotificationRemoteProxy component type, based on the SystemNotification component we are wrapping.
		/// </summary>
		private SystemNotificationRemoteProxy GetServiceRemoteProxy()
		{
            // Double-checked so the common path skips the lock. The second test below stops two
            // threads from both creating a proxy.
            if (null == _serviceRemoteProxy)
            {
                lock (ObjectLock)
                {
                    if (null == _serviceRemoteProxy)
                    {
                        try
                        {
							// The URI comes from the current Host and Port, so those must be set
							// before this first call.
							string uri = this.RemotingHelper.GetRemoteURI();
                            _serviceRemoteProxy = (SystemNotificationRemoteProxy)Activator.GetObject(typeof(SystemNotificationRemoteProxy), uri);
                        }
                        catch
                        {
                            // Makes sure no partly set field survives, so the next registration
                            // tries again, then rethrows the original error.
                            this.CleanUp();
                            throw;
                        }
                    }
                }
            }
            // Returns the cached proxy on every call after the first.
            return _serviceRemoteProxy;
		}
		#endregion

		#region OnDispose/OnRelease
		/// <summary>
		/// Performs actual disposal of this resource.
		/// </summary>
		public override void OnDispose()
		{
			// Any failure is logged once and swallowed. Dispose must not throw, and the finally
			// block still runs.
			try
			{
				lock (ObjectLock)
				{
					// Releases the proxy before the interceptor is disposed.
					this.OnRelease();
					// Null when the wrapper was never registered.
					if (null != _interceptor) { _interceptor.OnDispose(); }
					// -- Let known the subsequent calls involving this instance that the above method will run only once...
					_logOnDisposeError = true;
				}
			}
			catch (Exception e)
			{
				// -- Log only once...
				if (_logOnDisposeError)
				{
					// Only the message is logged, not the stack, and only while the shared flag
					// allows it.
					Log.Warn(ServiceLoggingCategory,
                        "Problems disposing Remote Wrapper. Details: " + e.Message);
					// Suppresses further dispose warnings from any instance until a dispose
					// succeeds.
					_logOnDisposeError = false;
				}
			}
			finally
			{
				// -- Reset...
				_interceptor = null;
				// -- Let the instance of the Observer release itself first!
				this.Observer = null;
			}
		}

		/// <summary>
		/// Drops the cached proxy so the next GetServiceRemoteProxy builds a new one. It holds the
		/// shared lock so it cannot interleave with that lookup.
		/// </summary>
		private void CleanUp()
		{
			// Re-entrant when called from OnRelease or OnDispose, which already hold this lock.
			lock (ObjectLock)
			{
                // Only drops the reference. Nothing is sent to the server here.
                _serviceRemoteProxy = null;
			}
		}

		/// <summary>
		/// Performs actual releasing of this resource.
		/// </summary>
		public override void OnRelease()
		{
			// Errors are logged once through the shared flag and never rethrown, so OnDispose can
			// always go on to the interceptor.
			try
			{
				// Taken again here although OnDispose may already hold it; same-thread re-entry
				// does not block.
				lock (ObjectLock)
				{
					// -- Call the functionality that does the actual clean-up...
					this.CleanUp();
					// -- Let known the subsequent calls involving this instance that the above method will run only once...
					_logOnReleaseError = true;
				}
			}
			catch (Exception e)
			{
				// -- Log only once...
				if (_logOnReleaseError)
				{
					// The message names only the exception text.
					Log.Warn(ServiceLoggingCategory, "Could not unregister from remoting channel. Details: " + e.Message);
					// Stays false until a later release succeeds and sets it back.
					_logOnReleaseError = false;
				}
			}
		}
		#endregion
		#endregion
	}
}
