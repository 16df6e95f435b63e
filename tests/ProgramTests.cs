/*
 * Runs the console tools as separate processes through Env.Run, then checks their printed output,
 * the database rows and the group security descriptors they leave behind. Groups are first
 * registered with AddGroupsToGMP, which gives DumpDB and ChangeOutlookSetting rows to act on. The
 * tests share one installed database and directory. The one row inserted by hand is deleted again
 * before the last check.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Alvoza;
using Xunit;

namespace Tests
{
    // The console programs, each run through its Main as a process of the service account.
    public class ProgramTests
    {
        /// <summary>
        /// Common SID prefix of the seed domain: a test appends a relative ID, so Domain + "1133"
        /// is a full SID. Prefixed with "CORP\\", it is the form stored in the GroupSid column.
        /// </summary>
        const string Domain = "S-1-5-21-1004336348-1177238915-682003330-";

        // Mono splits a command line as a shell does: quote it and double the backslash.
        static string Argument(string value)
        {
            // A value with one backslash, such as a domain-qualified group name, becomes a quoted
            // string with two. The split then gives back one argument with one backslash and its
            // spaces kept.
            return "\"" + value.Replace("\\", "\\\\") + "\"";
        }

        [Fact]
        public void DumpDBPrintsEachGroupRow()
        {
            // The group must be in the database before DumpDB has a row to print.
            Env.Run("AddGroupsToGMP.exe", Argument("-GROUP:CORP\\Web Admins"));
            string output = Env.Run("DumpDB.exe", "");
            // Carriage returns are stripped so the multi-line expectation holds whether lines end
            // in CRLF or LF; the next check is a single line and needs no stripping.
            Assert.Contains("Group Name     - CORP\\Web Admins\nGroup Sid      - CORP\\" + Domain + "1133\nEditMode       - ", output.Replace("\r", ""));
            Assert.Contains("Additional     - 0", output);
        }

        [Fact]
        public void AddGroupsToGMPAddsAGroupThenTheRestOfAnOU()
        {
            // -OU adds the groups found under the distinguished name. -InOUNotDB reports those
            // that have no row yet without adding them, which is why the report disappears once
            // -OU has run.
            const string ou = "-OU:OU=Distribution Lists,DC=corp,DC=example,DC=com";
            const string missing = "-InOUNotDB:OU=Distribution Lists,DC=corp,DC=example,DC=com";
            Assert.Contains("Added the group, CORP\\Project Alpha, to the database.",
                Env.Run("AddGroupsToGMP.exe", Argument("-GROUP:CORP\\Project Alpha")));

            string before = Env.Run("AddGroupsToGMP.exe", Argument(missing));
            Assert.Contains("Group in OU but not in database, CORP\\Sales West -- SID = " + Domain + "1124", before);
            // The group added just above already has a row, so it is not reported.
            Assert.DoesNotContain("Project Alpha", before);

            // Groups already in the database are skipped; nested OUs are searched.
            string added = Env.Run("AddGroupsToGMP.exe", Argument(ou));
            Assert.Contains("Added the group, CORP\\Sales West, to the database.", added);
            Assert.DoesNotContain("Project Alpha", added);
            Assert.DoesNotContain("Group in OU but not in database", Env.Run("AddGroupsToGMP.exe", Argument(missing)));

            // Two options on one command line are refused with this message.
            Assert.StartsWith("FAILURE : Only one option may be used.",
                Env.Run("AddGroupsToGMP.exe", Argument("-GROUP:CORP\\Managers") + " " + Argument(ou)));
            Assert.StartsWith("AddGroupsToGMP [-GROUP:<group name>]", Env.Run("AddGroupsToGMP.exe", "-help"));
        }

        static bool HasMemberWriteRule(string dn, string sid)
        {
            // Reads the descriptor as text and looks for an entry with the given object GUID, an
            // empty inherited-object GUID and the SID. The test treats this as the member-write
            // rule.
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + dn);
            return entry.Properties.Contains("nTSecurityDescriptor") &&
                ((string)entry.Properties["nTSecurityDescriptor"][0]).Contains("bf9679c0-0de6-11d0-a285-00aa003049e2;;" + sid + ")");
        }

        [Fact]
        public void ChangeOutlookSettingTurnsTheOwnersRuleOnAndOff()
        {
            const string managers = "CN=Managers,OU=Security Groups,DC=corp,DC=example,DC=com";
            Env.Run("AddGroupsToGMP.exe", Argument("-GROUP:CORP\\Managers"));
            Env.Run("AddGroupsToGMP.exe", Argument("-GROUP:CORP\\Engineering"));
            // The group key passed here is the same one whose AllowOutlookModify flag is read back
            // after -ON and after -OFF.
            Utilities.AddCoOwnerToGroup(false, "CORP\\cdiaz", "CORP\\" + Domain + "1131", Env.ServiceAccount);
            string gone = "CORP\\" + Domain + "9999";
            // A row whose SID matches no directory object, so -ALL meets a group it cannot find
            // and reports it as not updated.
            Env.Query("INSERT dbo.Groups (GroupSid, EditMode, Description, CoOwnerRights, Flags) VALUES (@p0, 1, '', 0, 1)", gone);

            string on = Env.Run("ChangeOutlookSetting.exe", "-ALL -ON");
            Assert.Contains("Successfully updated - CORP\\Managers", on);
            // Engineering has no mail: it is neither updated nor failed.
            Assert.DoesNotContain("Engineering", on);
            Assert.Contains("!!!***** Unable to find group in directory NOT UPDATED - " + gone, on);
            // The pattern accepts any failure count whose first digit is nonzero, so at least the
            // missing group is counted.
            Assert.Matches("Number of Groups Updated Failed       - [1-9]", on);
            // After -ON the descriptor holds the rule for both SIDs; after -OFF both are gone.
            Assert.True(HasMemberWriteRule(managers, Domain + "1111"));
            Assert.True(HasMemberWriteRule(managers, Domain + "1115"));
            Assert.Equal(1, Env.Query("SELECT AllowOutlookModify FROM dbo.Groups WHERE GroupSid = @p0", "CORP\\" + Domain + "1131")[0][0]);

            Env.Run("ChangeOutlookSetting.exe", "-ALL -OFF");
            Assert.False(HasMemberWriteRule(managers, Domain + "1111"));
            Assert.False(HasMemberWriteRule(managers, Domain + "1115"));
            Assert.Equal(0, Env.Query("SELECT AllowOutlookModify FROM dbo.Groups WHERE GroupSid = @p0", "CORP\\" + Domain + "1131")[0][0]);
            // Removes the unresolvable row from the shared database.
            Env.Query("DELETE FROM dbo.Groups WHERE GroupSid = @p0", gone);

            // A value other than -ON or -OFF is rejected with this message.
            Assert.StartsWith("Value is incorrect", Env.Run("ChangeOutlookSetting.exe", "-ALL -MAYBE"));
        }
    }
}
