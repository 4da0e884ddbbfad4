/*
 * Exercises the notification service end to end from a caller's side. Each test gets an instance
 * from SystemNotificationFactory.GetInstance and disposes it in a using block, then checks what
 * reached the SMTP receiver or the message queue through TestData. SmtpReceiver.Instance keeps
 * every mail of the run, so each test uses subjects no other test uses and Single() finds exactly
 * one mail. Error cases check the error codes of SystemNotificationException, and one test repeats
 * factory calls inside a separate application domain.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;
using BrariVan.Framework.ErrorHandling;
using Xunit;

namespace BrariVan.Core.SystemNotification.Tests
{
    /// <summary>
    /// The service's calls through SystemNotificationFactory, as a caller in the hosting process
    /// makes them: Local, the interceptor, Secure, Impl, the engine and the SMTP provider.
    /// </summary>
    public class NotificationTests
    {
        /// <summary>
        /// Static so GetTwoInstances, which runs in the separate application domain, can use it;
        /// that domain initialises its own copy of the field.
        /// </summary>
        private static readonly SecurityCredentials Caller = new SecurityCredentials("tester");

        [Fact]
        public void SendNotification_ByTypeAndByName_ReachesSmtpAndReadsBack()
        {
            byte[] attachmentData = Encoding.ASCII.GetBytes("attached text");
            // Gets Cc, Bcc, an HTML body and an attachment, so the by-type send covers those parts
            // of the SMTP output, while the by-name send below keeps the defaults from NewMessage.
            Message byType = TestData.NewMessage("Sent by type");
            byType.Body = "<p>Html body</p>";
            CcAddress cc = new CcAddress();
            cc.Address = "cc@localhost";
            byType.CcAddresses.Add(cc);
            BccAddress bcc = new BccAddress();
            bcc.Address = "bcc@localhost";
            byType.BccAddresses.Add(bcc);
            Attachment attachment = new Attachment();
            // The file name carries a folder, but the later check only looks for report.txt in the
            // mail data.
            attachment.FileName = "reports/report.txt";
            attachment.FileData = attachmentData;
            byType.Attachments.Add(attachment);

            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                int byTypeId = service.SendNotification(NotificationEngineType.EMail, byType);
                int byNameId = service.SendNotification("EMail", TestData.NewMessage("Sent by name"));

                // The same engine, reached by enum and by name, must still store two distinct
                // messages with their own ids.
                Assert.NotEqual(byTypeId, byNameId);
                Message stored = service.GetNotificationMessage(byTypeId);
                Assert.Equal("Sent by type", stored.Subject);
                // The stored status records the configured name of the engine that handled the
                // message.
                Assert.Equal("EMail", stored.Status.EngineName);
                Assert.Equal(attachmentData, stored.Attachments.Single().FileData);
            }

            // Checked after Dispose; the receiver records a mail before acknowledging its DATA, so
            // it is already listed once the send has returned.
            ReceivedMail mail = SmtpReceiver.Instance.WithSubject("Sent by type").Single();
            Assert.Equal("<sender@localhost>", mail.From);
            // Envelope recipients arrive in To, Cc, Bcc order; the Bcc address appears here, but
            // the data is only checked for the Cc header.
            Assert.Equal(new[] { "<to@localhost>", "<cc@localhost>", "<bcc@localhost>" }, mail.Recipients);
            Assert.Contains("Cc: cc@localhost", mail.Data);
            Assert.Contains("text/html", mail.Data);
            Assert.Contains("Html body", mail.Data);
            Assert.Contains("report.txt", mail.Data);
            // The attachment travels base64-encoded, so its bytes are found by encoding them the
            // same way.
            Assert.Contains(Convert.ToBase64String(attachmentData), mail.Data);
            ReceivedMail plain = SmtpReceiver.Instance.WithSubject("Sent by name").Single();
            // With the default body from NewMessage, the by-name message goes out as plain text.
            Assert.Contains("text/plain", plain.Data);
            Assert.Contains("Body of Sent by name", plain.Data);
        }

        [Fact]
        public void ScheduleNotification_QueuesTheMessageUnclaimedAtItsDueDateInUtc()
        {
            // Removes earlier queue entries so the Single() below sees only this test's message.
            TestData.ClearQueue();
            DateTime due = DateTime.Now.AddHours(2);

            int messageId;
            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                messageId = service.ScheduleNotification(NotificationEngineType.EMail, TestData.NewMessage("Scheduled"), due);
                Assert.Equal("Scheduled", service.GetNotificationMessage(messageId).Subject);
            }

            QueuedMessage queued = TestData.Queue().Single();
            Assert.Equal(messageId, queued.Message.Id);
            Assert.Equal("EMail", queued.Message.Status.EngineName);
            // A null engine instance id marks the queued message as not yet claimed by any engine.
            Assert.Null(queued.EngineInstanceId);
            // Both sides are converted to UTC and compared within one second either way of the due
            // time, which was given in local time.
            Assert.InRange(queued.ScheduledSendDate.ToUniversalTime(), due.ToUniversalTime().AddSeconds(-1), due.ToUniversalTime().AddSeconds(1));
            // Scheduling two hours ahead must not send anything now.
            Assert.Empty(SmtpReceiver.Instance.WithSubject("Scheduled"));
        }

        [Fact]
        public void SendQueuedNotification_SendsTheMessageAndTakesItOffTheQueue()
        {
            TestData.ClearQueue();
            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                service.ScheduleNotification("EMail", TestData.NewMessage("Queued then sent"), DateTime.Now.AddDays(1));
                // Sends the queue entry read back from the store a day before its due date, so
                // this path does not wait for the schedule.
                service.SendQueuedNotification(NotificationEngineType.EMail, TestData.Queue().Single());
            }

            Assert.Single(SmtpReceiver.Instance.WithSubject("Queued then sent"));
            // A sent entry no longer appears in the queue store.
            Assert.Empty(TestData.Queue());
        }

        [Fact]
        public void ValidateMessage_RejectsAMalformedAddressAndPassesAGoodOne()
        {
            Message good = TestData.NewMessage("Valid");
            // The first recipient is valid and the second malformed, so one bad address is enough
            // to fail the whole message.
            Message bad = TestData.NewMessage("Invalid", "to@localhost", "not an address");

            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                // ValidateMessage signals failure by throwing, while IsValidMessage returns a
                // bool, so each message is checked both ways.
                service.ValidateMessage(NotificationEngineType.EMail, good);
                Assert.True(service.IsValidMessage("EMail", good));

                Assert.Throws<SystemNotificationException>(() => service.ValidateMessage("EMail", bad));
                Assert.False(service.IsValidMessage(NotificationEngineType.EMail, bad));
            }
        }

        [Fact]
        public void EngineLookup_UnknownEngineProviderOrClass_FailsWithItsErrorCode()
        {
            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                SystemNotificationException unknownEngine = Assert.Throws<SystemNotificationException>(
                    () => service.SendNotification("NoSuchEngine", TestData.NewMessage("Unknown engine")));
                // An engine name absent from the configuration fails at lookup.
                Assert.Equal(SystemNotificationErrorCode.NotificationEngineNotFound, unknownEngine.ErrorCode);

                SystemNotificationException unknownProvider = Assert.Throws<SystemNotificationException>(
                    () => service.SendNotification("NoProvider", TestData.NewMessage("Unknown provider")));
                // A configured engine whose provider has no configuration fails while the engine
                // is created, and the cause shows in the inner exception's code.
                Assert.Equal(SystemNotificationErrorCode.FailedToCreateNotificationEngine, unknownProvider.ErrorCode);
                Assert.Equal(SystemNotificationErrorCode.NotificationProviderConfigurationNotFound,
                    ((BaseException)unknownProvider.InnerException).ErrorCode);

                SystemNotificationException badClass = Assert.Throws<SystemNotificationException>(
                    () => service.ScheduleNotification("BadClass", TestData.NewMessage("Bad class"), DateTime.Now));
                // The BadClass engine fails with the creation code too, reached here through
                // ScheduleNotification rather than a send.
                Assert.Equal(SystemNotificationErrorCode.FailedToCreateNotificationEngine, badClass.ErrorCode);
            }
        }

        [Fact]
        public void InterceptorLookup_UnknownClass_FailsEveryInstanceNotJustTheFirst()
        {
            // A fresh application domain, so the interceptor type is resolved from this configuration.
            string config = Path.Combine(Path.GetTempPath(), "bad-interceptor.config.xml");
            // Copies the test configuration, replacing the empty interceptor class with one that
            // cannot be found.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brarivan.config.xml"))
                .Replace("interceptorClass=\"\"", "interceptorClass=\"No.Such.Interceptor, Nowhere\""));
            AppDomain domain = AppDomain.CreateDomain("Unknown interceptor", null, AppDomain.CurrentDomain.SetupInformation);
            // Environment variables are process-wide, so the new domain reads this path when its
            // factory loads configuration; the finally block clears it so later tests use the
            // default file.
            Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", config);
            try
            {
                domain.DoCallBack(GetTwoInstances);
                // Two failures out of two attempts means the second GetInstance fails just like
                // the first.
                Assert.Equal(2, domain.GetData("failures"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", null);
            }
        }

        /// <summary>
        /// Runs inside the new domain as a cross-domain callback, so its count goes back through
        /// domain data rather than a return value.
        /// </summary>
        private static void GetTwoInstances()
        {
            int failures = 0;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // If creation succeeds, the instance is disposed at once and only the failure
                    // count matters.
                    SystemNotificationFactory.GetInstance(Caller).Dispose();
                }
                catch (SystemNotificationException)
                {
                    failures++;
                }
            }
            AppDomain.CurrentDomain.SetData("failures", failures);
        }

        [Fact]
        public void SmtpProvider_QuotesLotusLocalPartsWithSpaces()
        {
            // The test configuration's e-mail type is LOTUS.
            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                // The first local part has a space and no quotes, the second is already quoted,
                // and the third needs no quotes.
                service.SendNotification(NotificationEngineType.EMail,
                    TestData.NewMessage("Lotus quoting", "John Smith@localhost", "\"Jane Doe\"@localhost", "plain@localhost"));
            }

            ReceivedMail mail = SmtpReceiver.Instance.WithSubject("Lotus quoting").Single();
            // Only the unquoted local part with a space gains quotes; the already quoted one is
            // not quoted twice.
            Assert.Equal(new[] { "<\"John Smith\"@localhost>", "<\"Jane Doe\"@localhost>", "<plain@localhost>" }, mail.Recipients);
        }

        [Fact]
        public void SmtpProvider_UnreadablePortFallsBackAndTestModeSendsNothing()
        {
            string log = null;
            int messageId = 0;
            using (SystemNotification service = SystemNotificationFactory.GetInstance(Caller))
            {
                // LogOf captures Console.Error while the message is sent through the BadPort
                // engine.
                log = TestData.LogOf(() => messageId = service.SendNotification("BadPort", TestData.NewMessage("Test mode")));
            }

            // The message is still stored and given an id, although nothing is delivered.
            Assert.True(messageId > 0);
            Assert.Contains("Failed to read port value.  Using default of 25", log);
            Assert.Empty(SmtpReceiver.Instance.WithSubject("Test mode"));
        }
    }
}
