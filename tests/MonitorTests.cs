/*
 * Drives SystemNotificationMonitor over the notification queue, which TestData clears, fills and
 * reads back. The checks are made on the mail that SmtpReceiver got. Since the first cycle has run
 * by the time Start returns, a test can assert straight after Start, or call Stop at once and
 * still know exactly one cycle ran. The tests cover a send date not yet reached, claims held by
 * other workers, a message whose engine does not exist, and a Stop called while a cycle is
 * sending.
 */
using System;
using System.Linq;
using System.Threading;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.Credential;
using BrariVan.Core.SystemNotification.SystemNotificationImpl;
using Xunit;

namespace BrariVan.Core.SystemNotification.Tests
{
    /// <summary>
    /// SystemNotificationMonitor's cycles over the queue; Start runs the first cycle before it returns.
    /// </summary>
    public class MonitorTests
    {
        private static readonly SecurityCredentials Service = new SecurityCredentials("monitor");

        [Fact]
        public void MonitorCycle_SendsAScheduledMessageOnceDueAndNotBefore()
        {
            TestData.ClearQueue();
            using (SystemNotification service = SystemNotificationFactory.GetInstance(null))
            {
                // The message falls due two seconds from now, so the cycle run by Start comes too
                // early for it.
                service.ScheduleNotification(NotificationEngineType.EMail, TestData.NewMessage("Due soon"), DateTime.Now.AddSeconds(2));
            }
            SystemNotificationMonitor monitor = new SystemNotificationMonitor(Service, 15, 10, 60);
            try
            {
                monitor.Start();
                Assert.Empty(SmtpReceiver.Instance.WithSubject("Due soon"));
                // A message that is not yet due is expected to stay unclaimed as well as unsent.
                Assert.Null(TestData.Queue().Single().EngineInstanceId);

                // The wait of 2.5 s puts the message past its due time. The queue is then
                // processed directly rather than waiting for the next scheduled cycle.
                Thread.Sleep(2500);
                monitor.ProcessNotificationQueue();
            }
            finally
            {
                // Stop sits in finally so that the background cycle thread is ended even when an
                // assertion fails.
                monitor.Stop();
            }

            Assert.Single(SmtpReceiver.Instance.WithSubject("Due soon"));
            Assert.Empty(TestData.Queue());
        }

        [Fact]
        public void MonitorCycle_FreesOldClaimsClaimsABlockAndGoesOnPastAFailure()
        {
            TestData.ClearQueue();
            // Claimed 20 minutes ago, this entry is expected to be taken over and sent, while the
            // 5-minute claim below is expected to stay with its worker.
            QueuedMessage abandoned = Queued("Abandoned claim", "EMail", "stopped worker", 20);
            QueuedMessage recentClaim = Queued("Recent claim", "EMail", "busy worker", 5);
            QueuedMessage failing = Queued("Failing message", "NoSuchEngine", null, 0);
            TestData.Store(abandoned, recentClaim, failing,
                Queued("Block 1", "EMail", null, 0), Queued("Block 2", "EMail", null, 0), Queued("Block 3", "EMail", null, 0));
            SystemNotificationMonitor monitor = new SystemNotificationMonitor(Service, 15, 4, 60);

            // Stop comes straight after Start, so the captured log holds only the first cycle.
            string log = TestData.LogOf(() =>
            {
                monitor.Start();
                monitor.Stop();
            });

            // The four messages handled are the freed claim, the failing message and two of the
            // blocks; all but the failing one are sent, which makes three.
            Assert.Contains("Processed 3 of 4 messages", log);
            Assert.Single(SmtpReceiver.Instance.WithSubject("Abandoned claim"));
            Assert.Empty(SmtpReceiver.Instance.WithSubject("Recent claim"));
            Assert.Equal(2, new[] { "Block 1", "Block 2", "Block 3" }.Sum(subject => SmtpReceiver.Instance.WithSubject(subject).Count));
            var left = TestData.Queue().ToDictionary(queued => queued.Message.Subject, queued => queued.EngineInstanceId);
            Assert.Equal(3, left.Count);
            Assert.Equal("busy worker", left["Recent claim"]);
            // The message whose engine does not exist keeps this monitor's claim after the
            // failure, and the cycle still goes on to the blocks.
            Assert.Equal(monitor.MonitorId, left["Failing message"]);
            // Three entries are left: the recent claim, the failing message and the one block that
            // was not taken, which is still unclaimed.
            Assert.Null(left.Single(entry => entry.Key.StartsWith("Block")).Value);
        }

        [Fact]
        public void MonitorStoppedMidCycle_LeavesOtherWorkersClaimsAlone()
        {
            TestData.ClearQueue();
            TestData.Store(Queued("Other worker's claim", "EMail", "other worker", 5),
                Queued("Before stop", "EMail", null, 0), Queued("After stop", "EMail", null, 0));
            SystemNotificationMonitor monitor = new SystemNotificationMonitor(Service, 15, 10, 60);
            // The first mail received stops the monitor while its cycle is still sending. Only one
            // of the two free messages is then expected to go out.
            SmtpReceiver.Instance.Received = mail => monitor.Stop();
            try
            {
                monitor.Start();
            }
            finally
            {
                // The callback is cleared first, so that later mail, in this test or another, no
                // longer stops this monitor.
                SmtpReceiver.Instance.Received = null;
                monitor.Stop();
            }

            Assert.Equal(1, new[] { "Before stop", "After stop" }.Sum(subject => SmtpReceiver.Instance.WithSubject(subject).Count));
            // Stopping mid-cycle must leave another worker's claim on its entry untouched.
            Assert.Equal("other worker", TestData.Queue().Single(queued => queued.Message.Subject == "Other worker's claim").EngineInstanceId);
        }

        /// <summary>
        /// Every entry gets a ScheduledSendDate an hour back in UTC, so each is past its send date.
        /// StatusDate is set claimedMinutesAgo before the current local time, which ages the claim.
        /// </summary>
        private static QueuedMessage Queued(string subject, string engineName, string claimedBy, int claimedMinutesAgo)
        {
            QueuedMessage queued = new QueuedMessage();
            queued.Message = TestData.NewMessage(subject);
            queued.Message.Status.EngineName = engineName;
            queued.EngineInstanceId = claimedBy;
            queued.StatusDate = DateTime.Now.AddMinutes(-claimedMinutesAgo);
            queued.ScheduledSendDate = DateTime.UtcNow.AddHours(-1);
            return queued;
        }
    }
}
