/*
 * Looks up one notification template by name and recipient type within the caller's DBSession. A
 * DataAccess is taken from the factory for the query and disposed after it.
 */
using System.Collections;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using BrariVan.Utility.Filter;

namespace BrariVan.Core.DAO.Notification
{
    public sealed class TemplateDAO
    {
        private static readonly TemplateDAO _instance = new TemplateDAO();

        public static TemplateDAO Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Returns the template with that name and recipient type, or null where there is none.
        /// </summary>
        public Template GetTemplate(DBSession session, string templateName, int recipientType)
        {
            // The capacity of two fits the two filter conditions. A template must match both the
            // name and the recipient type.
            ArrayList parameters = new ArrayList(2);
            parameters.Add(Parameter.Equal("Name", templateName));
            parameters.Add(Parameter.Equal("RecipientType", recipientType));
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                IList templates = da.RetrieveObjects(session, typeof(Template), parameters, null);
                // Where more than one template matches, the first in the returned list is used.
                return templates.Count > 0 ? (Template)templates[0] : null;
            }
        }
    }
}
