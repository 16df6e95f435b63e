/*
 * Checks who the library counts as owner of a group: co-owner rows, administrator groups, and a
 * managing group. It also covers the per-owner quota and deletion. Co-owners are written through
 * Utilities with the group's database key (domain, backslash, SID). Ownership is checked by
 * reopening the group as each user. The tests change shared state (the global config, the domain
 * quota, a directory group's mail); the quota and the mail are restored in finally blocks, and the
 * constructor resets mail and domain settings before each test.
 */
using System.Collections.Specialized;
using System.Data;
using System.DirectoryServices;
using System.Web;
using Alvoza;
using Xunit;

namespace Tests
{
    // Co-owners, who counts as owner, the owners' quota, and deleting a group.
    public class OwnershipTests
    {
        public OwnershipTests()
        {
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
            Env.ConfigureDomain();
        }

        /// <summary>
        /// Returns the list's security descriptor as a string, or an empty string when the
        /// attribute is absent. The tests only search it for SIDs.
        /// </summary>
        static string Acl(string cn)
        {
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + Env.Dn(cn, Env.DLOU));
            return entry.Properties.Contains("nTSecurityDescriptor") ? (string)entry.Properties["nTSecurityDescriptor"][0] : "";
        }

        [Fact]
        public void CoOwnersAreAddedListedGivenTheRuleAndRemoved()
        {
            const string list = "CORP\\CoOwner Test List";
            string key = "CORP\\" + Env.CreateList("CORP\\jdoe", "CoOwner Test List").GroupSid;
            // The first add returns non-zero. A repeat of the same co-owner returns 0 and adds
            // nothing.
            Assert.NotEqual(0, Utilities.AddCoOwnerToGroup(false, "CORP\\asmith", key, "CORP\\jdoe"));
            Assert.Equal(0, Utilities.AddCoOwnerToGroup(false, "CORP\\asmith", key, "CORP\\jdoe"));
            // A group can be a co-owner as well as a user.
            Utilities.AddCoOwnerToGroup(false, "CORP\\Engineering", key, "CORP\\jdoe");
            // Only two AddCoOwner entries exist, because the duplicate logged none.
            Assert.Equal(2, Env.Logs(key, LogEntryActionType.AddCoOwner).Count);
            Assert.Equal(new object[] { (int)CoOwnerType.User, (int)CoOwnerType.Group },
                Env.Query("SELECT OwnerType FROM dbo.CoOwners WHERE GroupSid = @p0", key).ConvertAll(row => row[0]).ToArray());

            // The data source gives each co-owner's display name and a readable type.
            DataTable coOwners = new CoOwnershipDataSource().GetCoOwnershipList(list).Tables[0];
            Assert.Equal(new[] { "Alice Smith|User", "Engineering|Security Group" },
                new[] { coOwners.Rows[0]["Name"] + "|" + coOwners.Rows[0]["Type"], coOwners.Rows[1]["Name"] + "|" + coOwners.Rows[1]["Type"] });

            Group group = Env.OpenGroup(list, "CORP\\jdoe");
            // The owner comes first, then the co-owners in the order they were added.
            StringCollection owners = group.GetOwnerAndCoOwnersList(false);
            Assert.Equal(new[] { "CORP\\jdoe", "CORP\\asmith", "CORP\\Engineering" }, new[] { owners[0], owners[1], owners[2] });
            // Engineering has no address.
            Assert.Equal("jdoe@corp.example.com,asmith@corp.example.com", group.GetOwnerAndCoOwnersEmail());

            // The member-write rule of owners and co-owners follows the Outlook setting.
            Config.SetGlobalConfig("localhost", MembershipEditMode.OwnerNotified, CoOwnerRights.CoOwnersFullRights, true, true,
                DeliveryReport.ToOriginator, Config.ExchangeVersion.Exch2003, false, false, null, null, true, "GMP", true, false, false);
            group = Env.OpenGroup(list, "CORP\\jdoe");
            // With true, the co-owners' SIDs are added to the descriptor. The closing parenthesis
            // in each search stops a longer SID with the same start from matching.
            Assert.True(group.UpdateGroupACL(true));
            Assert.Contains("S-1-5-21-1004336348-1177238915-682003330-1111)", Acl("CoOwner Test List"));
            Assert.Contains("S-1-5-21-1004336348-1177238915-682003330-1130)", Acl("CoOwner Test List"));
            // With false, the SID checked below is removed again.
            group.UpdateGroupACL(false);
            Assert.DoesNotContain("S-1-5-21-1004336348-1177238915-682003330-1111)", Acl("CoOwner Test List"));
            // A save refused to a user who is not an owner leaves the rule as it is.
            group = Env.OpenGroup(list, "CORP\\cdiaz");
            // A non-owner's save with the Outlook flag set is refused, so the descriptor stays
            // unchanged.
            group.AllowManageWithOutlook = true;
            int messageId;
            Assert.False(group.Save(HttpContext.Current.Response, out messageId));
            Assert.DoesNotContain("S-1-5-21-1004336348-1177238915-682003330-1111)", Acl("CoOwner Test List"));

            // Removing the user co-owner leaves only the group co-owner row.
            Utilities.RemoveCoOwnerFromGroup(false, "CORP\\asmith", key, "CORP\\jdoe");
            Assert.Single(Env.Logs(key, LogEntryActionType.RemoveCoOwner));
            Assert.Single(new CoOwnershipDataSource().GetCoOwnershipList(list).Tables[0].Rows);
        }

        [Fact]
        public void WithoutOwnersTheAdministratorsAreMailedOrTheFailureLogged()
        {
            // Web Admins has no manager and no co-owners; Domain Admins and HelpServicesGroup
            // have no address in the seed.
            Group group = Env.OpenGroup("CORP\\Web Admins", "CORP\\aadmin");
            // The group has no manager, no co-owners and no addressed fallback group, so there is
            // no address at all.
            Assert.Null(group.GetOwnerAndCoOwnersEmail());
            // With no recipient, notifying writes a 'No Email' error row naming the group instead
            // of sending.
            group.NotifyOwnerAndCoOwners(NotificationMessages.GroupDeletionSubject, NotificationMessages.GroupDeletionBody, null, "link");
            Assert.NotEmpty(Env.Query("SELECT ErrorId FROM dbo.Errors WHERE ErrorType = 'No Email' AND ErrorText LIKE @p0", "%group, CORP\\Web Admins, because%"));

            DirectoryEntry help = new DirectoryEntry("LDAP://CN=HelpServicesGroup,CN=Users,DC=corp,DC=example,DC=com");
            // Giving the fallback group an address makes it the one recipient. The finally block
            // clears it so other tests see the seed state.
            help.Properties["mail"].Value = "helpdesk@corp.example.com";
            help.CommitChanges();
            try
            {
                Assert.Equal("helpdesk@corp.example.com", group.GetOwnerAndCoOwnersEmail());
            }
            finally
            {
                help.Properties["mail"].Value = null;
                help.CommitChanges();
            }
        }

        [Fact]
        public void OwnershipComesFromAdminGroupsManagedByAndCoOwnerRows()
        {
            const string list = "CORP\\Rights Test List";
            string key = "CORP\\" + Env.CreateList("CORP\\jdoe", "Rights Test List").GroupSid;

            // Members of the domain administrators group and of the help services group count as
            // owners of this list, which neither of them created.
            Group group = Env.OpenGroup(list, "CORP\\aadmin");
            Assert.True(group.IsUserDomainAdmin() && group.IsUserOwner());
            group = Env.OpenGroup(list, "CORP\\bwong");
            Assert.True(group.IsUserHelpServices() && group.IsUserOwner());
            // asmith is in the local GMPGroupAdmins group.
            Assert.True(Env.OpenGroup(list, "CORP\\asmith").IsUserOwner());
            group = Env.OpenGroup(list, "CORP\\cdiaz");
            // A user with no role and no co-owner row is neither owner nor co-owner.
            Assert.False(group.IsUserOwnerOrCoOwner());
            Assert.False(group.IsUserDomainAdmin() || group.IsUserHelpServices());

            // A co-owner row: co-owner only, or owner when co-owners have full rights.
            Utilities.AddCoOwnerToGroup(false, "CORP\\cdiaz", key, "CORP\\jdoe");
            group = Env.OpenGroup(list, "CORP\\jdoe");
            // With EditMembershipOnly the co-owner counts as owner-or-co-owner but not as owner.
            // Full rights then make the same user an owner.
            group.CoOwnerRights = CoOwnerRights.CoOwnersEditMembershipOnly;
            int messageId;
            group.Save(HttpContext.Current.Response, out messageId);
            group = Env.OpenGroup(list, "CORP\\cdiaz");
            Assert.True(group.IsUserOwnerOrCoOwner());
            Assert.False(group.IsUserOwner());
            group = Env.OpenGroup(list, "CORP\\jdoe");
            group.CoOwnerRights = CoOwnerRights.CoOwnersFullRights;
            group.Save(HttpContext.Current.Response, out messageId);
            Assert.True(Env.OpenGroup(list, "CORP\\cdiaz").IsUserOwner());

            // Managed by a group: its members, nested ones too, are owners.
            group = Env.OpenGroup(list, "CORP\\jdoe");
            // The manager becomes a group given by name. The former owner still counts as owner
            // through that group's membership.
            Assert.True(group.ChangeOwner(HttpContext.Current.Request, HttpContext.Current.Response, "Managers", "CORP"));
            Assert.True(Env.OpenGroup(list, "CORP\\jdoe").IsUserOwner());

            int flags;
            // Returns true with flags 1 for this list and false for a group the database does not
            // know.
            Assert.True(Group.GetGroupFlags(list, out flags));
            Assert.Equal(1, flags);
            Assert.False(Group.GetGroupFlags("CORP\\No Such Group", out flags));
        }

        /// <summary>
        /// Saves the domain settings as an update of the existing domain, changing only the
        /// distribution-list maximum.
        /// </summary>
        static int SaveDLMax(string max)
        {
            return Utilities.SaveDomainInfo(false, "CORP", Env.DLOU, max, GroupType.DLUniversal, null, Env.SGOU, "10",
                GroupType.SGGlobal, null, false, false, 3, "corp.example.com", 0);
        }

        [Fact]
        public void OwnersMayReachTheirQuotaButNotPassIt()
        {
            Env.CreateList("CORP\\jsmith", "Quota Test List");
            Group group = Env.OpenGroup("CORP\\Quota Test List", "CORP\\jsmith");
            try
            {
                // With this list owned, a maximum of 1 is not exceeded and 0 is. Raising it to 2
                // is not exceeded either.
                SaveDLMax("1");
                Assert.False(group.IsOwnerOverGroupMax());
                SaveDLMax("0");
                Assert.True(group.IsOwnerOverGroupMax());
                SaveDLMax("2");
                Assert.False(group.IsOwnerOverGroupMax());
                SaveDLMax("0");
                // The administrator is not over the quota even at a maximum of 0.
                Assert.False(Env.OpenGroup("CORP\\Quota Test List", "CORP\\aadmin").IsOwnerOverGroupMax());
            }
            finally
            {
                // Restores the usual maximum of 10, even when an assertion failed.
                Env.ConfigureDomain();
            }
        }

        [Fact]
        public void TheOwnerDeletesAGroupAndItIsRememberedAsDeleted()
        {
            const string list = "CORP\\Delete Test List";
            Group created = Env.CreateList("CORP\\cdiaz", "Delete Test List");
            string key = "CORP\\" + created.GroupSid;
            // A co-owner row and a pending join request give the deletion rows to clear in two
            // more tables.
            Utilities.AddCoOwnerToGroup(false, "CORP\\asmith", key, "CORP\\cdiaz");
            Env.OpenGroup(list, "CORP\\jdoe").AddJoinRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "Please");

            // A non-owner's delete fails, and the object keeps its address.
            Assert.False(Env.OpenGroup(list, "CORP\\jdoe").Delete(HttpContext.Current.Request));
            Assert.NotNull(Utilities.GetObjectEmail(list));

            Group group = Env.OpenGroup(list, "CORP\\cdiaz");
            // The owner's delete removes the object, so no address is found afterwards.
            Assert.True(group.Delete(HttpContext.Current.Request));
            Assert.Null(Utilities.GetObjectEmail(list));
            Assert.Contains("Group - " + list, (string)Env.Logs(key, LogEntryActionType.DeleteGroup)[0][3]);
            // The deletion mail reaches the co-owner.
            Assert.Contains("X-Envelope-To: asmith@corp.example.com", Assert.Single(Env.Mail("Subject: Group deleted - " + list + ".")));
            // The group's key is gone from CoOwners, Requests and Groups.
            foreach (string table in new[] { "CoOwners", "Requests", "Groups" })
            {
                Assert.Empty(Env.Query("SELECT GroupSid FROM dbo." + table + " WHERE GroupSid = @p0", key));
            }

            NameValueCollection deleted = Group.GetRecentlyDeletedGroups();
            // Recently deleted groups map the upper-cased account name to the upper-cased database
            // key.
            Assert.Equal(key.ToUpper(), deleted.Get(list.ToUpper()));
            // IsGroupDeleted matches the name with or without the key; a group that was never
            // deleted gives false.
            Assert.True(Utilities.IsGroupDeleted(deleted, list, null));
            Assert.True(Utilities.IsGroupDeleted(deleted, list, key));
            Assert.False(Utilities.IsGroupDeleted(deleted, "CORP\\Sales Team", null));
        }
    }
}
