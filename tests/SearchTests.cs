/*
 * Drives the member pickers of ObjectDataSource against the seeded domain and checks the rows each
 * returns for a given target group. xUnit runs the constructor before each test, and it resets the
 * global config with no excluded OUs. ExcludeOUs rewrites that whole config with one exclusion to
 * hide matches under that OU, and each test restores the empty list before it ends. Column
 * flattens one column of the first table to an array for exact comparison.
 */
using System.Data;
using System.Linq;
using Alvoza;
using Xunit;

namespace Tests
{
    // The searches for members to add, as the group page's pickers make them.
    public class SearchTests
    {
        public SearchTests()
        {
            Env.ConfigureDomain();
            ExcludeOUs(null);
        }

        static string[] Column(DataSet found, string column)
        {
            // Reads the first table only. A call expected to return nothing is checked with
            // Assert.Null on the DataSet instead of through this helper.
            return found.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row[column]).ToArray();
        }

        static void ExcludeOUs(string exclusionOUs)
        {
            Env.WebRequest(null);
            // Every other setting is passed the same on each call, so only the exclusion list
            // changes between tests.
            Config.SetGlobalConfig("localhost", MembershipEditMode.OwnerNotified, CoOwnerRights.CoOwnersFullRights, true, true,
                DeliveryReport.ToOriginator, Config.ExchangeVersion.Exch2003, false, false, "OU=Contacts,DC=corp,DC=example,DC=com",
                exclusionOUs, true, "GMP", false, false, false);
        }

        [Fact]
        public void UsersAreFoundByAnyNameInEveryDomainOrTheOneNamed()
        {
            ObjectDataSource source = new ObjectDataSource();
            // Sales Team has mail, so only users with an address are offered.
            DataSet found = source.GetUserListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Smith");
            Assert.Equal(new[] { "Alice Smith", "Smith, John" }, Column(found, "Name"));
            Assert.Equal(new[] { "asmith", "jsmith" }, Column(found, "SAMName"));
            // A domain-qualified account name finds just that account.
            Assert.Equal(new[] { "jdoe" }, Column(source.GetUserListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "CORP\\jdoe"), "SAMName"));
            // An unknown target group gives null, not an empty set.
            Assert.Null(source.GetUserListForAddition("jdoe", "CORP", null, "No Such Group", "CORP", "Smith"));

            // Excluding the OU that holds these users empties the table, but a DataSet is still
            // returned.
            ExcludeOUs("OU=Staff");
            Assert.Empty(Column(source.GetUserListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Smith"), "Name"));
            ExcludeOUs(null);
        }

        [Fact]
        public void GroupsAreOfferedByTheTargetGroupsType()
        {
            ObjectDataSource source = new ObjectDataSource();
            // A list takes lists and mail-enabled groups, never itself.
            Assert.Equal(new[] { "Sales West" }, Column(source.GetGroupListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Sales"), "Name"));
            DataSet forList = source.GetGroupListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Managers");
            // A security group offered to a list carries "Set as owner" in its SetOwner column.
            Assert.Equal(new[] { "Security Group|Set as owner" }, forList.Tables[0].Rows.Cast<DataRow>().Select(row => row["Type"] + "|" + row["SetOwner"]).ToArray());
            // A global security group takes global security groups only.
            string[] forGlobal = Column(source.GetGroupListForAddition("jdoe", "CORP", null, "Engineering", "CORP", "*"), "Name");
            Assert.Contains("Web Admins", forGlobal);
            Assert.DoesNotContain("Engineering", forGlobal);
            Assert.DoesNotContain("Managers", forGlobal);
            Assert.DoesNotContain("Sales Team", forGlobal);
            // A universal security group also takes global ones.
            Assert.Contains("Engineering", Column(source.GetGroupListForAddition("jdoe", "CORP", null, "Managers", "CORP", "Eng"), "Name"));

            ExcludeOUs("OU=Regional");
            // With the OU excluded, the regional list no longer matches.
            Assert.Empty(Column(source.GetGroupListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Sales"), "Name"));
            ExcludeOUs(null);
        }

        [Fact]
        public void PublicFoldersAndContactsAreOfferedToListsOnly()
        {
            ObjectDataSource source = new ObjectDataSource();
            DataSet folders = source.GetPublicFolderListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Team");
            Assert.Equal(new[] { "Team Announcements" }, Column(folders, "Name"));
            Assert.Equal(new[] { "CN=Team Announcements,CN=Microsoft Exchange System Objects,DC=corp,DC=example,DC=com" }, Column(folders, "DN"));
            DataSet contacts = source.GetContactListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Partner");
            Assert.Equal(new[] { "Partner Contact|corp" }, contacts.Tables[0].Rows.Cast<DataRow>().Select(row => row["Name"] + "|" + row["Domain"]).ToArray());
            // A security group as target gets null for both public folders and contacts.
            Assert.Null(source.GetPublicFolderListForAddition("jdoe", "CORP", null, "Engineering", "CORP", "Team"));
            Assert.Null(source.GetContactListForAddition("jdoe", "CORP", null, "Engineering", "CORP", "Partner"));

            ExcludeOUs("OU=Contacts");
            // This OU is also the contacts OU given to SetGlobalConfig, and excluding it drops the
            // contact found above.
            Assert.Empty(Column(source.GetContactListForAddition("jdoe", "CORP", null, "Sales Team", "CORP", "Partner"), "Name"));
            ExcludeOUs(null);
        }
    }
}
