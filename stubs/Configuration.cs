// Stand-in for the platform's configuration service (BrariVan.Core.Configuration). It reads one
// XML file: the path in the BRARIVAN_CONFIG environment variable, else brarivan.config.xml beside
// the program. The file holds <section name="..."> elements, which hold sections and
// <parameter name="..." attribute="value" .../> elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BrariVan.Framework.Component;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.Configuration
{
    public class ParameterAttribute
    {
        private readonly string _name;
        private readonly string _value;

        public ParameterAttribute(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            get { return _value; }
        }
    }

    public class ParameterAttributesDictionary : Dictionary<string, ParameterAttribute>
    {
    }

    /// <summary>
    /// A parameter and its attributes, its name among them.
    /// </summary>
    public class ConfigurationParameter
    {
        private readonly ParameterAttributesDictionary _attributes = new ParameterAttributesDictionary();

        internal ConfigurationParameter(XmlElement element)
        {
            foreach (XmlAttribute attribute in element.Attributes)
            {
                _attributes.Add(attribute.Name, new ParameterAttribute(attribute.Name, attribute.Value));
            }
        }

        public ParameterAttributesDictionary GetAttributes()
        {
            return _attributes;
        }

        /// <summary>
        /// Returns null for an attribute that the parameter does not have.
        /// </summary>
        public ParameterAttribute GetAttribute(string name)
        {
            ParameterAttribute attribute;
            _attributes.TryGetValue(name, out attribute);
            return attribute;
        }
    }

    public class ConfigurationParametersDictionary : Dictionary<string, ConfigurationParameter>
    {
    }

    public class ConfigurationSection
    {
        private readonly Dictionary<string, ConfigurationSection> _subsections = new Dictionary<string, ConfigurationSection>();
        private readonly ConfigurationParametersDictionary _parameters = new ConfigurationParametersDictionary();

        internal ConfigurationSection(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                {
                    continue;
                }
                if (child.Name == "section")
                {
                    _subsections.Add(child.GetAttribute("name"), new ConfigurationSection(child));
                }
                else if (child.Name == "parameter")
                {
                    _parameters.Add(child.GetAttribute("name"), new ConfigurationParameter(child));
                }
            }
        }

        public ConfigurationSection GetSubsection(string name)
        {
            return _subsections[name];
        }

        public ConfigurationParametersDictionary GetParameters()
        {
            return _parameters;
        }

        public ConfigurationParameter GetParameter(string name)
        {
            return _parameters[name];
        }
    }

    /// <summary>
    /// Where and how a component is deployed, read from its "deploymentSpec" parameter.
    /// </summary>
    public class ComponentDeploymentSpec
    {
        private readonly ConfigurationParameter _parameter;

        public ComponentDeploymentSpec(ConfigurationParameter parameter)
        {
            _parameter = parameter;
        }

        public ComponentInstanceType InstanceType
        {
            get { return (ComponentInstanceType)Enum.Parse(typeof(ComponentInstanceType), GetValue("instanceType")); }
        }

        public string RemotingPort
        {
            get { return GetValue("remotingPort"); }
        }

        public string RemotingHost
        {
            get { return GetValue("remotingHost"); }
        }

        public string RemotingName
        {
            get { return GetValue("remotingName"); }
        }

        public string RemotingChannel
        {
            get { return GetValue("remotingChannel"); }
        }

        public string InterceptorClass
        {
            get { return GetValue("interceptorClass"); }
        }

        public string ImplementationClass
        {
            get { return GetValue("implementationClass"); }
        }

        public InstanceCreationStrategyType InstanceCreationStrategy
        {
            get { return (InstanceCreationStrategyType)Enum.Parse(typeof(InstanceCreationStrategyType), GetValue("instanceCreationStrategy")); }
        }

        private string GetValue(string name)
        {
            ParameterAttribute attribute = _parameter.GetAttribute(name);
            return attribute == null ? null : attribute.Value;
        }
    }

    /// <summary>
    /// The configuration file, parsed once per process and path.
    /// </summary>
    public class Configuration : IDisposable
    {
        private static readonly Dictionary<string, ConfigurationSection> Loaded = new Dictionary<string, ConfigurationSection>();
        private readonly string _path;
        private readonly ConfigurationSection _root;

        internal Configuration(string path)
        {
            _path = Path.GetFullPath(path);
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(_path, out _root))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(_path);
                    _root = new ConfigurationSection(document.DocumentElement);
                    Loaded.Add(_path, _root);
                }
            }
        }

        public ConfigurationSection GetSection(string name)
        {
            return _root.GetSubsection(name);
        }

        public InstanceInformation GetInstanceInformation()
        {
            return new InstanceInformation("N/A", "Configuration", "File", new Uri(_path).AbsoluteUri,
                Environment.MachineName, "-1", "N/A", GetType().FullName,
                ComponentInstanceType.Hosted.ToString(), SystemUtility.GetAssemblyVersionAsString(this));
        }

        public void Dispose()
        {
        }
    }

    public static class ConfigurationFactory
    {
        private const string PathVariable = "BRARIVAN_CONFIG";
        private const string DefaultFileName = "brarivan.config.xml";

        public static Configuration GetInstance()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            if (ValueUtility.IsEmptyOrNullString(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName);
            }
            return new Configuration(path);
        }
    }

    public static class ConfigurationLog
    {
        public static void Info(string message)
        {
            Log.Write("INFO", "Configuration", message);
        }

        public static void Error(Exception exception, string message)
        {
            Log.Write("ERROR", "Configuration", message + ": " + exception.Message);
        }
    }
}
