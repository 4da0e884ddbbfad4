using BrariVan.Core.Credential;
using BrariVan.Core.SystemNotification.SystemNotificationImpl;
using BrariVan.Framework.Component;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// Gives the flavour of the service that the deployment spec names: SystemNotificationLocal
    /// where the component is hosted in this process, SystemNotificationRemote where it is reached
    /// over remoting.
    /// </summary>
    public static class SystemNotificationFactory
    {
        public static SystemNotification GetInstance(SecurityCredentials credentials)
        {
            SystemNotification instance;
            if (SystemNotification.ConfigurationManager.DeploymentSpec.InstanceType == ComponentInstanceType.Remoting)
            {
                instance = new SystemNotificationRemote();
            }
            else
            {
                instance = new SystemNotificationLocal();
            }
            instance.OnInit(credentials);
            return instance;
        }

        /// <summary>
        /// The information of the instance hosted in this process.
        /// </summary>
        public static InstanceInformation GetInstanceInformation()
        {
            using (SystemNotificationLocal local = new SystemNotificationLocal())
            {
                return local.GetInstanceInformation();
            }
        }
    }
}
