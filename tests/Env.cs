using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.IO;
using System.Web;
using Alvoza;

namespace Tests
{
    // Where the build and the run state of the tests are, and how a program of the build is run
    // as a process, as its user starts it.
    static class Env
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Env).Assembly.Location);
        public static readonly string State = Environment.GetEnvironmentVariable("GMP_STATE");

        public const string ServiceAccount = "CORP\\gmpsvc";
        public const string ServiceAccountPassword = "Gmp-Svc-1";

        // The arguments Windows Installer gives the custom actions of the setup, here.
        // Mono parses the arguments as a shell does, so the backslash is doubled.
        public static string InstallerArguments(string assembly)
        {
            return "/SITE=/LM/W3SVC/1 /VDIR=GMP /SA=" + ServiceAccount.Replace("\\", "\\\\") + " /PW=" + ServiceAccountPassword +
                " /DB=localhost," + Environment.GetEnvironmentVariable("GMP_SQL_PORT") + " \"" + Path.Combine(Bin, assembly) + "\"";
        }

        // The rows a query gives, read through the library's own connection; the values are the
        // parameters @p0, @p1, ...
        public static List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            GMPDBConnection conn = new GMPDBConnection("Tests");
            SqlCommand command = new SqlCommand(sql, conn.Connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            conn.Close();
            return rows;
        }

        // Runs SQL as the installing administrator: NTLM logs in as the first account of the file.
        public static void AsAdministrator(string sql)
        {
            string serviceFile = Environment.GetEnvironmentVariable("NTLM_USER_FILE");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(State, "ntlm_Administrator"));
            try
            {
                using (SqlConnection conn = new SqlConnection("Integrated Security=SSPI;Pooling=false;database=GMDB;server=" + Config.GetDBLocation()))
                {
                    conn.Open();
                    new SqlCommand(sql, conn).ExecuteNonQuery();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", serviceFile);
            }
        }

        // What the portal's pages give the library: the current request, outside IIS.
        public static void WebRequest(string query)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/GMP");
            HttpContext.Current = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/GMP/Default.aspx", query ?? ""),
                new HttpResponse(new StringWriter()));
        }

        // The portal's global settings page: the mail server and the Exchange version.
        public static void ConfigureMail(string mailServer, Config.ExchangeVersion version)
        {
            WebRequest(null);
            Config.SetGlobalConfig(mailServer, MembershipEditMode.OwnerNotified, CoOwnerRights.CoOwnersFullRights,
                true, true, DeliveryReport.ToOriginator, version, false, false, null, null, true, "GMP", false, false, false);
        }

        public const string DLOU = "Distribution Lists";
        public const string SGOU = "Security Groups";

        // The portal's domain page: CORP as the other tests expect it.
        public static int ConfigureDomain(string dlPrefix = null, bool emailSameAsName = false, int minName = 3)
        {
            return Utilities.SaveDomainInfo(!Config.IsConfiguredDomain("CORP"), "CORP", DLOU, "10",
                GroupType.DLUniversal, dlPrefix, SGOU, "10", GroupType.SGGlobal, null, false, emailSameAsName,
                minName, "corp.example.com", 0);
        }

        // A new group as the portal's create page starts it: no GroupName in the query.
        public static Group NewGroup(string user, bool distributionList)
        {
            WebRequest("");
            return Utilities.GetCurrentGroup(HttpContext.Current.Request, HttpContext.Current.Response,
                new UserObject(user), distributionList, false);
        }

        // The page of an existing group, as the given user sees it.
        public static Group OpenGroup(string accountName, string user)
        {
            WebRequest("GroupName=" + HttpUtility.UrlEncode(accountName));
            return Utilities.GetCurrentGroup(HttpContext.Current.Request, HttpContext.Current.Response,
                new UserObject(user), false, true);
        }

        // A distribution list made through the portal by its owner, with an address.
        public static Group CreateList(string owner, string name)
        {
            Group group = NewGroup(owner, true);
            group.Name = name;
            group.EmailEnabled = true;
            group.EmailSuffix = "@corp.example.com";
            group.Email = name.Replace(" ", "-").ToLowerInvariant();
            int messageId;
            if (!group.Save(HttpContext.Current.Response, out messageId))
            {
                throw new InvalidOperationException("Not created: " + messageId);
            }
            return group;
        }

        // The owner changes the group's edit mode, as on the group's settings page.
        public static void SetEditMode(string accountName, string owner, MembershipEditMode mode)
        {
            Group group = OpenGroup(accountName, owner);
            group.EditMode = mode;
            int messageId;
            group.Save(HttpContext.Current.Response, out messageId);
        }

        public static PropertyValueCollection Members(string cn, string ou)
        {
            return new DirectoryEntry("LDAP://" + Dn(cn, ou)).Properties["member"];
        }

        public static string Dn(string cn, string ou)
        {
            return "CN=" + cn + ",OU=" + ou + ",DC=corp,DC=example,DC=com";
        }

        // The log entries of a group, newest last.
        public static List<object[]> Logs(string groupSid, LogEntryActionType type)
        {
            return Query("SELECT LogId, MemberSid, RequestorSid, Information FROM dbo.Logs WHERE GroupSid = @p0 AND ActionType = @p1",
                groupSid, (int)type);
        }

        // The messages the SMTP stand-in saved whose text holds the given words.
        public static List<string> Mail(string words)
        {
            List<string> found = new List<string>();
            foreach (string file in Directory.GetFiles(Path.Combine(State, "mail")))
            {
                string text = File.ReadAllText(file);
                if (text.Contains(words))
                {
                    found.Add(text);
                }
            }
            return found;
        }

        public static string Run(string program, string arguments, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = Path.GetTempPath();
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment)
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
