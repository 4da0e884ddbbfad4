/*
 * Keeps a database-backed message queue that several engines share, using each QueuedMessage's
 * EngineInstanceId as the claim marker. MarkMessagesToProcess claims a block of due, unclaimed
 * messages for one engine. GetMessagesToProcess then reads back every message that carries that
 * engine's id. ResetOldMessages clears claims that have been held too long, so those messages can
 * be claimed again. Each method gets its own data access object and session from the credentials
 * given to the constructor. It closes the session with true on success, or with false before
 * rethrowing, and wraps any failure in a SystemNotificationException with a method-specific error
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Filter;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Credential;
using BrariVan.Core.SystemNotification;
using BrariVan.Core.BOM.Notification;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl
{
    internal class NotificationQueueManager
    {
        /// <summary>
        /// Supplied once at construction and used to open the session in every method.
        /// </summary>
        private SecurityCredentials _credentials;

        public NotificationQueueManager(SecurityCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Frees messages an engine marked but never cleared within resetTimeoutMinutes, so another
        /// engine can pick them up. A timeout of 0 frees every marked message older than now.
        /// Given an engineId, only the messages that engine marked are freed.
        /// </summary>
        public void ResetOldMessages(int resetTimeoutMinutes, string engineId = null)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                try
                {
                    // get all queued messages that have not been positively ack'd in  the resetTimeout
                    DateTime resetTimeout = System.DateTime.Now.AddMinutes(-1 * resetTimeoutMinutes);

                    ArrayList parameters = new ArrayList(2);
                    parameters.Add(Parameter.LessThan("StatusDate", resetTimeout));
                    // Restricts the reset to claimed messages; an unclaimed message is never
                    // touched here, however old.
                    parameters.Add(Parameter.IsNotNull("EngineInstanceId"));
                    if (engineId != null)
                    {
                        // A third condition; the ArrayList grows past its initial capacity of 2.
                        parameters.Add(Parameter.Equal("EngineInstanceId", engineId));
                    }

                    // Opened inside the outer try, so a failure to open is also wrapped as
                    // FailedToResetOldMessages.
                    DBSession session = da.OpenSession(_credentials);
                    try
                    {
                        IList messages = da.RetrieveObjects(session,
                               typeof(QueuedMessage), parameters, null);

                        // reset the messages
                        if (messages.Count > 0)
                        {
                            Log.Info(SystemNotification.ServiceLoggingCategory, "Resetting {0} unsent messages...", messages.Count);
                        }

                        foreach (QueuedMessage message in messages)
                        {
                            // Clearing the id makes the message match MarkMessagesToProcess's
                            // IsNull filter again, and the new StatusDate restarts its age.
                            message.EngineInstanceId = null;
                            message.StatusDate = DateTime.Now;
                            da.UpdateObject(session, message);
                        }
                        // All updates share one session, and it is closed with true only after the
                        // whole loop has succeeded.
                        da.CloseSession(session, true);
                    }
                    catch (Exception)
                    {
                        da.CloseSession(session, false);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Also catches the rethrow from the inner catch, so callers see only this
                    // exception type with the original as its cause.
                    throw new SystemNotificationException(ex, SystemNotificationErrorCode.FailedToResetOldMessages);
                }
            }
        }

        /// <summary>
        /// Claims due messages for engineId in one session. The counter is checked only after an
        /// update, so any block size of 1 or less still marks one message when any is due. Example:
        /// 10 due messages with block size 3 leaves 3 marked and 7 unclaimed.
        /// </summary>
        public void MarkMessagesToProcess(string engineId, int messageBlockSize)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                int messagesMarked = 0;
                try
                {
                    ArrayList parameters = new ArrayList(2);
                    // ScheduledSendDate is compared against the UTC clock, unlike StatusDate,
                    // which this class writes in local time.
                    parameters.Add(Parameter.LessThan("ScheduledSendDate", DateTime.Now.ToUniversalTime()));
                    parameters.Add(Parameter.IsNull("EngineInstanceId"));

                    DBSession session = da.OpenSession(_credentials);
                    try
                    {
                        // get all queued messages where send date <= Now and engineId is empty
                        IList messages = da.RetrieveObjects(session,
                               typeof(QueuedMessage), parameters, null);
                        // Logs the number retrieved, which can be larger than the number actually
                        // marked.
                        Log.Info(SystemNotification.ServiceLoggingCategory, "Selectiong {0} messages for processing...", messages.Count);

                        // Which messages fall inside the block depends on the order
                        // RetrieveObjects returns them in.
                        foreach (QueuedMessage message in messages)
                        {
                            message.EngineInstanceId = engineId;
                            message.StatusDate = DateTime.Now;
                            da.UpdateObject(session, message);
                            messagesMarked++;
                            if (messagesMarked >= messageBlockSize)
                            {
                                break;
                            }
                        }
                        da.CloseSession(session, true);
                    }
                    catch (Exception)
                    {
                        da.CloseSession(session, false);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    throw new SystemNotificationException(ex, SystemNotificationErrorCode.FailedToMarkMessagesToSend, engineId);
                }
            }
        }

        /// <summary>
        /// Returns every message stamped with engineId, including ones claimed in earlier passes
        /// that were never reset, not just the latest block.
        /// </summary>
        public QueuedMessageCollection GetMessagesToProcess(string engineId)
        {
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                try
                {
                    ArrayList parameters = new ArrayList(2);
                    parameters.Add(Parameter.Equal("EngineInstanceId", engineId));

                    DBSession session = da.OpenSession(_credentials);
                    try
                    {
                        // get all queued messages where engineId is Matches current
                        IList messages = da.RetrieveObjects(session,
                               typeof(QueuedMessage), parameters, null);
                        // The session is closed before the collection is built; the collection
                        // wraps the list that was already retrieved.
                        da.CloseSession(session, true);
                        return new QueuedMessageCollection(messages);
                    }
                    catch (Exception)
                    {
                        da.CloseSession(session, false);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    throw new SystemNotificationException(ex, SystemNotificationErrorCode.FailedToGetMessagesToProcess, engineId);
                }
            }
        }
    }
}
