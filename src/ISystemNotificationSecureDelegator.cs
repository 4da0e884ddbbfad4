/*
 * Lists the calls an interceptor can forward. There is one for each SystemNotification service
 * call, with credentials added, plus the instance and lifecycle members of a hosted component. The
 * Observer and Dispose members of SystemNotification have no counterpart here.
 */
using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// What an interceptor hands each call to: the service's calls with the caller's credentials
    /// first, in this process (SystemNotificationSecure) or across remoting
    /// (SystemNotificationRemoteProxy).
    /// </summary>
    public interface ISystemNotificationSecureDelegator
    {
        /// <summary>
        /// Every service call takes SecurityCredentials first. Its remaining parameters match
        /// SystemNotification's method of the same name in the same order, so forwarding maps one
        /// to one.
        /// </summary>
        int SendNotification(SecurityCredentials credentials, NotificationEngineType engineType, Message message);
        int SendNotification(SecurityCredentials credentials, string engineName, Message message);
        int ScheduleNotification(SecurityCredentials credentials, NotificationEngineType engineType, Message message, DateTime scheduledDate);
        int ScheduleNotification(SecurityCredentials credentials, string engineName, Message message, DateTime scheduledDate);
        void SendQueuedNotification(SecurityCredentials credentials, NotificationEngineType engineType, QueuedMessage queuedMessage);
        void SendQueuedNotification(SecurityCredentials credentials, string engineName, QueuedMessage queuedMessage);
        bool SendClientSideMapiMailMessage(SecurityCredentials credentials, Message message, string mapiProfileName, string mapiProfilePassword);
        void ValidateMessage(SecurityCredentials credentials, NotificationEngineType engineType, Message message);
        void ValidateMessage(SecurityCredentials credentials, string engineName, Message message);
        bool IsValidMessage(SecurityCredentials credentials, NotificationEngineType engineType, Message message);
        bool IsValidMessage(SecurityCredentials credentials, string engineName, Message message);
        Message GetNotificationMessage(SecurityCredentials credentials, int messageId);
        /// <summary>
        /// The lookup calls take the credentials and also the caller's DBSession, which is passed
        /// on to the DAO query.
        /// </summary>
        Template GetTemplate(SecurityCredentials credentials, DBSession session, string templateName, int recipientType);
        ContentElementGroupInfoCollection FindAllContentElementGroupInfos(SecurityCredentials credentials, DBSession session);
        ContentElementCollection FindAllContentElements(SecurityCredentials credentials, DBSession session);
        ContentElementInfoCollection FindContentElementInfosAvailableForSubject(SecurityCredentials credentials, DBSession session);
        ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(SecurityCredentials credentials, DBSession session, int contentElementGroupId);
        ContentElementInfoCollection FindContentElementInfosAvailableForBody(SecurityCredentials credentials, DBSession session);
        ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(SecurityCredentials credentials, DBSession session, int contentElementGroupId);

        /// <summary>
        /// These instance members have the same names and types as SystemNotification's members, so
        /// a wrapper can return them unchanged.
        /// </summary>
        InstanceInformation GetInstanceInformation();
        bool IsRunning { get; }
        /// <summary>
        /// Host and Port are settable, unlike IsRunning.
        /// </summary>
        string Host { get; set; }
        int Port { get; set; }

        /// <summary>
        /// The lifecycle calls take no credentials and mirror SystemNotification's methods of the
        /// same names.
        /// </summary>
        void OnInit(object initData);
        void OnReinit(object initData);
        void OnRegister();
        void OnDispose();
        void OnRelease();
    }
}
