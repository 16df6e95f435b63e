/*
 * Drives the library's Group object the way the portal's create and edit pages do. Each effect is
 * then checked in the directory over LDAP and in the database. xUnit builds a new instance for
 * every test, so the constructor resets the mail and domain settings each time; tests here and
 * elsewhere change those settings. Save returns a message id in both outcomes: true with a create
 * or update id, or false with the id of the rule that refused. Refused and NewList build on that
 * contract.
 */
using System.DirectoryServices;
using System.Web;
using Alvoza;
using Xunit;

namespace Tests
{
    // Creating a group, the name and e-mail rules, loading and updating a group.
    public class GroupTests
    {
        public GroupTests()
        {
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
            Env.ConfigureDomain();
        }

        [Fact]
        public void ANewListIsCreatedInItsOUWithTheCreatorAsOwnerAndMember()
        {
            // A request without GroupName yields a group marked to be created, and it takes the
            // domain's distribution-list type.
            Group group = Env.NewGroup("CORP\\cdiaz", true);
            Assert.True(group.GroupToBeCreated);
            Assert.Equal(GroupType.DLUniversal, group.Type);
            group.Name = "Created List";
            group.EmailEnabled = true;
            // The suffix comes from the domain settings that ConfigureDomain saved.
            group.EmailSuffix = Config.GetEmailSuffix("CORP");
            group.Email = "created-list";
            int messageId;
            Assert.True(group.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal((int)MessageId.DLCreate, messageId);

            // The list must be in the distribution-list OU. Its address must be Email plus the
            // suffix, and the creator's DN must be both managedBy and a member.
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + Env.Dn("Created List", Env.DLOU));
            string cdiaz = Env.Dn("Carol Diaz", "Staff");
            Assert.Equal("created-list@corp.example.com", entry.Properties["mail"].Value);
            Assert.Equal(cdiaz, entry.Properties["managedBy"].Value);
            Assert.True(entry.Properties["member"].Contains(cdiaz));
            Assert.Equal((int)GroupType.DLUniversal, entry.Properties["groupType"].Value);

            // Database rows are keyed by the domain, a backslash and the group's SID, not by the
            // account name.
            string key = "CORP\\" + group.GroupSid;
            Assert.Single(Env.Query("SELECT EditMode FROM dbo.Groups WHERE GroupSid = @p0", key));
            // The DC cache row records the domain controller the new group was written to.
            object[] cache = Env.Query("SELECT DomainController, JustCreated FROM dbo.GroupDCCache WHERE GroupSid = @p0", key)[0];
            Assert.Equal("dc1.corp.example.com", cache[0]);
            Assert.Single(Env.Logs(key, LogEntryActionType.CreateGroup));

            // With distributionList false, the security-group type and OU apply, and the save
            // returns SGCreate instead.
            Group team = Env.NewGroup("CORP\\cdiaz", false);
            team.Name = "Created Team";
            Assert.True(team.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal((int)MessageId.SGCreate, messageId);
            Assert.Equal((int)GroupType.SGGlobal, new DirectoryEntry("LDAP://" + Env.Dn("Created Team", Env.SGOU)).Properties["groupType"].Value);
        }

        /// <summary>
        /// Asserts that the save fails and hands back the refusing id for the caller to compare.
        /// </summary>
        static int Refused(Group group)
        {
            int messageId;
            Assert.False(group.Save(HttpContext.Current.Response, out messageId));
            return messageId;
        }

        /// <summary>
        /// Builds a list for one fixed creator without saving it. A null email leaves Email unset,
        /// so any address must come from the name.
        /// </summary>
        static Group NewList(string name, string email, bool emailSameAsName)
        {
            Group group = Env.NewGroup("CORP\\cdiaz", true);
            group.Name = name;
            group.EmailEnabled = true;
            group.EmailSuffix = "@corp.example.com";
            group.EmailSameAsName = emailSameAsName;
            if (email != null)
            {
                group.Email = email;
            }
            return group;
        }

        [Fact]
        public void NamesAndAddressesAreCheckedBeforeAnythingIsCreated()
        {
            // Name rules get their own ids: a slash in the name, a comma in a name that also forms
            // the address, and a name already in the directory.
            Assert.Equal((int)MessageId.IllegalCharsInGroupName, Refused(NewList("Bad/Name", "bad", false)));
            Assert.Equal((int)MessageId.IllegalCharsInEmailAddressNameEmailSame, Refused(NewList("Bad,Name", null, true)));
            Assert.Equal((int)MessageId.GroupExists, Refused(NewList("Sales Team", "sales2", false)));
            // "DL-abc" has six characters but is refused against a minimum of 4. The full name is
            // therefore not what gets measured; with the "DL-" prefix off, "abc" has three.
            Group prefixed = NewList("DL-abc", "abc", false);
            prefixed.Prefix = "DL-";
            prefixed.MinimumNameLength = 4;
            Assert.Equal((int)MessageId.MinimumNameLength, Refused(prefixed));

            // Address rules each have an id too: an empty address, a space in the address, and an
            // address another object already uses.
            Assert.Equal((int)MessageId.DLNoEmailName, Refused(NewList("No Address", "", false)));
            Assert.Equal((int)MessageId.IllegalCharsInEmailAddress, Refused(NewList("Spaced Address", "spaced address", false)));
            Assert.Equal((int)MessageId.DLEmailInUse, Refused(NewList("Another Sales", "salesteam", false)));

            // With the address taken from the name, illegal characters are removed when the
            // settings say so, and refused when they do not.
            Group stripped = NewList("Team Two", null, true);
            int messageId;
            // Under the constructor's settings, the remove-characters flag is true and the version
            // is Exchange 2003. The space is dropped and the address becomes TeamTwo.
            Assert.True(stripped.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal("TeamTwo@corp.example.com", Utilities.GetObjectEmail("CORP\\Team Two"));
            // This call sets the remove-characters flag (the twelfth argument) to false and
            // switches to Exchange 2007. The same kind of name is then refused with 2007-specific
            // ids, one for an address taken from the name and one for a separate address.
            Config.SetGlobalConfig("localhost", MembershipEditMode.OwnerNotified, CoOwnerRights.CoOwnersFullRights,
                true, true, DeliveryReport.ToOriginator, Config.ExchangeVersion.Exch2007, false, false, null, null,
                false, "GMP", false, false, false);
            Assert.Equal((int)MessageId.IllegalCharsInEmailAddress2007NameEmailSame, Refused(NewList("Team Three", null, true)));
            Assert.Equal((int)MessageId.IllegalCharsInEmailAddress2007NameEmailDiffer, Refused(NewList("Team Four", "a&b", false)));
        }

        [Fact]
        public void AGroupIsLoadedUpdatedByItsOwnerAndGivenANewOwner()
        {
            // Finance Readers is in the directory but not yet in the database.
            Group group = Env.OpenGroup("CORP\\Finance Readers", "CORP\\jdoe");
            string key = "CORP\\" + group.GroupSid;
            // Loading a group not yet stored adds its database row as a side effect.
            Assert.Single(Env.Query("SELECT Flags FROM dbo.Groups WHERE GroupSid = @p0", key));
            // The same load also writes one AddedExistingGroup log entry.
            Assert.Single(Env.Logs(key, LogEntryActionType.AddedExistingGroup));

            int messageId;
            // The opening user is not the owner, so Save refuses with AttemptedUpdateNotOwner.
            Assert.False(group.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal((int)MessageId.AttemptedUpdateNotOwner, messageId);

            group = Env.OpenGroup("CORP\\Finance Readers", "CORP\\asmith");
            Assert.True(group.IsUserOwner());
            group.Name = "Finance Viewers";
            group.DisplayName = "Finance Viewers";
            group.EditMode = MembershipEditMode.SelfService;
            group.DeliveryReport = DeliveryReport.ToOwner;
            group.Description = "Readers of the finance share";
            // A security group's update returns SGUpdate.
            Assert.True(group.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal((int)MessageId.SGUpdate, messageId);

            // The rename changes the CN, so the entry is looked up under the new name.
            // sAMAccountName and displayName follow Name and DisplayName, and ToOwner sets
            // reportToOwner.
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + Env.Dn("Finance Viewers", Env.SGOU));
            Assert.Equal("Finance Viewers", entry.Properties["sAMAccountName"].Value);
            Assert.Equal("Finance Viewers", entry.Properties["displayName"].Value);
            Assert.Equal(true, entry.Properties["reportToOwner"].Value);
            // Edit mode and description are read from the group's database row. The mode compares
            // as the enum's int value.
            object[] row = Env.Query("SELECT EditMode, Description FROM dbo.Groups WHERE GroupSid = @p0", key)[0];
            Assert.Equal(new object[] { (int)MembershipEditMode.SelfService, "Readers of the finance share" }, row);
            // Index 3 is the Information column.
            string log = (string)Env.Logs(key, LogEntryActionType.UpdateGroupInformation)[0][3];
            // The pattern requires the after block with the new name to come before the before
            // block with the old one. Fields are tab-indented and padded.
            Assert.Matches("after the change follows:\n\tName             : Finance Viewers\n(.|\n)*prior to the change follows:\n\tName             : Finance Readers\n", log);

            // The owner is given as account and domain separately. managedBy changes, and the new
            // owner is recognised on reopening.
            Assert.True(group.ChangeOwner(HttpContext.Current.Request, HttpContext.Current.Response, "bwong", "CORP"));
            Assert.Equal(Env.Dn("Bob Wong", "Staff"), new DirectoryEntry("LDAP://" + Env.Dn("Finance Viewers", Env.SGOU)).Properties["managedBy"].Value);
            Assert.Single(Env.Logs(key, LogEntryActionType.ChangedOwner));
            Assert.True(Env.OpenGroup("CORP\\Finance Viewers", "CORP\\bwong").IsUserOwner());

            // An address change on a list, by its owner.
            Group list = Env.OpenGroup("CORP\\All Staff", "CORP\\asmith");
            // Changing only Email keeps the domain suffix and returns DLUpdate.
            list.Email = "everyone";
            Assert.True(list.Save(HttpContext.Current.Response, out messageId));
            Assert.Equal((int)MessageId.DLUpdate, messageId);
            Assert.Equal("everyone@corp.example.com", Utilities.GetObjectEmail("CORP\\All Staff"));
        }
    }
}
