/*
 * Declares the service's error codes and its exception, whose constructors each pass an error
 * code, a details text and an inner exception to BaseException in that order, with null for any
 * they are not given.
 */
using System;
using System.Runtime.Serialization;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// The values are implicit and count from 0 in declaration order, so inserting a code shifts
    /// the number of every code after it.
    /// </summary>
    public enum SystemNotificationErrorCode
    {
        FailedToResetOldMessages,
        FailedToMarkMessagesToSend,
        FailedToGetMessagesToProcess,
        FailedToCreateNotificationEngine,
        NotificationEngineNotFound,
        NotificationProviderConfigurationNotFound
    }

    /// <summary>
    /// The service's exception; its error code is a SystemNotificationErrorCode or a framework
    /// ErrorCode. Serializable, since it crosses remoting.
    /// </summary>
    [Serializable]
    public class SystemNotificationException : BaseException
    {
        public SystemNotificationException(Exception innerException)
            : base(null, null, innerException)
        {
        }

        public SystemNotificationException(Enum errorCode, string details)
            : base(errorCode, details, null)
        {
        }

        public SystemNotificationException(Exception innerException, Enum errorCode, string details = null)
            : base(errorCode, details, innerException)
        {
        }

        /// <summary>
        /// The serialization machinery calls this to rebuild the exception when it is deserialized;
        /// restoring its state is left to BaseException.
        /// </summary>
        protected SystemNotificationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
