/*
 * Sends one message through SendClientSideMapiMailMessage and reads the result from the MAPI
 * engine's SentMessages list. The test expects the recipient lists to be joined into strings with
 * a semicolon after each address. It expects each attachment's data to be written under the local
 * application data folder by file name alone, and that path handed on. It also expects a message
 * whose attachment has no data to return false and never reach the engine.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BrariVan.Core.BOM.Notification;
using MapiMail;
using Xunit;

namespace BrariVan.Core.SystemNotification.Tests
{
    public class MapiTests
    {
        [Fact]
        public void SendClientSideMapiMailMessage_HandsListsAndWrittenAttachmentsToMapi()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The test later reads the written attachment from this folder, so it must exist;
            // CreateDirectory does nothing when it already does.
            Directory.CreateDirectory(folder);
            Message message = TestData.NewMessage("Through MAPI", "a@localhost", "b@localhost");
            CcAddress cc = new CcAddress();
            cc.Address = "c@localhost";
            message.CcAddresses.Add(cc);
            Attachment attachment = new Attachment();
            // The folder part of this name is expected to be dropped: the file is looked for at
            // folder/notes.txt.
            attachment.FileName = "elsewhere/notes.txt";
            attachment.FileData = Encoding.ASCII.GetBytes("notes");
            message.Attachments.Add(attachment);

            Message unwritable = TestData.NewMessage("Attachment without data");
            Attachment empty = new Attachment();
            empty.FileName = "empty.txt";
            unwritable.Attachments.Add(empty);

            using (SystemNotification service = SystemNotificationFactory.GetInstance(null))
            {
                Assert.True(service.SendClientSideMapiMailMessage(message, "Outlook", "profile secret"));
                Assert.False(service.SendClientSideMapiMailMessage(unwritable, "Outlook", "profile secret"));
            }

            // SentMessages is static and shared by every test in the run, so the entry is picked
            // out by its subject.
            MapiMailMessage sent = MapiMailEngineImplClass.SentMessages.Single(m => m.Subject == "Through MAPI");
            string written = Path.Combine(folder, "notes.txt");
            Assert.Equal("Outlook", sent.ProfileName);
            Assert.Equal("a@localhost;b@localhost;", sent.ToAddresses);
            Assert.Equal("c@localhost;", sent.CcAddresses);
            // A message with no Bcc addresses is expected to give an empty string, not null.
            Assert.Equal("", sent.BccAddresses);
            Assert.Equal(written + ";", sent.Attachments);
            Assert.Equal("notes", File.ReadAllText(written));
            Assert.DoesNotContain(MapiMailEngineImplClass.SentMessages, m => m.Subject == "Attachment without data");
        }
    }
}
