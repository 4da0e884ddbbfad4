using System;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    /// <summary>
    /// Sends e-mail through the EMailProvider that the provider settings' implementationClass
    /// names, and keeps each message it sends or schedules in the store. The status of a message
    /// names this engine by its entry's name, so that the monitor sends a queued message back
    /// through it.
    /// </summary>
    public class EMailNotificationEngine : NotificationEngine
    {
        private const string EngineNameKeyName = "name";
        private const string ImplementationClassKeyName = "implementationClass";

        private readonly EMailProvider _provider;

        public EMailNotificationEngine(SecurityCredentials credentials, NotificationConfigurationDictionary engineSettings,
            NotificationConfigurationDictionary providerSettings)
            : base(credentials, engineSettings, providerSettings)
        {
            Type providerClass = Type.GetType(providerSettings[ImplementationClassKeyName], true);
            _provider = (EMailProvider)Activator.CreateInstance(providerClass, new object[] { providerSettings });
        }

        /// <summary>
        /// A message that fails to send is not stored.
        /// </summary>
        public override int SendNotification(Message message)
        {
            InSession(delegate(BrariVan.Core.DataAccess.DataAccess da, DBSession session)
            {
                message.Status.EngineName = EngineSettings[EngineNameKeyName];
                da.InsertObject(session, message);
                _provider.SendNotification(message);
            });
            return message.Id;
        }

        /// <summary>
        /// Stores the message and an unclaimed QueuedMessage due at the scheduled date in UTC.
        /// </summary>
        public override int ScheduleNotification(Message message, DateTime scheduledDate)
        {
            InSession(delegate(BrariVan.Core.DataAccess.DataAccess da, DBSession session)
            {
                message.Status.EngineName = EngineSettings[EngineNameKeyName];
                da.InsertObject(session, message);
                QueuedMessage queuedMessage = new QueuedMessage();
                queuedMessage.Message = message;
                queuedMessage.ScheduledSendDate = scheduledDate.ToUniversalTime();
                queuedMessage.StatusDate = DateTime.Now;
                da.InsertObject(session, queuedMessage);
            });
            return message.Id;
        }

        /// <summary>
        /// Sends the queued message and takes it off the queue. One that fails to send stays
        /// claimed until NotificationQueueManager.ResetOldMessages frees it.
        /// </summary>
        public override void SendQueuedNotification(QueuedMessage queuedMessage)
        {
            _provider.SendNotification(queuedMessage.Message);
            InSession(delegate(BrariVan.Core.DataAccess.DataAccess da, DBSession session)
            {
                da.DeleteObject(session, queuedMessage);
            });
        }

        public override void ValidateMessage(Message message)
        {
            _provider.ValidateMessage(message);
        }

        public override bool IsValidMessage(Message message)
        {
            try
            {
                ValidateMessage(message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Commits the work, or rolls it back and rethrows where it fails.
        /// </summary>
        private void InSession(Action<BrariVan.Core.DataAccess.DataAccess, DBSession> work)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                DBSession session = da.OpenSession(Credentials);
                try
                {
                    work(da, session);
                    da.CloseSession(session, true);
                }
                catch (Exception)
                {
                    da.CloseSession(session, false);
                    throw;
                }
            }
        }
    }
}
