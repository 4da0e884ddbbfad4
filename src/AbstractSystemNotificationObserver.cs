/*
 * Defines a base class of hooks, one Pre and one Post for each call of SystemNotification, which a
 * caller subclasses to watch those calls. Every hook is virtual with an empty body, so a subclass
 * overrides only the hooks it needs and leaves the rest as no-ops. Each pair takes the same
 * parameters as its SystemNotification call. No hook gets credentials, a result or an exception.
 */
using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// Watches the service's calls: a wrapper calls the Pre hook before it hands a call on and the
    /// Post hook after the call returns. The hooks do nothing unless a caller's observer overrides
    /// them.
    /// </summary>
    public abstract class AbstractSystemNotificationObserver
    {
        /// <summary>
        /// The engine-type and engine-name overloads are separate hooks, so an observer that must
        /// see every send overrides both of them. The same holds for scheduling, queued sends,
        /// validation and the IsValidMessage check.
        /// </summary>
        public virtual void PreSendNotification(NotificationEngineType engineType, Message message)
        {
        }

        /// <summary>
        /// Post hooks get the call's arguments but not its return value. For a send, that value is
        /// the message id.
        /// </summary>
        public virtual void PostSendNotification(NotificationEngineType engineType, Message message)
        {
        }

        public virtual void PreSendNotification(string engineName, Message message)
        {
        }

        public virtual void PostSendNotification(string engineName, Message message)
        {
        }

        /// <summary>
        /// The scheduledDate is the value the caller passed. EMailNotificationEngine converts it to
        /// UTC only when it builds the QueuedMessage.
        /// </summary>
        public virtual void PreScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
        }

        public virtual void PostScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate)
        {
        }

        public virtual void PreScheduleNotification(string engineName, Message message, DateTime scheduledDate)
        {
        }

        public virtual void PostScheduleNotification(string engineName, Message message, DateTime scheduledDate)
        {
        }

        /// <summary>
        /// The queued message carries its Message along with the claim fields EngineInstanceId and
        /// StatusDate.
        /// </summary>
        public virtual void PreSendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
        }

        public virtual void PostSendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage)
        {
        }

        public virtual void PreSendQueuedNotification(string engineName, QueuedMessage queuedMessage)
        {
        }

        public virtual void PostSendQueuedNotification(string engineName, QueuedMessage queuedMessage)
        {
        }

        /// <summary>
        /// The MAPI hooks take no engine type or name, only the message and the profile name and
        /// password as the caller gave them.
        /// </summary>
        public virtual void PreSendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword)
        {
        }

        public virtual void PostSendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword)
        {
        }

        public virtual void PreValidateMessage(NotificationEngineType engineType, Message message)
        {
        }

        public virtual void PostValidateMessage(NotificationEngineType engineType, Message message)
        {
        }

        public virtual void PreValidateMessage(string engineName, Message message)
        {
        }

        public virtual void PostValidateMessage(string engineName, Message message)
        {
        }

        public virtual void PreIsValidMessage(NotificationEngineType engineType, Message message)
        {
        }

        /// <summary>
        /// The hook gets no bool, so an observer can't tell from here whether the message passed.
        /// </summary>
        public virtual void PostIsValidMessage(NotificationEngineType engineType, Message message)
        {
        }

        public virtual void PreIsValidMessage(string engineName, Message message)
        {
        }

        public virtual void PostIsValidMessage(string engineName, Message message)
        {
        }

        /// <summary>
        /// Only the id is passed here. It is the value that SendNotification or
        /// ScheduleNotification returned.
        /// </summary>
        public virtual void PreGetNotificationMessage(int messageId)
        {
        }

        public virtual void PostGetNotificationMessage(int messageId)
        {
        }

        /// <summary>
        /// The template and content-element hooks receive the same DBSession that the caller hands
        /// on to the DAO query.
        /// </summary>
        public virtual void PreGetTemplate(DBSession session, string templateName, int recipientType)
        {
        }

        public virtual void PostGetTemplate(DBSession session, string templateName, int recipientType)
        {
        }

        public virtual void PreFindAllContentElementGroupInfos(DBSession session)
        {
        }

        public virtual void PostFindAllContentElementGroupInfos(DBSession session)
        {
        }

        public virtual void PreFindAllContentElements(DBSession session)
        {
        }

        public virtual void PostFindAllContentElements(DBSession session)
        {
        }

        public virtual void PreFindContentElementInfosAvailableForSubject(DBSession session)
        {
        }

        public virtual void PostFindContentElementInfosAvailableForSubject(DBSession session)
        {
        }

        /// <summary>
        /// The group id is matched for equality against ContentElement.GroupId. An id with no
        /// elements gives an empty collection.
        /// </summary>
        public virtual void PreFindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
        {
        }

        public virtual void PostFindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
        {
        }

        public virtual void PreFindContentElementInfosAvailableForBody(DBSession session)
        {
        }

        public virtual void PostFindContentElementInfosAvailableForBody(DBSession session)
        {
        }

        public virtual void PreFindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
        {
        }

        public virtual void PostFindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
        {
        }
    }
}
