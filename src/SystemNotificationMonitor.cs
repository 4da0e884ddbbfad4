namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    #region Namespaces

    using System;
    using BrariVan.Core.BOM.Notification;
    using BrariVan.Core.Credential;
    using BrariVan.Core.DataAccess;
    using BrariVan.Core.ServiceManagement;
    using BrariVan.Utility.Common;
    using BrariVan.Utility.Common.Logging;

    #endregion

    public sealed class SystemNotificationMonitor : MonitorServiceSessionBase
    {
        private static readonly string _loginName = "NotificationsMonitor";
        private static readonly string _loginPassword = "<monitor-password>";

        /// <summary>
        /// The Guid makes the id unique per instance; marking and retrieval both use it, so this
        /// worker only reads back the messages it claimed itself.
        /// </summary>
        private string _monitorId = @"NotificationPollWorker - " + Guid.NewGuid().ToString();

        private const int MinimumMonitorCycleSleepSecondsValue = 60;        
        
        /// <summary>
        /// The default time value to use if the real time value (from the configuration file) is less than this number.
        /// </summary>
        private const int DefaultThresholdSendTimeoutMinutes = 15;
        private const int DefaultThresholdBlockSize = 10;

        #region Constructors 
             
        /// <summary>
        /// Default constructor
        /// </summary>
        public SystemNotificationMonitor(): base()
        {
        }

        /// <summary>
        /// Constructor for testing
        /// </summary>
        public SystemNotificationMonitor(SecurityCredentials credentials, int sendTimeoutMinutes, int blockSize, int monitorCycleSleepMinutes) : this()
        {
            // The test constructor sets credentials and override values directly, bypassing
            // configuration for any value above zero.
            Credentials = credentials;

            _sendTimeoutMinutesTestValue = sendTimeoutMinutes;
            _messageBlockSizeTestValue = blockSize;
            _monitorCycleSleepMinutesTestValue = monitorCycleSleepMinutes;
        }

        #endregion

        #region Private data members

        /// <summary>
        /// Test value used for the time to let messages stay in the "being processed" state.
        /// If this value is greater than zero, it overrides the default value stored in the configuration manager.
        /// </summary>
        private int _sendTimeoutMinutesTestValue = -1;

        /// <summary>
        /// Test value used for the message block size.
        /// If this value is greater than zero, it overrides the default value stored in the configuration manager.
        /// </summary>
        private int _messageBlockSizeTestValue = -1;

        /// <summary>
        /// Test value used for the monitor sleep cycle (in minutes).
        /// If this value is greater than zero, it overrides the default value specified in the constructor.
        /// </summary>
        private int _monitorCycleSleepMinutesTestValue = -1;

        #endregion

        #region Public Properties

        public override string ServiceName
        {
            get { return ServicesNames.SystemNotificationMonitor; }
        }

        /// <summary>
        /// Returns the monitor configuration that should reside in a separate configuration section.
        /// </summary>
        private NotificationMonitorConfiguration NotificationMonitorConfiguration
        {
            get
            {
                // Stays null if reading the configuration throws; the error is logged and callers
                // fall back to their thresholds.
                NotificationMonitorConfiguration cfg = null;

                try
                {
                    // Note: even if retrieved successfully it might not be complete.
                    //       Callers should handle this - not all attributes must be set to values.
                    cfg = SystemNotification.ConfigurationManager.NotificationMonitorConfiguration;
                }
                catch (Exception ex)
                {
                    // Catch and log here
                    Log.Error(ServiceLoggingCategory, ex, "Could not retrieve monitor configuration");
                }

                return cfg;
            }
        }

        protected override string MonitorLoginName
        {
            get { return _loginName; }
        }

        protected override string MonitorLoginPassword
        {
            get { return _loginPassword; }
        }

        #region Overrides

        protected override MonitorScheduler CreateScheduler()
        {
            MonitorScheduler scheduler = base.CreateScheduler();

            // The test sleep interval is applied only to interval schedulers and only when a
            // positive test value was given.
            if (scheduler is IntervalMonitorScheduler &&
                _monitorCycleSleepMinutesTestValue > 0)
            {
                (scheduler as IntervalMonitorScheduler).MonitorCycleSleepInterval = TimeSpan.FromMinutes(_monitorCycleSleepMinutesTestValue);
            }

            return scheduler;
        }

        protected override TimeSpan MinimumMonitorCycleSleepInterval
        {
            // The cycle sleep interval has a floor of 60 seconds.
            get { return TimeSpan.FromSeconds(SystemNotificationMonitor.MinimumMonitorCycleSleepSecondsValue); }
        }

        #endregion

        /// <summary>
        /// Returns the number of minutes messages should reside in the "being processed" state
        /// before they are considered to have been abandoned.
        /// </summary>
        private int SendTimeoutMinutes
        {
            get
            {
                // Test values override only when above zero; the initial -1 means unset, so zero
                // or negative falls through to configuration.
                if (_sendTimeoutMinutesTestValue > 0)
                {
                    return _sendTimeoutMinutesTestValue;
                }
                
                NotificationMonitorConfiguration cfg = NotificationMonitorConfiguration;

                if (cfg != null)
                {
                    int sendTimeoutMinutes = cfg.SendTimeoutMinutes;

                    // Configured timeouts are floored at 15 minutes: a value of 5 becomes 15,
                    // while 30 stays 30.
                    if (sendTimeoutMinutes < DefaultThresholdSendTimeoutMinutes)
                    {
                        Log.Info(ServiceLoggingCategory,
                            "Send timeout value in configuration is less than the default time. Using threshold sleep time of {0} minute(s)",
                            DefaultThresholdSendTimeoutMinutes);

                        sendTimeoutMinutes = DefaultThresholdSendTimeoutMinutes;
                    }

                    return sendTimeoutMinutes;
                }

                // Reached only when configuration could not be read; the 15 minute threshold is
                // used as the default.
                Log.Error(ServiceLoggingCategory,
                    "Monitor configuration not available. Using default send timeout value of {0} minute(s)", DefaultThresholdSendTimeoutMinutes);

                return DefaultThresholdSendTimeoutMinutes;
            }
        }

        /// <summary>
        /// Returns the maximum number of messages to be processed for a single attempt.
        /// </summary>
        private int MessageBlockSize
        {
            get
            {
                if (_messageBlockSizeTestValue > 0)
                {
                    return _messageBlockSizeTestValue;
                }

                NotificationMonitorConfiguration cfg = NotificationMonitorConfiguration;

                if (cfg != null)
                {
                    int blockSize = cfg.MessageBlockSize;

                    // Block sizes are floored at 10: a configured 4 becomes 10, and 0 or a
                    // negative value also becomes 10.
                    if (blockSize < DefaultThresholdBlockSize)
                    {
                        Log.Info(ServiceLoggingCategory,
                            "Send timeout value in configuration is less than the default time. Using threshold sleep time of {0}",
                            DefaultThresholdBlockSize);

                        blockSize = DefaultThresholdBlockSize;
                    }

                    return blockSize;
                }

                // Without configuration the block size falls back to 10.
                Log.Error(ServiceLoggingCategory,
                    "Monitor configuration not available. Using default send timeout value of {0}", SystemNotificationMonitor.DefaultThresholdBlockSize);

                return SystemNotificationMonitor.DefaultThresholdBlockSize;
            }
        }

        public string MonitorId
        {
            get { return _monitorId; }
        }

        #endregion

        #region Public Methods

        public override void ExecuteMonitorCycleCore()
        {
            // Process the notifications queue to be sent out
            ProcessNotificationQueue();
        }

        #endregion

        #region Private Methods

        public void ProcessNotificationQueue()
        {
            // Retrieve the queue from the DB
            NotificationQueueManager manager = new NotificationQueueManager(this.Credentials);            
            // Messages left in the "being processed" state longer than SendTimeoutMinutes are
            // released first, so claims abandoned by a stopped or failed worker can be claimed
            // again in this same cycle.
            manager.ResetOldMessages(SendTimeoutMinutes);
            
            // Checked after the release and before any claim, so a service stopped during the
            // reset claims nothing new.
            if (!IsRunning)
            {                
                return;   // We were stopped in the middle.
            }

            // Mark the messages that will be processed for later retrieval.
            manager.MarkMessagesToProcess(MonitorId, MessageBlockSize);

            // Retrieve only the messages that were marked.
            QueuedMessageCollection messages = manager.GetMessagesToProcess(MonitorId);

            // Send the messages to the engines
            SendMessages(messages);
        }

        private void SendMessages(QueuedMessageCollection queuedMessages)
        {            
            Log.Info(ServiceLoggingCategory, "Sending {0} messages...", queuedMessages.Count);

            int errors = 0;
            int processed = 0;
            Stopwatch sw = new Stopwatch();

            // Send one by one
            int msgId = 0;
            // Each message has its own try block, so one failed send is counted and logged and the
            // loop moves on to the next message.
            foreach (QueuedMessage queuedMsg in queuedMessages)
            {
                try
                {
                    // Set before anything else in the try block so the error log can name the
                    // message; if reading the Message throws, msgId still holds the previous
                    // value.
                    msgId = queuedMsg.Message.Id;
                    Log.Debug("About to send message ID={0}", msgId);
                    
                    // A new notification object is created for each message and disposed right
                    // after its send.
                    using (SystemNotification notification = 
                        SystemNotificationFactory.GetInstance(null)) // running as service
                    {                        
                        notification.SendQueuedNotification(queuedMsg.Message.Status.EngineName, queuedMsg);                        
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to send message ID={0}", msgId);
                    errors++;
                }
                processed++;

                // Checked after every message, so at most one more send happens after a stop
                // request.
                if (!IsRunning)
                {
                    Log.Info(ServiceLoggingCategory, "Service was stopped in the middle of processing the messages queue. Clearing marked messages.");

                    // Clear the rest of the marked messages.
                    NotificationQueueManager manager = new NotificationQueueManager(this.Credentials);
                    // One minute is used instead of SendTimeoutMinutes so that claims held by this
                    // stopping worker do not wait out the full timeout before being released; the
                    // claims of other workers are left to them.
                    manager.ResetOldMessages(1, MonitorId); // Suggesting 1 minute to ensure that they are cleared on next start up.
                    
                    // No further messages are sent once a stop is seen; the rest stay for the
                    // reset above or the next cycle.
                    break;
                }
            }

            // Success count is the attempted total minus failures, e.g. 10 claimed with 2 errors
            // logs "8 of 10", and a stop after 3 sends with none failed logs "3 of 10".
            Log.Info(ServiceLoggingCategory, "Processed {0} of {1} messages in {2} seconds",
                processed - errors, queuedMessages.Count, sw.Stop().ElapsedSeconds());                
        }

        #endregion        
    }
}
