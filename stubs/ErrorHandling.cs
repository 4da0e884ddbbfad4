// Stand-in for the platform framework's error handling (BrariVan.Framework.ErrorHandling).
using System;
using System.Runtime.Serialization;

namespace BrariVan.Framework.ErrorHandling
{
    public enum ErrorCode
    {
        ComponentInitializationError,
        InvalidConfigurationValue
    }

    /// <summary>
    /// Base of the platform's exceptions: an error code and its details. Serializable, since it
    /// crosses remoting.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        private readonly Enum _errorCode;
        private readonly string _details;

        public BaseException(Enum errorCode, string details, Exception innerException)
            : base(errorCode == null ? (innerException == null ? null : innerException.Message) : errorCode + ": " + details, innerException)
        {
            _errorCode = errorCode;
            _details = details;
        }

        protected BaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _errorCode = (Enum)info.GetValue("ErrorCode", typeof(Enum));
            _details = info.GetString("Details");
        }

        public Enum ErrorCode
        {
            get { return _errorCode; }
        }

        public string Details
        {
            get { return _details; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", _errorCode, typeof(Enum));
            info.AddValue("Details", _details);
        }
    }
}
