using System;
using System.Collections.Generic;

namespace BrariVan.Core.BOM.Notification
{
    /// <summary>
    /// A piece of content that can fill a notification's subject, its body, or both.
    /// </summary>
    [Serializable]
    public class ContentElement
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int GroupId { get; set; }
        public bool AvailableForSubject { get; set; }
        public bool AvailableForBody { get; set; }
    }

    [Serializable]
    public class ContentElementCollection : List<ContentElement>
    {
    }

    /// <summary>
    /// The id, name and group of a content element.
    /// </summary>
    [Serializable]
    public class ContentElementInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int GroupId { get; set; }
    }

    [Serializable]
    public class ContentElementInfoCollection : List<ContentElementInfo>
    {
    }

    [Serializable]
    public class ContentElementGroupInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class ContentElementGroupInfoCollection : List<ContentElementGroupInfo>
    {
    }
}
