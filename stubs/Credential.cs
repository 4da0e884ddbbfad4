// Stand-in for the platform's credentials (BrariVan.Core.Credential).
using System;
using System.Runtime.Serialization;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.Credential
{
    /// <summary>
    /// Who a call runs as. Serializable, since it crosses remoting.
    /// </summary>
    [Serializable]
    public class SecurityCredentials
    {
        private readonly string _name;

        public SecurityCredentials(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    public enum CredentialsErrorCode
    {
        NoCredentialsInContext
    }

    [Serializable]
    public class CredentialsNotInContextException : BaseException
    {
        public CredentialsNotInContextException(CredentialsErrorCode errorCode)
            : base(errorCode, null, null)
        {
        }

        protected CredentialsNotInContextException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
