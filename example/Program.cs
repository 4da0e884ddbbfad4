// The start: the part of the platform's server host and service host that this component needs,
// and one caller. The configuration file is the one that BRARIVAN_CONFIG names.
//   serve                                 starts SystemNotificationMonitor, then
//                                         SystemNotificationServer, until Ctrl+C
//   send RECIPIENT SUBJECT BODY [SECONDS]  sends an e-mail now, or queues it to be sent SECONDS
//                                         from now, and prints its id
using System;
using System.Threading;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.SystemNotification;
using BrariVan.Core.SystemNotification.SystemNotificationImpl;

namespace BrariVan.Example
{
    public static class Program
    {
        private const string SenderAddress = "notifications@localhost";

        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "serve")
            {
                Serve();
                return 0;
            }
            if ((args.Length == 4 || args.Length == 5) && args[0] == "send")
            {
                Send(args[1], args[2], args[3], args.Length == 5 ? int.Parse(args[4]) : 0);
                return 0;
            }
            Console.Error.WriteLine("usage: Example.exe serve | send RECIPIENT SUBJECT BODY [SECONDS]");
            return 2;
        }

        private static void Serve()
        {
            ManualResetEvent stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stopRequested.Set();
            };

            SystemNotificationMonitor monitor = new SystemNotificationMonitor();
            monitor.Start();
            SystemNotificationServer server = new SystemNotificationServer();
            server.EnableServerMode = true;
            Thread serverThread = new Thread(server.Start);
            serverThread.Start();

            stopRequested.WaitOne();
            monitor.Stop();
            server.Stop();
            serverThread.Join();
        }

        private static void Send(string recipient, string subject, string body, int delaySeconds)
        {
            Message message = new Message();
            message.FromAddress = new MessageAddress();
            message.FromAddress.Address = SenderAddress;
            ToAddress toAddress = new ToAddress();
            toAddress.Address = recipient;
            message.ToAddresses.Add(toAddress);
            message.Subject = subject;
            message.Body = body;

            using (SystemNotification notification = SystemNotificationFactory.GetInstance(null))
            {
                int messageId = delaySeconds > 0
                    ? notification.ScheduleNotification(NotificationEngineType.EMail, message, DateTime.Now.AddSeconds(delaySeconds))
                    : notification.SendNotification(NotificationEngineType.EMail, message);
                Console.WriteLine(messageId);
            }
        }
    }
}
