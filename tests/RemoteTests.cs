/*
 * Runs the server and a remote client in one process. The server starts on its own thread, and the
 * client is built from a separate configuration file that names the remoting flavour; calls then
 * go over tcp until Stop makes them fail with a socket error. A second test checks that
 * Reinitialize on a new server writes its log line.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BrariVan.Core.Credential;
using BrariVan.Core.SystemNotification.SystemNotificationImpl;
using BrariVan.Framework.ErrorHandling;
using Xunit;

namespace BrariVan.Core.SystemNotification.Tests
{
    /// <summary>
    /// The remote flavour: SystemNotificationServer serves this process's component over tcp on
    /// this machine, at the host and port of the deployment spec, and a caller's SystemNotificationRemote calls it.
    /// </summary>
    public class RemoteTests
    {
        [Fact]
        public void RemoteFlavour_IsServedOverTcpUntilTheServerStops()
        {
            SystemNotificationServer server = new SystemNotificationServer();
            Thread serverThread = new Thread(server.Start);
            serverThread.Start();
            // Join waits only until Start returns, so IsRunning is checked once startup has
            // finished.
            serverThread.Join();
            Assert.True(server.IsRunning);

            // A caller's configuration names the remoting flavour; the server reads this process's own.
            Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.config.xml"));
            SystemNotification remote;
            try
            {
                remote = SystemNotificationFactory.GetInstance(new SecurityCredentials("remote caller"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", null);
            }

            using (remote)
            {
                Assert.IsType<SystemNotificationRemote>(remote);
                int messageId = remote.SendNotification(NotificationEngineType.EMail, TestData.NewMessage("Sent over remoting"));

                Assert.Equal("Sent over remoting", remote.GetNotificationMessage(messageId).Subject);
                Assert.True(remote.IsRunning);
                // The client's endpoint carries port 9290 and the service name it is reached at.
                Assert.EndsWith(":9290/BrariVan.Core.SystemNotificationService", remote.GetInstanceInformation().Uri);
                Assert.Equal("BrariVan.Core.SystemNotification.SystemNotificationImpl.SystemNotificationImpl, BrariVan.Core.SystemNotification.SystemNotificationImpl",
                    server.GetInstanceInformation().ImplementationClassName);

                server.Stop();
                Assert.False(server.IsRunning);
                SystemNotificationException refused = Assert.Throws<SystemNotificationException>(
                    () => remote.SendNotification("EMail", TestData.NewMessage("After stop")));
                // After Stop the connection is refused, and the socket error is the innermost
                // exception.
                Assert.IsType<SocketException>(refused.GetBaseException());
            }
            // Checked after the client is disposed; the send made over remoting was delivered
            // exactly once.
            Assert.Single(SmtpReceiver.Instance.WithSubject("Sent over remoting"));
        }

        [Fact]
        public void Reinitialize_ReachesTheSingletonImplementation()
        {
            // Calls Reinitialize(null) on a fresh server that was never started, capturing what it
            // writes to Console.Error.
            string log = TestData.LogOf(() => new SystemNotificationServer().Reinitialize(null));

            Assert.Contains("Reinitializing SystemNotification Service...", log);
        }
    }
}
