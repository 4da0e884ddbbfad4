/*
 * Defines the abstract SystemNotification service. It covers sending, scheduling and validating
 * messages, the template and content lookups, the hosting lifecycle and the observer slot. It also
 * holds static members shared by every implementation: a logging category, a configuration manager
 * and a property that reads the component's configuration section. Program gets an instance from
 * SystemNotificationFactory and disposes it once its call returns.
 */
using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Configuration;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// The SystemNotification service as its callers see it. SystemNotificationLocal and
    /// SystemNotificationRemote wrap it for callers in the hosting process and in other processes;
    /// SystemNotificationImpl does the work.
    /// </summary>
    public abstract class SystemNotification : IDisposable
    {
        /// <summary>
        /// One name serves as both the logging category and the configuration section, so changing
        /// it changes both.
        /// </summary>
        private const string ComponentName = "SystemNotification";

        public static readonly LoggingCategory ServiceLoggingCategory = new LoggingCategory(ComponentName);

        /// <summary>
        /// The configuration manager is created once, when the type is first used, and shared by
        /// every instance.
        /// </summary>
        public static readonly SystemNotificationConfigurationManager ConfigurationManager = new SystemNotificationConfigurationManager();

        /// <summary>
        /// The component's section of the configuration.
        /// </summary>
        public static ConfigurationSection Configuration
        {
            // Each read takes a fresh Configuration from the factory and disposes it after getting
            // the section. The section returned is used after that disposal, and every read
            // fetches it again.
            get
            {
                using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
                {
                    return configuration.GetSection(ComponentName);
                }
            }
        }

        /// <summary>
        /// For example, Program sends with NotificationEngineType.EMail and calls
        /// ScheduleNotification instead of SendNotification when its delay is above zero.
        /// </summary>
        public abstract int SendNotification(NotificationEngineType engineType, Message message);
        public abstract int SendNotification(string engineName, Message message);
        public abstract int ScheduleNotification(NotificationEngineType engineType, Message message, DateTime scheduledDate);
        public abstract int ScheduleNotification(string engineName, Message message, DateTime scheduledDate);
        public abstract void SendQueuedNotification(NotificationEngineType engineType, QueuedMessage queuedMessage);
        public abstract void SendQueuedNotification(string engineName, QueuedMessage queuedMessage);
        public abstract void ValidateMessage(NotificationEngineType engineType, Message message);
        public abstract void ValidateMessage(string engineName, Message message);
        public abstract bool IsValidMessage(NotificationEngineType engineType, Message message);
        public abstract bool IsValidMessage(string engineName, Message message);
        /// <summary>
        /// The id is the one returned by SendNotification or ScheduleNotification.
        /// </summary>
        public abstract Message GetNotificationMessage(int messageId);
        public abstract bool SendClientSideMapiMailMessage(Message message, string mapiProfileName, string mapiProfilePassword);
        /// <summary>
        /// The lookups run in the caller's DBSession. By contrast, EMailNotificationEngine opens
        /// its own session for sends, commits it on success and rolls it back on failure.
        /// </summary>
        public abstract Template GetTemplate(DBSession session, string templateName, int recipientType);
        public abstract ContentElementGroupInfoCollection FindAllContentElementGroupInfos(DBSession session);
        public abstract ContentElementCollection FindAllContentElements(DBSession session);
        public abstract ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session);
        public abstract ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId);
        public abstract ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session);
        public abstract ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId);

        public abstract void OnInit(object initData);
        public abstract void OnReinit(object initData);
        public abstract void OnRegister();
        public abstract void OnDispose();
        public abstract void OnRelease();

        /// <summary>
        /// The observer can be replaced while the service is in use. Its hooks are defined in
        /// AbstractSystemNotificationObserver.
        /// </summary>
        public abstract AbstractSystemNotificationObserver Observer { get; set; }
        public abstract string Host { get; set; }
        public abstract int Port { get; set; }
        public abstract InstanceInformation GetInstanceInformation();
        public abstract bool IsRunning { get; }
        /// <summary>
        /// Program disposes the instance through a using block once its single call returns.
        /// </summary>
        public abstract void Dispose();
    }
}
