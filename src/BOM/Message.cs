/*
 * Holds the message model that the engines store and send. It consists of a Message, whose
 * constructor starts every list empty and sets a status, plus the address and attachment types it
 * refers to.
 */
using System;
using System.Collections.Generic;

namespace BrariVan.Core.BOM.Notification
{
    /// <summary>
    /// A notification message. Serializable and stored, like the rest of the notification model.
    /// </summary>
    [Serializable]
    public class Message
    {
        /// <summary>
        /// FromAddress is not created here and stays null until a caller sets it, as Program.Send
        /// does.
        /// </summary>
        public Message()
        {
            ToAddresses = new List<ToAddress>();
            CcAddresses = new List<CcAddress>();
            BccAddresses = new List<BccAddress>();
            Attachments = new List<Attachment>();
            Status = new MessageStatus();
        }

        /// <summary>
        /// The engines return this Id after InsertObject. It is the id that GetNotificationMessage
        /// takes.
        /// </summary>
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public MessageAddress FromAddress { get; set; }
        public List<ToAddress> ToAddresses { get; set; }
        public List<CcAddress> CcAddresses { get; set; }
        public List<BccAddress> BccAddresses { get; set; }
        public List<Attachment> Attachments { get; set; }
        /// <summary>
        /// EMailNotificationEngine writes its entry's name into Status.EngineName before it stores
        /// the message.
        /// </summary>
        public MessageStatus Status { get; set; }
    }

    [Serializable]
    public class MessageStatus
    {
        /// <summary>
        /// The engine that sent or queued the message, by its configured name.
        /// </summary>
        public string EngineName { get; set; }
    }

    [Serializable]
    public class MessageAddress
    {
        public string Address { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The three address subclasses add nothing. The list a MessageAddress sits in decides whether
    /// it goes to To, Cc or Bcc.
    /// </summary>
    [Serializable]
    public class ToAddress : MessageAddress
    {
    }

    [Serializable]
    public class CcAddress : MessageAddress
    {
    }

    [Serializable]
    public class BccAddress : MessageAddress
    {
    }

    [Serializable]
    public class Attachment
    {
        public string FileName { get; set; }
        /// <summary>
        /// The whole file is held in memory as bytes.
        /// </summary>
        public byte[] FileData { get; set; }
    }
}
