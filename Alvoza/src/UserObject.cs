namespace Alvoza
{
    #region Namespaces

    using System;
    using System.Collections.Specialized;
    using System.DirectoryServices;
    using System.DirectoryServices.Protocols;
    using System.Security.Principal;
    using System.Text;
    #endregion Namespaces

    /// <summary>Class for operations on User objects.</summary>
    public class UserObject
    {
        /// <summary>User name.</summary>
        private string _Name;

        /// <summary>Domain name.</summary>
        private string _Domain;

        /// <summary>Cache of SIDs.</summary>
        private StringCollection _TokenGroupsGlobalAndUniversal;

        /// <summary>Domain of the cache of SIDs.</summary>
        private string _ExpandedSIDsDomain;

        /// <summary>Cache of SIDs.</summary>
        private StringCollection _ExpandedSIDs;

        /// <summary>Cache of DNs.</summary>
        private StringCollection _ExpandedDNs;

        /// <summary>Cache of the DirectoryEntry object.</summary>
        private DirectoryEntry _Entry;

        /// <summary>Cache of the DN.</summary>
        private string _DN;

        /// <summary>Cache of the common name.</summary>
        private string _CommonName;

        /// <summary>Cache of the SID.</summary>
        private string _SID;

        /// <summary>Cache of the extended DN.</summary>
        private string _ExtendedDN;

        /// <summary>Initializes a new instance of the UserObject class.</summary>
        public UserObject()
        {
        }

        /// <summary>Initializes a new instance of the UserObject class.</summary>
        /// <param name="userName">The user name.</param>
        /// <param name="userDomain">The domain the user belongs to.</param>
        public UserObject(string userName, string userDomain)
        {
            this._Name = userName;
            this._Domain = userDomain;
        }

        /// <summary>Initializes a new instance of the UserObject class.</summary>
        /// <param name="userAccountName">The full account name of the user.</param>
        public UserObject(string userAccountName)
        {
            Utilities.ParseAccountName(userAccountName, out this._Name, out this._Domain);
        }

        #region Public
        /// <summary>Gets the user name.</summary>
        public string Name
        {
            get
            {
                return this._Name;
            }
        }

        /// <summary>Gets the distinguished name (DN) of this object.</summary>
        public string DN
        {
            get
            {
                if (this._DN != null)
                {
                    return this._DN;
                }

                // Resolved once and cached; later reads never query the directory again, even if
                // the account is renamed or moved.
                this._DN = Utilities.GetObjectDNFromSAMName(this._Name, this._Domain, "user");
                return this._DN;
            }
        }

        /// <summary>Gets the common name (CN) or the relative distinguished name (RDN) of this object.</summary>
        public string CommonName
        {
            get
            {
                if (this._CommonName == null)
                {
                    // The account is passed as "DOMAIN\name", the same form used for the SID
                    // lookup.
                    this._CommonName = Utilities.GetCommonNameFromAccountName(this._Domain + @"\" + this._Name);
                }

                return this._CommonName;
            }
        }

        /// <summary>Gets the extended distinguished name (DN) of this object.</summary>
        public string ExtendedDN
        {
            get
            {
                if (this._ExtendedDN == null)
                {
                    // Builds the "<SID=hex>" form, which binds by SID so a search can reach the
                    // object without knowing its DN.
                    byte[] ba = UnsafeUtilities.GetBinarySid(this.SID);

                    string s = @"<SID=";

                    foreach (byte b in ba)
                    {
                        // Each byte becomes two uppercase hex digits, high nibble first, so a byte
                        // of 0x1F adds "1F" and a byte of 0x05 adds "05".
                        int nibble0 = b >> 4;
                        int nibble1 = b & 0x0f;
                        s += nibble0.ToString("X") + nibble1.ToString("X");
                    }

                    s += ">";

                    this._ExtendedDN = s;
                }

                return this._ExtendedDN;
            }
        }

        /// <summary>Gets the domain flat name that the user belongs to.</summary>
        public string Domain
        {
            get
            {
                return this._Domain;
            }
        }

        /// <summary>
        /// Textual SID of the account, looked up once from "DOMAIN\name" and cached.
        /// </summary>
        public string SID
        {
            get
            {
                if (this._SID == null)
                {
                    this._SID = Utilities.GetTextualSidFromAccountName(this._Domain + @"\" + this._Name);
                }

                return this._SID;
            }
        }

        /// <summary>Gets the System.DirectoryServices.DirectoryEntry object.</summary>
        private DirectoryEntry Entry
        {
            get
            {
                if (this._Entry != null)
                {
                    return this._Entry;
                }

                // The entry found is kept in _Entry, so later reads of Entry or Email do not search
                // again.
                DirectoryEntry dom = Utilities.GetDirectoryEntryFromDomainFlatName(this._Domain);

                // The name is escaped so that characters such as '*' or '(' match literally and
                // cannot change the filter.
                string query = "(&(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(this._Name) + "))";
                DirectorySearcher ds = new DirectorySearcher(dom, query);
                // FindOne returns null when no user matches, and so does Entry then.
                SearchResult sr = ds.FindOne();
                ds.Dispose();
                dom.Dispose();
                if (sr == null)
                {
                    return null;
                }

                this._Entry = sr.GetDirectoryEntry();
                return this._Entry;
            }
        }

        /// <summary>Gets email address of the user.</summary>
        /// <returns>The user's email address.</returns>
        public string Email
        {
            get
            {
                DirectoryEntry de = null;

                de = this.Entry;

                // Only the first value of "mail" is returned; null means the attribute is not set
                // or there is no such user.
                if (de != null && de.Properties.Contains("mail"))
                {
                    return (string)de.Properties["mail"][0];
                }

                return null;
            }
        }

        /// <summary>Gets all groups of class domain local a specified user is a member of through recursion.</summary>
        /// <param name="domain">Name of the domain to search.</param>
        /// <returns>All groups of class domain local a specified user is a member of through recursion.</returns>
        public StringCollection ExpandedDomainLocalGroups(string domain, StringCollection groupsToSearchWith)
        {
            StringCollection returnValue = new StringCollection();
            StringCollection nextSearchCollection = new StringCollection();

            DirectoryEntry de = Utilities.GetDirectoryEntryFromDomainFlatName(domain);

            // The filter matches domain local security groups and built-in groups.
            int DOMAIN_LOCAL_SG = (int)GroupType.SGDomainLocal;

            // The outer OR of member clauses is closed after the loop; with an empty collection it
            // stays "(|)", so callers pass at least one DN.
            string filter = "(&(objectClass=group)(|(groupType=" + DOMAIN_LOCAL_SG.ToString() + ")(groupType=" + ((int)GroupType.SGBuiltIn).ToString() + "))(|";

            foreach (string groupDN in groupsToSearchWith)
            {
                // One member clause per DN, so a single search finds every group that directly
                // holds any DN searched so far. Each DN goes on to the next level too, so groups
                // found before are known there.
                filter += "(member=" + EscapeLdapFilterValue(groupDN) + ")";
                nextSearchCollection.Add(groupDN);
            }

            filter += "))";

            DirectorySearcher ds = new DirectorySearcher(de, filter);
            
            {
                int results = 0;
                SearchResultCollection found = ds.FindAll();
                foreach (SearchResult sr in found)
                {
                    string dn = (string)sr.GetDirectoryEntry().Properties["distinguishedName"][0];
                    // A group already searched with was found at an earlier level.
                    if (groupsToSearchWith.Contains(dn))
                    {
                        continue;
                    }

                    // The DNs found at this level are added to the member values searched at the
                    // next level of nesting.
                    nextSearchCollection.Add(dn);

                    string samName = (string)sr.GetDirectoryEntry().Properties["sAMAccountName"][0];
                    string sid = Utilities.GetTextualSidFromAccountName(domain + @"\" + samName);
                    returnValue.Add(sid);

                    results++;
                }

                found.Dispose();
                ds.Dispose();
                de.Dispose();

                // Recursion stops when a level finds no new groups, so a cycle among domain local
                // groups ends too.
                if (results != 0)
                {
                    StringCollection addedMemberships = null;

                    addedMemberships = this.ExpandedDomainLocalGroups(domain, nextSearchCollection);

                    foreach (string addedMembership in addedMemberships)
                    {
                        // Duplicates from deeper levels are skipped, but a group reached by two
                        // paths at the same level can still be added twice.
                        if (!returnValue.Contains(addedMembership))
                        {
                            returnValue.Add(addedMembership);
                        }
                    }
                }

                return returnValue;
            }
        }

        /// <summary>Retrieves a user's token group.</summary>
        /// <returns>SIDs for all universal groups and global groups a user is a member of.</returns>
        public StringCollection GetTokenGroupsGlobalAndUniversal()
        {
            if (this._TokenGroupsGlobalAndUniversal == null)
            {
                StringCollection returnValue = new StringCollection();

                // The user's own SID is always the first entry, followed by the group SIDs.
                returnValue.Add(this.SID);

                string dn = this.ExtendedDN;
                string filter = "(objectclass=*)";
                string[] ra = new string[] { "tokenGroupsGlobalAndUniversal" };
                // A base-scope read of the user's own object, because the
                // tokenGroupsGlobalAndUniversal attribute is computed for a single object.
                SearchRequest sr = new SearchRequest(dn, filter, System.DirectoryServices.Protocols.SearchScope.Base, ra);

                string dnsDomain = UnsafeUtilities.GetDomainNameAsDNS(this._Domain);
                LdapDirectoryIdentifier ldi = new LdapDirectoryIdentifier(dnsDomain);
                LdapConnection lc = new LdapConnection(ldi);

                SearchResponse response = (SearchResponse)lc.SendRequest(sr);
                lc.Dispose();

                // Only one entry is expected, since the search is base scope against the SID-bound
                // DN.
                SearchResultEntry sre = response.Entries[0];

                DirectoryAttribute da = sre.Attributes["tokenGroupsGlobalAndUniversal"];
                foreach (byte[] ba in da)
                {
                    string sid =UnsafeUtilities.GetTextualSid(ba);

                    returnValue.Add(sid);
                }

                this._TokenGroupsGlobalAndUniversal = returnValue;
            }

            return this._TokenGroupsGlobalAndUniversal;
        }

        /// <summary>Retrieves all SIDS retrieved from recursive searching a groups membership.</summary>
        /// <returns>SIDs for all groups a user is a member of.</returns>
        public StringCollection GetExpandedSIDs(string domain)
        {
            // The cache is rebuilt when the domain differs, compared without regard to case, or
            // when any part of it is missing.
            if (this._ExpandedSIDsDomain == null || this._ExpandedSIDs == null || this._ExpandedDNs == null || !this._ExpandedSIDsDomain.Equals(domain, StringComparison.InvariantCultureIgnoreCase))
            {
                // A copy of the cached token groups, so adding local group SIDs below leaves what
                // GetTokenGroupsGlobalAndUniversal returns as it is.
                StringCollection allGroups = new StringCollection();
                foreach (string tokenGroup in this.GetTokenGroupsGlobalAndUniversal())
                {
                    allGroups.Add(tokenGroup);
                }

                this._ExpandedDNs = new StringCollection();

                foreach (string sid in allGroups)
                {
                    string dn = null;

                    // SIDs that do not resolve to a DN, which can include the user's own SID, are
                    // left out of the DN list but stay in the SID list.
                    if (Utilities.GetDNFromTextualSid(sid, out dn))
                    {
                        this._ExpandedDNs.Add(dn);
                    }
                }

                // Skipped when no DN resolved, which also prevents ExpandedDomainLocalGroups from
                // building an empty "(|)" clause.
                if (this._ExpandedDNs.Count > 0) 
                {
                    StringCollection localGroups = null;

                    localGroups = this.ExpandedDomainLocalGroups(domain, this._ExpandedDNs);

                    foreach (string sid in localGroups)
                    {
                        if (!allGroups.Contains(sid))
                        {
                            allGroups.Add(sid);

                            string dn = null;

                            if (Utilities.GetDNFromTextualSid(sid, out dn))
                            {
                                this._ExpandedDNs.Add(dn);
                            }
                        }
                    }
                }
                
                this._ExpandedSIDs = allGroups;

            }

            return this._ExpandedSIDs;
        }

        /// <summary>Retrieves all DNs retrieved from recursive searching a groups membership.</summary>
        /// <returns>DNs for all groups a user is a member of.</returns>
        public StringCollection GetExpandedDNs(string domain)
        {
            // Called only to fill or refresh the caches; the DN list is valid for the same domain
            // as the SID list.
            this.GetExpandedSIDs(domain);

            return this._ExpandedDNs;
        }
        #endregion Public

        /// <summary>Escapes a value for use inside an LDAP search filter.</summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder(value.Length);

            // Escapes the characters that are special in a filter value as a backslash followed by
            // two hex digits, so "a*b" becomes "a\2ab".
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
