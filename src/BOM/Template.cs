using System;

namespace BrariVan.Core.BOM.Notification
{
    /// <summary>
    /// The subject and body of a notification, by name and recipient type.
    /// </summary>
    [Serializable]
    public class Template
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RecipientType { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
