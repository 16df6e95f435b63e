/*
 * Takes one list through each edit mode, then through bulk changes. Each outcome is checked three
 * ways: the directory's member attribute, the dbo.Logs rows, and the saved mail. When approval is
 * needed, AddMember and RemoveMember redirect the response to a confirmation page instead of
 * acting, so the redirect location is what gets checked. After each SetEditMode, which saves as
 * the owner, the group is reopened the way the next page would open it.
 */
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Web;
using Alvoza;
using Xunit;

namespace Tests
{
    // Adding and removing members in each edit mode, several at once, and from another group.
    public class MembershipTests
    {
        public MembershipTests()
        {
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
            Env.ConfigureDomain();
        }

        [Fact]
        public void MembersComeAndGoAsTheEditModeAllows()
        {
            const string list = "CORP\\Mode Test List";
            // The creator is the owner, and Logs queries use the key built from the returned SID.
            Group created = Env.CreateList("CORP\\bwong", "Mode Test List");
            string key = "CORP\\" + created.GroupSid;

            // Owner approval: another user is sent to the join and leave confirmation pages.
            Env.SetEditMode(list, "CORP\\bwong", MembershipEditMode.OwnerApprovalRequired);
            // A user who is not the owner adds their own account; approval mode sends them to
            // JoinConfirm with the return page.
            Group group = Env.OpenGroup(list, "CORP\\jdoe");
            group.AddMember(HttpContext.Current.Request, HttpContext.Current.Response, "~/MyGroups.aspx", "jdoe", "CORP", "user", null);
            // Mono's Redirect writes the backslash of the account name as a slash.
            Assert.Equal("/GMP/GroupManager/JoinConfirm.aspx?GroupName=CORP/Mode Test List&Ret=~/MyGroups.aspx", HttpContext.Current.Response.RedirectLocation);
            // A removal by the same non-owner goes to RemoveConfirm.
            group.RemoveMember(HttpContext.Current.Request, HttpContext.Current.Response, "bwong", "CORP", "user");
            Assert.Equal("/GMP/GroupManager/RemoveConfirm.aspx?GroupName=CORP/Mode Test List", HttpContext.Current.Response.RedirectLocation);
            // Neither call changed the membership.
            Assert.False(Env.Members("Mode Test List", Env.DLOU).Contains(Env.Dn("John Doe", "Staff")));

            // Self service: anyone adds; the member is mailed, the owners are not.
            Env.SetEditMode(list, "CORP\\bwong", MembershipEditMode.SelfService);
            group = Env.OpenGroup(list, "CORP\\jdoe");
            // In self service the add happens at once and returns MemberAdded.
            Assert.Equal((int)MessageId.MemberAdded, group.AddMember(HttpContext.Current.Request, HttpContext.Current.Response, "~/", "jdoe", "CORP", "user", null));
            Assert.True(Env.Members("Mode Test List", Env.DLOU).Contains(Env.Dn("John Doe", "Staff")));
            Assert.Single(Env.Mail("Subject: You have been added to group - " + list));
            Assert.Empty(Env.Mail("Subject: Member added to group - " + list));

            // Owner notified: the owner hears of it.
            Env.SetEditMode(list, "CORP\\bwong", MembershipEditMode.OwnerNotified);
            group = Env.OpenGroup(list, "CORP\\jdoe");
            // The non-owner now adds a different user. The notice is addressed to the owner.
            Assert.Equal((int)MessageId.MemberAdded, group.AddMember(HttpContext.Current.Request, HttpContext.Current.Response, "~/", "cdiaz", "CORP", "user", null));
            string notice = Assert.Single(Env.Mail("Subject: Member added to group - " + list + " by CORP\\Carol Diaz."));
            Assert.Contains("X-Envelope-To: bwong@corp.example.com", notice);
            // There are two AddMember entries, one from self service and one here; the
            // approval-mode attempt logged none.
            Assert.Equal(2, Env.Logs(key, LogEntryActionType.AddMember).Count);

            // Removal by the owner in owner-approval mode.
            Env.SetEditMode(list, "CORP\\bwong", MembershipEditMode.OwnerApprovalRequired);
            group = Env.OpenGroup(list, "CORP\\bwong");
            // The owner removes directly even in approval mode. The member and the owners each get
            // one mail, and one log entry is written.
            Assert.Equal((int)MessageId.MemberRemoved, group.RemoveMember(HttpContext.Current.Request, HttpContext.Current.Response, "cdiaz", "CORP", "user"));
            Assert.False(Env.Members("Mode Test List", Env.DLOU).Contains(Env.Dn("Carol Diaz", "Staff")));
            Assert.Single(Env.Mail("Subject: You have been removed from group - " + list));
            Assert.Single(Env.Mail("Subject: Member, CORP\\Carol Diaz, removed from group, " + list));
            Assert.Single(Env.Logs(key, LogEntryActionType.RemoveMember));
        }

        [Fact]
        public void SeveralMembersAreAddedAndRemovedWithASummaryOfFailures()
        {
            Group created = Env.CreateList("CORP\\bwong", "Bulk Test List");
            string key = "CORP\\" + created.GroupSid;
            string contact = Env.Dn("Partner Contact", "Contacts");
            string gone = Env.Dn("Former Partner", "Contacts");
            Group group = Env.OpenGroup("CORP\\Bulk Test List", "CORP\\bwong");

            // Adds three members in one call: a user and two contacts. Each value gives the
            // member's kind.
            NameValueCollection toAdd = new NameValueCollection { { "CORP\\jsmith", "user" }, { contact, "contact" }, { gone, "contact" } };
            // One contact cannot be added, so the result is SomeMembersNotAdded, yet the other two
            // are still added.
            Assert.Equal((int)MessageId.SomeMembersNotAdded, group.AddMembers(HttpContext.Current.Request, HttpContext.Current.Response, "~/", toAdd));
            // The user's CN holds a comma, escaped with a backslash in the DN.
            Assert.True(Env.Members("Bulk Test List", Env.DLOU).Contains(Env.Dn("Smith\\, John", "Staff")));
            Assert.True(Env.Members("Bulk Test List", Env.DLOU).Contains(contact));
            // The summary in the Information column lists each failed member by kind and DN.
            string summary = (string)Env.Logs(key, LogEntryActionType.AddMultipleMembers)[0][3];
            Assert.Contains("The following members were not able to be added to the group:\nContact : " + gone, summary);
            Assert.Single(Env.Mail("Subject: Members were added to CORP\\Bulk Test List."));

            // Removal entries are plain strings: a user as domain and account, a contact as the
            // marker \\c\\ followed by its DN.
            StringCollection toRemove = new StringCollection { "CORP\\jsmith", "\\\\c\\\\" + contact, "\\\\c\\\\" + gone };
            // The failing contact again gives a partial result. Its summary line uses a dash where
            // the add summary used a colon.
            Assert.Equal((int)MessageId.SomeMembersNotRemoved, group.RemoveMembers(HttpContext.Current.Request, HttpContext.Current.Response, toRemove));
            Assert.False(Env.Members("Bulk Test List", Env.DLOU).Contains(contact));
            Assert.Contains("The following members were not able to be removed from the group:\nContact - " + gone,
                (string)Env.Logs(key, LogEntryActionType.RemoveMultipleMembers)[0][3]);

            // A non-owner may not change several members at once.
            Assert.Equal((int)MessageId.AttemptedUpdateNotOwner,
                Env.OpenGroup("CORP\\Bulk Test List", "CORP\\jdoe").AddMembers(HttpContext.Current.Request, HttpContext.Current.Response, "~/", toAdd));

            // Reopened as the owner, all members of another group are copied in, found by its name
            // and domain.
            group = Env.OpenGroup("CORP\\Bulk Test List", "CORP\\bwong");
            group.AddMembersOfAnotherGroup(HttpContext.Current.Request, HttpContext.Current.Response, "Engineering", "CORP");
            Assert.True(Env.Members("Bulk Test List", Env.DLOU).Contains(Env.Dn("John Doe", "Staff")));
            // The owner is a member already.
            Assert.Contains("The following members were added to the group:\nJohn Doe\n\n\nThe following members were not able to be added to the group:\nBob Wong\n",
                (string)Env.Logs(key, LogEntryActionType.AddMembersFromAnotherGroup)[0][3]);
            // One mail names the source group and the target list.
            Assert.Single(Env.Mail("Subject: Members from CORP\\Engineering were added to CORP\\Bulk Test List."));
        }
    }
}
