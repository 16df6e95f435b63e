// Stand-in for Active Directory, ADSI's WinNT provider and the IIS metabase: the store behind the
// System.DirectoryServices stand-in. Replaces the directory servers that ADSI talks to; everything
// lives in one LDIF-like text file named by DIRECTORY_DATA_FILE, read on use and rewritten whole.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    // One object of the data file: its key (DN, WinNT:// or IIS:// path) and its attribute values as text.
    internal sealed class Node
    {
        public string Key;
        public readonly List<string> Names = new List<string>();
        public readonly Dictionary<string, List<string>> Attrs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Node(string key)
        {
            Key = key;
        }

        public List<string> Get(string name)
        {
            List<string> values;
            return Attrs.TryGetValue(name, out values) ? values : new List<string>();
        }

        public string First(string name)
        {
            List<string> values = Get(name);
            return values.Count > 0 ? values[0] : null;
        }

        public void Set(string name, List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                Attrs.Remove(name);
                Names.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                return;
            }
            if (!Attrs.ContainsKey(name))
                Names.Add(name);
            Attrs[name] = values;
        }

        public bool Is(string objectClass)
        {
            return Get("objectClass").Exists(c => string.Equals(c, objectClass, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal enum Provider { Ldap, WinNT, Iis }

    internal sealed class Store : IDisposable
    {
        public const int ServerDown = unchecked((int)0x8007203A);
        public const int NoSuchObject = unchecked((int)0x80072030);
        public const int AlreadyExists = unchecked((int)0x80071392);
        public const int UnwillingToPerform = unchecked((int)0x80072035);
        public const int AccountExists = unchecked((int)0x800708B0);
        public const int GroupNotFound = unchecked((int)0x800708AC);
        public const int NetPathNotFound = unchecked((int)0x80070035);
        public const int NoneMapped = unchecked((int)0x80070534);
        public const int MemberInAlias = unchecked((int)0x80070562);
        public const int AliasExists = unchecked((int)0x80070563);
        public const int PathNotFound = unchecked((int)0x80070003);
        public const int FileExists = unchecked((int)0x800700B7);
        public const int NotFound = unchecked((int)0x80070490);
        public const int UnknownName = unchecked((int)0x80020006);
        public const int BadPath = unchecked((int)0x80005000);

        private static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { ServerDown, "The server is not operational." },
            { NoSuchObject, "There is no such object on the server." },
            { AlreadyExists, "The object already exists." },
            { UnwillingToPerform, "The server is unwilling to process the request." },
            { AccountExists, "The account already exists." },
            { GroupNotFound, "The group name could not be found." },
            { NetPathNotFound, "The network path was not found." },
            { NoneMapped, "No mapping between account names and security IDs was done." },
            { MemberInAlias, "The specified account name is already a member of the group." },
            { AliasExists, "The specified local group already exists." },
            { PathNotFound, "The system cannot find the path specified." },
            { FileExists, "Cannot create a file when that file already exists." },
            { NotFound, "Element not found." },
            { UnknownName, "Unknown name." },
            { BadPath, "Unknown error (0x80005000)" }
        };

        // The error ADSI reports; the directory server's own errors come as DirectoryServicesCOMException.
        public static COMException Error(int hresult)
        {
            string message = Messages[hresult];
            if (hresult == NoSuchObject || hresult == AlreadyExists || hresult == UnwillingToPerform || hresult == AccountExists)
                return new DirectoryServicesCOMException(message, hresult);
            return new COMException(message, hresult);
        }

        // Attributes whose values are DNs of other objects, kept in step on rename and delete.
        public static readonly string[] DnAttributes = { "member", "managedBy" };

        public readonly List<Node> Nodes = new List<Node>();
        private readonly List<string> _Header = new List<string>();
        private readonly string _File;
        // Held from a Load for update until Dispose, so that programs writing at once (the installer
        // and the aspnet_regiis it starts) do not lose each other's changes.
        private FileStream _Lock;

        private Store(string file)
        {
            _File = file;
        }

        public static Store Load(bool forUpdate = false)
        {
            string file = Environment.GetEnvironmentVariable("DIRECTORY_DATA_FILE");
            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException("DIRECTORY_DATA_FILE is not set");
            Store store = new Store(file);
            if (forUpdate)
            {
                store._Lock = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                for (int tries = 0; ; tries++)
                {
                    try
                    {
                        store._Lock.Lock(0, 1);
                        break;
                    }
                    catch (IOException)
                    {
                        if (tries == 200)
                            throw;
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
            Node node = null;
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0)
                {
                    node = null;
                    continue;
                }
                if (line.StartsWith("#"))
                {
                    if (store.Nodes.Count == 0)
                        store._Header.Add(line);
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).TrimStart(' ', '\t');
                if (node == null)
                {
                    if (!name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                        continue;
                    node = new Node(value);
                    store.Nodes.Add(node);
                    continue;
                }
                List<string> values = node.Get(name);
                values.Add(value);
                node.Set(name, values);
            }
            return store;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in _Header)
                sb.Append(line).Append('\n');
            if (_Header.Count > 0)
                sb.Append('\n');
            foreach (Node node in Nodes)
            {
                sb.Append("dn: ").Append(node.Key).Append('\n');
                foreach (string name in node.Names)
                {
                    foreach (string value in node.Attrs[name])
                        sb.Append(name).Append(": ").Append(value).Append('\n');
                }
                sb.Append('\n');
            }
            string temp = _File + ".tmp";
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
            File.Replace(temp, _File, null);
        }

        public void Dispose()
        {
            if (_Lock != null)
            {
                _Lock.Dispose();
                _Lock = null;
            }
        }

        public static Provider ProviderOf(string key)
        {
            if (key.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
                return Provider.WinNT;
            return key.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase) ? Provider.Iis : Provider.Ldap;
        }

        public static string Canon(string key)
        {
            return ProviderOf(key) == Provider.Ldap ? Dn.Canon(key) : key.TrimEnd('/').ToLowerInvariant();
        }

        public Node Find(string key)
        {
            string canon = Canon(key);
            return Nodes.Find(n => Canon(n.Key) == canon);
        }

        public static string ParentKey(string key)
        {
            if (ProviderOf(key) == Provider.Ldap)
                return Dn.Parent(key);
            int slash = key.TrimEnd('/').LastIndexOf('/');
            return slash > key.IndexOf("//", StringComparison.Ordinal) + 1 ? key.Substring(0, slash) : "";
        }

        public static bool IsUnder(string key, string root)
        {
            if (ProviderOf(key) != Provider.Ldap)
            {
                string k = Canon(key);
                string r = Canon(root);
                return k == r || r.Length == 0 || k.StartsWith(r + "/", StringComparison.Ordinal);
            }
            List<string> kp = Dn.CanonParts(key);
            List<string> rp = Dn.CanonParts(root);
            return kp.Count >= rp.Count &&
                string.Join(",", kp.GetRange(kp.Count - rp.Count, rp.Count).ToArray()) == string.Join(",", rp.ToArray());
        }

        // ---- domains and accounts ----

        public List<Node> Domains()
        {
            return Nodes.FindAll(n => ProviderOf(n.Key) == Provider.Ldap && n.Is("domainDNS"));
        }

        public Node DomainOf(string dn)
        {
            Node best = null;
            foreach (Node d in Domains())
            {
                if (IsUnder(dn, d.Key) && (best == null || d.Key.Length > best.Key.Length))
                    best = d;
            }
            return best;
        }

        public Node DomainByFlatName(string flatName)
        {
            return Domains().Find(d => string.Equals(d.First("nETBIOSName"), flatName, StringComparison.OrdinalIgnoreCase));
        }

        // The domain a server name stands for: a DC's host name (or its short name) or the domain's DNS
        // or flat name (serverless binding).
        public Node DomainByServer(string server)
        {
            foreach (Node d in Domains())
            {
                if (string.Equals(d.First("dnsRoot"), server, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(d.First("nETBIOSName"), server, StringComparison.OrdinalIgnoreCase))
                    return d;
                foreach (Node n in Nodes)
                {
                    if (!n.Is("computer") || !IsUnder(n.Key, "OU=Domain Controllers," + d.Key))
                        continue;
                    string host = n.First("dNSHostName") ?? "";
                    if (host.Equals(server, StringComparison.OrdinalIgnoreCase) ||
                        host.Split('.')[0].Equals(server, StringComparison.OrdinalIgnoreCase))
                    {
                        return d;
                    }
                }
            }
            return null;
        }

        public Node FindBySid(string sid)
        {
            return Nodes.Find(n => string.Equals(n.First("objectSid"), sid, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsThisMachine(string machine)
        {
            return machine.Equals("localhost", StringComparison.OrdinalIgnoreCase) || machine == "." ||
                machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        // WinNT://<machine>/<name>: a local object of this machine, a domain account, or an entry kept
        // under its own WinNT key (such as NT AUTHORITY's accounts); null when there is none.
        public Node ResolveAccount(string machine, string name)
        {
            if (IsThisMachine(machine))
                return Find("WinNT://localhost/" + name);
            Node domain = DomainByFlatName(machine);
            if (domain != null)
            {
                return Nodes.Find(n => ProviderOf(n.Key) == Provider.Ldap && IsUnder(n.Key, domain.Key) &&
                    string.Equals(n.First("sAMAccountName"), name, StringComparison.OrdinalIgnoreCase));
            }
            return Find("WinNT://" + machine + "/" + name);
        }

        // The WinNT path ADSI gives a SID: DOMAIN/name for domain accounts, else the SID itself.
        public string WinNTPathOfSid(string sid)
        {
            Node n = FindBySid(sid);
            if (n == null)
                return "WinNT://" + sid;
            if (ProviderOf(n.Key) != Provider.Ldap)
                return n.Key;
            Node domain = DomainOf(n.Key);
            return "WinNT://" + (domain != null ? domain.First("nETBIOSName") : "") + "/" + n.First("sAMAccountName");
        }

        // A new object's SID: the domain's (or machine's) SID and the next RID not yet used.
        public string NewSid(string prefix, string counterKey, int floor)
        {
            // New RIDs are one above the highest RID already used under the prefix (or floor when
            // none is), raised to the counter's stored rIDNextRID when that is larger, and the
            // counter then records the RID after the one handed out. AD instead draws RIDs from
            // RID pools handed out by the RID master. For example, with RIDs 1103 and 1105 in use
            // and a counter of 1104, max stays 1105, the new SID ends in 1106, and the counter
            // becomes 1107.
            long max = floor - 1;
            foreach (Node n in Nodes)
            {
                string sid = n.First("objectSid");
                if (sid != null && sid.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase))
                {
                    long rid;
                    if (long.TryParse(sid.Substring(prefix.Length + 1), out rid) && rid > max)
                        max = rid;
                }
            }
            Node counter = Find(counterKey);
            long next;
            if (counter != null && long.TryParse(counter.First("rIDNextRID"), out next) && next > max + 1)
                max = next - 1;
            if (counter != null)
                counter.Set("rIDNextRID", new List<string> { (max + 2).ToString(CultureInfo.InvariantCulture) });
            return prefix + "-" + (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        // ---- values as code sees them ----

        // Raw text values of an attribute, with name, distinguishedName and memberOf computed.
        public List<string> Values(Node n, string name)
        {
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) && ProviderOf(n.Key) == Provider.Ldap)
                return new List<string> { n.Key };
            if (name.Equals("name", StringComparison.OrdinalIgnoreCase))
                return new List<string> { NameOf(n.Key) };
            if (name.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
                return MemberOf(n).ConvertAll(g => g.Key);
            return new List<string>(n.Get(name));
        }

        public static string NameOf(string key)
        {
            if (ProviderOf(key) == Provider.Ldap)
                return Dn.RdnValue(key);
            string k = key.TrimEnd('/');
            return k.Substring(k.LastIndexOf('/') + 1);
        }

        public List<Node> MemberOf(Node n)
        {
            string canon = Dn.Canon(n.Key);
            return Nodes.FindAll(g => g.Get("member").Exists(m => Dn.Canon(m) == canon));
        }

        public static bool IsComputed(string name)
        {
            return name.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("memberOf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only objectSid, groupType, nTMixedDomain, reportToOwner and reportToOriginator come back
        /// typed here, and groupType or nTMixedDomain text that does not parse is returned
        /// unchanged as a string. Every other attribute comes back as its stored text, unlike AD,
        /// which hands out each attribute in its own syntax, such as userAccountControl as an int.
        /// </summary>
        public static object Typed(string name, string text)
        {
            switch (name.ToLowerInvariant())
            {
                case "objectsid":
                    return Sid.ToBytes(text);
                case "grouptype":
                case "ntmixeddomain":
                    int i;
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? (object)i : text;
                case "reporttoowner":
                case "reporttooriginator":
                    return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                default:
                    return text;
            }
        }

        public static string Text(string name, object value)
        {
            if (value is byte[])
                return Sid.ToText((byte[])value);
            if (value is bool)
                return (bool)value ? "TRUE" : "FALSE";
            if (value is Enum)
                return unchecked((int)Convert.ToInt64(value)).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // ---- structural changes ----

        // Renames key oldKey (and everything under it) to newKey, and the DN values that name them.
        public void Rename(string oldKey, string newKey)
        {
            // Only member and managedBy values are rebased to the new DN. Any other DN-valued
            // attribute keeps naming the old DN, unlike AD, which keeps every DN-valued attribute
            // pointing at the renamed object. The object's own subtree is rebased by matching RDN
            // counts, so a child keeps its own RDNs in front of newKey.
            foreach (Node n in Nodes)
            {
                if (IsUnder(n.Key, oldKey))
                    n.Key = Rebase(n.Key, oldKey, newKey);
                foreach (string attr in DnAttributes)
                {
                    List<string> values = n.Get(attr);
                    if (values.Exists(v => IsUnder(v, oldKey)))
                        n.Set(attr, values.ConvertAll(v => IsUnder(v, oldKey) ? Rebase(v, oldKey, newKey) : v));
                }
            }
        }

        private static string Rebase(string key, string oldKey, string newKey)
        {
            int tail = Dn.Split(oldKey).Count;
            List<string> rdns = Dn.Split(key);
            return string.Join(",", rdns.GetRange(0, rdns.Count - tail).ToArray()) +
                (rdns.Count > tail ? "," : "") + newKey;
        }

        // Removes the object at key and its subtree, and the DN values that name them.
        public void DeleteTree(string key)
        {
            // For WinNT and IIS keys the subtree is removed and nothing else in the file is
            // touched. For LDAP keys, member and managedBy values naming a deleted object are
            // dropped as well, and an attribute left with no values is removed from the object.
            Nodes.RemoveAll(n => IsUnder(n.Key, key));
            if (ProviderOf(key) != Provider.Ldap)
                return;
            foreach (Node n in Nodes)
            {
                foreach (string attr in DnAttributes)
                {
                    List<string> values = n.Get(attr);
                    if (values.Exists(v => IsUnder(v, key)))
                        n.Set(attr, values.FindAll(v => !IsUnder(v, key)));
                }
            }
        }
    }

    // Distinguished names as RFC 4514 writes them (AD's escapes: "CN=Smith\, John").
    internal static class Dn
    {
        public static List<string> Split(string dn)
        {
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                    i++;
                else if (dn[i] == ',' || dn[i] == ';')
                {
                    parts.Add(dn.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            if (dn.Trim().Length > 0)
                parts.Add(dn.Substring(start).Trim());
            return parts;
        }

        public static string Rdn(string dn)
        {
            List<string> parts = Split(dn);
            return parts.Count > 0 ? parts[0] : "";
        }

        public static string Parent(string dn)
        {
            List<string> parts = Split(dn);
            return parts.Count > 1 ? string.Join(",", parts.GetRange(1, parts.Count - 1).ToArray()) : "";
        }

        public static string RdnValue(string dn)
        {
            string rdn = Rdn(dn);
            int eq = rdn.IndexOf('=');
            return Unescape(rdn.Substring(eq + 1).Trim());
        }

        // RFC 4514 and RFC 4515 escapes alike: "\XX" is one byte of UTF-8, "\c" is the character c.
        public static byte[] UnescapeBytes(string value)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                    continue;
                }
                if (value[i] == '\\' && i + 1 < value.Length)
                    i++;
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
            return bytes.ToArray();
        }

        public static string Unescape(string value)
        {
            return Encoding.UTF8.GetString(UnescapeBytes(value));
        }

        // A form that compares equal for equal DNs: lower case, unescaped, no spaces around '='.
        public static List<string> CanonParts(string dn)
        {
            List<string> parts = Split(dn);
            for (int i = 0; i < parts.Count; i++)
            {
                int eq = parts[i].IndexOf('=');
                parts[i] = eq < 0 ? parts[i].ToLowerInvariant() :
                    parts[i].Substring(0, eq).Trim().ToLowerInvariant() + "=" +
                    Unescape(parts[i].Substring(eq + 1).Trim()).ToLowerInvariant().Replace(",", "\\,");
            }
            return parts;
        }

        public static string Canon(string dn)
        {
            return string.Join(",", CanonParts(dn).ToArray());
        }
    }

    // Security identifiers: "S-1-5-21-..." text as the data file keeps it, binary as AD hands it out.
    internal static class Sid
    {
        public static byte[] ToBytes(string text)
        {
            string[] parts = text.Split('-');
            if (parts.Length < 3 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Not a SID: " + text);
            byte[] sid = new byte[8 + 4 * (parts.Length - 3)];
            sid[0] = byte.Parse(parts[1], CultureInfo.InvariantCulture);
            sid[1] = (byte)(parts.Length - 3);
            long authority = long.Parse(parts[2], CultureInfo.InvariantCulture);
            for (int i = 0; i < 6; i++)
                sid[2 + i] = (byte)(authority >> (8 * (5 - i)));
            for (int i = 3; i < parts.Length; i++)
            {
                uint sub = uint.Parse(parts[i], CultureInfo.InvariantCulture);
                BitConverter.GetBytes(sub).CopyTo(sid, 8 + 4 * (i - 3));
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(sid, 8 + 4 * (i - 3), 4);
            }
            return sid;
        }

        public static string ToText(byte[] sid)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
                authority = (authority << 8) | sid[i];
            StringBuilder sb = new StringBuilder("S-" + sid[0] + "-" + authority);
            for (int i = 0; i < sid[1]; i++)
                sb.Append('-').Append((uint)(sid[8 + 4 * i] | sid[9 + 4 * i] << 8 | sid[10 + 4 * i] << 16 | sid[11 + 4 * i] << 24));
            return sb.ToString();
        }

        public static bool TryToBytes(string text, out byte[] sid)
        {
            sid = null;
            try
            {
                sid = ToBytes(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
