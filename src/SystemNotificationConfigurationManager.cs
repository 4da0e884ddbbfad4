using BrariVan.Core.Configuration;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// Reads the component's deployment spec (its "deploymentSpec" parameter) and the monitor's
    /// settings (its "notificationMonitor" subsection) from the component's configuration section.
    /// </summary>
    public sealed class SystemNotificationConfigurationManager
    {
        private const string DeploymentSpecParameterName = "deploymentSpec";
        private const string NotificationMonitorSectionName = "notificationMonitor";
        private const string ValueAttributeName = "value";

        public ComponentDeploymentSpec DeploymentSpec
        {
            get { return new ComponentDeploymentSpec(SystemNotification.Configuration.GetParameter(DeploymentSpecParameterName)); }
        }

        /// <summary>
        /// A setting left out of the subsection reads as 0.
        /// </summary>
        public NotificationMonitorConfiguration NotificationMonitorConfiguration
        {
            get
            {
                ConfigurationParametersDictionary parameters =
                    SystemNotification.Configuration.GetSubsection(NotificationMonitorSectionName).GetParameters();
                NotificationMonitorConfiguration configuration = new NotificationMonitorConfiguration();
                configuration.SendTimeoutMinutes = GetValue(parameters, "sendTimeoutMinutes");
                configuration.MessageBlockSize = GetValue(parameters, "messageBlockSize");
                return configuration;
            }
        }

        private static int GetValue(ConfigurationParametersDictionary parameters, string name)
        {
            return parameters.ContainsKey(name) ? int.Parse(parameters[name].GetAttribute(ValueAttributeName).Value) : 0;
        }
    }

    public sealed class NotificationMonitorConfiguration
    {
        private int _sendTimeoutMinutes;
        private int _messageBlockSize;

        /// <summary>
        /// Minutes a claimed message may stay unsent before it is freed for another claim.
        /// </summary>
        public int SendTimeoutMinutes
        {
            get { return _sendTimeoutMinutes; }
            set { _sendTimeoutMinutes = value; }
        }

        /// <summary>
        /// The most messages that one monitor cycle claims.
        /// </summary>
        public int MessageBlockSize
        {
            get { return _messageBlockSize; }
            set { _messageBlockSize = value; }
        }
    }
}
