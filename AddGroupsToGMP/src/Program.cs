/*
 * Registers Active Directory groups in a database through the Group type, either one named group
 * or each group found under an OU, or lists the groups in an OU that have no database row. Main
 * reads a single -NAME:value argument, sets one flag and runs the matching action. AddOU and
 * InOUNotInDB both search LDAP for group objects, turn each objectSid into text and call
 * IsGroupInDB, which looks for a row keyed by domain, backslash and SID. AddOU then calls AddGroup
 * for each missing group, with the account running the tool as manager.
 */
using System;
using Alvoza;
using System.Data.SqlClient;

namespace AddGroupsToGMP
{
    class Program
    {
        #region Private Methods
        /// <summary>
        /// Printed when more than one argument is given or when an argument has no colon.
        /// </summary>
        static private void Usage()
        {
            Console.WriteLine("AddGroupsToGMP [-GROUP:<group name>] [-OU:<OU distinguished name>] [-InOUNotDB:<OU distinguished name>]");
            Console.WriteLine("    Only one of the following options may be used.");
            Console.WriteLine("    -GROUP option: The group name must be in the form <domain>\\<group sam name>");
            Console.WriteLine("    -OU option : This must be the distinguished name of the OU.");
            Console.WriteLine("                 For example - OU=DistLists,DC=ourdomain,DC=companyname,DC=com");
            Console.WriteLine("    -InOUNotDB option : This must be the distinguished name of the OU.");
            Console.WriteLine("                        The option will list the groups that are in the OU but not in the database.");
            Console.WriteLine("\n\nNote that the utility must be run as an account that has access to the");
            Console.WriteLine("GMP database and also has access to manage the group or groups in the OU.");
            Console.WriteLine("Using the service account that Group Management Portal runs as is likely");
            Console.WriteLine("the easiest way to do this.\n");
        }
        static private void Main(string[] args)
        {
            bool addGroup = false;
            bool addOU = false;
            bool inOUNotInDB = false;
            string groupAccountName = null;
            string ou = null;
            string optionName = null;
            string optionValue = null;

			// With no arguments at all the loop below does nothing, no flag is set, and the
			// program ends without printing anything.
			if (args.Length > 1)
			{
				Console.WriteLine("FAILURE : Only one option may be used.\n\n");
				Usage();
				return;
			}
			for (int i = 0; i < args.Length; i++)
            {
                char[] split = ":".ToCharArray();
                string[] nameValuePair = null;

                // A count of 2 splits only at the first colon, so "-OU:OU=DistLists,DC=ourdomain"
                // gives the name "-OU" and the value "OU=DistLists,DC=ourdomain", and any later
                // colons stay in the value.
                nameValuePair = args[i].Split(split, 2);
                // An argument without a colon is no option: the usage is shown.
                if (nameValuePair.Length < 2)
                {
                    Usage();
                    return;
                }
                optionName = nameValuePair[0];
                optionValue = nameValuePair[1];
                // Names are matched ignoring case; a name that matches none of the three sets no
                // flag, so Main ends silently.
                if (optionName.Equals("-group", StringComparison.InvariantCultureIgnoreCase))
                {
                    addGroup = true;
                    groupAccountName = optionValue;
                }
                else if (optionName.Equals("-ou", StringComparison.InvariantCultureIgnoreCase))
                {
                    addOU = true;
                    ou = optionValue;
                }
                else if (optionName.Equals("-InOUNotDB", StringComparison.InvariantCultureIgnoreCase))
                {
                    inOUNotInDB = true;
                    ou = optionValue;
               }

            }
            // Only one argument gets this far, so at most one flag is set and the else-if order
            // never has to choose between them.
            try
            {
                if (addGroup)
                {
                    AddGroup(groupAccountName);
                }
                else if (addOU)
                {
                    AddOU(ou);
                }
                else if (inOUNotInDB)
                {
                    InOUNotInDB(ou);
                }
            }
            catch (Exception e)
            {
                // Exceptions are printed here rather than passed on, so the process still exits
                // normally after a failure.
                Console.Write(e.ToString());
            }
        }
        static private void AddGroup(string groupAccountName)
        {
            string groupDomainName = null;
            string groupSamName = null;
            string managerDomainName = null;
            string managerSamName = null;
            Group group = null;
            try
            {
                // The current Windows identity's name is split into sam and domain parts and
                // passed to Group as the manager, so the account running the tool becomes the
                // group's manager.
                System.Security.Principal.WindowsIdentity currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();

                Utilities.ParseAccountName(currentIdentity.Name, out managerSamName, out managerDomainName);
                // Expects the <domain>\<group sam name> form given in the usage text.
                Utilities.ParseAccountName(groupAccountName, out groupSamName, out groupDomainName);


                group = new Group(groupSamName, groupDomainName, managerSamName, managerDomainName);
                // A null Name on the new Group is reported as a failure to add, even though no
                // exception was thrown.
                if (group.Name == null)
                {
                    Console.WriteLine("FAILURE : Unable to add the group, " + groupDomainName +
                                                 "\\" + groupSamName + ", to the database.\n");
                }
                else
                {
					Console.WriteLine("Added the group, " + groupDomainName +
                                                 "\\" + groupSamName + ", to the database.\n");
                }
            }
            catch (Exception e)
            {
                // Because every exception is caught here, one failing group inside AddOU's loop
                // does not stop the remaining groups from being processed.
                Console.WriteLine("FAILURE : Exception thrown, unable to add the group, " + groupDomainName +
                                             "\\" + groupSamName + ", to the database.\n");
                Console.Write(e.ToString());
            }
        }
        static private void AddOU(string ouPath)
        {
            string rootPath = "LDAP://" + ouPath;
            System.DirectoryServices.DirectoryEntry root = new System.DirectoryServices.DirectoryEntry(rootPath);
            Console.WriteLine("Root : " + rootPath);

            string filter = "(objectClass=group)";
            // DirectorySearcher searches the whole subtree by default, so groups in nested OUs are
            // included.
            System.DirectoryServices.DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(root, filter);
            System.DirectoryServices.SearchResultCollection results = null;

            results = search.FindAll();

            foreach (System.DirectoryServices.SearchResult result in results)
            {

                // objectSid holds the binary SID, and its first value is turned into text for the
                // database key.
                byte[] objectSid = (byte[])result.GetDirectoryEntry().Properties["objectSid"][0];
                string sidText = UnsafeUtilities.GetTextualSid(objectSid);
                string domainName = null;

                // Holds the account name resolved from the SID, which AddGroup later splits into
                // domain and sam parts.
                domainName = Utilities.GetAccountNameFromTextualSid(sidText);
                // Passing false keeps the lookup quiet, so only the messages from AddGroup appear.
                if (!IsGroupInDB(sidText, false))
                {
                    AddGroup(domainName);
                }

             }
            // Disposal happens after the loop, so an exception raised inside the loop skips it.
            results.Dispose();
            search.Dispose();
            root.Dispose();
         }
        static private bool IsGroupInDB(string groupSid,bool writeToConsole)
        {
            bool retVal = false;
            // The domain comes from resolving the SID to an account name, so an account name that
            // cannot be split leaves the key without a proper domain part.
            string accountName = Utilities.GetAccountNameFromTextualSid(groupSid);
            string samName = null;
            string domainName = null;

            Utilities.ParseAccountName(accountName, out samName, out domainName);

            // The stored key combines domain and SID text, for example
            // "<domain>\S-1-5-21-...-1104", so the lookup compares against that whole string.
            string groupSidByDomAndSid = domainName + "\\" + groupSid;

            GMPDBConnection dbConnection =  new GMPDBConnection("IsGroupInDB");

            string queryString = "SELECT GroupSid, Description " +
                                 "FROM dbo.Groups " +
                                 "WHERE (GroupSid = @groupSid)";
            SqlCommand command = new SqlCommand(queryString, dbConnection.Connection);
            // The key is sent as a parameter, not concatenated into the SQL text.
            command.Parameters.AddWithValue("@groupSid", groupSidByDomAndSid);

            SqlDataReader reader = command.ExecuteReader();
            // Only whether a first row exists matters; the selected columns are not read.
            if (reader.Read())
            {
                retVal = true;
            }
            else if (writeToConsole)
            {
                Console.WriteLine("Group in OU but not in database, " + domainName + "\\" +
                                  samName + " -- SID = " + groupSid + "\n");
            }

            // The connection is closed on the normal path only; an exception from the query skips
            // this line.
            dbConnection.Close();
            return retVal;
        }
        static private void InOUNotInDB(string ouPath)
        {
            string rootPath = "LDAP://" + ouPath;
            System.DirectoryServices.DirectoryEntry root = new System.DirectoryServices.DirectoryEntry(rootPath);

            string filter = "(objectClass=group)";
            System.DirectoryServices.DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(root, filter);
            System.DirectoryServices.SearchResultCollection results = null;

            results = search.FindAll();

            foreach (System.DirectoryServices.SearchResult result in results)
            {

                byte[] objectSid = (byte[])result.GetDirectoryEntry().Properties["objectSid"][0];
                string sidText = UnsafeUtilities.GetTextualSid(objectSid);
                // Passing true makes IsGroupInDB print each group that is missing; the returned
                // value is ignored, and nothing is added to the database.
                IsGroupInDB(sidText, true);

            }
            results.Dispose();
            search.Dispose();
            root.Dispose();
        }
        #endregion
    }
}
