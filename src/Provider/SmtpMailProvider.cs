/*
 * Sends a notification Message as an SMTP email. The constructor reads the host, port, SSL and
 * optional authentication settings from the configuration dictionary and decrypts the password.
 * The SmtpClient is built from those values on the first SendNotification and reused after that.
 * SendNotification copies the sender, recipients, subject, body and attachments into a
 * MailMessage. When the configured email type contains "LOTUS" it quotes local parts that contain
 * spaces, and in test mode it builds the message without sending it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Encryption;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.ServiceManagement;
/*
 *  prefix Lotus based email addresses with double quotes due to .NET framework lib bug
 */
namespace BrariVan.Core.SystemNotification.SystemNotificationImpl.Provider
{
    [Serializable]
    public class SmtpMailProvider : EMailProvider
    {
        /// <summary>
        /// Fallback when the port key is absent or its value does not parse.
        /// </summary>
        private static readonly int _defaultSmtpPort = 25;
        private static readonly string _hostNameKey = "host";
        private static readonly string _portKey = "port";
        private static readonly string _authenticateKey = "authenticate";
        private static readonly string _enableSslKey = "enableSsl";
        private static readonly string _usernameKey = "username";
        private static readonly string _passwordKey = "password";
        /// <summary>
        /// Compared case-insensitively, so "true" and "TRUE" count as well.
        /// </summary>
        private static readonly string TrueValue = "True";
        /// <summary>
        /// Matched as a case-sensitive substring of the configured EmailType.
        /// </summary>
        private static readonly string LotusEmailType = "LOTUS";
        private string _hostName;
        /// <summary>
        /// Stays 25 when the configuration has no port key.
        /// </summary>
        private int _port = _defaultSmtpPort;
        private bool _authenticate;
        private bool _enableSsl;
        private string _username;
        private string _password;
        /// <summary>
        /// Null until the first SendNotification; later configuration values are not picked up once
        /// it exists.
        /// </summary>
        private System.Net.Mail.SmtpClient _smtp;

        public SmtpMailProvider(NotificationConfigurationDictionary configurationSettings)
            : base(configurationSettings)
        {
            // get the name of the host
            _hostName = _configurationSettings[_hostNameKey];

            // get whether authentication needs to be performed
            string authenticateValue = _configurationSettings[_authenticateKey];
            // Any other value, such as "yes" or an empty string, leaves authentication off, and
            // the username and password are then never read.
            if (!String.IsNullOrEmpty(authenticateValue) && authenticateValue.Equals(TrueValue, StringComparison.InvariantCultureIgnoreCase))
            {
                _authenticate = true;
                _username = _configurationSettings[_usernameKey];
                // The configuration holds the password encrypted; it is decrypted once here and
                // kept in plain form for CreateSmtp.
                _password = ComponentEncryption.DecryptData(_configurationSettings[_passwordKey]);
            }

            // enable ssl ?
            if (_configurationSettings.ContainsKey(_enableSslKey) &&
                TrueValue.Equals(_configurationSettings[_enableSslKey], StringComparison.InvariantCultureIgnoreCase))
            {
                _enableSsl = true;
            }

            // setup the port
            if (_configurationSettings.ContainsKey(_portKey))
            {
                try
                {
                    // Example: "587" gives 587. "abc" throws, the warning is logged and the port
                    // stays 25.
                    _port = Int32.Parse(_configurationSettings[_portKey]);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Failed to read {0} value.  Using default of {1}", _portKey, _defaultSmtpPort);
                    _port = _defaultSmtpPort;
                }
            }
        }

        public override void SendNotification(Message message)
        {
            // Built on first use, so constructing the provider does not touch the SMTP host.
            if (_smtp == null)
            {
                _smtp = CreateSmtp();
            }

            string emailAddress;
            // Read on every send, unlike the SMTP settings, so a change to the email type applies
            // to the next message.
            string currentEmailTypeSetting = BrariVan.Core.ServiceManagement.ServiceManagement.ConfigurationManager.PlugInRequestMonitorConfiguration.EmailType;
            bool lotusMailType = currentEmailTypeSetting.Contains(LotusEmailType);

            // email addresses:  Lotus bug fix
            MailMessage mailMessage = new MailMessage();
            // Stays null when the message has no sender, and MailMessage.From is then assigned
            // null.
            MailAddress fromMailAddress = null;
            if (message.FromAddress != null)
            {
                emailAddress = lotusMailType ? QuoteLotusEmailAddress(message.FromAddress.Address) : message.FromAddress.Address;
                fromMailAddress = new MailAddress(emailAddress, message.FromAddress.DisplayName);
            }
            mailMessage.From = fromMailAddress;

            // ToAddresses is iterated without the null check that Cc and Bcc get below.
            foreach (ToAddress toAddress in message.ToAddresses)
            {
                emailAddress = lotusMailType ? QuoteLotusEmailAddress(toAddress.Address) : toAddress.Address;
                MailAddress mailAddress = new MailAddress(emailAddress, toAddress.DisplayName);
                mailMessage.To.Add(mailAddress);
            }

            if (message.CcAddresses != null && message.CcAddresses.Count > 0)
            {
                foreach (CcAddress contact in message.CcAddresses)
                {
                    emailAddress = lotusMailType ? QuoteLotusEmailAddress(contact.Address) : contact.Address;
                    MailAddress mailAddress = new MailAddress(emailAddress, contact.DisplayName);
                    mailMessage.CC.Add(mailAddress);
                }
            }

            if (message.BccAddresses != null && message.BccAddresses.Count > 0)
            {
                foreach (BccAddress contact in message.BccAddresses)
                {
                    emailAddress = lotusMailType ? QuoteLotusEmailAddress(contact.Address) : contact.Address;
                    MailAddress mailAddress = new MailAddress(emailAddress, contact.DisplayName);
                    mailMessage.Bcc.Add(mailAddress);
                }
            }

            mailMessage.Subject = message.Subject;
            mailMessage.Body = message.Body;
            // The HTML flag is decided by HtmlDecorator inspecting the body text.
            mailMessage.IsBodyHtml = HtmlDecorator.IsHtml(mailMessage.Body);

            // add attachments
            foreach (BrariVan.Core.BOM.Notification.Attachment attachment in message.Attachments)
            {
                // Example: a FileName of "C:\docs\report.pdf" gives the attachment name
                // "report.pdf", because Path.GetFileName drops the directory.
                MemoryStream ms = new MemoryStream(attachment.FileData);
                System.Net.Mail.Attachment mailAttachment = new System.Net.Mail.Attachment(ms, Path.GetFileName(attachment.FileName));
                mailMessage.Attachments.Add(mailAttachment);
            }

            // In test mode the full MailMessage is still built, so malformed addresses still
            // throw; only the send itself is skipped.
            if (!_testMode)
            {
                _smtp.Send(mailMessage);
            }
        }

        /// <summary>
        /// Each address is parsed by MailAddress, which throws on the first malformed one. A
        /// missing sender passes, as SendNotification allows it. Cc and Bcc are read here without
        /// the null checks that SendNotification applies.
        /// </summary>
        public override void ValidateMessage(Message message)
        {
            if (message.FromAddress != null)
            {
                ValidateAddress(message.FromAddress);
            }

            foreach (ToAddress contact in message.ToAddresses)
            {
                ValidateAddress(contact);
            }

            foreach (CcAddress contact in message.CcAddresses)
            {
                ValidateAddress(contact);
            }

            foreach (BccAddress contact in message.BccAddresses)
            {
                ValidateAddress(contact);
            }
        }

        /// <summary>
        /// The new MailAddress is discarded; only its constructor's exception matters, and the
        /// display name is not checked.
        /// </summary>
        private void ValidateAddress(MessageAddress address)
        {
            // simple validation
            new MailAddress(address.Address);
        }

        /// <summary>
        /// Credentials are attached only when authentication was enabled in the configuration;
        /// otherwise the client uses its defaults.
        /// </summary>
        private SmtpClient CreateSmtp()
        {
            SmtpClient smtp = new SmtpClient(_hostName);            
            smtp.Port = _port;
            smtp.EnableSsl = _enableSsl;

            // authenticate
            if (_authenticate)
            {                
                smtp.Credentials = new NetworkCredential(_username, _password);
            }

            return smtp;
        }

        private string QuoteLotusEmailAddress(string emailAddress)
        {
            string result = emailAddress;
            // Trimmed first, so spaces only at the ends of the address do not trigger quoting.
            if (emailAddress.Trim().Contains(" "))
            {
                string[] parts = emailAddress.Trim().Split(new char[] { '@' });
                if (parts.Length == 2 && parts[0].Contains(" "))
                {
                    // Quotes are added unless the local part both starts and ends with one.
                    if (!parts[0].StartsWith("\"") || !parts[0].EndsWith("\""))
                    {
                        // prefix the mail email part with double quotes
                        result = String.Format("\"{0}\"@{1}", parts[0], parts[1]);
                    }
                }
            }
            return result;
        }
    }
}
