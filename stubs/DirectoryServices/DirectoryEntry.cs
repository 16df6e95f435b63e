// Stand-in for System.DirectoryServices (ADSI with its LDAP, WinNT and IIS providers), with only the
// members the project calls. Replaces the framework's System.DirectoryServices.dll, whose Mono
// version cannot run this code; the objects live in the data file that Store reads and writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public class DirectoryEntry : Component
    {
        private string _Path;
        private string _Key;
        private Node _Node;
        // The provider, the "LDAP://host/" part that paths of other objects keep, and the data read on binding.
        internal Provider Kind;
        internal string Prefix = "";
        internal Store Snapshot;
        private bool _New;
        private string _NewClass;
        private PropertyCollection _Properties;
        private ActiveDirectorySecurity _Security;

        public DirectoryEntry(string path)
        {
            _Path = path ?? "";
        }

        /// <summary>
        /// Accepts only another DirectoryEntry of this stub and copies just its path, throwing
        /// ArgumentException for anything else, where the framework's constructor wraps a native
        /// ADSI object.
        /// </summary>
        public DirectoryEntry(object adsObject)
        {
            DirectoryEntry other = adsObject as DirectoryEntry;
            if (other == null)
                throw new ArgumentException("Not an ADSI object.", "adsObject");
            _Path = other._Path;
        }

        // A new object that CommitChanges (or SetInfo) creates.
        internal DirectoryEntry(DirectoryEntry parent, string key, string schemaClassName)
        {
            Kind = parent.Kind;
            Prefix = parent.Prefix;
            _Path = Prefix + key;
            _Key = key;
            _New = true;
            _NewClass = schemaClassName;
            Snapshot = parent.Snapshot;
            _Node = new Node(key);
        }

        public string Name
        {
            get
            {
                Node n = Bind();
                if (Kind == Provider.Ldap)
                    return Dn.Rdn(n.Key);
                if (Kind == Provider.WinNT && Store.ProviderOf(n.Key) == Provider.Ldap)
                    return n.First("sAMAccountName");
                return Store.NameOf(n.Key);
            }
        }

        public PropertyCollection Properties
        {
            get
            {
                if (_Properties == null)
                    _Properties = new PropertyCollection(this);
                return _Properties;
            }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                if (_Security == null)
                    _Security = new ActiveDirectorySecurity(Bind().First("nTSecurityDescriptor"), Snapshot);
                return _Security;
            }
        }

        // Binds to the object: reads the data file and finds the object the path names.
        internal Node Bind()
        {
            if (_Node == null)
            {
                Store s = Store.Load();
                _Node = Resolve(s);
                Snapshot = s;
                _Key = _Node.Key;
            }
            return _Node;
        }

        internal Node Resolve(Store s)
        {
            if (_New)
                return _Node;
            int sep = _Path.IndexOf("://", StringComparison.Ordinal);
            string scheme = sep < 0 ? "" : _Path.Substring(0, sep).ToUpperInvariant();
            string rest = sep < 0 ? _Path : _Path.Substring(sep + 3);
            if (scheme == "LDAP")
            {
                Kind = Provider.Ldap;
                return ResolveLdap(s, rest);
            }
            if (scheme == "WINNT")
            {
                Kind = Provider.WinNT;
                return ResolveWinNT(s, rest);
            }
            if (scheme == "IIS")
            {
                Kind = Provider.Iis;
                int slash = rest.IndexOf('/');
                string host = slash < 0 ? rest : rest.Substring(0, slash);
                // Only this machine's metabase can be reached here, where the IIS provider can
                // also bind to remote servers.
                if (!Store.IsThisMachine(host))
                    throw Store.Error(Store.NetPathNotFound);
                Node n = s.Find("IIS://localhost" + (slash < 0 ? "" : rest.Substring(slash)));
                if (n == null)
                    throw Store.Error(Store.PathNotFound);
                return n;
            }
            throw Store.Error(Store.BadPath);
        }

        private Node ResolveLdap(Store s, string rest)
        {
            string host = "";
            string dn = rest;
            int slash = rest.IndexOf('/');
            if (slash >= 0 && rest.Substring(0, slash).IndexOf('=') < 0)
            {
                host = rest.Substring(0, slash);
                dn = rest.Substring(slash + 1);
            }
            else if (rest.IndexOf('=') < 0)
            {
                host = rest;
                dn = "";
            }
            dn = dn.Replace("\\/", "/");
            Prefix = "LDAP://" + (host.Length > 0 ? host + "/" : "");
            Node domain = host.Length > 0 ? s.DomainByServer(host) : dn.Length > 0 ? s.DomainOf(dn) : s.Domains().Find(d => true);
            if (domain == null)
                throw Store.Error(Store.ServerDown);
            if (dn.Length == 0)
                return domain;
            Node n = dn.StartsWith("<SID=", StringComparison.OrdinalIgnoreCase) ? s.FindBySid(SidFromHex(dn)) : s.Find(dn);
            if (n == null)
                throw Store.Error(Store.NoSuchObject);
            return n;
        }

        internal static string SidFromHex(string sidDn)
        {
            string hex = sidDn.Substring(5).TrimEnd('>');
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes.Length >= 8 ? Sid.ToText(bytes) : "";
        }

        private Node ResolveWinNT(Store s, string rest)
        {
            int comma = rest.IndexOf(',');
            if (comma >= 0)
                rest = rest.Substring(0, comma);
            int slash = rest.IndexOf('/');
            string machine = slash < 0 ? rest : rest.Substring(0, slash);
            string name = slash < 0 ? "" : rest.Substring(slash + 1);
            if (name.Length == 0)
            {
                if (machine.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                {
                    Node unresolved = new Node("WinNT://" + machine);
                    unresolved.Set("objectSid", new List<string> { machine });
                    return unresolved;
                }
                Node host = Store.IsThisMachine(machine) ? s.Find("WinNT://localhost") : s.DomainByFlatName(machine);
                if (host == null)
                    throw Store.Error(Store.NetPathNotFound);
                return host;
            }
            Node n = s.ResolveAccount(machine, name);
            if (n == null)
            {
                if (Store.IsThisMachine(machine) || s.DomainByFlatName(machine) != null)
                    throw Store.Error(Store.GroupNotFound);
                throw Store.Error(Store.NetPathNotFound);
            }
            return n;
        }

        // Forgets what was read, so that the next use reads the data file again.
        private void Reset()
        {
            _Node = null;
            _Properties = null;
            _Security = null;
        }

        public void CommitChanges()
        {
            Bind();
            using (Store s = Store.Load(true))
            {
                Node target = _New ? Create(s) : Resolve(s);
                if (_Properties != null)
                {
                    foreach (PropertyValueCollection values in _Properties.Loaded)
                        values.Apply(s, target, Store.ProviderOf(target.Key) == Provider.Ldap);
                }
                if (_Security != null && _Security.Dirty)
                    target.Set("nTSecurityDescriptor", new List<string> { _Security.Text });
                CheckAccountName(s, target);
                s.Save();
                _New = false;
                _Path = Prefix + target.Key;
                Reset();
            }
        }

        private static void CheckAccountName(Store s, Node n)
        {
            string sam = n.First("sAMAccountName");
            Node domain = Store.ProviderOf(n.Key) == Provider.Ldap ? s.DomainOf(n.Key) : null;
            if (sam == null || domain == null)
                return;
            if (s.Nodes.Exists(o => o != n && Store.IsUnder(o.Key, domain.Key) &&
                string.Equals(o.First("sAMAccountName"), sam, StringComparison.OrdinalIgnoreCase)))
            {
                throw Store.Error(Store.AccountExists);
            }
        }

        private static readonly Dictionary<string, string[]> Classes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", new[] { "top", "person", "organizationalPerson", "user" } },
            { "contact", new[] { "top", "person", "organizationalPerson", "contact" } },
            { "computer", new[] { "top", "person", "organizationalPerson", "user", "computer" } }
        };

        private Node Create(Store s)
        {
            string parentKey = Store.ParentKey(_Key);
            if (s.Find(parentKey) == null)
                throw Store.Error(Kind == Provider.Ldap ? Store.NoSuchObject : Store.PathNotFound);
            if (s.Find(_Key) != null)
                throw Store.Error(Kind == Provider.Ldap ? Store.AlreadyExists : Kind == Provider.WinNT ? Store.AliasExists : Store.FileExists);
            Node n = new Node(_Key);
            if (Kind == Provider.Iis)
                n.Set("KeyType", new List<string> { _NewClass });
            else if (Kind == Provider.WinNT)
            {
                n.Set("objectClass", new List<string> { _NewClass });
                string machineSid = s.Find(parentKey).First("objectSid");
                n.Set("objectSid", new List<string> { s.NewSid(machineSid, parentKey, 1000) });
            }
            else
            {
                string[] classes;
                n.Set("objectClass", new List<string>(Classes.TryGetValue(_NewClass, out classes) ? classes : new[] { "top", _NewClass }));
                Node domain = s.DomainOf(_Key);
                string category;
                if (!LdapFilter.Categories.TryGetValue(_NewClass, out category))
                    category = _NewClass;
                n.Set("objectCategory", new List<string> { "CN=" + category + ",CN=Schema,CN=Configuration," + domain.Key });
                if (n.Is("user") || n.Is("group"))
                    n.Set("objectSid", new List<string> { s.NewSid(domain.First("objectSid"), domain.Key, 1000) });
            }
            s.Nodes.Add(n);
            return n;
        }

        /// <summary>
        /// Only IsMember, Add and Members on WinNT objects and the listed IIS verbs are handled.
        /// Any other method name, Remove on a WinNT group among them, ends in the UnknownName
        /// error, where the framework passes the call on to the native ADSI object.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            Node n = Bind();
            args = args ?? new object[0];
            string verb = methodName.ToLowerInvariant();
            if (Kind == Provider.WinNT && (verb == "ismember" || verb == "add"))
            {
                using (Store s = Store.Load(true))
                {
                    Node group = Resolve(s);
                    string sid = MemberSid(s, (string)args[0]);
                    List<string> members = group.Get("member");
                    bool isMember = sid != null && members.Exists(m => m.Equals(sid, StringComparison.OrdinalIgnoreCase));
                    if (verb == "ismember")
                        return isMember;
                    if (sid == null)
                        throw Store.Error(Store.NoneMapped);
                    if (isMember)
                        throw Store.Error(Store.MemberInAlias);
                    members.Add(sid);
                    group.Set("member", members);
                    s.Save();
                    Reset();
                    return null;
                }
            }
            if (Kind == Provider.WinNT && verb == "members")
            {
                // Members gives a list of this stub's DirectoryEntry objects, which its object
                // constructor accepts, where ADSI gives native member objects.
                ArrayList list = new ArrayList();
                foreach (string sid in n.Get("member"))
                    list.Add(new DirectoryEntry(Snapshot.WinNTPathOfSid(sid)));
                return list;
            }
            if (Kind == Provider.Iis)
            {
                switch (verb)
                {
                    case "create":
                        return new DirectoryEntry(this, n.Key + "/" + (string)args[1], (string)args[0]);
                    case "delete":
                        using (Store s = Store.Load(true))
                        {
                            Node child = s.Find(n.Key + "/" + (string)args[1]);
                            if (child == null || !string.Equals(child.First("KeyType"), (string)args[0], StringComparison.OrdinalIgnoreCase))
                                throw Store.Error(Store.PathNotFound);
                            s.DeleteTree(child.Key);
                            s.Save();
                            return null;
                        }
                    case "put":
                        Properties[(string)args[0]].Value = args[1];
                        return null;
                    case "setinfo":
                        CommitChanges();
                        return null;
                    case "start":
                    case "stop":
                        SetNow("AppPoolState", verb == "start" ? "2" : "4");
                        return null;
                    case "enablewebserviceextension":
                        EnableWebServiceExtension((string)args[0]);
                        return null;
                }
            }
            throw Store.Error(Store.UnknownName);
        }

        private string MemberSid(Store s, string path)
        {
            string rest = path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) ? path.Substring(8) : path.Replace('\\', '/');
            if (rest.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                return rest;
            int slash = rest.IndexOf('/');
            Node account = slash < 0 ? null : s.ResolveAccount(rest.Substring(0, slash), rest.Substring(slash + 1));
            return account == null ? null : account.First("objectSid");
        }

        private void SetNow(string name, string value)
        {
            using (Store s = Store.Load(true))
            {
                Resolve(s).Set(name, new List<string> { value });
                s.Save();
                Reset();
            }
        }

        // IIS 6 keeps "allowed,path,deletable,group id,description" per web service extension.
        private void EnableWebServiceExtension(string groupId)
        {
            using (Store s = Store.Load(true))
            {
                Node n = Resolve(s);
                List<string> list = n.Get("WebSvcExtRestrictionList");
                int found = list.FindIndex(e => e.Split(',').Length > 3 && e.Split(',')[3].Equals(groupId, StringComparison.OrdinalIgnoreCase));
                if (found < 0)
                    throw Store.Error(Store.NotFound);
                list[found] = "1" + list[found].Substring(list[found].IndexOf(','));
                n.Set("WebSvcExtRestrictionList", list);
                s.Save();
                Reset();
            }
        }

        public void Rename(string newName)
        {
            Bind();
            using (Store s = Store.Load(true))
            {
                Node n = Resolve(s);
                string newKey = Dn.Split(newName).Count > 1 ? newName : newName + "," + Dn.Parent(n.Key);
                if (s.Find(Dn.Parent(newKey)) == null)
                    throw Store.Error(Store.NoSuchObject);
                Node clash = s.Find(newKey);
                if (clash != null && clash != n)
                    throw Store.Error(Store.AlreadyExists);
                s.Rename(n.Key, newKey);
                s.Save();
                _Path = Prefix + n.Key;
                Reset();
            }
        }

        public void DeleteTree()
        {
            Bind();
            using (Store s = Store.Load(true))
            {
                s.DeleteTree(Resolve(s).Key);
                s.Save();
                Reset();
            }
        }

        public void Close()
        {
            Reset();
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry _Entry;
        private readonly Dictionary<string, PropertyValueCollection> _Loaded = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry)
        {
            _Entry = entry;
        }

        internal IEnumerable<PropertyValueCollection> Loaded
        {
            get { return _Loaded.Values; }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!_Loaded.TryGetValue(propertyName, out values))
                {
                    Node n = _Entry.Bind();
                    values = new PropertyValueCollection(propertyName);
                    foreach (string text in _Entry.Snapshot.Values(n, propertyName))
                        values.Load(Store.Typed(propertyName, text));
                    _Loaded[propertyName] = values;
                }
                return values;
            }
        }

        public bool Contains(string propertyName)
        {
            return this[propertyName].Count > 0;
        }
    }

    // The values of one attribute in the entry's property cache, and how they were changed:
    // appended and removed values are sent as such (as ADSI does), anything else replaces them all.
    public class PropertyValueCollection : CollectionBase
    {
        private enum Change { None, Append, Delete, Replace }

        private readonly string _Name;
        private Change _Change;
        private readonly List<object> _Changed = new List<object>();

        internal PropertyValueCollection(string name)
        {
            _Name = name;
        }

        internal void Load(object value)
        {
            InnerList.Add(value);
        }

        /// <summary>
        /// Read-only here, where the framework's indexer also has a setter.
        /// </summary>
        public object this[int index]
        {
            get { return InnerList[index]; }
        }

        public object Value
        {
            get
            {
                if (InnerList.Count == 0)
                    return null;
                return InnerList.Count == 1 ? InnerList[0] : InnerList.ToArray();
            }
            set
            {
                InnerList.Clear();
                if (value != null)
                    InnerList.Add(value);
                _Change = Change.Replace;
            }
        }

        public int Add(object value)
        {
            Track(Change.Append, value);
            return InnerList.Add(value);
        }

        public void Remove(object value)
        {
            int index = IndexOfValue(value);
            if (index >= 0)
                InnerList.RemoveAt(index);
            Track(Change.Delete, value);
        }

        public bool Contains(object value)
        {
            return InnerList.Contains(value);
        }

        private int IndexOfValue(object value)
        {
            for (int i = 0; i < InnerList.Count; i++)
            {
                if (Equals(InnerList[i], value) || InnerList[i] is string && value is string &&
                    Dn.Canon((string)InnerList[i]) == Dn.Canon((string)value))
                {
                    return i;
                }
            }
            return -1;
        }

        private void Track(Change change, object value)
        {
            if (_Change == Change.None || _Change == change)
            {
                _Change = change;
                _Changed.Add(value);
            }
            else
                _Change = Change.Replace;
        }

        private bool Same(string a, string b)
        {
            bool dn = Array.Exists(Store.DnAttributes, x => x.Equals(_Name, StringComparison.OrdinalIgnoreCase));
            return dn ? Dn.Canon(a) == Dn.Canon(b) : a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        // A DN value must name an object, and is kept in the form that object's DN has.
        private string Reference(Store s, string text, bool ldap)
        {
            if (!ldap || !Array.Exists(Store.DnAttributes, x => x.Equals(_Name, StringComparison.OrdinalIgnoreCase)))
                return text;
            Node target = s.Find(text);
            if (target == null)
                throw Store.Error(Store.NoSuchObject);
            return target.Key;
        }

        internal void Apply(Store s, Node node, bool ldap)
        {
            if (_Change == Change.None || Store.IsComputed(_Name))
                return;
            List<string> values = node.Get(_Name);
            if (_Change == Change.Replace)
            {
                values = new List<string>();
                foreach (object value in InnerList)
                    values.Add(Reference(s, Store.Text(_Name, value), ldap));
            }
            foreach (object value in _Change == Change.Replace ? new List<object>() : _Changed)
            {
                string text = Store.Text(_Name, value);
                int index = values.FindIndex(v => Same(v, text));
                if (_Change == Change.Append)
                {
                    if (index >= 0)
                        throw Store.Error(Store.AlreadyExists);
                    values.Add(Reference(s, text, ldap));
                }
                else
                {
                    if (index < 0)
                        throw Store.Error(Store.UnwillingToPerform);
                    values.RemoveAt(index);
                }
            }
            node.Set(_Name, values);
            _Change = Change.None;
            _Changed.Clear();
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry _Parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            _Parent = parent;
        }

        private string ChildKey(Node parent, string name)
        {
            return _Parent.Kind == Provider.Ldap ? name + "," + parent.Key : parent.Key + "/" + name;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            Node parent = _Parent.Bind();
            return new DirectoryEntry(_Parent, ChildKey(parent, name), schemaClassName);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            Store s = Store.Load();
            Node child = s.Find(ChildKey(_Parent.Resolve(s), name));
            if (child != null && schemaClassName != null &&
                !(child.Is(schemaClassName) || string.Equals(child.First("KeyType"), schemaClassName, StringComparison.OrdinalIgnoreCase)))
            {
                child = null;
            }
            if (child == null)
                throw Store.Error(_Parent.Kind == Provider.Ldap ? Store.NoSuchObject : _Parent.Kind == Provider.WinNT ? Store.GroupNotFound : Store.PathNotFound);
            return new DirectoryEntry(_Parent.Prefix + child.Key);
        }

        public IEnumerator GetEnumerator()
        {
            Store s = Store.Load();
            Node parent = _Parent.Resolve(s);
            string canon = Store.Canon(parent.Key);
            List<DirectoryEntry> children = new List<DirectoryEntry>();
            foreach (Node n in s.Nodes)
            {
                if (Store.ProviderOf(n.Key) == Store.ProviderOf(parent.Key) && Store.Canon(Store.ParentKey(n.Key)) == canon && n != parent)
                    children.Add(new DirectoryEntry(_Parent.Prefix + n.Key));
            }
            return children.GetEnumerator();
        }
    }

    public class DirectorySearcher : Component
    {
        private readonly DirectoryEntry _Root;
        private readonly string _Filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            _Root = searchRoot;
            _Filter = filter;
        }

        public SearchResult FindOne()
        {
            SearchResultCollection all = FindAll();
            return all.Count > 0 ? all[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            Store s = Store.Load();
            Node root = _Root.Resolve(s);
            LdapFilter filter = LdapFilter.Parse(_Filter);
            List<SearchResult> results = new List<SearchResult>();
            foreach (Node n in s.Nodes)
            {
                if (Store.ProviderOf(n.Key) == Provider.Ldap && Store.IsUnder(n.Key, root.Key) && filter.Matches(s, n))
                    results.Add(new SearchResult(_Root.Prefix + n.Key));
            }
            return new SearchResultCollection(results);
        }
    }

    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(List<SearchResult> results)
        {
            InnerList.AddRange(results);
        }

        public void Dispose()
        {
            InnerList.Clear();
        }

        /// <summary>
        /// Internal here, where the framework's SearchResultCollection indexer is public.
        /// </summary>
        internal SearchResult this[int index]
        {
            get { return (SearchResult)InnerList[index]; }
        }
    }

    public class SearchResult
    {
        private readonly string _Path;

        internal SearchResult(string path)
        {
            _Path = path;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(_Path);
        }
    }

    // The object's DACL, kept in the data file as SDDL text in nTSecurityDescriptor.
    public class ActiveDirectorySecurity
    {
        private readonly string _Head;
        private readonly string _Tail;
        private readonly List<string> _Aces = new List<string>();
        private readonly Store _Store;
        internal bool Dirty;

        /// <summary>
        /// Only the DACL part of the SDDL is split into ACEs; owner, group and SACL text pass
        /// through unchanged in the head and tail. The constructor is internal, unlike the
        /// framework's public parameterless one.
        /// </summary>
        internal ActiveDirectorySecurity(string sddl, Store store)
        {
            _Store = store;
            sddl = sddl ?? "";
            int dacl = sddl.IndexOf("D:", StringComparison.Ordinal);
            if (dacl < 0)
            {
                _Head = sddl + "D:";
                _Tail = "";
                return;
            }
            int pos = dacl + 2;
            while (pos < sddl.Length && char.IsLetter(sddl[pos]) && !(pos + 1 < sddl.Length && sddl[pos + 1] == ':'))
                pos++;
            _Head = sddl.Substring(0, pos);
            while (pos < sddl.Length && sddl[pos] == '(')
            {
                int close = sddl.IndexOf(')', pos);
                _Aces.Add(sddl.Substring(pos, close - pos + 1));
                pos = close + 1;
            }
            _Tail = sddl.Substring(pos);
        }

        internal string Text
        {
            get { return _Head + string.Concat(_Aces.ToArray()) + _Tail; }
        }

        /// <summary>
        /// New ACEs are appended at the end of the DACL text, and an ACE equal in text to one
        /// already present is not added twice. The framework instead keeps the DACL in canonical
        /// order, with deny entries first.
        /// </summary>
        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            string ace = rule.Sddl(_Store);
            if (!_Aces.Exists(a => a.Equals(ace, StringComparison.OrdinalIgnoreCase)))
            {
                _Aces.Add(ace);
                Dirty = true;
            }
        }

        public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule)
        {
            string ace = rule.Sddl(_Store);
            if (_Aces.RemoveAll(a => a.Equals(ace, StringComparison.OrdinalIgnoreCase)) > 0)
                Dirty = true;
        }
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        /// <summary>
        /// Internal here, where the framework's ActiveDirectoryAccessRule has public constructors
        /// taking ActiveDirectoryRights and inheritance settings.
        /// </summary>
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType)
            : base(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, objectType, Guid.Empty, type)
        {
        }

        // The rule as an SDDL object ACE, with the account as its SID.
        internal string Sddl(Store store)
        {
            string sid = IdentityReference.Value;
            if (!(IdentityReference is SecurityIdentifier))
            {
                string[] parts = sid.Split(new[] { '\\' }, 2);
                Node account = parts.Length == 2 ? store.ResolveAccount(parts[0], parts[1]) : null;
                if (account == null || account.First("objectSid") == null)
                    throw new IdentityNotMappedException("Some or all identity references could not be translated.");
                sid = account.First("objectSid");
            }
            string rights = AccessMask == 0x20 ? "WP" : AccessMask == 0x10 ? "RP" : "0x" + AccessMask.ToString("x");
            return "(" + (AccessControlType == AccessControlType.Allow ? "OA" : "OD") + ";;" + rights + ";" + ObjectType + ";;" + sid + ")";
        }
    }

    public sealed class PropertySetAccessRule : ActiveDirectoryAccessRule
    {
        public PropertySetAccessRule(IdentityReference identity, AccessControlType type, PropertyAccess access, Guid propertySetType)
            : base(identity, access == PropertyAccess.Write ? 0x20 : 0x10, type, propertySetType)
        {
        }
    }

    public enum PropertyAccess { Read = 0, Write = 1 }

    /// <summary>
    /// Lacks the ExtendedError and ExtendedErrorMessage properties of the framework's class and has
    /// only an internal constructor, so callers cannot read the directory's extended error code
    /// from it.
    /// </summary>
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int hresult)
            : base(message, hresult)
        {
        }
    }
}
