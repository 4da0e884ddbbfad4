/*
 * Stores content element groups, templates and elements through TestData, then reads them back
 * through a SystemNotification service with a session from DataAccess. The checks expect templates
 * to be found by name together with recipient type, and elements to be filtered by use in subject
 * or body and by group, each list in the order the items were stored.
 */
using System.Linq;
using BrariVan.Core.BOM.Notification;
using BrariVan.Core.DataAccess;
using Xunit;

namespace BrariVan.Core.SystemNotification.Tests
{
    /// <summary>
    /// Templates and content elements, read through the service with the caller's session.
    /// </summary>
    public class ContentTests
    {
        [Fact]
        public void TemplatesAndContentElements_AreFoundByNameRecipientTypeGroupAndUse()
        {
            ContentElementGroupInfo people = Group("People");
            ContentElementGroupInfo orders = Group("Orders");
            // The groups get their own call ahead of the elements, because the elements take
            // people.Id and orders.Id, which are read only after this store.
            TestData.Store(people, orders);
            TestData.Store(Template("Welcome", 1, "Hello"), Template("Welcome", 2, "Dear customer"), Template("Goodbye", 1, "Bye"),
                Element("FirstName", people.Id, true, true), Element("Signature", people.Id, false, true),
                Element("OrderNumber", orders.Id, true, false), Element("OrderLines", orders.Id, false, true));

            using (SystemNotification service = SystemNotificationFactory.GetInstance(null))
            using (BrariVan.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                DBSession session = da.OpenSession(null);
                // Both templates are named Welcome, so only the recipient type tells them apart: 2
                // gives "Dear customer" and 1 gives "Hello".
                Assert.Equal("Dear customer", service.GetTemplate(session, "Welcome", 2).Subject);
                Assert.Equal("Hello", service.GetTemplate(session, "Welcome", 1).Subject);
                // No template has recipient type 3, and the expected answer is null rather than an
                // exception.
                Assert.Null(service.GetTemplate(session, "Welcome", 3));

                Assert.Equal(new[] { "People", "Orders" }, service.FindAllContentElementGroupInfos(session).Select(g => g.Name));
                Assert.Equal(new[] { "FirstName", "Signature", "OrderNumber", "OrderLines" },
                    service.FindAllContentElements(session).Select(e => e.Name));
                // Only FirstName and OrderNumber were stored with forSubject true; Signature and
                // OrderLines drop out.
                Assert.Equal(new[] { "FirstName", "OrderNumber" },
                    service.FindContentElementInfosAvailableForSubject(session).Select(i => i.Name));
                // Within the Orders group, OrderLines is left out because its forSubject is false,
                // which leaves OrderNumber alone.
                Assert.Equal(new[] { "OrderNumber" },
                    service.FindContentElementInfosAvailableForSubjectByGroup(session, orders.Id).Select(i => i.Name));
                // OrderNumber is the one element stored with forBody false, so the other three
                // remain, in stored order.
                Assert.Equal(new[] { "FirstName", "Signature", "OrderLines" },
                    service.FindContentElementInfosAvailableForBody(session).Select(i => i.Name));
                // In the People group, FirstName and Signature are both body elements, so Last
                // picks Signature; GroupId must still carry the group's Id.
                ContentElementInfo info = service.FindContentElementInfosAvailableForBodyByGroup(session, people.Id).Last();
                Assert.Equal("Signature", info.Name);
                Assert.Equal(people.Id, info.GroupId);
                da.CloseSession(session, true);
            }
        }

        private static ContentElementGroupInfo Group(string name)
        {
            ContentElementGroupInfo group = new ContentElementGroupInfo();
            group.Name = name;
            return group;
        }

        private static Template Template(string name, int recipientType, string subject)
        {
            Template template = new Template();
            template.Name = name;
            template.RecipientType = recipientType;
            template.Subject = subject;
            return template;
        }

        private static ContentElement Element(string name, int groupId, bool forSubject, bool forBody)
        {
            ContentElement element = new ContentElement();
            element.Name = name;
            element.GroupId = groupId;
            element.AvailableForSubject = forSubject;
            element.AvailableForBody = forBody;
            return element;
        }
    }
}
