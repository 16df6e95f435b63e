/*
 * Runs the database installer against the test database and checks the tables and logins it
 * creates. Then it takes the schema back to an older shape and reruns the installer to check that
 * the missing pieces come back. The other tests cover the error-dump tool, a round trip of the
 * global configuration, and the cap on stored error text. Queries connect as the service account
 * through Env.Query, while schema changes run as the installing administrator. All the tests share
 * one database, so the dump test empties dbo.Errors and the config test deletes every Config row
 * before it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alvoza;
using Xunit;

namespace Tests
{
    // The database installer (GMDBSetup), ManageErrorLog, the global configuration and the error
    // log, against the SQL Server stand-in that ./run.sh install set up.
    public class DatabaseTests
    {
        /// <summary>
        /// Returns the first column of each row, cast to string. This suits only name columns,
        /// because any other type or a DBNull throws on the cast.
        /// </summary>
        static List<string> Names(string sql)
        {
            return Env.Query(sql).ConvertAll(row => (string)row[0]);
        }

        [Fact]
        public void GMDBSetupCreatesTheDatabaseAndUpgradesAnOlderOne()
        {
            // Each table is checked only for being present, so extra tables do not fail the test.
            List<string> tables = Names("SELECT name FROM sys.tables");
            foreach (string table in new[] { "Requests", "CoOwners", "Logs", "DomainConfig", "Errors", "GroupDCCache", "RecentlyDeleted", "Config", "Groups" })
            {
                Assert.Contains(table, tables);
            }
            // The service account must exist as a server login of a Windows user, group or SQL
            // type, and also as a database user under the fixed name.
            Assert.Contains(Env.ServiceAccount, Names("SELECT name FROM sys.server_principals WHERE type IN ('U','G','S')"));
            Assert.Contains("GMP Service Account", Names("SELECT name FROM sys.database_principals WHERE type IN ('U','G','S')"));

            // A database from before RecentlyDeleted and Config.Title existed.
            Env.AsAdministrator("DROP TABLE dbo.RecentlyDeleted");
            Env.AsAdministrator("ALTER TABLE dbo.Config DROP COLUMN Title");
            // NTLM_USER_FILE is pointed at the administrator's credentials only for the rerun
            // setup, so it connects as the administrator rather than as the service account the
            // test process uses.
            Dictionary<string, string> asAdministrator = new Dictionary<string, string>
            {
                { "NTLM_USER_FILE", Path.Combine(Env.State, "ntlm_Administrator") }
            };
            // The setup may name the service account in another case than its login has.
            string output = Env.Run("InstallUtil.exe", Env.InstallerArguments("GMDBSetup.dll").Replace("gmpsvc", "GMPSVC"), asAdministrator);
            // The test takes "Done." in the combined stdout and stderr as the sign that setup
            // finished.
            Assert.Contains("Done.", output);

            // The rerun must have re-created both the dropped table and the dropped column.
            Assert.Contains("RecentlyDeleted", Names("SELECT name FROM sys.tables"));
            Assert.Contains("Title", Names("SELECT c.name FROM sys.columns c JOIN sys.tables t ON c.object_id = t.object_id WHERE t.name = 'Config'"));
            // The install log under the site's log folder must record each repair step.
            string log = File.ReadAllText(Path.Combine(Env.State, "site", "log", "SecGMPDBInstallLog.txt"));
            Assert.Contains("CreateGMDB - adding column (Title) to config table", log);
            Assert.Contains("open existing DB to create recently deleted table", log);
            // The service account still reads and writes through its re-created user.
            Assert.Empty(Env.Query("SELECT DeletedId FROM dbo.RecentlyDeleted WHERE DeletedId = 0"));
        }

        [Fact]
        public void ManageErrorLogDumpsToANewFileOnlyThenClears()
        {
            ErrorLog.AddErrorLog("DumpTest", "first error");
            // A fresh GUID path makes sure the first dump writes a file that does not exist yet.
            string file = Path.Combine(Path.GetTempPath(), "gmp-errors-" + Guid.NewGuid().ToString("N") + ".txt");

            // On success the tool reports the full path it wrote.
            Assert.Contains("Logs successfully written to - " + file, Env.Run("ManageErrorLog.exe", "-dump " + file));
            string dump = File.ReadAllText(file);
            // Carriage returns are stripped so the check holds for CRLF or LF output. The entry
            // must appear as its type and then its text, each indented four spaces, followed by
            // blank lines.
            Assert.Contains("\n    DumpTest\n    first error\n\n\n", dump.Replace("\r", ""));

            // A second dump to the same path must refuse.
            Assert.Contains("ERROR - File already exists!!", Env.Run("ManageErrorLog.exe", "-dump " + file));
            // The refused dump must also leave the existing file unchanged.
            Assert.Equal(dump, File.ReadAllText(file));

            // -clear empties dbo.Errors entirely, including rows other tests added.
            Env.Run("ManageErrorLog.exe", "-clear");
            Assert.Empty(Env.Query("SELECT ErrorId FROM dbo.Errors"));
            // With no option, the tool prints its usage text.
            Assert.Contains("Usage: ManageErrorLog <option>", Env.Run("ManageErrorLog.exe", ""));
            File.Delete(file);
        }

        [Fact]
        public void GlobalConfigIsInsertedThenUpdatedWithItsBits()
        {
            // Sets up the HttpContext that the library reads, as a portal page would.
            Env.WebRequest(null);
            // With no Config row left, the first save must insert one. The single-row check at the
            // end proves that the second save updated it instead of adding another.
            Env.AsAdministrator("DELETE FROM dbo.Config");
            // The arguments are positional. In order they give allowRemove false, showReport true,
            // noGroups true, dontShow false and title "Portal", and ReadAndCheck expects the same
            // values back.
            Config.SetGlobalConfig("mail.corp.example.com", MembershipEditMode.OwnerNotified,
                CoOwnerRights.CoOwnersFullRights, false, true, DeliveryReport.ToOwner,
                Config.ExchangeVersion.Exch2007, true, false, "OU=Contacts,DC=corp,DC=example,DC=com", null,
                false, "Portal", true, false, true);
            ReadAndCheck("mail.corp.example.com", MembershipEditMode.OwnerNotified, false, true, false, "Portal");

            // This call flips each checked flag and passes a null title, which must read back as
            // an empty string.
            Config.SetGlobalConfig("localhost", MembershipEditMode.SelfService,
                CoOwnerRights.CoOwnersEditMembershipOnly, true, false, DeliveryReport.None,
                Config.ExchangeVersion.Exch2003, false, true, null, null, true, null, false, false, false);
            ReadAndCheck("localhost", MembershipEditMode.SelfService, true, false, true, "");
            // Exactly one row must exist, so the second call updated the row the first call
            // inserted.
            Assert.Single(Env.Query("SELECT Id FROM dbo.Config"));
        }

        /// <summary>
        /// Reads every setting through the out-parameter getter but compares only the server, edit
        /// mode, three flags and title. The title is also read through GetTitle, so both read paths
        /// must agree.
        /// </summary>
        static void ReadAndCheck(string server, MembershipEditMode mode, bool allowMembersToRemove,
            bool noGroupsAsMembers, bool dontShowOption, string title)
        {
            string exchServer, contactOUs, exclusionOUs, readTitle;
            MembershipEditMode editMode;
            CoOwnerRights rights;
            bool allowRemove, showReport, noGroups, dontShow, removeChars, showOutlook, outlookChecked, dontShowChoice;
            DeliveryReport report;
            Config.ExchangeVersion version;
            Assert.True(Config.GetGlobalConfig(out exchServer, out editMode, out rights, out allowRemove,
                out showReport, out report, out version, out noGroups, out dontShow, out contactOUs,
                out exclusionOUs, out removeChars, out readTitle, out showOutlook, out outlookChecked,
                out dontShowChoice));
            Assert.Equal(server, exchServer);
            Assert.Equal(mode, editMode);
            Assert.Equal(allowMembersToRemove, allowRemove);
            Assert.Equal(noGroupsAsMembers, noGroups);
            Assert.Equal(dontShowOption, dontShow);
            Assert.Equal(title, readTitle);
            Assert.Equal(title, Config.GetTitle(false));
        }

        [Fact]
        public void AddErrorLogKeepsTheFirst2000Characters()
        {
            // Sends 2001 characters: 1999 'a' followed by "bc". Keeping the first 2000 keeps the
            // 'b' and drops the 'c'.
            ErrorLog.AddErrorLog("CutTest", new string('a', 1999) + "bc");
            List<object[]> rows = Env.Query("SELECT ErrorText FROM dbo.Errors WHERE ErrorType = @p0", "CutTest");
            // The last row read is compared because more than one CutTest row can exist.
            Assert.Equal(new string('a', 1999) + "b", (string)rows[rows.Count - 1][0]);
        }
    }
}
