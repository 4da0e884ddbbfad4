/*
 * Sends one Message through a MAPI mail engine as an IThreadable job. Run joins the To, Cc and Bcc
 * addresses into semicolon-separated strings, writes each attachment's bytes to a file in the
 * local application data folder and joins those paths the same way. It then passes all of it, with
 * the profile name and password, to the engine's SendMessage2 call. The engine's boolean answer is
 * kept in Result for callers to read once Run has finished.
 */
using System;
using System.IO;
using BrariVan.Core.BOM.Notification;
using BrariVan.Utility.Threading;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    public class MapiMailClient : IThreadable
    {
        private readonly Message _message;
        private readonly string _mapiProfileName;
        private readonly string _mapiProfilePassword;

        /// <summary>
        /// Stays false until Run stores the engine's answer.
        /// </summary>
        private bool _result;

        public bool Result
        {
            get { return _result; }
            set { _result = value; }
        }

        public MapiMailClient(string mapiProfileName, string mapiProfilePassword, Message message)
        {
            _mapiProfileName = mapiProfileName;
            _mapiProfilePassword = mapiProfilePassword;
            _message = message;
        }

        public void Run(ThreadWorker threadWorker)
        {
            string tempDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string toAddresses = string.Empty;
            // Each address gets a trailing semicolon: two addresses a and b give "a;b;", and an
            // empty collection gives an empty string.
            foreach (ToAddress address in _message.ToAddresses)
            {
                toAddresses += address.Address + ";";
            }

            string ccAddresses = string.Empty;
            foreach (CcAddress address in _message.CcAddresses)
            {
                ccAddresses += address.Address + ";";
            }

            string bccAddresses = string.Empty;
            foreach (BccAddress address in _message.BccAddresses)
            {
                bccAddresses += address.Address + ";";
            }

            string attachments = string.Empty;
            foreach (Attachment attachment in _message.Attachments)
            {
                // GetFileName drops any directory part of the stored name, so two attachments with
                // the same file name map to one path, and FileMode.Create lets the later one
                // replace the earlier file.
                string filePath = Path.Combine(tempDir, Path.GetFileName(attachment.FileName));
                FileStream fs = new FileStream(filePath, FileMode.Create);
                try
                {
                    fs.Write(attachment.FileData, 0, attachment.FileData.Length);
                }
                finally
                {
                    // The stream is closed even if Write throws, so the file is released before
                    // the engine is given its path.
                    fs.Close();
                }

                attachments += (filePath + ";");
            }

            MapiMail.MapiMailEngineImpl mailEngine = new MapiMail.MapiMailEngineImplClass();

            Result = mailEngine.SendMessage2(_mapiProfileName, _mapiProfilePassword,
                                             _message.Subject, toAddresses,
                                             ccAddresses, bccAddresses,
                                             _message.Body, attachments);
        }
    }
}
