using System;
using System.Collections.Generic;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// The engines a caller can name by type; the name of each is its entry's name in the
    /// configuration's notificationEngines section.
    /// </summary>
    public enum NotificationEngineType
    {
        EMail
    }

    /// <summary>
    /// The attributes of one engine or provider entry of the configuration. A name that is not
    /// there reads as null.
    /// </summary>
    [Serializable]
    public class NotificationConfigurationDictionary
    {
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                string value;
                _settings.TryGetValue(name, out value);
                return value;
            }
        }

        public void Add(string name, string value)
        {
            _settings.Add(name, value);
        }

        public bool ContainsKey(string name)
        {
            return _settings.ContainsKey(name);
        }
    }

    /// <summary>
    /// Sends, schedules and validates notifications of one kind. SystemNotificationImpl creates an
    /// engine for each call with the component's credentials, the settings of the engine's entry
    /// and those of the provider that the entry names.
    /// </summary>
    public abstract class NotificationEngine
    {
        private readonly SecurityCredentials _credentials;
        private readonly NotificationConfigurationDictionary _engineSettings;

        protected NotificationEngine(SecurityCredentials credentials, NotificationConfigurationDictionary engineSettings,
            NotificationConfigurationDictionary providerSettings)
        {
            _credentials = credentials;
            _engineSettings = engineSettings;
        }

        protected SecurityCredentials Credentials
        {
            get { return _credentials; }
        }

        protected NotificationConfigurationDictionary EngineSettings
        {
            get { return _engineSettings; }
        }

        /// <summary>
        /// Sends the message now and returns its id.
        /// </summary>
        public abstract int SendNotification(Message message);

        /// <summary>
        /// Queues the message to be sent at the scheduled date and returns its id.
        /// </summary>
        public abstract int ScheduleNotification(Message message, DateTime scheduledDate);

        public abstract void SendQueuedNotification(QueuedMessage queuedMessage);

        /// <summary>
        /// Throws where the message cannot be sent.
        /// </summary>
        public abstract void ValidateMessage(Message message);

        public abstract bool IsValidMessage(Message message);
    }
}
