/*
 * Tests that account lookups, role and group expansion, registry-driven logging and the evaluation
 * period, and the page helpers behave as expected against a live directory, the error log table
 * and the registry. Each change made to shared state is undone, in `finally` where an assertion
 * could interrupt it, so the tests can run again on the same directory and machine. Temporary
 * groups are deleted, registry values are restored, and the registry key is closed so that pending
 * writes are flushed.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using Alvoza;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Accounts and roles, the evaluation period, and the page helpers.
    public class AccountTests
    {
        /// <summary>
        /// Prefix the expected SIDs are built from by appending each account's relative id.
        /// </summary>
        const string Domain = "S-1-5-21-1004336348-1177238915-682003330-";

        [Fact]
        public void AdministratorsRolesAndGroupsOfAUserAreFound()
        {
            Assert.True(Utilities.IsUserAppAdmin(new GenericIdentity("CORP\\aadmin")));
            Assert.False(Utilities.IsUserAppAdmin(new GenericIdentity("CORP\\jdoe")));

            // The roles are read back from the text written to the error log, so the whole string
            // must match, including line order and the newline separators.
            Assert.Equal("user = CORP\\asmith\nRole 0 - GMPManageDLs\nRole 1 - GMPDLMembers\nRole 2 - GMPManageSGs\nRole 3 - GMPSGMembers\nRole 4 - GMPGroupAdmins", Roles("CORP\\asmith"));
            // aadmin is in Domain Admins, a member of GMPAdmins.
            Assert.StartsWith("user = CORP\\aadmin\nRole 0 - GMPAdmins\n", Roles("CORP\\aadmin"));

            // jdoe himself, Engineering, Managers through it, Domain Users as primary group, and
            // the domain local Finance group that holds Managers.
            UserObject user = new UserObject("CORP\\jdoe");
            // The comparison uses a sorted copy so the test does not depend on the order in which
            // token groups come back; the domain local group is absent here and appears only in
            // the expanded set.
            Assert.Equal(new[] { Domain + "1110", Domain + "1130", Domain + "1131", Domain + "513" }, Sorted(user.GetTokenGroupsGlobalAndUniversal()));
            Assert.True(user.GetExpandedSIDs("CORP").Contains(Domain + "1132"));
            Assert.False(user.GetExpandedSIDs("CORP").Contains(Domain + "1120"));
            Assert.Equal(4, user.GetTokenGroupsGlobalAndUniversal().Count);
            // An account that does not resolve gives a null `Email` rather than an exception.
            Assert.Null(new UserObject("CORP\\nobody").Email);

            // Two domain local groups that are members of each other, one holding Managers.
            DirectoryEntry ou = new DirectoryEntry("LDAP://OU=" + Env.SGOU + ",DC=corp,DC=example,DC=com");
            DirectoryEntry first = LocalGroup(ou, "Audit One", Env.Dn("Managers", Env.SGOU));
            DirectoryEntry second = LocalGroup(ou, "Audit Two", Env.Dn("Audit One", Env.SGOU));
            try
            {
                // Adding Audit Two to Audit One closes a membership cycle, so the expansion must
                // stop on groups it has already seen and still report both.
                first.Properties["member"].Add(Env.Dn("Audit Two", Env.SGOU));
                first.CommitChanges();
                StringCollection sids = new UserObject("CORP\\jdoe").GetExpandedSIDs("CORP");
                Assert.True(sids.Contains(Utilities.GetTextualSidFromAccountName("CORP\\Audit One")));
                Assert.True(sids.Contains(Utilities.GetTextualSidFromAccountName("CORP\\Audit Two")));
            }
            finally
            {
                // Both groups are deleted even if an assertion fails, so a later run can create
                // them again under the same names.
                first.DeleteTree();
                second.DeleteTree();
            }
        }

        /// <summary>
        /// Creates and commits a domain local security group with one member under the OU; the
        /// caller owns the entry and must delete it.
        /// </summary>
        static DirectoryEntry LocalGroup(DirectoryEntry ou, string name, string member)
        {
            DirectoryEntry group = ou.Children.Add("CN=" + name, "group");
            group.Properties["sAMAccountName"].Value = name;
            group.Properties["groupType"].Value = (int)GroupType.SGDomainLocal;
            group.Properties["member"].Add(member);
            group.CommitChanges();
            return group;
        }

        /// <summary>
        /// Writes the roles to the log and returns the first matching row; the pattern "user =
        /// name" followed by a newline keeps one account's row from matching a longer name that
        /// starts the same way.
        /// </summary>
        static string Roles(string user)
        {
            Utilities.ShowRolesForUserInErrorLog(user);
            return (string)Env.Query("SELECT ErrorText FROM dbo.Errors WHERE ErrorType = 'ShowRolesForUserInErrorLog' AND ErrorText LIKE @p0", "user = " + user + "\n%")[0][0];
        }

        static string[] Sorted(System.Collections.Specialized.StringCollection sids)
        {
            string[] result = new string[sids.Count];
            sids.CopyTo(result, 0);
            // An ordinal sort gives a culture-independent order that matches the literal expected
            // array.
            Array.Sort(result, StringComparer.Ordinal);
            return result;
        }

        [Fact]
        public void ExtraLoggingAndTheEvaluationPeriodFollowTheRegistry()
        {
            RegistryKey gmp = Registry.LocalMachine.OpenSubKey(@"Software\Alvoza\GMP", true);
            Assert.False(Utilities.CheckIfWeShouldLog("CORP\\jdoe"));
            gmp.SetValue("LogFilter", "CORP\\JDoe");
            // The filter is matched without regard to case: "CORP\\JDoe" is stored and
            // "corp\\jdoe" is accepted.
            Assert.True(Utilities.CheckIfWeShouldLog("corp\\jdoe"));
            Assert.False(Utilities.CheckIfWeShouldLog("CORP\\asmith"));
            // Removed so that later checks see no filter again.
            gmp.DeleteValue("LogFilter");

            // The site installer wrote INSTALL just now.
            string installed = (string)gmp.GetValue("INSTALL");
            Assert.False(Utilities.IsEvaluationOver());
            try
            {
                // An install time 89 days ago is still inside the period and 91 days ago is past
                // it, so the cutoff lies between the two; the dates are written in the current
                // culture's `ToString` format.
                gmp.SetValue("INSTALL", DateTime.UtcNow.AddDays(-89).ToString());
                Assert.False(Utilities.IsEvaluationOver());
                gmp.SetValue("INSTALL", DateTime.UtcNow.AddDays(-91).ToString());
                Assert.True(Utilities.IsEvaluationOver());
            }
            finally
            {
                gmp.SetValue("INSTALL", installed);
                // Mono writes the registry file later unless flushed, and a write then could
                // meet the native helpers reading GMDBPATH from it.
                gmp.Close();
            }
        }

        [Fact]
        public void PageHelpersRegisterTheFocusScriptAndTheDefaultButton()
        {
            Page page = new Page();
            TextBox name = new TextBox { ID = "GroupName" };
            Button save = new Button { ID = "Save" };
            page.Controls.Add(name);
            page.Controls.Add(save);

            Utilities.SetFocusToControl(page, "FocusOnName", name);
            // Registration is keyed by page type and script key, so only "FocusOnName" is found.
            Assert.True(page.ClientScript.IsClientScriptBlockRegistered(page.GetType(), "FocusOnName"));
            Assert.False(page.ClientScript.IsClientScriptBlockRegistered(page.GetType(), "FocusOnOther"));

            Utilities.TextboxSetDefaultButton(page, name, save);
            // The button is a direct child of the page, so its client id is just "Save"; pressing
            // a key in the box clicks it and cancels the default action.
            Assert.Contains("document.getElementById('Save').click();return false;", name.Attributes["onkeydown"]);
        }
    }
}
