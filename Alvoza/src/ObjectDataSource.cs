/*
 * Builds sorted DataSet lists of directory objects (users, groups, public folders, contacts) that
 * can be added to a target group. Each public list method first resolves the target by building a
 * Group from the optionally prefixed name, then picks the domains or OUs to search. It then turns
 * the escaped search text into a wildcard LDAP filter and runs a DirectorySearcher per location.
 * Hits whose distinguished name matches a configured exclusion OU are dropped. The remaining rows
 * are sorted by Domain then Name. EntryIsExcluded and EscapeLdapFilterValue are the shared helpers
 * every list method relies on.
 */
using System;
using System.DirectoryServices;
using System.Collections.Specialized;
using System.Data;
using System.Runtime.InteropServices;

namespace Alvoza
{
    /// <summary>
    /// Stateless apart from what each call builds locally, so instances can be created freely; all
    /// list methods return null rather than an empty DataSet when the search value is null or the
    /// target group cannot be resolved.
    /// </summary>
    public class ObjectDataSource
    {
        public ObjectDataSource()
        {
        }

        /// <summary>
        /// Returns true when any exclusion string occurs anywhere in the entry's distinguishedName,
        /// compared case-insensitively by upper-casing both sides. For example, DN
        /// "CN=Bob,OU=Temp,DC=x" with exclusion "ou=temp" matches. An empty collection excludes
        /// nothing, while an empty string in the collection matches every DN.
        /// </summary>
        public static bool EntryIsExcluded(DirectoryEntry currentEntry, StringCollection searchExclusionOUs)
        {
            // Reads the first value of distinguishedName, so the entry must expose that attribute;
            // indexing an empty property collection throws rather than returning false.
            string dn =
                (string)currentEntry.Properties["distinguishedName"][0];
            foreach (string exclude in searchExclusionOUs)
            {
                if (dn.ToUpper().Contains(exclude.ToUpper()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Escapes the characters that would otherwise change the structure of an LDAP filter,
        /// leaving "*" untouched so callers can still add wildcards. Null passes through as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            // Backslash must be replaced first; doing it later would re-escape the backslashes
            // inserted for the other characters. Example: "a(b\c" becomes "a\28b\5cc".
            return value.Replace("\\", "\\5c")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }

        /// <summary>
        /// Lists users matching searchValue by name, sAMAccountName or displayName, as rows of
        /// Name, SAMName and Domain. A search value written as "DOMAIN\text" restricts the search
        /// to that domain. Otherwise an SGGlobal target searches only its own domain and any other
        /// target searches all configured domains.
        /// </summary>
        public DataSet GetUserListForAddition(string userName,
            string userDomain, string prefix,
            string groupName, string groupDomain, string searchValue)
        {
            if (searchValue == null)
                return null;

            string decodedGroupName = groupName;
            // The prefix, when given, is prepended to groupName to form the name the Group is
            // looked up by.
            if (prefix != null)
                decodedGroupName = prefix + groupName;

            Group group = new Group(decodedGroupName, groupDomain, 
                userName, userDomain);

            // A Group whose Name is null means the target could not be resolved, so there is
            // nothing to add to.
            if (group.Name == null)
                return null;

            StringCollection domainsToSearch = null;
            string nameFilter = null;
            string mailFilter = "";
            // For a mail-enabled target, only users that have a mail attribute are returned.
            if (group.EmailEnabled)
            {
                mailFilter = "(mail=*)";
            }

            // Figure out what domain to filter depending on the 
            // user search string and the type of group we're
            // adding to
            if (searchValue.Contains("\\"))
            {
                domainsToSearch = new StringCollection();
                // Splitting with a count of 2 keeps everything after the first backslash as the
                // name. For example, "DOM\jo\x" yields domain "DOM" and name "jo\x", which is then
                // escaped to "jo\5cx".
                string[] parse = searchValue.Split("\\".ToCharArray(), 2);
                domainsToSearch.Add(parse[0]);
                nameFilter = EscapeLdapFilterValue(parse[1]);
            }
            else
            {
                if (group.Type == GroupType.SGGlobal)
                {
                    domainsToSearch = new StringCollection();
                    domainsToSearch.Add(groupDomain);
                }
                else
                {
                    domainsToSearch = Config.GetConfiguredDomains();
                }
                nameFilter = EscapeLdapFilterValue(searchValue);
            }

            DataTable listTable = new DataTable();
            listTable.Columns.Add(new DataColumn("Name", typeof(string)));
            listTable.Columns.Add(new DataColumn("SAMName", typeof(string)));
            listTable.Columns.Add(new DataColumn("Domain", typeof(string)));

            DataRow listRow;
            StringCollection searchExclusionOUsCollection = 
                Config.GetSearchExclusionOUs();

            // Each domain is searched separately, and rows record that domain's flat name so the
            // caller can qualify the account.
            for (int i = 0; i < domainsToSearch.Count; i++)
            {
                string currentFlatDomain = domainsToSearch[i];
                DirectoryEntry currentEntry =
                    Utilities.GetDirectoryEntryFromDomainFlatName(
                        currentFlatDomain);
                // Wraps the name in wildcards for a substring match, e.g. "smith" becomes
                // "*smith*". Both checks are idempotent, so on later loop iterations the already
                // wrapped filter is left unchanged, and a bare "*" stays "*".
                if (!nameFilter.StartsWith("*"))
                    nameFilter = "*" + nameFilter;

                if (!nameFilter.EndsWith("*"))
                    nameFilter = nameFilter + "*";

                // Matches user objects that are not computers (computer objects also carry the
                // user class), optionally mail-enabled, whose name, sAMAccountName or displayName
                // fits the wildcard pattern.
                string filter = 
                    "(&(objectClass=user)(!objectClass=computer)" + mailFilter +
                    "(|(name=" + nameFilter +
                    ")(sAMAccountName=" + nameFilter +
                    ")(displayName=" + nameFilter + ")))";

                DirectorySearcher deSearch =
                    new DirectorySearcher(currentEntry, filter);
                SearchResultCollection results = null;

                try
                {
                    results = deSearch.FindAll();
                }
                catch (COMException ex)
                {
                    // Every COM failure is logged with the domain name. Only the error code tested
                    // below lets the loop move on to the next domain; any other code is rethrown
                    // and aborts the whole listing.
                    ErrorLog.AddErrorLog(
                        "Exception on LDAP (Add Group) to " + currentFlatDomain,
                        ex.ToString());

                    // Server is not operational
                    if (-2147016646 == ex.ErrorCode)
                        continue;
                    else
                        throw ex;
                }

                foreach (SearchResult result in results)
                {
                    DirectoryEntry entry = result.GetDirectoryEntry();

                    // Compare entry should not exclude
                    if (false == EntryIsExcluded(
                        entry,
                        searchExclusionOUsCollection))
                    {
                        listRow = listTable.NewRow();
                        string foundSAM =
                            (string)entry.Properties["sAMAccountName"][0];

                        // The display name is looked up from the "DOMAIN\sam" account form instead
                        // of being read from the search result.
                        listRow[0] = Utilities.GetCommonNameFromAccountName(
                            currentFlatDomain + "\\" + foundSAM);
                        listRow[1] = foundSAM;
                        listRow[2] = currentFlatDomain;
                        listTable.Rows.Add(listRow);
                    }
                    entry.Dispose();
                }
                results.Dispose();
                deSearch.Dispose();
            }

            // Sorting through the DefaultView and ToTable yields a new table already ordered by
            // Domain then Name; that copy is the one put into the returned DataSet.
            DataView view = listTable.DefaultView;
            view.Sort = "Domain, Name ASC";
            DataTable sortedTable = view.ToTable();
            DataSet listDataSet = new DataSet();
            listDataSet.Tables.Add(sortedTable);

            return listDataSet;
        }

        /// <summary>
        /// Lists groups that may be nested into the target group, as rows of Name, SAMName, Domain,
        /// Type and two action labels (SetOwner, AddCoOwner). Domain selection follows the same
        /// rules as the user list. The allowed group types come from the target's GroupType.
        /// </summary>
        public DataSet GetGroupListForAddition(string userName,
            string userDomain, string prefix,
            string groupName, string groupDomain, string searchValue)
        {
            if (searchValue == null)
                return null;

            string decodedGroupName = groupName;
            if (prefix != null)
                decodedGroupName = prefix + groupName;

            Group group = new Group(decodedGroupName, groupDomain,
                userName, userDomain);

            if (group.Name == null)
                return null;

            StringCollection searchExclusionOUsCollection =
                Config.GetSearchExclusionOUs();
            StringCollection domainsToSearch = null;
            string nameFilter = null;
            // SGBuiltIn is excluded from every filter built below.
            int sgBuiltIn = (int)GroupType.SGBuiltIn;

            // Figure out what domain to filter depending on the 
            // group search string and the type of group we're
            // adding to
            if (searchValue.Contains("\\"))
            {
                domainsToSearch = new StringCollection();
                string[] parse = searchValue.Split("\\".ToCharArray(), 2);
                domainsToSearch.Add(parse[0]);
                nameFilter = EscapeLdapFilterValue(parse[1]);
            }
            else
            {
                if (group.Type == GroupType.SGGlobal)
                {
                    domainsToSearch = new StringCollection();
                    domainsToSearch.Add(groupDomain);
                }
                else
                {
                    domainsToSearch = Config.GetConfiguredDomains();
                }
                nameFilter = EscapeLdapFilterValue(searchValue);
            }

            DataTable listTable = new DataTable();
            listTable.Columns.Add(new DataColumn("Name", typeof(string)));
            listTable.Columns.Add(new DataColumn("SAMName", typeof(string)));
            listTable.Columns.Add(new DataColumn("Domain", typeof(string)));
            listTable.Columns.Add(new DataColumn("Type", typeof(string)));
            listTable.Columns.Add(new DataColumn("SetOwner", typeof(string)));
            listTable.Columns.Add(new DataColumn("AddCoOwner", typeof(string)));


            DataRow listRow;
            for (int i = 0; i < domainsToSearch.Count; i++)
            {
                string currentFlatDomain = domainsToSearch[i];

                DirectoryEntry currentEntry =
                    Utilities.GetDirectoryEntryFromDomainFlatName(currentFlatDomain);
                // Same idempotent wildcard wrapping as in the user search: applied on the first
                // domain, a no-op afterwards.
                if (!nameFilter.StartsWith("*"))
                    nameFilter = "*" + nameFilter;

                if (!nameFilter.EndsWith("*"))
                    nameFilter = nameFilter + "*";

                string filter = null;

                // For a distribution-list target, candidates are groups whose groupType equals one
                // of the three DL values, or any group with a mail attribute, so mail-enabled
                // security groups qualify as well.
                if (group.Type == GroupType.DLDomainLocal ||
                    group.Type == GroupType.DLGlobal ||
                    group.Type == GroupType.DLUniversal)
                {
                    int dlDomainOnly = (int)GroupType.DLDomainLocal;
                    int dlGlobalOnly = (int)GroupType.DLGlobal;
                    int dlUniversalOnly = (int)GroupType.DLUniversal;

                    filter = "(&(objectClass=group)(objectCategory=group)" +
                        "(!groupType=" + sgBuiltIn.ToString() +
                        ")(|(groupType=" + dlDomainOnly.ToString() +
                        ")(groupType=" + dlGlobalOnly.ToString() +
                        ")(groupType=" + dlUniversalOnly.ToString() +
                        ")(mail=*))" +
                        "(|(name=" + nameFilter +
                        ")(sAMAccountName=" + nameFilter +
                        ")(displayName=" + nameFilter + ")))";
                }
                else if (group.Type == GroupType.SGBuiltIn ||
                    group.Type == GroupType.SGDomainLocal)
                {
                    // When searching the target group's own domain, the sgDomainLocal value used in the
                    // other branch is not excluded.
                    if (currentFlatDomain.Equals(
                        groupDomain,
                        StringComparison.InvariantCultureIgnoreCase))
                    {
                        int dlDomainOnly = (int)GroupType.DLDomainLocal;
                        int dlGlobalOnly = (int)GroupType.DLGlobal;
                        int dlUniversalOnly = (int)GroupType.DLUniversal;

                        filter = "(&(objectClass=group)(objectCategory=group)" +
                        "(!groupType=" + sgBuiltIn.ToString() +
                        ")(!groupType=" + dlDomainOnly.ToString() +
                        ")(!groupType=" + dlGlobalOnly.ToString() +
                        ")(!groupType=" + dlUniversalOnly.ToString() +
                        ")(|(name=" + nameFilter +
                        ")(sAMAccountName=" + nameFilter +
                        ")(displayName=" + nameFilter + ")))";
                    }
                    else
                    {
                        int sgDomainLocal = (int)GroupType.SGDomainLocal;
                        int dlDomainOnly = (int)GroupType.DLDomainLocal;
                        int dlGlobalOnly = (int)GroupType.DLGlobal;
                        int dlUniversalOnly = (int)GroupType.DLUniversal;

                        filter = "(&(objectClass=group)(objectCategory=group)" +
                    "(!groupType=" + sgBuiltIn.ToString() +
                    ")(!groupType=" + sgDomainLocal.ToString() +
                    ")(!groupType=" + dlDomainOnly.ToString() +
                    ")(!groupType=" + dlGlobalOnly.ToString() +
                    ")(!groupType=" + dlUniversalOnly.ToString() +
                    ")(|(name=" + nameFilter +
                    ")(sAMAccountName=" + nameFilter +
                    ")(displayName=" + nameFilter + ")))";
                    }
                }
                else if (group.Type == GroupType.SGGlobal)
                {
                    int sgGlobal = (int)GroupType.SGGlobal;
                    filter = "(&(objectClass=group)(objectCategory=group)" +
                        "(!groupType=" + sgBuiltIn.ToString() +
                        ")(groupType=" + sgGlobal.ToString() +
                        ")(|(name=" + nameFilter +
                        ")(sAMAccountName=" + nameFilter +
                        ")(displayName=" + nameFilter + ")))";
                }
                else if (group.Type == GroupType.SGUniversal)
                {
                    int sgDomainLocal = (int)GroupType.SGDomainLocal;
                    int dlDomainOnly = (int)GroupType.DLDomainLocal;
                    int dlGlobalOnly = (int)GroupType.DLGlobal;
                    int dlUniversalOnly = (int)GroupType.DLUniversal;

                    filter = "(&(objectClass=group)(objectCategory=group)" +
                    "(!groupType=" + sgBuiltIn.ToString() +
                    ")(!groupType=" + sgDomainLocal.ToString() +
                    ")(!groupType=" + dlGlobalOnly.ToString() +
                    ")(!groupType=" + dlDomainOnly.ToString() +
                    ")(!groupType=" + dlUniversalOnly.ToString() +
                    ")(|(name=" + nameFilter +
                    ")(sAMAccountName=" + nameFilter +
                    ")(displayName=" + nameFilter + ")))";
                }

                DirectorySearcher deSearch =
                    new DirectorySearcher(currentEntry, filter);
                SearchResultCollection results = null;
                try
                {
                    results = deSearch.FindAll();
                }
                catch (COMException ex)
                {
                    // Logged and handled like the user search: the tolerated error code skips this
                    // domain, while any other COM error is rethrown.
                    ErrorLog.AddErrorLog(
                        "Exception on LDAP (Add User) to " + currentFlatDomain,
                        ex.ToString());

                    // Server is not operational
                    if (-2147016646 == ex.ErrorCode)
                        continue;
                    else
                        throw ex;
                }

                foreach (SearchResult result in results)
                {
                    DirectoryEntry entry = result.GetDirectoryEntry();
                    // The sAMAccountName is read before the self-check so the target group itself
                    // can be recognised in its own domain.
                    string foundSAM = (string)entry.Properties["sAMAccountName"][0];
                    // If this is the same group as the group we're adding something to,
                    // we don't want to return that as a candidate.
                    if (group.Domain.Equals(currentFlatDomain, StringComparison.InvariantCultureIgnoreCase) &&
                        group.SamName.Equals(foundSAM, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    // Compare entry should not exclude
                    if (false ==
                        EntryIsExcluded(entry, searchExclusionOUsCollection))
                    {
                        // Name and sAMAccountName are copied straight from the directory entry
                        // here, unlike the user list, which resolves a common name.
                        listRow = listTable.NewRow();
                        listRow[0] = entry.Properties["name"][0];
                        listRow[1] = entry.Properties["sAMAccountName"][0];
                        listRow[2] = currentFlatDomain;
                        // The raw groupType value decides the Type column and whether the owner
                        // and co-owner action labels are filled.
                        GroupType foundType = (GroupType)entry.Properties["groupType"][0];
                        // Distribution lists get empty action labels. Every other type found is
                        // shown as "Security Group" with both action labels.
                        if (GroupType.DLDomainLocal == foundType ||
                            GroupType.DLGlobal == foundType ||
                            GroupType.DLUniversal == foundType)
                        {
                            listRow[3] = "Distribution List";
                            listRow[4] = "";
                            listRow[5] = "";
                        }
                        else if (GroupType.SGBuiltIn == foundType ||
                                 GroupType.SGDomainLocal == foundType)
                        {
                            listRow[3] = "Security Group";
                            listRow[4] = "Set as owner";
                            listRow[5] = "Add as co-owner";
                        }
                        else
                        {
                            listRow[3] = "Security Group";
                            listRow[4] = "Set as owner";
                            listRow[5] = "Add as co-owner";
                        }

                        listTable.Rows.Add(listRow);
                    }
                }
                results.Dispose();
            }

            DataView view = listTable.DefaultView;
            view.Sort = "Domain, Name ASC";
            DataTable sortedTable = view.ToTable();
            DataSet listDataSet = new DataSet();
            listDataSet.Tables.Add(sortedTable);

            return listDataSet;
        }

        /// <summary>
        /// Lists public folders whose displayName matches searchValue, as rows of Name, DN and
        /// Domain. Only a distribution-list target accepts them; any other target type returns
        /// null. Only the target's own domain is searched.
        /// </summary>
        public DataSet GetPublicFolderListForAddition(string userName,
            string userDomain, string prefix,
            string groupName, string groupDomain, string searchValue)
        {
            if (searchValue == null)
                return null;

            string decodedGroupName = groupName;
            if (prefix != null)
                decodedGroupName = prefix + groupName;

            Group group = new Group(decodedGroupName, groupDomain,
                userName, userDomain);
            if (group.Name == null)
                return null;

            if (GroupType.DLDomainLocal != group.Type &&
                GroupType.DLGlobal != group.Type &&
                GroupType.DLUniversal != group.Type)
            {
                return null;
            }

            string nameFilter = null;

            // The whole search value is used as the name; no "DOMAIN\" parsing is done here, and
            // the backslash is escaped like any other character.
            nameFilter = EscapeLdapFilterValue(searchValue);

            StringCollection searchExclusionOUsCollection =
                Config.GetSearchExclusionOUs();

            DataTable listTable = new DataTable();
            listTable.Columns.Add(new DataColumn("Name", typeof(string)));
            listTable.Columns.Add(new DataColumn("DN", typeof(string)));
            listTable.Columns.Add(new DataColumn("Domain", typeof(string)));

            if (!nameFilter.StartsWith("*"))
                nameFilter = "*" + nameFilter;

            if (!nameFilter.EndsWith("*"))
                nameFilter = nameFilter + "*";

            DataRow listRow;
         
            // Public folders are matched on displayName only.
            string filter = "(&(objectClass=publicFolder)(displayName=" +
                nameFilter + "))";

            DirectoryEntry currentEntry =
                Utilities.GetDirectoryEntryFromDomainFlatName(
                    groupDomain);
            DirectorySearcher deSearch = new DirectorySearcher(currentEntry, filter);
            SearchResultCollection results = null;
            try
            {
                results = deSearch.FindAll();
            }
            catch (COMException ex)
            {
                ErrorLog.AddErrorLog(
                    "Exception on LDAP (Get Public Folder List) to " + groupDomain,
                    ex.ToString());
                // Server is not operational
                if (-2147016646 != ex.ErrorCode)
                    throw ex;
            }

            if (results != null)
            {
                foreach (SearchResult result in results)
                {
                    DirectoryEntry entry = result.GetDirectoryEntry();
                    // Compare entry should not exclude
                    if (false ==
                        EntryIsExcluded(entry, searchExclusionOUsCollection))
                    {
                        listRow = listTable.NewRow();
                        // Domain is always groupDomain because that is the only domain searched.
                        listRow[0] = entry.Properties["displayName"][0];
                        listRow[1] = entry.Properties["distinguishedName"][0];
                        listRow[2] = groupDomain;

                        listTable.Rows.Add(listRow);
                    }
                }
                results.Dispose();
            }
            deSearch.Dispose();

            DataView view = listTable.DefaultView;
            view.Sort = "Domain, Name ASC";
            DataTable sortedTable = view.ToTable();
            DataSet listDataSet = new DataSet();
            listDataSet.Tables.Add(sortedTable);

            return listDataSet;
        }

        /// <summary>
        /// Lists contacts whose displayName matches searchValue, as rows of Name, DN and Domain,
        /// searched under each OU from Config.GetOUsForContactSearches. Like public folders,
        /// contacts are offered only to distribution-list targets; other target types return null.
        /// </summary>
        public DataSet GetContactListForAddition(
            string userName,
            string userDomain, string prefix,
            string groupName, string groupDomain, string searchValue)
        {
            if (searchValue == null)
                return null;

            string decodedGroupName = groupName;
            if (prefix != null)
                decodedGroupName = prefix + groupName;

            Group group = new Group(decodedGroupName, groupDomain,
                userName, userDomain);

            if (group.Name == null)
                return null;

            if (GroupType.DLDomainLocal != group.Type &&
                GroupType.DLGlobal != group.Type &&
                GroupType.DLUniversal != group.Type)
            {
                return null;
            }

            StringCollection searchExclusionOUsCollection =
                Config.GetSearchExclusionOUs();
            string nameFilter = null;

            nameFilter = EscapeLdapFilterValue(searchValue);

            DataTable listTable = new DataTable();
            listTable.Columns.Add(new DataColumn("Name", typeof(string)));
            listTable.Columns.Add(new DataColumn("DN", typeof(string)));
            listTable.Columns.Add(new DataColumn("Domain", typeof(string)));

            if (!nameFilter.StartsWith("*"))
                nameFilter = "*" + nameFilter;

            if (!nameFilter.EndsWith("*"))
                nameFilter = nameFilter + "*";

            DataRow listRow;

            string filter = "(&(objectClass=contact)(displayName=" +
                nameFilter + "))";

            // With no configured contact OUs the loop does not run and an empty table is returned.
            StringCollection contactOUs =
                Config.GetOUsForContactSearches();
            for (int i = 0; i < contactOUs.Count; i++)
            {
                DirectoryEntry currentEntry =
                    new DirectoryEntry("LDAP://" + contactOUs[i]);
                string distinguishedName = null;
                string distinguishedNameAsFlatDomain = null;
                try
                {
                    // Reading distinguishedName is the first access to the entry, so a bad OU path
                    // surfaces here. That failure is logged and the OU skipped, so the other OUs
                    // are still searched.
                    distinguishedName = (string)
                        currentEntry.Properties["distinguishedName"][0];
                    // The flat domain is derived from the OU's own distinguished name. Every
                    // contact found under this OU is labelled with it, whatever its own DN says.
                    distinguishedNameAsFlatDomain = 
                        Utilities.GetFlatDomainNameFromFQDN(
                        distinguishedName);
                }
                catch (System.Exception ex)
                {
                    ErrorLog.AddErrorLog("GetContactListForAddition Exception 1",
                    "GetContactListForAddition Exception - " +
                    contactOUs[i] + "\n" + ex.ToString());
                    continue;
                }

                DirectorySearcher deSearch = null;
                try
                {
                    // Construction failures are caught as any Exception and skip the OU, unlike
                    // FindAll below, which only tolerates one COM error code.
                    deSearch =
                        new DirectorySearcher(currentEntry, filter);
                }
                catch (System.Exception ex)
                {
                    ErrorLog.AddErrorLog("GetContactListForAddition Exception 2",
                    "GetContactListForAddition Exception - " +
                    contactOUs[i] + "\n" + ex.ToString());
                    continue;
                }
                SearchResultCollection results = null;
                try
                {
                    results = deSearch.FindAll();
                }
                catch (COMException ex)
                {
                    ErrorLog.AddErrorLog(
                        "Exception on LDAP (Get Contact List) to " + contactOUs[i],
                        ex.ToString());
                    // Server is not operational
                    if (-2147016646 != ex.ErrorCode)
                        throw ex;
                    continue;
                }

                foreach (SearchResult result in results)
                {
                    DirectoryEntry entry = result.GetDirectoryEntry();
                    // Compare entry should not exclude
                    if (false ==
                        EntryIsExcluded(entry, searchExclusionOUsCollection))
                    {
                        listRow = listTable.NewRow();
                        listRow[0] = entry.Properties["displayName"][0];
                        // The contact's own DN is stored so the caller can identify the exact
                        // object, since display names need not be unique.
                        listRow[1] = (string)entry.Properties["distinguishedName"][0];
                        listRow[2] = distinguishedNameAsFlatDomain;

                        listTable.Rows.Add(listRow);
                    }
                    entry.Dispose();
                }
                results.Dispose();
            }

            // Contacts from all OUs are merged and sorted by Domain then Name, the same as the
            // other list methods.
            DataView view = listTable.DefaultView;
            view.Sort = "Domain, Name ASC";
            DataTable sortedTable = view.ToTable();
            DataSet listDataSet = new DataSet();
            listDataSet.Tables.Add(sortedTable);

            return listDataSet;
        }
    }
}
