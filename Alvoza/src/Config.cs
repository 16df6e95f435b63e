/*
 * Reads and writes the portal's configuration in SQL Server. Per-domain rows in dbo.DomainConfig
 * hold the domain list, email suffix, OUs for new groups, flags and group limits, and a single
 * global row with Id 1 sits in dbo.Config. Each method opens its own GMPDBConnection, runs one
 * command and closes it, so no connection is held between calls. GetGlobalConfig is the only
 * reader of the global row: the single-value getters call it and keep one out value, and
 * SetGlobalConfig calls it first to choose between UPDATE and INSERT. The page title and a
 * registry-driven SAMName switch are cached in ASP.NET application state, so those two methods
 * need a current HttpContext.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Collections.Specialized;
using System.Security.Principal;

using Microsoft.Win32;

namespace Alvoza
{
    /// <summary>
    /// This class provides configuration management for the group management portal.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Function to get the configured domain list from the database.
        /// </summary>
        public static StringCollection GetConfiguredDomains()
        {
            SqlDataReader sqlReader = null;
            StringCollection configuredDomain = new StringCollection();

            if (configuredDomain != null)
            {
                // The query has no ORDER BY, so names come back in whatever order the server
                // returns them.
                GMPDBConnection conn = new GMPDBConnection("GetConfiguredDomains");

                // Build the SQL command
                string command = "SELECT DomainName FROM dbo.DomainConfig";

                // Execute the SQL command
                SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
                sqlReader = sqlComm.ExecuteReader();

                while (sqlReader.Read())
                {
                    // Each row adds one name and duplicates are kept. A NULL DomainName would make
                    // GetString throw.
                    configuredDomain.Add(sqlReader.GetString(0));
                }

                // Close the connection
                conn.Close();
            }

            return configuredDomain;
        }

        /// <summary>
        /// Function to check if the specified domain is configured.
        /// </summary>
        /// <param name="domain">Domain to check domain for</param>
        public static bool IsConfiguredDomain(string domain)
        {
            // Every call runs the full domain query again. StringCollection.Contains is an exact,
            // case-sensitive comparison, so "corp" does not match a stored "CORP".
            StringCollection configuredDomains = GetConfiguredDomains();

            if (configuredDomains.Contains(domain))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Function to check the domain name input.
        /// </summary>
        /// <param name="domain">Domain name to be checked.</param>
        public static bool CheckForGoodDomainName(string domain)
        {
            bool goodDomain;

            // Any exception thrown in this block turns into false instead of escaping. Examples
            // are a null domain failing at ToUpper, or an entry with no name value failing at
            // index 0.
            try
            {
                // Get a directory entry object for the supplied domain
                DirectoryEntry domainDE = Utilities.GetDirectoryEntryFromDomainFlatName(
                    domain.ToUpper());

                string domainPath = (string)domainDE.Properties["name"][0];
                domainDE.Dispose();

                // True therefore means the uppercased flat name resolved to a directory entry
                // whose first name value is non-null.
                if (domainPath != null)
                {
                    goodDomain = true;
                }
                else
                {
                    goodDomain = false;
                }
            }
            catch
            {
                goodDomain = false;
            }

            return goodDomain;
        }

        /// <summary>
        /// Function to get the email suffix for a configured domain.
        /// </summary>
        /// <param name="domain">Domain for which to get the email suffix info.</param>
        /// <returns>Email suffix for the specified domain.</returns>
        public static string GetEmailSuffix(string domain)
        {
            string email = null;
            SqlDataReader sqlReader = null;

            GMPDBConnection conn = new GMPDBConnection("GetEmailSuffix");

            // Build the SQL command
            string command = "SELECT EmailSuffix FROM dbo.DomainConfig WHERE (DomainName = " +
                "@DomainName)";

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@DomainName", domain);
            sqlReader = sqlComm.ExecuteReader();

            // Only the first matching row is used.
            if (sqlReader.Read())
            {
                // With no row for the domain, email stays null and the method returns just "@". A
                // stored suffix of example.com gives "@example.com".
                email = sqlReader.GetString(0);
            }

            // Close the connection
            conn.Close();

            // Concatenate @ with the emailSuffix
            return (@"@" + email);
        }
        /// <summary>
        /// This function gets the email address of the account the portal runs under.
        /// </summary>
        /// <returns>Email address of the current Windows account.</returns>
        public static string GetServiceAccountEmail()
        {
            // Get the current Windws user account
            WindowsIdentity groupOwner = WindowsIdentity.GetCurrent();

            return Utilities.GetObjectEmail(groupOwner.Name);
        }

        /// <summary>
        /// Gets the global configuration from the database. This should have been configured
        /// during portal configuration.
        /// </summary>
        /// 
        public static bool GetGlobalConfig(out string exchServer,
            out MembershipEditMode groupEditMode,
            out CoOwnerRights coOwnerRights, out bool allowMembersToRemove,
            out bool showDeliveryReport, out DeliveryReport deliveryReport,
            out ExchangeVersion exchVer, out bool noGroupsAsMembers,
            out bool dontShowOptionToDisallowRequests,
            out string contactSearchOUs, out string exclusionSearchOUs, 
            out bool removeIllegalEmailCharacters,
            out string title, out bool showOutlookModify,
            out bool defaultOutlookModifyChecked, out bool dontShowChangeMembershipChoice)
        {
            // Every out value gets its default first. Callers receive these values when there is
            // no row with Id 1, or when one of the later, guarded columns cannot be read.
            exchServer = null;
            groupEditMode = MembershipEditMode.OwnerApprovalRequired;
            coOwnerRights = CoOwnerRights.CoOwnersEditMembershipOnly;
            allowMembersToRemove = true;
            showDeliveryReport = false;
            deliveryReport = DeliveryReport.ToOriginator;
            // fRetVal becomes true only after the row has been read. Callers use it to tell a
            // stored configuration apart from the defaults above.
            bool fRetVal = false;
            exchVer = ExchangeVersion.Exch2003;
            noGroupsAsMembers = false;
            dontShowOptionToDisallowRequests = false;
            contactSearchOUs = null;
            exclusionSearchOUs = null;
            removeIllegalEmailCharacters = true;
            title = null;
            showOutlookModify = false;
            defaultOutlookModifyChecked = false;
            dontShowChangeMembershipChoice = false;

            GMPDBConnection conn = new GMPDBConnection("GetGlobalConfig");

            // Build the SQL command
            string command = "SELECT MailServer, EditMode, CoOwnerRights, Flags, " +
                "ShowDeliveryReport, DeliveryReport, ExchVersion, Additional, ContactSearchOUs, " +
                "ExclusionSearchOUs, RemoveIllegalEmailChars, Title, AllowOutlookModify, DefaultOutlookModifyValue, DontShowChangeMembershipChoice " +
                "FROM dbo.Config " +
                "WHERE (Id = 1)";

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            // Columns are read by position, so the SELECT list order must match the indexes 0 to
            // 14 used below.
            SqlDataReader sqlReader = sqlComm.ExecuteReader();

            if (sqlReader.Read())
            {
                // Columns 0 to 7 are read without a guard, so a NULL or wrongly typed value in any
                // of them throws out of this method.
                exchServer = sqlReader.GetString(0);

                groupEditMode = (MembershipEditMode)(sqlReader.GetInt32(1));
                coOwnerRights = (CoOwnerRights)(sqlReader.GetInt32(2));
                // Only the AllowMembersToRemove bit of Flags is tested. When that bit is clear,
                // the default of true becomes false.
                if (0 == (sqlReader.GetInt32(3) & (int)GroupFlags.AllowMembersToRemove))
                {
                    allowMembersToRemove = false;
                }
                showDeliveryReport = sqlReader.GetBoolean(4);
                deliveryReport = (DeliveryReport)(sqlReader.GetInt32(5));
                fRetVal = true;

                exchVer = ExchangeVersion.Exch2003;
                // Only a stored value equal to Exch2007, which is 2, gives Exch2007. A 1 or any
                // other number is treated as Exch2003.
                if ((int)ExchangeVersion.Exch2007 == (sqlReader.GetInt32(6)))
                {
                    exchVer = ExchangeVersion.Exch2007;
                }

                // Additional is a 64-bit bitmask, and each option is on only when all bits of its
                // flag are set. If the column holds exactly the NO_GROUPS_AS_MEMBERS_BIT value,
                // noGroupsAsMembers becomes true and dontShowOptionToDisallowRequests stays false.
                long additional = (int)GlobalAdditionalFlags.NO_GROUPS_AS_MEMBERS_BIT;
                if (additional == (sqlReader.GetInt64(7) & additional))
                {
                    noGroupsAsMembers = true;
                }

                additional = (int)GlobalAdditionalFlags.DONT_SHOW_OPTION_TO_DISALLOW_REQUESTS_BIT;
                if (additional == (sqlReader.GetInt64(7) & additional))
                {
                    dontShowOptionToDisallowRequests = true;
                }

                // From column 8 on, reads sit in try blocks, so a NULL or mismatched value leaves
                // that output at its default without failing the read. Columns 8 to 10 share one
                // block: a NULL in column 8 also leaves exclusionSearchOUs null and
                // removeIllegalEmailCharacters true.
                try
                {
                    contactSearchOUs = sqlReader.GetString(8);
                    exclusionSearchOUs = sqlReader.GetString(9);
                    removeIllegalEmailCharacters = true;
                    // Only a stored 1 keeps character removal on. A 0 or any other number turns it
                    // off.
                    if (1 != sqlReader.GetInt32(10))
                    {
                        removeIllegalEmailCharacters = false;
                    }
                }
                catch { }

                try
                {
                    title = sqlReader.GetString(11);
                }
                catch { }

                try
                {
                    // Any non-zero value counts as on, both here and for the two settings that
                    // follow.
                    int value = sqlReader.GetInt32(12);
                    if (value != 0)
                    {
                        showOutlookModify = true;
                    }
                }
                catch { }

                try
                {
                    int value = sqlReader.GetInt32(13);
                    if (value != 0)
                    {
                        defaultOutlookModifyChecked = true;
                    }
                }
                catch { }

                try
                {
                    int value = sqlReader.GetInt32(14);
                    if (value != 0)
                    {
                        dontShowChangeMembershipChoice = true;
                    }
                }
                catch { }
            }

            // Close the connection
            conn.Close();

            return fRetVal;
        }

        /// <summary>
        /// Gets the mail server from the database. This should have been configured
        /// during portal configuration.
        /// </summary>
        /// 
        public static string GetExchangeServer()
        {
            string exchServer = null;
            MembershipEditMode groupEditMode;
            CoOwnerRights coOwnerRights;
            bool allowMembersToRemove = true;
            bool showDeliveryReport = false;
            DeliveryReport deliveryReport;
            ExchangeVersion exchVer = ExchangeVersion.Exch2003;
            bool noGroupsAsMembers = false;
            bool dontShowOptionToDisallowRequests = false;
            string contactSearchOUs = null;
            string exclusionSearchOUs = null;
            bool removeIllegalEmailCharacters;
            string title = null;
            bool showOutlookModify;
            bool defaultOutlookModifyChecked;
            bool dontShowChangeMembershipChoice;

            // The whole global row is queried just to get MailServer. The result is null when no
            // row with Id 1 exists.
            if (GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                out title, out showOutlookModify, 
                out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice))
            {
                return exchServer;
            }

            return null;
        }

        /// <summary>
        /// Gets the show delivery report setting from the database. This should have
        /// been configured during portal configuration.
        /// </summary>
        /// 
        public static bool GetShowDeliveryReport()
        {
            string exchServer;
            MembershipEditMode groupEditMode;
            CoOwnerRights coOwnerRights;
            bool allowMembersToRemove;
            bool showDeliveryReport;
            DeliveryReport deliveryReport;
            ExchangeVersion exchVer = ExchangeVersion.Exch2003;
            bool noGroupsAsMembers = false;
            bool dontShowOptionToDisallowRequests = false;
            string contactSearchOUs = null;
            string exclusionSearchOUs = null;
            bool removeIllegalEmailCharacters;
            string title = null;
            bool showOutlookModify;
            bool defaultOutlookModifyChecked;
            bool dontShowChangeMembershipChoice;

            // False both when the stored setting is off and when no global row exists.
            if (GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                out title, out showOutlookModify,
                out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice))
            {
                return showDeliveryReport;
            }

            return false;
        }

        /// <summary>
        /// Gets the Exchange version setting.
        /// </summary>
        public static ExchangeVersion GetExchangeVersion()
        {
            string exchServer;
            MembershipEditMode groupEditMode;
            CoOwnerRights coOwnerRights;
            bool allowMembersToRemove;
            bool showDeliveryReport;
            DeliveryReport deliveryReport;
            ExchangeVersion exchVer = ExchangeVersion.Exch2003;
            bool noGroupsAsMembers = false;
            bool dontShowOptionToDisallowRequests = false;
            string contactSearchOUs = null;
            string exclusionSearchOUs = null;
            bool removeIllegalEmailCharacters;
            string title = null;
            bool showOutlookModify;
            bool defaultOutlookModifyChecked;
            bool dontShowChangeMembershipChoice;

            // The success flag is ignored here. With no row, exchVer keeps the Exch2003 default
            // assigned inside GetGlobalConfig.
            GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                out title, out showOutlookModify,
                out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice);

            return exchVer;
        }

        /// <summary>
        /// Sets the global configuration. 
        /// </summary>
        /// <param name="exchServer">Exchange Server that should be used.</param>
        public static void SetGlobalConfig(string exchServer,
            MembershipEditMode groupEditMode,
            CoOwnerRights coOwnerRights, bool allowMembersToRemove, bool showDeliveryReport,
            DeliveryReport deliveryReport, ExchangeVersion exchVer,
            bool noGroupsAsMembers, bool dontShowOptionToDisallowRequests,
            string contactSearchOUs, string exclusionSearchOUs, bool removeIllegalEmailChars,
            string title, bool showOutlookModify, bool defaultOutlookModifyChecked,
            bool dontShowChangeMembershipChoice)
        {
            // Every column of the global row is overwritten on each call, so callers must pass the
            // full set of settings. None of the old values read below is carried over.
            GMPDBConnection conn = new GMPDBConnection("SetGlobalConfig");

            string old_exchServer;
            MembershipEditMode old_groupEditMode;
            CoOwnerRights old_coOwnerRights;
            bool old_allowMembersToRemove;
            bool old_showDeliveryReport;
            DeliveryReport old_deliveryReport;
            ExchangeVersion old_exchVer = ExchangeVersion.Exch2003;
            bool old_noGroupsAsMembers = false;
            bool old_dontShowOptionToDisallowRequests = false;
            long additional = 0;
            string old_contactSearchOUs = null;
            string old_exclusionSearchOUs = null;
            bool old_removeIllegalEmailCharacters;
            string old_title = null;
            bool old_showOutlookModify;
            bool old_defaultOutlookModifyChecked;
            bool old_dontShowChangeMembershipChoice;

            // Only the returned flag is used: it decides between updating row 1 and inserting it.
            // The old_ values themselves are discarded.
            bool exists = GetGlobalConfig(out old_exchServer, out old_groupEditMode,
                out old_coOwnerRights, out old_allowMembersToRemove,
                out old_showDeliveryReport, out old_deliveryReport,
                out old_exchVer, out old_noGroupsAsMembers,
                out old_dontShowOptionToDisallowRequests,
                out old_contactSearchOUs, out old_exclusionSearchOUs,
                out old_removeIllegalEmailCharacters,
                out old_title, out old_showOutlookModify, 
                out old_defaultOutlookModifyChecked, out old_dontShowChangeMembershipChoice);

            // Enums and booleans become integers that are written straight into the SQL text.
            // Booleans become 1 or 0, which is how GetGlobalConfig reads most of them back.
            int newEditMode = (int)groupEditMode;
            int newCoOwnerRights = (int)coOwnerRights;
            // Flags is written as 1 or 0 from this one option, so any other bits the column held
            // are replaced. GetGlobalConfig reads it back by masking with
            // GroupFlags.AllowMembersToRemove.
            int newAllowMembersToRemove = 0;
            if (true == allowMembersToRemove)
            {
                newAllowMembersToRemove = 1;
            }
            int newShowDeliveryReport = 0;
            if (true == showDeliveryReport)
            {
                newShowDeliveryReport = 1;
            }
            int newDeliveryReport = (int)deliveryReport;
            int newExchVer = (int)exchVer;

            // additional starts at 0 and is built only from these two options, so any other bits
            // in the stored Additional column are cleared on save. With both options on, it holds
            // both flag bits OR-ed together.
            if (true == noGroupsAsMembers)
            {
                additional |= (int)GlobalAdditionalFlags.NO_GROUPS_AS_MEMBERS_BIT;
            }
            else
            {
                // Clearing a bit of 0 changes nothing; this branch and the one below are no-ops in
                // the current flow.
                long mask = (int)GlobalAdditionalFlags.NO_GROUPS_AS_MEMBERS_BIT;
                additional &= ~mask;
            }

            if (true == dontShowOptionToDisallowRequests)
            {
                additional |= (int)GlobalAdditionalFlags.DONT_SHOW_OPTION_TO_DISALLOW_REQUESTS_BIT;
            }
            else
            {
                long mask = (int)GlobalAdditionalFlags.DONT_SHOW_OPTION_TO_DISALLOW_REQUESTS_BIT;
                additional &= ~mask;
            }

            int newRemoveIllegalEmailCharacters = 0;
            if (true == removeIllegalEmailChars)
            {
                newRemoveIllegalEmailCharacters = 1;
            }

            int newShowOutlookModify = 0;
            if (true == showOutlookModify)
            {
                newShowOutlookModify = 1;
            }

            int newDefaultOutlookModifyChecked = 0;
            if (true == defaultOutlookModifyChecked)
            {
                newDefaultOutlookModifyChecked = 1;
            }

            int newDontShowChangeMembershipChoice = 0;
            if (true == dontShowChangeMembershipChoice)
            {
                newDontShowChangeMembershipChoice = 1;
            }


            string command = null;

            // exists is true only when GetGlobalConfig found row 1. Otherwise the INSERT creates
            // the row with Id 1, the only row any method in this class reads.
            if (true == exists)
            {
                // Build the SQL command
                command = "UPDATE dbo.Config " +
                    "SET MailServer = @MailServer, " +
                        "EditMode = " + newEditMode.ToString() + ", " +
                        "CoOwnerRights = " + newCoOwnerRights.ToString() + ", " +
                        "Flags = " + newAllowMembersToRemove.ToString() + ", " +
                        "ShowDeliveryReport = " + newShowDeliveryReport.ToString() + ", " +
                        "DeliveryReport = " + newDeliveryReport.ToString() + ", " +
                        "ExchVersion = " + newExchVer.ToString() + ", " +
                        "Additional = " + additional.ToString() + ", " +
                        "ContactSearchOUs = @ContactSearchOUs, " +
                        "ExclusionSearchOUs = @ExclusionSearchOUs, " +
                        "RemoveIllegalEmailChars = " + newRemoveIllegalEmailCharacters.ToString() +
                        ", Title = @Title, " +
                        "AllowOutlookModify = " + newShowOutlookModify.ToString() + ", " +
                        "DefaultOutlookModifyValue = " + newDefaultOutlookModifyChecked.ToString() + ", " +
                        "DontShowChangeMembershipChoice = " + newDontShowChangeMembershipChoice.ToString() +
                    " WHERE (Id = 1)";
            }
            else
            {
                command = "INSERT dbo.Config (Id, " +
                        "MailServer, EditMode, CoOwnerRights, Flags, ShowDeliveryReport, " +
                        "DeliveryReport, ExchVersion, Additional, ContactSearchOUs, " +
                        "ExclusionSearchOUs, RemoveIllegalEmailChars, Title, AllowOutlookModify, " +
                        "DefaultOutlookModifyValue, DontShowChangeMembershipChoice) " +
                    "VALUES (1, @MailServer, " +
                        newEditMode.ToString() + ", " +
                        newCoOwnerRights.ToString() + ", " + newAllowMembersToRemove.ToString() +
                        ", " + newShowDeliveryReport.ToString() + ", " +
                        newDeliveryReport.ToString() + ", " + newExchVer.ToString() + ", " +
                        additional.ToString() + ", @ContactSearchOUs, " +
                        "@ExclusionSearchOUs, " + newRemoveIllegalEmailCharacters.ToString() +
                        ", @Title, " + newShowOutlookModify.ToString() + ", " + 
                        newDefaultOutlookModifyChecked.ToString() + ", " + 
                        newDontShowChangeMembershipChoice.ToString() + ");";
            }

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            // The four string columns go in as parameters, and a null argument is stored as an
            // empty string. An empty OU list then reads back as "" and yields no entries in
            // GetOUsForContactSearches or GetSearchExclusionOUs. An empty title reads back as "",
            // not null, so GetTitle does not fall back to its default.
            sqlComm.Parameters.AddWithValue("@MailServer", exchServer ?? "");
            sqlComm.Parameters.AddWithValue("@ContactSearchOUs", contactSearchOUs ?? "");
            sqlComm.Parameters.AddWithValue("@ExclusionSearchOUs", exclusionSearchOUs ?? "");
            sqlComm.Parameters.AddWithValue("@Title", title ?? "");
            // After the write, the title cache is rebuilt by a forced GetTitle call, so later
            // GetTitle(false) calls return the saved text. The cached SAMName switch is a separate
            // value and is not touched.
            sqlComm.ExecuteNonQuery();

            // Close the connection
            conn.Close();

            // Refresh the title in the cache.
            GetTitle(forceCacheUpdate: true);
        }

        public static string GetDBLocation()
        {
            // Delegates to UnsafeUtilities; nothing here reads the database or caches the result.
            return UnsafeUtilities.GetLocationOfDB();
        }

        /// <summary>
        /// Gets the appropriate OU for a specified domain for the specified group type.
        /// </summary>
        /// <param name="domain">Domain for which to get the OU</param>
        /// <param name="type">Type of group</param>
        public static string GetGroupOU(string domain, GroupType type)
        {
            string defaultOU = null;
            SqlDataReader sqlReader = null;

            GMPDBConnection conn = new GMPDBConnection("GetGroupOU");

            string command = null;

            // The three DL group types read DLOrgUnit, and every other GroupType value reads
            // SGOrgUnit.
            if (type == GroupType.DLDomainLocal || type == GroupType.DLGlobal ||
                type == GroupType.DLUniversal)
            {
                // Build the SQL command
                command = "SELECT DLOrgUnit FROM dbo.DomainConfig WHERE (DomainName = " +
                    "@DomainName)";
            }
            else
            {
                // Build the SQL command
                command = "SELECT SGOrgUnit FROM dbo.DomainConfig WHERE (DomainName = " +
                    "@DomainName)";
            }

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@DomainName", domain);
            sqlReader = sqlComm.ExecuteReader();

            // Returns null when the domain has no DomainConfig row. A NULL value in the chosen
            // column would make GetString throw.
            if (sqlReader.Read())
            {
                defaultOU = sqlReader.GetString(0);
            }

            // Close the connection
            conn.Close();

            return (defaultOU);
        }

        /// <summary>
        /// Gets the flags that have been configured for the specified domain
        /// </summary>
        public static int GetDomainFlags(string domain)
        {
            int flags = 0;

            GMPDBConnection conn = new GMPDBConnection("GetDomainFlags");

            string command = "SELECT Flags FROM dbo.DomainConfig WHERE (DomainName = " +
                "@DomainName)";

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@DomainName", domain);
            SqlDataReader sqlReader = sqlComm.ExecuteReader();

            // A domain with no row gives 0, the same result as a row whose Flags are all clear.
            if (sqlReader.Read())
            {
                flags = sqlReader.GetInt32(0);
            }

            // Close the connection
            conn.Close();

            return (flags);
        }

        private static int GetGroupMax(string domain, bool fDL)
        {
            int groupMax = 0;

            GMPDBConnection conn = new GMPDBConnection("GetGroupMax");

            string command = "SELECT ";
            if (fDL)
            {
                command += "DLMax ";
            }
            else
            {
                command += "SGMax ";
            }
            command += "FROM dbo.DomainConfig WHERE (DomainName = " +
                    "@DomainName)";

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@DomainName", domain);
            SqlDataReader sqlReader = sqlComm.ExecuteReader();

            if (sqlReader.Read())
            {
                groupMax = sqlReader.GetInt32(0);
            }

            // Close the connection
            conn.Close();

            return (groupMax);
        }

        /// <summary>
        /// DLMax for the domain, or 0 when the domain is not configured.
        /// </summary>
        public static int GetDLMax(string domain)
        {
            const bool fDL = true;
            return GetGroupMax(domain, fDL);
        }

        /// <summary>
        /// SGMax for the domain, or 0 when the domain is not configured.
        /// </summary>
        public static int GetSGMax(string domain)
        {
            const bool fDL = false;
            return GetGroupMax(domain, fDL);
        }

        /// <summary>
        /// Returns an empty collection when there is no global row, or when the stored list is null
        /// or empty.
        /// </summary>
        public static StringCollection GetOUsForContactSearches()
        {
            StringCollection returnList = new StringCollection();
            string exchServer;
            MembershipEditMode groupEditMode;
            CoOwnerRights coOwnerRights;
            bool allowMembersToRemove;
            bool showDeliveryReport;
            DeliveryReport deliveryReport;
            ExchangeVersion exchVer = ExchangeVersion.Exch2003;
            bool noGroupsAsMembers = false;
            bool dontShowOptionToDisallowRequests = false;
            string contactSearchOUs = null;
            string exclusionSearchOUs = null;
            bool removeIllegalEmailCharacters;
            string title = null;
            bool showOutlookModify;
            bool defaultOutlookModifyChecked;
            bool dontShowChangeMembershipChoice;

            if (GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                out title, out showOutlookModify,
                out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice))
            {
                if ((contactSearchOUs != null) && (!contactSearchOUs.Equals("")))
                {
                    // Entries are split on ';' and kept as stored, with no trimming and empty
                    // pieces kept. For example, "A;B;" gives three entries, the last of them
                    // empty.
                    string[] ouList = contactSearchOUs.Split(';');
                    for (int i = 0; i < ouList.Length; i++)
                    {
                        returnList.Add(ouList[i]);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Uses the same splitting as GetOUsForContactSearches, applied to the ExclusionSearchOUs
        /// column.
        /// </summary>
        public static StringCollection GetSearchExclusionOUs()
        {
            StringCollection returnList = new StringCollection();
            string exchServer;
            MembershipEditMode groupEditMode;
            CoOwnerRights coOwnerRights;
            bool allowMembersToRemove;
            bool showDeliveryReport;
            DeliveryReport deliveryReport;
            ExchangeVersion exchVer = ExchangeVersion.Exch2003;
            bool noGroupsAsMembers = false;
            bool dontShowOptionToDisallowRequests = false;
            string contactSearchOUs = null;
            string exclusionSearchOUs = null;
            bool removeIllegalEmailCharacters;
            string title = null;
            bool showOutlookModify;
            bool defaultOutlookModifyChecked;
            bool dontShowChangeMembershipChoice;

            if (GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                out title, out showOutlookModify,
                out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice))
            {
                if ((exclusionSearchOUs != null) && (!exclusionSearchOUs.Equals("")))
                {
                    string[] ouList = exclusionSearchOUs.Split(';');
                    for (int i = 0; i < ouList.Length; i++)
                    {
                        returnList.Add(ouList[i]);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Function to determine if when moving an object the name/SAMName must be changed.  If
        /// the target domain already has an object with an x500 SAMName (Not20Lett...) and we
        /// create an object with this same SAMName, the move will fail.  In this case we
        /// must change the SAMName of the object to move.  This allows the move to succeed.
        /// THIS IS A KLUDGE.
        /// </summary>
        public static bool ChangeSAMNameOnNameChange()
        {
            // The answer is cached application-wide as "YES" or "NO" under ChangeSAMName, so the
            // registry is read only on the first call. Later registry changes are not seen while
            // that cached value remains.
            string retString = (string)System.Web.HttpContext.Current.Application.Get(
                "ChangeSAMName");

            if (retString == null)
            {
                // OpenSubKey returns null when the key is absent. The GetValue call below then
                // throws, and the catch treats that case as "YES".
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Alvoza\SPM",
                    RegistryKeyPermissionCheck.ReadSubTree);

                try
                {
                    string hkEntry = (string)key.GetValue("NoSAMNameChange");
                    key.Close();
                    // Any string value named NoSAMNameChange, whatever its content, gives "NO" and
                    // so makes the method return false.
                    if (hkEntry == null)
                    {
                        // Registry key not found - OK to set SAMName
                        retString = "YES";
                    }
                    else
                    {
                        // Defer setting of SAMName
                        retString = "NO";
                    }
                }
                catch
                {
                    // Registry key not found - set to OK to set SAMName
                    retString = "YES";
                }

                System.Web.HttpContext.Current.Application.Set("ChangeSAMName",
                    retString);
            }

            if (retString.Equals("NO"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With forceCacheUpdate false, the cached MasterTitle is returned when present. Otherwise,
        /// or when forced, the title is read from the global row and cached again.
        /// </summary>
        public static string GetTitle(bool forceCacheUpdate)
        {
            string retValue = null;
            if (!forceCacheUpdate)
            {
                retValue = (string)System.Web.HttpContext.Current.Application.Get(
                    "MasterTitle");
            }

            if (retValue == null)
            {
                string exchServer;
                MembershipEditMode groupEditMode;
                CoOwnerRights coOwnerRights;
                bool allowMembersToRemove;
                bool showDeliveryReport;
                DeliveryReport deliveryReport;
                ExchangeVersion exchVer = ExchangeVersion.Exch2003;
                bool noGroupsAsMembers = false;
                bool dontShowOptionToDisallowRequests = false;
                string contactSearchOUs = null;
                string exclusionSearchOUs = null;
                bool removeIllegalEmailCharacters;
                string title = null;
                bool showOutlookModify;
                bool defaultOutlookModifyChecked;
                bool dontShowChangeMembershipChoice;

                GetGlobalConfig(out exchServer, out groupEditMode, out coOwnerRights,
                    out allowMembersToRemove, out showDeliveryReport, out deliveryReport,
                    out exchVer, out noGroupsAsMembers, out dontShowOptionToDisallowRequests,
                    out contactSearchOUs, out exclusionSearchOUs, out removeIllegalEmailCharacters,
                    out title, out showOutlookModify,
                    out defaultOutlookModifyChecked, out dontShowChangeMembershipChoice);

                // Only a null title, from no row or a NULL column, selects the built-in default.
                // An empty stored title is returned and cached as "".
                if (title == null)
                {
                    title = "Alvoza's Group Management Portal (Evaluation Only)";
                }
                retValue = title;
                // The default is cached too, so a missing row is not queried again until a forced
                // refresh.
                System.Web.HttpContext.Current.Application.Set(
                    "MasterTitle", retValue);
            }

            return retValue;
        }

        /// <summary>
        /// Exchange server versions supported by the portal.
        /// </summary>
        public enum ExchangeVersion
        {
            /// <summary>
            /// Stored as integers in the ExchVersion column. On read, any value other than 2 maps
            /// to Exch2003.
            /// </summary>
            Exch2003 = 1,
            Exch2007 = 2
        }
    }
}
