/*
 * Implements the SystemNotification service by routing each send, schedule and validate request to
 * a NotificationEngine chosen by name. Each call reads that engine's settings under
 * "notificationEngines" and the provider they name under "notificationProviders", then creates the
 * configured implementation class by reflection, so a fresh engine is built for every call.
 * Engines receive component credentials, which come from authenticating a fixed component name and
 * are cached after the first call. Per-thread client credentials are kept in a map keyed by thread
 * id and guarded by a lock. Template and content-element lookups delegate to DAO singletons, and
 * the remote-style members throw NotSupportedException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using BrariVan.Utility.Common;
using BrariVan.Utility.Threading;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Encryption;
using BrariVan.Core.Configuration;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Core.SystemNotification.SystemNotificationImpl;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Credential;
using BrariVan.Core.Security;
using BrariVan.Core.ServiceManagement;
using BrariVan.Core.DAO.Notification;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
	internal sealed class SystemNotificationImpl : SystemNotification, IServiceImpl
	{
        #region Local Member Variables

        /// <summary>
        /// Subsection of SystemNotification.Configuration holding one parameter per engine name.
        /// </summary>
        private const string NotificationEnginesSectionName = "notificationEngines";
        /// <summary>
        /// Subsection holding one parameter per provider name, which an engine's providerName
        /// attribute refers to.
        /// </summary>
        private const string NotificationProviderSectionName = "notificationProviders";
        /// <summary>
        /// Engine attribute holding the type name that Type.GetType resolves.
        /// </summary>
        private const string ImplementationClassKeyName = "implementationClass";
        private const string ProviderKeyName = "providerName";
        
        /// <summary>
        /// Only OnInit sets it and only OnReinit clears it; nothing else in this class reads it.
        /// </summary>
        private bool _isInitialized = false;
        private InstanceCreationStrategyType _creationStrategyType;
        private AbstractSystemNotificationObserver _observer;
        /// <summary>
        /// Filled on the first GetComponentCredentials call and never cleared here.
        /// </summary>
        private SecurityCredentials _generatedComponentCredentials = null;

        /// <summary>
        /// Thread id to client credentials; every access below takes ContextMapLock first.
        /// </summary>
        private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();
        private object ContextMapLock = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// The enum overloads pass the member name from ToString, so that name must match an engine
        /// key in the configuration.
        /// </summary>
        public override int SendNotification(NotificationEngineType engineType, Message message)
        {
            return SendNotification(engineType.ToString(), message);
        }

        public override int ScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
            return ScheduleNotification(engineType.ToString(), message, scheduledDate);
        }

        public override void SendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
            SendQueuedNotification(engineType.ToString(), queuedMessage);
        }

        public override void SendQueuedNotification(string engineName, QueuedMessage queuedMessage)
        {
            // A new engine is created for this call and not kept afterwards.
            NotificationEngine engine = GetNotificationEngine(engineName);
            engine.SendQueuedNotification(queuedMessage);
        }

        public override void ValidateMessage(NotificationEngineType engineType, Message message)
        {
            ValidateMessage(engineType.ToString(), message);
        }

        public override bool IsValidMessage(NotificationEngineType engineType, Message message)
        {
            return IsValidMessage(engineType.ToString(), message);
        }

        public override int SendNotification(string engineName, Message message)
        {
            NotificationEngine engine = GetNotificationEngine(engineName);
            return engine.SendNotification(message);
        }

        public override int ScheduleNotification(string engineName, Message message, DateTime scheduledDate)
        {
            NotificationEngine engine = GetNotificationEngine(engineName);
            return engine.ScheduleNotification(message, scheduledDate);
        }

        public override void ValidateMessage(string engineName, Message message)
        {
            NotificationEngine engine = GetNotificationEngine(engineName);
            engine.ValidateMessage(message);
        }

        public override bool IsValidMessage(string engineName, Message message)
        {
            NotificationEngine engine = GetNotificationEngine(engineName);
            return engine.IsValidMessage(message);
        }

        public override Message GetNotificationMessage(int messageId)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                // The session is opened with the component credentials, but RetrieveObject below
                // is passed the credentials rather than this session.
                DBSession session = da.OpenSession(GetComponentCredentials());
                try
                {
                    Message message =
                        (Message)da.RetrieveObject(GetComponentCredentials(),
                            typeof(Message), messageId);
                    da.CloseSession(session, true);
                    return message;
                }
                catch (Exception)
                {
                    da.CloseSession(session, false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs a MapiMailClient on a pooled thread and blocks the caller until it finishes, with
        /// no overall timeout.
        /// </summary>
        public override bool SendClientSideMapiMailMessage(Message message, string mapiProfileName,
            string mapiProfilePassword)
        {            
            // The thread id is built from the message id, for example "MapiMailClientThread:42".
            string id = "MapiMailClientThread:" + message.Id;
            MapiMailClient mailClient = new MapiMailClient(mapiProfileName, mapiProfilePassword, message);
            ThreadWorker worker = new ThreadWorker(id, mailClient);
            // Only the first returned handle is waited on below.
            WaitHandle[] waitHandle = worker.StartPooledThread();

            bool waitComplete = false;
            while (waitComplete == false)
            {
                // Keeps the calling thread processing window messages while it waits.
                System.Windows.Forms.Application.DoEvents();
                // Checks the handle every 200 ms between DoEvents calls. The outcome of the send
                // is the client's Result, false where the send failed.
                waitComplete = waitHandle[0].WaitOne(200, false);
            }
            return mailClient.Result;
        }

        #endregion
        
        #region Local Instance Methods
        
        /// <summary>
        /// Converts the enum to its name so both overloads resolve engines the same way.
        /// </summary>
        private NotificationEngine GetNotificationEngine(NotificationEngineType engineType)
        {
            return GetNotificationEngine(engineType.ToString());
        }

        /// <summary>
        /// Builds an engine from configuration on every call. GetEngineConfiguration runs outside
        /// the try, so NotificationEngineNotFound reaches the caller unwrapped. Any failure inside
        /// the try becomes FailedToCreateNotificationEngine, including a class name that
        /// Type.GetType cannot resolve (null makes CreateInstance throw) or a missing provider
        /// section.
        /// </summary>
        private NotificationEngine GetNotificationEngine(string engineName)
        {
            NotificationConfigurationDictionary engineConfiguration = GetEngineConfiguration(engineName);
            NotificationEngine engine;
            try
            {
                string implementationClassname = engineConfiguration[ImplementationClassKeyName];
                Type implementationClass = Type.GetType(implementationClassname);                
                string engineProviderName = engineConfiguration[ProviderKeyName];
                NotificationConfigurationDictionary providerDictionary = GetProviderConfiguration(engineProviderName);
                // The implementation class needs a constructor taking credentials, then the engine
                // dictionary, then the provider dictionary, in that order.
                engine = (NotificationEngine)Activator.CreateInstance(implementationClass, new object[] { GetComponentCredentials(), engineConfiguration, providerDictionary });
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex, SystemNotificationErrorCode.FailedToCreateNotificationEngine, engineName);
            }
            return engine;
        }

        private NotificationConfigurationDictionary GetEngineConfiguration(string engineName)
        {
            // Copies each attribute of the named engine's parameter into a new dictionary, for
            // example implementationClass and providerName.
            ConfigurationSection configSection = SystemNotification.Configuration.GetSubsection(NotificationEnginesSectionName);
            ConfigurationParametersDictionary configParameters = configSection.GetParameters();
            if (configParameters.ContainsKey(engineName))
            {
                NotificationConfigurationDictionary configurationSettings = new NotificationConfigurationDictionary();
                ConfigurationParameter configParameter = configParameters[engineName];
                ParameterAttributesDictionary configParameterAttributes = configParameter.GetAttributes();
                foreach (ParameterAttribute attribute in configParameterAttributes.Values)
                {
                    configurationSettings.Add(attribute.Name, attribute.Value);
                }
                return configurationSettings;
            }
            else
            {
                throw new SystemNotificationException(SystemNotificationErrorCode.NotificationEngineNotFound, engineName);
            }
        }

        /// <summary>
        /// Same shape as GetEngineConfiguration but over the provider section; a provider such as
        /// SmtpMailProvider reads its host, port and other settings from the dictionary built here.
        /// </summary>
        private NotificationConfigurationDictionary GetProviderConfiguration(string providerName)
        {
            ConfigurationSection configSection = SystemNotification.Configuration.GetSubsection(NotificationProviderSectionName);
            ConfigurationParametersDictionary configParameters = configSection.GetParameters();
            if (configParameters.ContainsKey(providerName))
            {
                NotificationConfigurationDictionary configurationSettings = new NotificationConfigurationDictionary();
                ConfigurationParameter configParameter = configParameters[providerName];
                ParameterAttributesDictionary configParameterAttributes = configParameter.GetAttributes();
                foreach (ParameterAttribute attribute in configParameterAttributes.Values)
                {
                    configurationSettings.Add(attribute.Name, attribute.Value);
                }
                return configurationSettings;
            }
            else
            {
                throw new SystemNotificationException(SystemNotificationErrorCode.NotificationProviderConfigurationNotFound, providerName);
            }
        }

        #endregion
        
        #region IServiceImpl Interface Methods

        /// <summary>
        /// Only sets the flag; the credentials argument is not used. A repeated call returns early.
        /// </summary>
        public override void OnInit(object credentials)
        {
            if (_isInitialized)
            {
                return;
            }            
            _isInitialized = true;
        }
        
        public override void OnRegister()
        {
        }
        
        public override void OnDispose()
        {
        }
        
        public override void OnRelease()
        {
        }

        public InstanceCreationStrategyType CreationStrategyType
        {
            get
            {
                return _creationStrategyType;
            }
            // Only code in the same assembly can change the strategy.
            internal set
            {
                _creationStrategyType = value;
            }
        }

        /// <summary>
        /// Clearing the flag first makes the following OnInit run through instead of returning
        /// early.
        /// </summary>
        public override void OnReinit(object initData)
        {
            Log.InfoForce(ServiceLoggingCategory, "Reinitializing SystemNotification Service...");
            _isInitialized = false;
            this.OnInit(initData);
        }

        /// <summary>
        /// Allows the service to observe the PublisherRequestDispatcher with an Observer Pattern.
        /// </summary>
        /// <value>The observer.</value>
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
        /// Hides the host property defined by IServiceImpl.
        /// </summary>
        /// <value>"N/A"</value>
        public override string Host
        {
            get
            {
                return "N/A";
            }
            set { }
        }

        /// <summary>
        /// Hides the port property defined by IServiceImpl.
        /// </summary>
        /// <value>"-1"</value>
        public override int Port
        {
            get
            {
                return -1;
            }
            set { }
        }

        /// <summary>
        /// Gets a notification template.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <param name="templateName">Name of the template.</param>
        /// <returns>Template instance.</returns>
        public override Template GetTemplate(DBSession session, string templateName, int recipientType)
        {
            // A BaseException is rethrown unchanged so its own error code survives; anything else
            // is wrapped in a SystemNotificationException. The DAO lookups below follow the same
            // pattern.
            try
            {
                return TemplateDAO.Instance().GetTemplate(session, templateName, recipientType);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element group implementation infos in the database.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <returns>ContentElementGroupInfoCollection instance.</returns>
        public override ContentElementGroupInfoCollection FindAllContentElementGroupInfos(DBSession session)
        {
            try
            {
                // Runs on the caller's session; this class neither opens nor closes it.
                return ContentElementGroupDAO.Instance().FindAllInfos(session);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element implementations in the database.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <returns>ContentElementCollection instance.</returns>
        public override ContentElementCollection FindAllContentElements(DBSession session)
        {
            try
            {
                return ContentElementDAO.Instance().GetAll(session);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element implementation info objects implementing IContentSubject.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <returns>ContentElementInfoCollection instance.</returns>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session)
        {
            try
            {
                return ContentElementDAO.Instance().FindContentElementInfosAvailableForSubject(session);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element implementation info objects implementing IContentSubject in the
        /// specified content element group.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <param name="contentElementGroupId">ID of the content element group.</param>
        /// <returns>ContentElementInfoCollection instance.</returns>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session,
            int contentElementGroupId)
        {
            try
            {
                return ContentElementDAO.Instance().
                    FindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element implementation info objects implementing IContentBody.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <returns>ContentElementInfoCollection instance.</returns>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session)
        {
            try
            {
                return ContentElementDAO.Instance().FindContentElementInfosAvailableForBody(session);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        /// <summary>
        /// Finds all content element implementation info objects implementing IContentBody in the
        /// specified content element group.
        /// </summary>
        /// <param name="session">Session object.</param>
        /// <param name="contentElementGroupId">ID of the content element group.</param>
        /// <returns>ContentElementInfoCollection instance.</returns>
        public override ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session,
            int contentElementGroupId)
        {
            try
            {
                return ContentElementDAO.Instance().
                    FindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SystemNotificationException(ex);
            }
        }

        #endregion

        #region Local Public Methods

        [DebuggerNonUserCode()]
        internal SecurityCredentials GetComponentCredentials()
        {
            // Returns the cached credentials, so Security.Authenticate runs only until the first
            // success.
            if (_generatedComponentCredentials != null)
            {
                return _generatedComponentCredentials;
            }

            // The component password is derived from the fixed name by ComponentEncryption, so no
            // stored secret is read here.
            ComponentName cname = CreateComponentName();
            
            using (BrariVan.Core.Security.Security security = SecurityFactory.GetInstance())
            {
                // The Security instance is disposed once this block ends, but the credentials it
                // returned are kept in the field.
                _generatedComponentCredentials = security.Authenticate(cname);
            }

            return _generatedComponentCredentials;
        }

        [DebuggerNonUserCode()]
        internal SecurityCredentials GetClientCredentialsFromContext()
        {
            lock (ContextMapLock)
            {
                // An entry stays until RemoveClientCredentialsFromContext runs on the same thread
                // id.
                int threadId = SystemUtility.CurrentThreadId;
                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    return ThreadingContextMap[threadId];
                }
                else
                {
                    // Raised when SetClientCredentialsInContext was never called on this thread,
                    // or its entry was already removed.
                    throw new CredentialsNotInContextException(CredentialsErrorCode.NoCredentialsInContext);
                }
            }
        }

        [DebuggerNonUserCode()]
        internal void SetClientCredentialsInContext(SecurityCredentials credentials)
        {
            lock (ContextMapLock)
            {
                int threadId = SystemUtility.CurrentThreadId;
                // Removing first and then assigning leaves exactly one entry per thread id,
                // holding the latest credentials.
                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    ThreadingContextMap.Remove(threadId);
                }
                ThreadingContextMap[threadId] = credentials;
            }
        }

        [DebuggerNonUserCode()]
        internal void RemoveClientCredentialsFromContext()
        {
            lock (ContextMapLock)
            {
                int threadId = SystemUtility.CurrentThreadId;
                // Does nothing when the thread has no entry, so calling it twice is harmless.
                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    ThreadingContextMap.Remove(threadId);
                }
            }
        }

        #endregion

        #region Local Private Methods

        [DebuggerNonUserCode()]
        private ComponentName CreateComponentName()
        {
            // The fixed name both identifies the component and seeds its password.
            string cname = "SystemNotification";
            string cpass = ComponentEncryption.CreateComponentPassword(cname);
            return new ComponentName(cname, cpass);
        }

        #endregion

        #region Remote Methods

        /// <summary>
        /// Gets the detailed information of the member instance.
        /// </summary>
        /// <returns>An 'InstanceInformation' representing the detailed information of the member instance.</returns>
        /// <exception cref="System.NotSupportedException">Method should <see cref="LocalSystemNotificationImpl"/>.</exception>
        public override InstanceInformation GetInstanceInformation()
        {
            // This member and the two below always throw here.
            throw new NotSupportedException("Method should be accessed in Local implementation.");
        }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.NotSupportedException">Method should <see cref="LocalSystemNotificationImpl"/>.</exception>
        public override bool IsRunning
        {
            get { throw new NotSupportedException("Method should be accessed in Local implementation."); }
        }

        /// <summary>
        /// Disposing through member instance is not allowed. It is only handled by the Supervisor.
        /// Clients should use ComponentManager.Release to decrement reference count of the service.
        /// </summary>
        /// <exception cref="System.NotSupportedException">Method should <see cref="LocalSystemNotificationImpl"/>.</exception>
        public override void Dispose()
        {
            throw new NotSupportedException("Method should be accessed in Local implementation.");
        }

        #endregion

    }
}
