/*
 * Supplies the fixtures the tests share: a loopback SMTP receiver that records each mail it is
 * given, and TestData helpers. These helpers build messages, read and clear the stored message
 * queue, and capture what an action writes to Console.Error. The receiver is a single static
 * instance, created when TestData is first used. Its mail list is never cleared, so mails from
 * every test stay visible and are told apart by subject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using Xunit;

// The component keeps process-wide state (strategy, interceptor type, one store): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVan.Core.SystemNotification.Tests
{
    /// <summary>
    /// A mail as the SMTP receiver got it.
    /// </summary>
    public sealed class ReceivedMail
    {
        /// <summary>
        /// Envelope sender as written after MAIL FROM:, angle brackets kept, for example
        /// &lt;sender@localhost&gt;.
        /// </summary>
        public string From;
        public List<string> Recipients = new List<string>();
        /// <summary>
        /// The DATA lines, each ending in CRLF, without the closing dot line.
        /// </summary>
        public string Data;
    }

    /// <summary>
    /// An SMTP server on this machine, at the port the test configuration gives the Smtp provider.
    /// It answers every command and records each mail before it acknowledges it.
    /// </summary>
    public sealed class SmtpReceiver
    {
        /// <summary>
        /// Port 2526 must match the Smtp provider's port in the test configuration; creating the
        /// instance starts listening.
        /// </summary>
        public static readonly SmtpReceiver Instance = new SmtpReceiver(2526);

        /// <summary>
        /// Shared between pool threads adding mails and test threads reading them, so every access
        /// locks it.
        /// </summary>
        private readonly List<ReceivedMail> _mails = new List<ReceivedMail>();

        /// <summary>
        /// Called with each mail before it is acknowledged.
        /// </summary>
        public Action<ReceivedMail> Received;

        private SmtpReceiver(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // A background thread, so the endless accept loop does not keep the test process
            // alive; each connection is served on a pool thread.
            Thread acceptor = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        public List<ReceivedMail> WithSubject(string subject)
        {
            lock (_mails)
            {
                // The trailing CRLF makes the subject match whole, so a subject such as Sent by
                // type cannot also match a longer subject that starts with it.
                return _mails.Where(mail => mail.Data.Contains("Subject: " + subject + "\r\n")).ToList();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII))
            {
                // SMTP lines end in CRLF, and AutoFlush sends each reply before the next read.
                writer.NewLine = "\r\n";
                writer.AutoFlush = true;
                writer.WriteLine("220 localhost test receiver");
                ReceivedMail mail = new ReceivedMail();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Upper-cased only for matching; the original line keeps the case of the
                    // addresses.
                    string command = line.ToUpperInvariant();
                    if (command.StartsWith("MAIL FROM:"))
                    {
                        // 10 is the length of MAIL FROM:, so MAIL FROM:<a@b> gives <a@b>.
                        mail.From = line.Substring(10).Trim();
                    }
                    else if (command.StartsWith("RCPT TO:"))
                    {
                        // 8 is the length of RCPT TO:; recipients are kept in arrival order.
                        mail.Recipients.Add(line.Substring(8).Trim());
                    }
                    else if (command == "DATA")
                    {
                        writer.WriteLine("354 end with .");
                        StringBuilder data = new StringBuilder();
                        // Reads until the lone dot line that ends the data.
                        while ((line = reader.ReadLine()) != ".")
                        {
                            data.Append(line).Append("\r\n");
                        }
                        mail.Data = data.ToString();
                        lock (_mails)
                        {
                            _mails.Add(mail);
                        }
                        if (Received != null)
                        {
                            Received(mail);
                        }
                        // Starts a fresh record so another mail on the same connection begins
                        // empty.
                        mail = new ReceivedMail();
                    }
                    else if (command == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        // Returns before the 250 below, so QUIT gets only 221.
                        return;
                    }
                    // Every other command is answered 250, including greetings and the end of
                    // DATA; for DATA this comes only after the mail was recorded.
                    writer.WriteLine("250 ok");
                }
            }
        }
    }

    public static class TestData
    {
        /// <summary>
        /// Every test builds its messages here, so the SMTP receiver listens before the first send.
        /// </summary>
        static TestData()
        {
            // Touches the static instance so its listener is started by the first use of TestData.
            GC.KeepAlive(SmtpReceiver.Instance);
        }

        public static Message NewMessage(string subject, params string[] recipients)
        {
            Message message = new Message();
            message.FromAddress = new MessageAddress();
            message.FromAddress.Address = "sender@localhost";
            // With no recipients given, the message goes to to@localhost.
            foreach (string recipient in recipients.Length > 0 ? recipients : new[] { "to@localhost" })
            {
                ToAddress address = new ToAddress();
                address.Address = recipient;
                message.ToAddresses.Add(address);
            }
            message.Subject = subject;
            // Tests search the mail data for this body text.
            message.Body = "Body of " + subject;
            return message;
        }

        public static void Store(params object[] entities)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                // All entities are inserted in one session, which is closed with true after every
                // insert.
                DBSession session = da.OpenSession(null);
                foreach (object entity in entities)
                {
                    da.InsertObject(session, entity);
                }
                da.CloseSession(session, true);
            }
        }

        public static List<QueuedMessage> Queue()
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                DBSession session = da.OpenSession(null);
                // Passes an empty criteria list; the tests rely on this returning all queued
                // messages.
                IList queue = da.RetrieveObjects(session, typeof(QueuedMessage), new ArrayList(), null);
                da.CloseSession(session, true);
                return queue.Cast<QueuedMessage>().ToList();
            }
        }

        public static void ClearQueue()
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                DBSession session = da.OpenSession(null);
                // Deletes each entry within the same session it was read from.
                foreach (QueuedMessage queuedMessage in da.RetrieveObjects(session, typeof(QueuedMessage), new ArrayList(), null))
                {
                    da.DeleteObject(session, queuedMessage);
                }
                da.CloseSession(session, true);
            }
        }

        /// <summary>
        /// Runs the action and returns what it logged.
        /// </summary>
        public static string LogOf(Action action)
        {
            // Console.Error is restored in finally, so a throwing action does not leave later
            // output captured; its exception then propagates and no log is returned.
            TextWriter original = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }
            return log.ToString();
        }
    }
}
