// Stand-in for the platform's sign-in service (BrariVan.Core.Security): a plain check, not a
// rebuilt security service. A name listed in the configuration's "Security" section signs in with
// the password given there; any other name is a component, whose password must be the one that
// ComponentEncryption.CreateComponentPassword derives from its name.
using System;
using System.Security.Authentication;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Utility.Encryption;

namespace BrariVan.Core.Security
{
    public class ComponentName
    {
        private readonly string _name;
        private readonly string _password;

        public ComponentName(string name, string password)
        {
            _name = name;
            _password = password;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Password
        {
            get { return _password; }
        }
    }

    public static class SecurityFactory
    {
        public static Security GetInstance()
        {
            return new Security();
        }
    }

    public class Security : IDisposable
    {
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            string expectedPassword;
            using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
            {
                ConfigurationParametersDictionary logins = configuration.GetSection("Security").GetParameters();
                expectedPassword = logins.ContainsKey(componentName.Name)
                    ? logins[componentName.Name].GetAttribute("password").Value
                    : ComponentEncryption.CreateComponentPassword(componentName.Name);
            }
            if (expectedPassword != componentName.Password)
            {
                throw new AuthenticationException("Sign-in refused for " + componentName.Name);
            }
            return new SecurityCredentials(componentName.Name);
        }

        public void Dispose()
        {
        }
    }
}
