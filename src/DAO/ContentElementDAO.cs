/*
 * Reads content elements from the store within the caller's DBSession. GetAll returns full
 * elements. The Find methods filter on subject or body availability, optionally by group, and copy
 * each match into a ContentElementInfo that keeps only its id, name and group. Every query takes a
 * DataAccess from the factory and disposes it afterwards.
 */
using System.Collections;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using BrariVan.Utility.Filter;

namespace BrariVan.Core.DAO.Notification
{
    public sealed class ContentElementDAO
    {
        /// <summary>
        /// These strings must match ContentElement's property names, because the filters refer to
        /// the properties by these names.
        /// </summary>
        private const string SubjectPropertyName = "AvailableForSubject";
        private const string BodyPropertyName = "AvailableForBody";
        private const string GroupPropertyName = "GroupId";

        /// <summary>
        /// One shared instance serves every caller. It holds only constants, so it keeps no state
        /// between calls.
        /// </summary>
        private static readonly ContentElementDAO _instance = new ContentElementDAO();

        public static ContentElementDAO Instance()
        {
            return _instance;
        }

        public ContentElementCollection GetAll(DBSession session)
        {
            ContentElementCollection elements = new ContentElementCollection();
            // Calling Find with no parameters passes an empty filter array, which asks for every
            // element.
            foreach (ContentElement element in Find(session))
            {
                elements.Add(element);
            }
            return elements;
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForSubject(DBSession session)
        {
            // For example, elements with AvailableForSubject true and AvailableForBody false come
            // back here and not from the body query.
            return FindInfos(session, Parameter.Equal(SubjectPropertyName, true));
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForSubjectByGroup(DBSession session, int contentElementGroupId)
        {
            return FindInfos(session, Parameter.Equal(SubjectPropertyName, true), Parameter.Equal(GroupPropertyName, contentElementGroupId));
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForBody(DBSession session)
        {
            return FindInfos(session, Parameter.Equal(BodyPropertyName, true));
        }

        public ContentElementInfoCollection FindContentElementInfosAvailableForBodyByGroup(DBSession session, int contentElementGroupId)
        {
            return FindInfos(session, Parameter.Equal(BodyPropertyName, true), Parameter.Equal(GroupPropertyName, contentElementGroupId));
        }

        /// <summary>
        /// Copies only Id, Name and GroupId. The subject and body flags are dropped, because the
        /// filter has already chosen on them.
        /// </summary>
        private ContentElementInfoCollection FindInfos(DBSession session, params Parameter[] parameters)
        {
            ContentElementInfoCollection infos = new ContentElementInfoCollection();
            foreach (ContentElement element in Find(session, parameters))
            {
                ContentElementInfo info = new ContentElementInfo();
                info.Id = element.Id;
                info.Name = element.Name;
                info.GroupId = element.GroupId;
                infos.Add(info);
            }
            return infos;
        }

        private IList Find(DBSession session, params Parameter[] parameters)
        {
            // The list returned by RetrieveObjects is read by the caller after this DataAccess has
            // been disposed.
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                return da.RetrieveObjects(session, typeof(ContentElement), parameters, null);
            }
        }
    }
}
