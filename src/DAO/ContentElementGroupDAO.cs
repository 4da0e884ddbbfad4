/*
 * Reads every content element group within the caller's DBSession into a
 * ContentElementGroupInfoCollection. A DataAccess is taken from the factory for the query and
 * disposed after it. One shared instance serves every caller.
 */
using System.Collections;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.Notification
{
    public sealed class ContentElementGroupDAO
    {
        private static readonly ContentElementGroupDAO _instance = new ContentElementGroupDAO();

        public static ContentElementGroupDAO Instance()
        {
            return _instance;
        }

        public ContentElementGroupInfoCollection FindAllInfos(DBSession session)
        {
            ContentElementGroupInfoCollection groups = new ContentElementGroupInfoCollection();
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                // The empty ArrayList sets no filter condition, so every group is asked for.
                foreach (ContentElementGroupInfo group in da.RetrieveObjects(session, typeof(ContentElementGroupInfo), new ArrayList(), null))
                {
                    groups.Add(group);
                }
            }
            return groups;
        }
    }
}
