/*
 * Sets, for every email-enabled group listed in the database, whether owners and co-owners may
 * manage membership from Outlook, by writing a flag to the database and granting or removing a
 * directory write permission. Main checks the two arguments and calls UpdateAllGroups. That method
 * reads each group SID, finds the group in the directory through a domain controller, and for
 * groups with a mail attribute calls UpdateOutlookSettingOnGroup and then UpdateGroupACL.
 * UpdateGroupACL collects the managedBy owner and the co-owners from the database and changes the
 * group's security descriptor once per account. Each database step opens and closes its own
 * connection.
 */
using System;
using System.Text;
using Alvoza;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;

namespace ChangeOutlookSetting
{
    class Program
    {
        static void Usage()
        {
            Console.WriteLine("Usage: ChangeOutlookSetting <option> <value>");
            Console.WriteLine("    Only one of the following options may be used.");
            Console.WriteLine("    -ALL         : The setting on all email enabled groups in the GMP");
            Console.WriteLine("                   database will be set to the specified value");
            Console.WriteLine("    Only one of the following values may be used.");
            Console.WriteLine("    -ON          : The settings for the groups will be set so that");
            Console.WriteLine("                   owners and co-owners will be able to manage");
            Console.WriteLine("                   membership using Outlook. The ACL on groups will");
            Console.WriteLine("                   be appropriately set.");
            Console.WriteLine("    -OFF         : The settings for the groups will be set so that");
            Console.WriteLine("                   owners and co-owners will NOT be able to manage");
            Console.WriteLine("                   membership using Outlook. The ACL on groups will");
            Console.WriteLine("                   be appropriately set.");
            Console.WriteLine( "\n\nNote that the utility must be run as an account that has access to the");
            Console.WriteLine( "GMP database and also has access to manage the group or groups.");
            Console.WriteLine("Using the service account that Group Management Portal runs as is likely");
            Console.WriteLine( "the easiest way to do this.\n");
        }

        /// <summary>
        /// Builds the account list from two sources: the owner resolved from the managedBy DN,
        /// placed first when present, and then every co-owner SID in dbo.CoOwners for this group,
        /// each turned into an account name. Duplicates are not removed, so an owner who is also a
        /// co-owner appears twice. A null groupSid is sent as DBNull.
        /// </summary>
        public static StringCollection GetOwnerAndCoOwnersList(string groupSid, string ownerDN)
        {
            StringCollection OwnersList = new System.Collections.Specialized.StringCollection();

            if (ownerDN != null)
            {
                string accountName = Utilities.GetAccountNameFromDN(ownerDN);
                OwnersList.Add(accountName);
            }

            GMPDBConnection connection = new GMPDBConnection("GetOwnerAndCoOwnersList");
            string sqlCommand = "SELECT OwnerSid FROM dbo.CoOwners WHERE (GroupSid = @GroupSid)";
            SqlCommand command = new SqlCommand(sqlCommand, connection.Connection);
            command.Parameters.AddWithValue("@GroupSid", (object)groupSid ?? DBNull.Value);
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string accountName = Utilities.GetAccountNameFromTextualSid(reader.GetString(0));
                OwnersList.Add(accountName);
            }
            reader.Close();
            connection.Close();

            return OwnersList;
        }

        /// <summary>
        /// Builds one allow rule giving the account write access for the GUID in
        /// memberAttributeGuid, then adds it when settingOn is true or removes it otherwise.
        /// RemoveAccessRuleSpecific removes only an entry that matches the rule exactly.
        /// CommitChanges writes the descriptor on every call, so each account is a separate
        /// directory write. Errors surface as exceptions; the method returns true whenever it
        /// completes.
        /// </summary>
        public static bool UpdateGroupACLForOneOwnerOrCoOwner(DirectoryEntry entry, string accountName, bool settingOn)
        {
            Guid memberAttributeGuid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
            NTAccount accountObject = new NTAccount(accountName);
            IdentityReference accountReference = accountObject.Translate(typeof(NTAccount));
            ActiveDirectoryAccessRule rule = new PropertySetAccessRule(accountReference, AccessControlType.Allow, PropertyAccess.Write, memberAttributeGuid);
            if (settingOn == true)
            {
                entry.ObjectSecurity.AddAccessRule(rule);
            }
            else
            {
                entry.ObjectSecurity.RemoveAccessRuleSpecific(rule);
            }
            entry.CommitChanges();

            return true;
        }

        // The ownerDN will be null if the group has no managedBy value.
        public static bool UpdateGroupACL(DirectoryEntry entry, string groupSid, string ownerDN, bool settingOn)
        {
            // The same entry is changed for each account in turn, and an exception from any
            // account stops the loop, leaving the accounts before it already committed.
            StringCollection OwnersList = GetOwnerAndCoOwnersList(groupSid, ownerDN);
            for (int i = 0; i < OwnersList.Count; i++)
            {
                UpdateGroupACLForOneOwnerOrCoOwner(entry, OwnersList[i], settingOn);
            }
            return true;
        }

        public static void UpdateOutlookSettingOnGroup(string groupSid, bool settingOn)
        {
            // The flag is stored as 1 for on and 0 for off, and is passed to the command as the
            // string "1" or "0".
            int intSettingVal = 0;
            if (settingOn == true)
            {
                intSettingVal = 1;
            }
            string sqlCommand = "UPDATE dbo.Groups SET AllowOutlookModify = @AllowOutlookModify WHERE GroupSid = @GroupSid";
            GMPDBConnection connection = new GMPDBConnection("UpdateOutlookSettingOnGroup");
            SqlCommand command = new SqlCommand(sqlCommand, connection.Connection);
            command.Parameters.AddWithValue("@AllowOutlookModify", intSettingVal.ToString());
            command.Parameters.AddWithValue("@GroupSid", (object)groupSid ?? DBNull.Value);
            command.ExecuteNonQuery();
            connection.Close();
        }

        /// <summary>
        /// Escapes the characters that have meaning inside an LDAP filter value as a backslash and
        /// two hex digits, so a group name cannot change the filter's structure. For example, a*(b)
        /// becomes a\2a\28b\29; all other characters pass through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(character);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Walks every group row whose GroupId is not 0 and counts results. Groups whose name
        /// cannot be resolved, that the directory search cannot find, or whose ACL update throws
        /// count as failures. Groups found without a mail attribute count as neither success nor
        /// failure and are left unchanged.
        /// </summary>
        public static void UpdateAllGroups(bool settingOn, out int successes, out int failures)
        {
            successes = 0;
            failures = 0;

            string sqlCommand = "SELECT GroupSid FROM dbo.Groups WHERE (GroupId != 0);";
            GMPDBConnection connection = new GMPDBConnection("UpdateAllGroups");
            SqlCommand command = new SqlCommand(sqlCommand, connection.Connection);
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string groupSid = reader.GetString(0);
                string accountName = null;
                string domainName = null;

                // An empty or null account name means the SID could not be matched to a directory
                // group, so the row is skipped before any directory search.
                Utilities.GetNameAndDomainFromGroupTextualSid(groupSid, out accountName, out domainName);
                if ((accountName == null) || ("" == accountName))
                {
                    Console.WriteLine("!!!***** Unable to find group in directory NOT UPDATED - " + groupSid);
                    Console.WriteLine("");
                    failures = failures + 1;
                    continue;
                }
                // The search is rooted at a domain controller for the group's own domain, so
                // groups from several domains can be handled in one run.
                string dc = UnsafeUtilities.GetDC(domainName);
                string ldapName = "LDAP://" + dc;
                DirectoryEntry entryRoot = new DirectoryEntry(ldapName);
                string filterName = EscapeLdapFilterValue(accountName);
                // The escaped name is matched against either sAMAccountName or name, and FindOne
                // keeps only the first hit.
                string filter = "(&(objectCategory=group)(objectClass=group)(|(sAMAccountName=" + filterName + ")(name=" + filterName + ")))";
                DirectorySearcher searcher = new DirectorySearcher(entryRoot, filter);
                SearchResult result = searcher.FindOne();
                // The searcher and root entry are released before the result is used; the group
                // itself is reopened through GetDirectoryEntry.
                searcher.Dispose();
                entryRoot.Dispose();
                if (result == null)
                {
                    Console.WriteLine("!!!***** Unable to find group in directory NOT UPDATED - " + domainName + "\\" + accountName);
                    Console.WriteLine("");
                    failures = failures + 1;
                    continue;
                }
                DirectoryEntry entry = result.GetDirectoryEntry();
                
                string ownerDN = null;
                // Only the first managedBy value is read; a group without it passes a null
                // ownerDN, so only co-owners are processed.
                if (entry.Properties.Contains("managedBy") == true)
                {
                    ownerDN = (string)entry.Properties["managedBy"][0];
                }
                if (entry.Properties.Contains("mail") == true)
                {
                    // The database flag is written before the ACL, so when the ACL step throws the
                    // flag is already changed even though the group is counted as a failure.
                    UpdateOutlookSettingOnGroup(groupSid, settingOn);
                    try
                    {
                        UpdateGroupACL(entry, groupSid, ownerDN, settingOn);
                    }
                    catch (Exception except)
                    {
                        Console.WriteLine("!!!***** FAILED TO SET GROUP ACL - " + domainName + "\\" + accountName );
                        Console.WriteLine("");
                        Console.Write( except.ToString() );
                        Console.WriteLine("");
                        failures = failures + 1;
                        // The entry is released here because continue skips the Dispose call at
                        // the bottom of the loop.
                        entry.Dispose();
                        continue;
                    }
                    Console.WriteLine("Successfully updated - " + domainName + "\\" + accountName );
                    Console.WriteLine("");
                    successes = successes + 1;
                }
                entry.Dispose();
            }
            connection.Close();
        }

        /// <summary>
        /// Expects exactly two arguments, an option and then a value, matched without regard to
        /// case, for example -all -on. The value is checked before the option, so a bad value is
        /// reported first. Any exception not handled deeper prints the usage text followed by the
        /// exception.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                bool settingOn = false;
                if ((2 != args.Length) || (args[0] == null))
                {
                    Usage();
                    return;
                }
                if (args[1].Equals("-ON", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    settingOn = true;
                }
                else if (args[1].Equals("-OFF", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    settingOn = false;
                }
                else
                {
                    Console.WriteLine("Value is incorrect");
                    Console.WriteLine("");
                    Usage();
                    return;
                }
                if (args[0].Equals("-ALL", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    int successes = 0;
                    int failures = 0;
                    // The counts come back through out parameters and are printed as a summary
                    // after all groups have been processed.
                    UpdateAllGroups(settingOn, out successes, out failures);
                    Console.WriteLine("");
                    Console.WriteLine("COMPLETED :");
                    Console.WriteLine("    Number of Groups Updated Successfully - " + successes.ToString());
                    Console.WriteLine("    Number of Groups Updated Failed       - " + failures.ToString());
                }
                else
                {
                    Console.WriteLine("Option is incorrect");
                    Console.WriteLine("");
                    Usage();
                    return;
                }
            }
            catch (Exception except)
            {
                Usage();
                Console.WriteLine();
                Console.Write( except.ToString() );
            }
        }
    }
}
