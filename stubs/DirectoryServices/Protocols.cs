// Stand-in for System.DirectoryServices.Protocols (LDAP requests to a domain controller).
// Replaces the framework's System.DirectoryServices.Protocols.dll; answers from the directory data file.
using System;
using System.Collections;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server) { }
    }

    public class LdapConnection
    {
        public LdapConnection(LdapDirectoryIdentifier identifier) { }
        public DirectoryResponse SendRequest(DirectoryRequest request) { throw new NotImplementedException(); }
    }

    public abstract class DirectoryRequest
    {
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList) { }
    }

    public class SearchResponse : DirectoryResponse
    {
        public SearchResultEntryCollection Entries { get { throw new NotImplementedException(); } }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        public SearchResultEntry this[int index] { get { throw new NotImplementedException(); } }
    }

    public class SearchResultEntry
    {
        public SearchResultAttributeCollection Attributes { get { throw new NotImplementedException(); } }
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        public DirectoryAttribute this[string attributeName] { get { throw new NotImplementedException(); } }
    }

    public class DirectoryAttribute : CollectionBase
    {
    }
}
