// Stand-in for the platform's service management (BrariVan.Core.ServiceManagement): the base of
// the monitor services that its service host starts, their schedulers, and the settings of the
// plug-in request monitor (the "PlugInRequestMonitor" parameter of the configuration's
// "ServiceManagement" section).
using System;
using System.Threading;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.Security;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.ServiceManagement
{
    public static class ServicesNames
    {
        public const string SystemNotificationMonitor = "SystemNotificationMonitor";
    }

    public abstract class MonitorScheduler
    {
        /// <summary>
        /// How long to wait before the next cycle.
        /// </summary>
        public abstract TimeSpan NextCycleDelay { get; }
    }

    public class IntervalMonitorScheduler : MonitorScheduler
    {
        private TimeSpan _monitorCycleSleepInterval;

        public TimeSpan MonitorCycleSleepInterval
        {
            get { return _monitorCycleSleepInterval; }
            set { _monitorCycleSleepInterval = value; }
        }

        public override TimeSpan NextCycleDelay
        {
            get { return _monitorCycleSleepInterval; }
        }
    }

    /// <summary>
    /// A service that runs a monitor cycle at Start and then after each scheduled delay, never
    /// shorter than MinimumMonitorCycleSleepInterval, until Stop. A failed cycle is logged and the
    /// service goes on.
    /// </summary>
    public abstract class MonitorServiceSessionBase
    {
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private SecurityCredentials _credentials;
        private volatile bool _isRunning;
        private Thread _cycleThread;

        public SecurityCredentials Credentials
        {
            get { return _credentials; }
            protected set { _credentials = value; }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        protected LoggingCategory ServiceLoggingCategory
        {
            get { return new LoggingCategory(ServiceName); }
        }

        public abstract string ServiceName { get; }

        protected abstract string MonitorLoginName { get; }

        protected abstract string MonitorLoginPassword { get; }

        public abstract void ExecuteMonitorCycleCore();

        protected virtual MonitorScheduler CreateScheduler()
        {
            return new IntervalMonitorScheduler();
        }

        protected virtual TimeSpan MinimumMonitorCycleSleepInterval
        {
            get { return TimeSpan.FromMinutes(1); }
        }

        /// <summary>
        /// Signs in unless credentials were given, runs the first cycle before it returns, then
        /// runs the others on a background thread.
        /// </summary>
        public void Start()
        {
            if (_credentials == null)
            {
                using (BrariVan.Core.Security.Security security = SecurityFactory.GetInstance())
                {
                    _credentials = security.Authenticate(new ComponentName(MonitorLoginName, MonitorLoginPassword));
                }
            }
            MonitorScheduler scheduler = CreateScheduler();
            _stopRequested.Reset();
            _isRunning = true;
            Log.InfoForce(ServiceLoggingCategory, "Started");
            RunCycle();
            _cycleThread = new Thread(delegate()
            {
                while (!_stopRequested.WaitOne(Max(scheduler.NextCycleDelay, MinimumMonitorCycleSleepInterval)))
                {
                    RunCycle();
                }
            });
            _cycleThread.IsBackground = true;
            _cycleThread.Start();
        }

        /// <summary>
        /// Returns once a cycle under way has ended.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _stopRequested.Set();
            if (_cycleThread != null)
            {
                _cycleThread.Join();
                _cycleThread = null;
            }
            Log.InfoForce(ServiceLoggingCategory, "Stopped");
        }

        private void RunCycle()
        {
            try
            {
                ExecuteMonitorCycleCore();
            }
            catch (Exception ex)
            {
                Log.Error(ServiceLoggingCategory, ex, "Monitor cycle failed");
            }
        }

        private static TimeSpan Max(TimeSpan first, TimeSpan second)
        {
            return first > second ? first : second;
        }
    }

    public static class ServiceManagement
    {
        public static ServiceManagementConfigurationManager ConfigurationManager
        {
            get { return new ServiceManagementConfigurationManager(); }
        }
    }

    public class ServiceManagementConfigurationManager
    {
        public PlugInRequestMonitorConfiguration PlugInRequestMonitorConfiguration
        {
            get
            {
                using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
                {
                    ConfigurationParameter parameter = configuration.GetSection("ServiceManagement").GetParameter("PlugInRequestMonitor");
                    return new PlugInRequestMonitorConfiguration(parameter.GetAttribute("EmailType").Value);
                }
            }
        }
    }

    public class PlugInRequestMonitorConfiguration
    {
        private readonly string _emailType;

        public PlugInRequestMonitorConfiguration(string emailType)
        {
            _emailType = emailType;
        }

        public string EmailType
        {
            get { return _emailType; }
        }
    }
}
