// Stand-in for the platform's component framework (BrariVan.Framework.Component): the contracts
// that its hosts use, instance information and the instance creation strategies.
using System;
using System.Collections.Generic;
using BrariVan.Core.Configuration;

namespace BrariVan.Framework.Component
{
    public interface IServiceImpl
    {
        string Host { get; set; }
        int Port { get; set; }
    }

    /// <summary>
    /// A server that the platform's server host starts and stops.
    /// </summary>
    public interface IRemoteServer
    {
        void Reinitialize(object initData);
        bool EnableServerMode { get; set; }
        bool IsRunning { get; }
        string ServiceName { get; }
        InstanceInformation GetInstanceInformation();
        string ImplementationAssemblyName { get; }
        void Start();
        void Stop();
    }

    public enum ComponentInstanceType
    {
        Hosted,
        Remoting
    }

    public enum InstanceCreationStrategyType
    {
        Singleton,
        AlwaysCreate,
        PerSession
    }

    [Serializable]
    public class InstanceInformation
    {
        private readonly string _uri;
        private readonly string _implementationClassName;
        private readonly string _implementationAssemblyVersion;

        public InstanceInformation(string instanceId, string componentName, string componentKind, string uri,
            string hostName, string port, string registrationName, string implementationClassName,
            string instanceType, string implementationAssemblyVersion)
        {
            _uri = uri;
            _implementationClassName = implementationClassName;
            _implementationAssemblyVersion = implementationAssemblyVersion;
        }

        public string Uri
        {
            get { return _uri; }
        }

        public string ImplementationClassName
        {
            get { return _implementationClassName; }
        }

        public string ImplementationAssemblyVersion
        {
            get { return _implementationAssemblyVersion; }
        }
    }

    public interface IInstanceCreationStrategy
    {
        object GetInstance(string typeName);
    }

    /// <summary>
    /// Hands out one instance per type name.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        private readonly Dictionary<string, object> _instances = new Dictionary<string, object>();

        public object GetInstance(string typeName)
        {
            lock (_instances)
            {
                object instance;
                if (!_instances.TryGetValue(typeName, out instance))
                {
                    instance = Activator.CreateInstance(Type.GetType(typeName, true));
                    _instances.Add(typeName, instance);
                }
                return instance;
            }
        }
    }

    /// <summary>
    /// Creates a new instance on every call.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        public object GetInstance(string typeName)
        {
            return Activator.CreateInstance(Type.GetType(typeName, true));
        }
    }

    public static class RampComponentConfiguration
    {
        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
            {
                return configuration.GetSection("ComponentFramework");
            }
        }
    }
}
