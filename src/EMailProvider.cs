using System;
using System.Text.RegularExpressions;
using BrariVan.Core.BOM.Notification;

namespace BrariVan.Core.SystemNotification
{
    /// <summary>
    /// Sends e-mail for the e-mail engine. A provider is built from its configuration entry; with
    /// testMode="True" it builds each message but sends nothing.
    /// </summary>
    [Serializable]
    public abstract class EMailProvider
    {
        private const string TestModeKeyName = "testMode";

        protected NotificationConfigurationDictionary _configurationSettings;
        protected bool _testMode;

        protected EMailProvider(NotificationConfigurationDictionary configurationSettings)
        {
            _configurationSettings = configurationSettings;
            _testMode = bool.TrueString.Equals(configurationSettings[TestModeKeyName], StringComparison.InvariantCultureIgnoreCase);
        }

        public abstract void SendNotification(Message message);

        /// <summary>
        /// Throws where an address of the message is malformed.
        /// </summary>
        public abstract void ValidateMessage(Message message);
    }

    public static class HtmlDecorator
    {
        private static readonly Regex HtmlTag = new Regex(@"</?[a-z][a-z0-9]*(\s[^<>]*)?/?>", RegexOptions.IgnoreCase);

        /// <summary>
        /// True where the text holds HTML markup.
        /// </summary>
        public static bool IsHtml(string text)
        {
            return text != null && HtmlTag.IsMatch(text);
        }
    }
}
