// Stand-in for System.DirectoryServices.Protocols (LDAP requests sent to a domain controller), with
// only the members the project calls. Replaces the framework's System.DirectoryServices.Protocols.dll;
// the domain controller's answers come from the directory data file (see DirectoryStore.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class LdapDirectoryIdentifier
    {
        internal readonly string Server;

        public LdapDirectoryIdentifier(string server)
        {
            Server = server;
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly string _Server;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            _Server = identifier.Server;
        }

        // Each request reads the data file anew, so no connection stays open.
        public void Dispose()
        {
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Only search requests are handled here, and any other request type fails with
            // InvalidCastException. The library also sends add, modify, delete and other requests
            // to the server.
            SearchRequest search = (SearchRequest)request;
            Store s = Store.Load();
            if (s.DomainByServer(_Server ?? "") == null)
                throw new LdapException("The LDAP server is unavailable.");
            string dn = search.DistinguishedName ?? "";
            Node baseNode = dn.StartsWith("<SID=", StringComparison.OrdinalIgnoreCase) ?
                s.FindBySid(DirectoryEntry.SidFromHex(dn)) : s.Find(dn);
            // A missing base object raises LdapException here. The library reports that server
            // result through DirectoryOperationException instead.
            if (baseNode == null)
                throw new LdapException("The object does not exist.");
            LdapFilter filter = LdapFilter.Parse(search.Filter);
            SearchResponse response = new SearchResponse();
            foreach (Node n in s.Nodes)
            {
                bool inScope = search.Scope == SearchScope.Base ? n == baseNode :
                    search.Scope == SearchScope.OneLevel ? Dn.Canon(Dn.Parent(n.Key)) == Dn.Canon(baseNode.Key) :
                    Store.IsUnder(n.Key, baseNode.Key);
                if (inScope && Store.ProviderOf(n.Key) == Provider.Ldap && filter.Matches(s, n))
                    response.Entries.Add(Entry(s, n, search.Attributes));
            }
            return response;
        }

        private static SearchResultEntry Entry(Store s, Node n, string[] requested)
        {
            SearchResultEntry entry = new SearchResultEntry();
            List<string> names = requested != null && requested.Length > 0 ? new List<string>(requested) : n.Names;
            foreach (string name in names)
            {
                DirectoryAttribute attribute = new DirectoryAttribute();
                // The attribute is built here for any search scope. AD returns this constructed
                // attribute only to base-scope searches.
                if (name.Equals("tokenGroupsGlobalAndUniversal", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string sid in TokenGroups(s, n))
                        attribute.Add(Sid.ToBytes(sid));
                }
                else
                {
                    foreach (string text in s.Values(n, name))
                        attribute.Add(name.Equals("objectSid", StringComparison.OrdinalIgnoreCase) ? Sid.ToBytes(text) : Encoding.UTF8.GetBytes(text));
                }
                if (attribute.Count > 0)
                    entry.Attributes.Add(name, attribute);
            }
            return entry;
        }

        // The SIDs of the global and universal security groups that hold the object, directly, through
        // its primary group or through other groups.
        private static List<string> TokenGroups(Store s, Node user)
        {
            List<string> sids = new List<string>();
            List<Node> seen = new List<Node>();
            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(user);
            Node domain = s.DomainOf(user.Key);
            string primary = user.First("primaryGroupID");
            Node primaryGroup = primary != null && domain != null ? s.FindBySid(domain.First("objectSid") + "-" + primary) : null;
            while (queue.Count > 0)
            {
                Node current = queue.Dequeue();
                List<Node> groups = s.MemberOf(current);
                if (current == user && primaryGroup != null)
                    groups.Add(primaryGroup);
                foreach (Node g in groups)
                {
                    if (seen.Contains(g))
                        continue;
                    seen.Add(g);
                    queue.Enqueue(g);
                    long type;
                    if (long.TryParse(g.First("groupType"), out type) && (type & 0x80000000L) != 0 && (type & 0xA) != 0 && g.First("objectSid") != null)
                        sids.Add(g.First("objectSid"));
                }
            }
            return sids;
        }
    }

    public abstract class DirectoryRequest
    {
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        internal readonly string DistinguishedName;
        internal readonly string Filter;
        internal readonly SearchScope Scope;
        internal readonly string[] Attributes;

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }
    }

    public class SearchResponse : DirectoryResponse
    {
        private readonly SearchResultEntryCollection _Entries = new SearchResultEntryCollection();

        internal SearchResponse()
        {
        }

        public SearchResultEntryCollection Entries
        {
            get { return _Entries; }
        }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection()
        {
        }

        internal void Add(SearchResultEntry entry)
        {
            InnerList.Add(entry);
        }

        public SearchResultEntry this[int index]
        {
            get { return (SearchResultEntry)InnerList[index]; }
        }
    }

    public class SearchResultEntry
    {
        private readonly SearchResultAttributeCollection _Attributes = new SearchResultAttributeCollection();

        internal SearchResultEntry()
        {
        }

        public SearchResultAttributeCollection Attributes
        {
            get { return _Attributes; }
        }
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal SearchResultAttributeCollection()
        {
        }

        internal void Add(string name, DirectoryAttribute attribute)
        {
            Dictionary.Add(name.ToLowerInvariant(), attribute);
        }

        public DirectoryAttribute this[string attributeName]
        {
            get { return (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()]; }
        }
    }

    // The values of one attribute, each a byte[] as the server sent it.
    public class DirectoryAttribute : CollectionBase
    {
        internal void Add(byte[] value)
        {
            InnerList.Add(value);
        }
    }

    /// <summary>
    /// This class is internal here, so callers can catch it only as Exception or by its message. In
    /// the library, LdapException is a public class.
    /// </summary>
    internal class LdapException : Exception
    {
        public LdapException(string message)
            : base(message)
        {
        }
    }
}
