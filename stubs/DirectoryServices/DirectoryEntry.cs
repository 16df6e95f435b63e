// Stand-in for System.DirectoryServices (ADSI: the LDAP, WinNT and IIS providers).
// Replaces the framework's System.DirectoryServices.dll; works over the directory data file.
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public class DirectoryEntry : Component
    {
        public DirectoryEntry(string path) { throw new NotImplementedException(); }
        public DirectoryEntry(object adsObject) { throw new NotImplementedException(); }
        public string Name { get { throw new NotImplementedException(); } }
        public PropertyCollection Properties { get { throw new NotImplementedException(); } }
        public DirectoryEntries Children { get { throw new NotImplementedException(); } }
        public ActiveDirectorySecurity ObjectSecurity { get { throw new NotImplementedException(); } set { } }
        public void CommitChanges() { }
        public object Invoke(string methodName, params object[] args) { throw new NotImplementedException(); }
        public void Rename(string newName) { }
        public void DeleteTree() { }
        public void Close() { }
    }

    public class PropertyCollection : IDictionary
    {
        public PropertyValueCollection this[string propertyName] { get { throw new NotImplementedException(); } }
        public bool Contains(string propertyName) { throw new NotImplementedException(); }
        object IDictionary.this[object key] { get { return this[(string)key]; } set { throw new NotSupportedException(); } }
        ICollection IDictionary.Keys { get { throw new NotSupportedException(); } }
        ICollection IDictionary.Values { get { throw new NotSupportedException(); } }
        bool IDictionary.IsReadOnly { get { return true; } }
        bool IDictionary.IsFixedSize { get { return true; } }
        bool IDictionary.Contains(object key) { return Contains((string)key); }
        void IDictionary.Add(object key, object value) { throw new NotSupportedException(); }
        void IDictionary.Clear() { throw new NotSupportedException(); }
        void IDictionary.Remove(object key) { throw new NotSupportedException(); }
        IDictionaryEnumerator IDictionary.GetEnumerator() { throw new NotSupportedException(); }
        IEnumerator IEnumerable.GetEnumerator() { throw new NotSupportedException(); }
        int ICollection.Count { get { throw new NotSupportedException(); } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        void ICollection.CopyTo(Array array, int index) { throw new NotSupportedException(); }
    }

    public class PropertyValueCollection : CollectionBase
    {
        public object this[int index] { get { throw new NotImplementedException(); } set { } }
        public object Value { get { throw new NotImplementedException(); } set { } }
        public int Add(object value) { throw new NotImplementedException(); }
        public void Remove(object value) { }
        public bool Contains(object value) { throw new NotImplementedException(); }
    }

    public class DirectoryEntries : IEnumerable
    {
        public DirectoryEntry Add(string name, string schemaClassName) { throw new NotImplementedException(); }
        public DirectoryEntry Find(string name, string schemaClassName) { throw new NotImplementedException(); }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
    }

    public class DirectorySearcher : Component
    {
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) { }
        public SearchResult FindOne() { throw new NotImplementedException(); }
        public SearchResultCollection FindAll() { throw new NotImplementedException(); }
    }

    public class SearchResultCollection : MarshalByRefObject, ICollection, IEnumerable, IDisposable
    {
        public int Count { get { throw new NotImplementedException(); } }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        void ICollection.CopyTo(Array array, int index) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class SearchResult
    {
        public DirectoryEntry GetDirectoryEntry() { throw new NotImplementedException(); }
    }

    public class ActiveDirectorySecurity
    {
        public void AddAccessRule(ActiveDirectoryAccessRule rule) { }
        public bool RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule) { throw new NotImplementedException(); }
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType)
            : base(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, objectType, Guid.Empty, type)
        {
        }
    }

    public sealed class PropertySetAccessRule : ActiveDirectoryAccessRule
    {
        public PropertySetAccessRule(IdentityReference identity, AccessControlType type, PropertyAccess access, Guid propertySetType)
            : base(identity, access == PropertyAccess.Write ? 0x20 : 0x10, type, propertySetType)
        {
        }
    }

    public enum PropertyAccess
    {
        Read = 0,
        Write = 1
    }

    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int hresult) : base(message, hresult) { }
    }
}
