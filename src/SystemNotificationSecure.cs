/*
 * Wraps a SystemNotificationImpl so that each notification, validation, template and
 * content-element call runs with the caller's credentials. Every such method puts the given
 * SecurityCredentials into the impl's client context, forwards the remaining arguments unchanged
 * to the impl method of the same name, and clears the context in a finally block, so the
 * credentials stay in place only for one forwarded call. Most operations come in pairs that take
 * either a NotificationEngineType or an engine name string. The component lifecycle members at the
 * end pass through to the impl, and Dispose detaches it.
 */
using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Security;
using BrariVan.Utility.Filter;
using BrariVan.Core.Credential;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    /// <summary>
    /// DebuggerNonUserCode marks every member as non-user code, so a debugger with Just My Code
    /// enabled steps through these forwarding calls into the impl instead of stopping here.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode()]
    internal sealed class SystemNotificationSecure
        : ISystemNotificationSecureDelegator, IDisposable
    {
        /// <summary>
        /// The only state: set by the constructor and set to null by Dispose, after which the
        /// null-checked lifecycle methods do nothing.
        /// </summary>
        private SystemNotificationImpl impl;

        internal SystemNotificationSecure(SystemNotificationImpl impl)
        {
            this.impl = impl;
        }

        public int SendNotification(SecurityCredentials credentials,
            NotificationEngineType engineType, Message message)
        {
            // The credential setup sits inside the try, so RemoveClientCredentialsFromContext runs
            // even when SetClientCredentialsInContext or the forwarded call throws, and the
            // exception still reaches the caller.
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                // The return value comes straight from the impl; nothing here inspects or alters
                // it.
                return impl.SendNotification(engineType, message);
            }
            finally
            {
                // Clearing runs on both return and exception, so credentials set for this call are
                // not left in the context for whatever runs next.
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Same as the overload above, but the engine is chosen by name rather than by
        /// NotificationEngineType.
        /// </summary>
        public int SendNotification(SecurityCredentials credentials,
            string engineName, Message message)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.SendNotification(engineName, message);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// scheduledDate is forwarded as given, and no check of the date happens in this wrapper.
        /// </summary>
        public int ScheduleNotification(SecurityCredentials credentials,
            string engineName, Message message, DateTime scheduledDate)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.ScheduleNotification(engineName, message, scheduledDate);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public int ScheduleNotification(SecurityCredentials credentials,
            NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.ScheduleNotification (engineType, message, scheduledDate);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Void forwarders keep the same set, call, clear order, and any failure reaches the caller
        /// only as an exception from the impl.
        /// </summary>
        public void SendQueuedNotification(SecurityCredentials credentials,
            NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.SendQueuedNotification(engineType, queuedMessage);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public void SendQueuedNotification(SecurityCredentials credentials,
            string engineName, QueuedMessage queuedMessage)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.SendQueuedNotification(engineName, queuedMessage);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// The MAPI profile name and password go only to the impl call and are separate from the
        /// SecurityCredentials placed in the context.
        /// </summary>
        public bool SendClientSideMapiMailMessage(SecurityCredentials credentials,
            Message message, string mapiProfileName, string mapiProfilePassword)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.SendClientSideMapiMailMessage(message, mapiProfileName, mapiProfilePassword);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Returns nothing, so a failed validation can only show up as an exception from the impl,
        /// while IsValidMessage below returns its answer as a bool.
        /// </summary>
        public void ValidateMessage(SecurityCredentials credentials,
            NotificationEngineType engineType, Message message)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.ValidateMessage(engineType, message);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public void ValidateMessage(SecurityCredentials credentials,
            string engineName, Message message)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.ValidateMessage(engineName, message);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Boolean counterpart of ValidateMessage, keyed the same two ways.
        /// </summary>
        public bool IsValidMessage(SecurityCredentials credentials,
            NotificationEngineType engineType, Message message)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.IsValidMessage(engineType, message);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public bool IsValidMessage(SecurityCredentials credentials,
            string engineName, Message message)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.IsValidMessage(engineName, message);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Looks up a stored message by its integer id, with the credentials set around the lookup
        /// just as for a send.
        /// </summary>
        public Message GetNotificationMessage(SecurityCredentials credentials, int messageId)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.GetNotificationMessage(messageId);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// The caller's DBSession is passed straight through, and this wrapper neither opens nor
        /// closes it.
        /// </summary>
        public Template GetTemplate(SecurityCredentials credentials, DBSession session, string templateName, int recipientType)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.GetTemplate(session, templateName, recipientType);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// The content-element finders below all take the caller's DBSession and differ only in
        /// which impl query they forward to.
        /// </summary>
        public ContentElementGroupInfoCollection FindAllContentElementGroupInfos(SecurityCredentials credentials, DBSession session)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindAllContentElementGroupInfos(session);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public ContentElementCollection FindAllContentElements(SecurityCredentials credentials, DBSession session)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindAllContentElements(session);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForSubject(SecurityCredentials credentials, DBSession session)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindContentElementInfosAvailableForSubject(session);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// contentElementGroupId is forwarded as given to narrow the subject lookup to one group.
        /// </summary>
        public ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(SecurityCredentials credentials, DBSession session, int contentElementGroupId)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindContentElementInfosAvailableForSubjectByGroup(session, contentElementGroupId);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForBody(SecurityCredentials credentials, DBSession session)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindContentElementInfosAvailableForBody(session);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        /// <summary>
        /// Body counterpart of the group-filtered subject lookup, with the group id forwarded
        /// unchanged.
        /// </summary>
        public ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(SecurityCredentials credentials, DBSession session, int contentElementGroupId)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                return impl.FindContentElementInfosAvailableForBodyByGroup(session, contentElementGroupId);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        #region IDisposable and ComponentBase Methods #########################
        /// <summary>
        /// The impl gets OnDispose only when its CreationStrategyType is PerSession; for any other
        /// strategy only this wrapper's reference is dropped.
        /// </summary>
        public void Dispose()
        {
            if (impl != null)
            {
                if (impl.CreationStrategyType == InstanceCreationStrategyType.PerSession)
                    impl.OnDispose();
                // Setting impl to null makes a second Dispose, including one reached through
                // OnDispose, skip this block.
                impl = null;
            }
        }

        /// <summary>
        /// These members read impl without a null check and so need Dispose not to have run yet.
        /// </summary>
        public InstanceInformation GetInstanceInformation()
        {
            return impl.GetInstanceInformation();
        }

        public bool IsRunning
        {
            get { return impl.IsRunning; }
        }

        /// <summary>
        /// Host and Port are stored on the impl, so setting them through this wrapper changes the
        /// impl shared with anyone else holding it.
        /// </summary>
        public string Host
        {
            get { return impl.Host; }
            set { impl.Host = value; }
        }

        public int Port
        {
            get { return impl.Port; }
            set { impl.Port = value; }
        }

        // Do nothing here, delegate do it.
        public void OnInit(object initData)
        {
        }

        /// <summary>
        /// OnReinit, OnRegister and OnRelease forward to the impl only while it is attached, and
        /// return without doing anything after Dispose.
        /// </summary>
        public void OnReinit(object initData)
        {
            if (impl != null)
                impl.OnReinit(initData);
        }

        public void OnRegister()
        {
            if (impl != null)
                impl.OnRegister();
        }

        /// <summary>
        /// Goes through Dispose, so the PerSession check and the detaching of impl apply on both
        /// paths.
        /// </summary>
        public void OnDispose()
        {
            this.Dispose();
        }

        public void OnRelease()
        {
            if (impl != null)
                impl.OnRelease();
        }
        #endregion ############################################################
    }
}
