/*
 * Forwards each service call from a wrapper to its secure delegator, and adds the credentials
 * stored by OnInit as the first argument wherever the delegator takes them. SecureDelegator must
 * be assigned before any other member is used, because each one reads the delegator field without
 * a null check. If OnInit has not run, calls go out with null credentials. Each pair of overloads
 * differs only in whether the engine is chosen by NotificationEngineType or by name. Instance
 * information, IsRunning and the lifecycle calls go to the delegator without credentials.
 */
using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// The default interceptor between a wrapper and its secure delegator: it keeps the wrapper's
    /// credentials and hands every call on with them. A configured InterceptorClass derives from it
    /// and overrides the calls it wants to intercept.
    /// </summary>
    public class SystemNotificationInterceptor
    {
        /// <summary>
        /// Stays null until OnInit runs, and is passed unchanged to every delegator call that takes
        /// credentials.
        /// </summary>
        private SecurityCredentials _credentials;
        /// <summary>
        /// The only target of every forwarding member; with nothing assigned, each of them throws
        /// NullReferenceException.
        /// </summary>
        private ISystemNotificationSecureDelegator _secureDelegator;

        /// <summary>
        /// Set after OnInit.
        /// </summary>
        public virtual ISystemNotificationSecureDelegator SecureDelegator
        {
            // There is no getter and the field is private, so a derived interceptor that needs the
            // delegator must override this setter and keep its own reference.
            set { _secureDelegator = value; }
        }

        /// <summary>
        /// Keeps the credentials (SecurityCredentials or null) that every call is made with.
        /// </summary>
        public virtual void OnInit(object initData)
        {
            // Any object that is not SecurityCredentials makes the cast throw
            // InvalidCastException; null passes.
            _credentials = (SecurityCredentials)initData;
        }

        /// <summary>
        /// Returns the delegator's int unchanged.
        /// </summary>
        public virtual int SendNotification(NotificationEngineType engineType, Message message)
        {
            return _secureDelegator.SendNotification(_credentials, engineType, message);
        }

        /// <summary>
        /// An override that intercepts sending should usually cover both overloads; otherwise
        /// interception depends on which overload the caller picked.
        /// </summary>
        public virtual int SendNotification(string engineName, Message message)
        {
            return _secureDelegator.SendNotification(_credentials, engineName, message);
        }

        /// <summary>
        /// scheduledDate is passed on untouched, with no change of kind or time zone here.
        /// </summary>
        public virtual int ScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
            return _secureDelegator.ScheduleNotification(_credentials, engineType, message, scheduledDate);
        }

        public virtual int ScheduleNotification(string engineName, Message message, DateTime scheduledDate)
        {
            return _secureDelegator.ScheduleNotification(_credentials, engineName, message, scheduledDate);
        }

        /// <summary>
        /// This returns nothing, so a failure reaches the caller only as an exception from the
        /// delegator.
        /// </summary>
        public virtual void SendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
            _secureDelegator.SendQueuedNotification(_credentials, engineType, queuedMessage);
        }

        public virtual void SendQueuedNotification(string engineName, QueuedMessage queuedMessage)
        {
            _secureDelegator.SendQueuedNotification(_credentials, engineName, queuedMessage);
        }

        /// <summary>
        /// The profile name and password go to the delegator as given; this class neither checks
        /// nor keeps them.
        /// </summary>
        public virtual bool SendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword)
        {
            return _secureDelegator.SendClientSideMapiMailMessage(_credentials, message, mapiProfileName, mapiProfilePassword);
        }

        /// <summary>
        /// This overload returns nothing, so its outcome shows only through what the delegator
        /// does; IsValidMessage returns the delegator's answer as a bool.
        /// </summary>
        public virtual void ValidateMessage(NotificationEngineType engineType, Message message)
        {
            _secureDelegator.ValidateMessage(_credentials, engineType, message);
        }

        public virtual void ValidateMessage(string engineName, Message message)
        {
            _secureDelegator.ValidateMessage(_credentials, engineName, message);
        }

        public virtual bool IsValidMessage(NotificationEngineType engineType, Message message)
        {
            return _secureDelegator.IsValidMessage(_credentials, engineType, message);
        }

        public virtual bool IsValidMessage(string engineName, Message message)
        {
            return _secureDelegator.IsValidMessage(_credentials, engineName, message);
        }

        /// <summary>
        /// The id lookup is made with the stored credentials, like every data read here.
        /// </summary>
        public virtual Message GetNotificationMessage(int messageId)
        {
            return _secureDelegator.GetNotificationMessage(_credentials, messageId);
        }

        /// <summary>
        /// The session is the caller's and is passed straight through, so the delegator works
        /// inside the caller's transaction; this class never opens or closes a session.
        /// </summary>
        public virtual Template GetTemplate(DBSession session, string templateName, int recipientType)
        {
            return _secureDelegator.GetTemplate(_credentials, session, templateName, recipientType);
        }

        public virtual ContentElementGroupInfoCollection FindAllContentElementGroupInfos(DBSession session)
        {
            return _secureDelegator.FindAllContentElementGroupInfos(_credentials, session);
        }

        public virtual ContentElementCollection FindAllContentElements(DBSession session)
        {
            return _secureDelegator.FindAllContentElements(_credentials, session);
        }

        public virtual ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session)
        {
            return _secureDelegator.FindContentElementInfosAvailableForSubject(_credentials, session);
        }

        /// <summary>
        /// The ByGroup variants differ from the plain finders only in this group id, which is
        /// passed as given.
        /// </summary>
        public virtual ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
        {
            return _secureDelegator.FindContentElementInfosAvailableForSubjectByGroup(_credentials, session, contentElementGroupId);
        }

        public virtual ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session)
        {
            return _secureDelegator.FindContentElementInfosAvailableForBody(_credentials, session);
        }

        public virtual ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
        {
            return _secureDelegator.FindContentElementInfosAvailableForBodyByGroup(_credentials, session, contentElementGroupId);
        }

        /// <summary>
        /// Unlike the message and lookup calls, this call and IsRunning carry no credentials.
        /// </summary>
        public virtual InstanceInformation GetInstanceInformation()
        {
            return _secureDelegator.GetInstanceInformation();
        }

        public virtual bool IsRunning
        {
            get { return _secureDelegator.IsRunning; }
        }

        /// <summary>
        /// initData goes only to the delegator; _credentials is not updated, so calls after a
        /// reinit still use the credentials given to OnInit.
        /// </summary>
        public virtual void OnReinit(object initData)
        {
            _secureDelegator.OnReinit(initData);
        }

        public virtual void OnRegister()
        {
            _secureDelegator.OnRegister();
        }

        /// <summary>
        /// The delegator reference is kept after disposal, so a later call is still forwarded to
        /// the disposed delegator.
        /// </summary>
        public virtual void OnDispose()
        {
            _secureDelegator.OnDispose();
        }

        public virtual void OnRelease()
        {
            _secureDelegator.OnRelease();
        }
    }
}
