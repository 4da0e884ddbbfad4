// Stand-in for the desktop's MAPI mail engine, a COM server that Linux lacks: it sends nothing. It
// records each message it is handed in SentMessages and on the log, and answers false when an
// attachment file it is handed does not exist.
using System;
using System.Collections.Generic;
using System.IO;
using BrariVan.Utility.Common.Logging;

namespace MapiMail
{
    public interface IMapiMailEngine
    {
        bool SendMessage2(string profileName, string profilePassword, string subject, string toAddresses,
            string ccAddresses, string bccAddresses, string body, string attachments);
    }

    public interface MapiMailEngineImpl : IMapiMailEngine
    {
    }

    public class MapiMailEngineImplClass : MapiMailEngineImpl
    {
        private static readonly LoggingCategory Category = new LoggingCategory("MapiMail");
        public static readonly List<MapiMailMessage> SentMessages = new List<MapiMailMessage>();

        public bool SendMessage2(string profileName, string profilePassword, string subject, string toAddresses,
            string ccAddresses, string bccAddresses, string body, string attachments)
        {
            foreach (string path in attachments.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!File.Exists(path))
                {
                    return false;
                }
            }
            MapiMailMessage message = new MapiMailMessage(profileName, subject, toAddresses, ccAddresses, bccAddresses, body, attachments);
            lock (SentMessages)
            {
                SentMessages.Add(message);
            }
            Log.Info(Category, "Profile {0}: '{1}' to {2} cc {3} bcc {4}, attachments {5}",
                profileName, subject, toAddresses, ccAddresses, bccAddresses, attachments);
            return true;
        }
    }

    public class MapiMailMessage
    {
        public MapiMailMessage(string profileName, string subject, string toAddresses, string ccAddresses,
            string bccAddresses, string body, string attachments)
        {
            ProfileName = profileName;
            Subject = subject;
            ToAddresses = toAddresses;
            CcAddresses = ccAddresses;
            BccAddresses = bccAddresses;
            Body = body;
            Attachments = attachments;
        }

        public string ProfileName { get; private set; }
        public string Subject { get; private set; }
        public string ToAddresses { get; private set; }
        public string CcAddresses { get; private set; }
        public string BccAddresses { get; private set; }
        public string Body { get; private set; }
        public string Attachments { get; private set; }
    }
}
