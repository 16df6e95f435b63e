// Stand-in for the search filter evaluation that Active Directory performs (RFC 4515 filters).
// Part of the System.DirectoryServices stand-in; matches objects of the directory data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.DirectoryServices
{
    internal sealed class LdapFilter
    {
        private enum Kind { And, Or, Not, Equal, Present, Substring, GreaterOrEqual, LessOrEqual, Extensible }

        private Kind _Kind;
        private readonly List<LdapFilter> _Children = new List<LdapFilter>();
        private string _Attr;
        private string _Rule;
        private string _Value;
        private byte[] _Bytes;
        private List<string> _Parts;

        // objectCategory short names as AD resolves them to the class's default category.
        internal static readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", "Person" },
            { "person", "Person" },
            { "contact", "Person" },
            { "group", "Group" },
            { "computer", "Computer" },
            { "organizationalUnit", "Organizational-Unit" },
            { "container", "Container" },
            { "domain", "Domain-DNS" },
            { "domainDNS", "Domain-DNS" },
            { "publicFolder", "ms-Exch-Public-Folder" }
        };

        public static LdapFilter Parse(string text)
        {
            string f = (text ?? "").Trim();
            if (f.Length == 0)
                f = "(objectClass=*)";
            if (f[0] != '(')
                f = "(" + f + ")";
            int pos = 0;
            LdapFilter filter = ParseFilter(f, ref pos);
            if (pos != f.Length)
                throw Invalid(text);
            return filter;
        }

        private static ArgumentException Invalid(string text)
        {
            return new ArgumentException("The (" + text + ") search filter is invalid.");
        }

        private static LdapFilter ParseFilter(string f, ref int pos)
        {
            if (pos >= f.Length || f[pos] != '(')
                throw Invalid(f);
            pos++;
            LdapFilter result = new LdapFilter();
            char c = pos < f.Length ? f[pos] : ')';
            if (c == '&' || c == '|')
            {
                result._Kind = c == '&' ? Kind.And : Kind.Or;
                pos++;
                while (pos < f.Length && f[pos] == '(')
                    result._Children.Add(ParseFilter(f, ref pos));
            }
            else if (c == '!')
            {
                result._Kind = Kind.Not;
                pos++;
                // AD also takes "(!attr=value)", the item without its own parentheses.
                result._Children.Add(pos < f.Length && f[pos] == '(' ? ParseFilter(f, ref pos) : ParseItem(f, ref pos));
            }
            else
                result = ParseItem(f, ref pos);
            if (pos >= f.Length || f[pos] != ')')
                throw Invalid(f);
            pos++;
            return result;
        }

        private static LdapFilter ParseItem(string f, ref int pos)
        {
            int end = pos;
            while (end < f.Length && f[end] != ')' && f[end] != '(')
                end++;
            string item = f.Substring(pos, end - pos);
            pos = end;
            int eq = item.IndexOf('=');
            if (eq <= 0)
                throw Invalid(f);
            LdapFilter r = new LdapFilter();
            string attr = item.Substring(0, eq);
            r._Value = item.Substring(eq + 1);
            char op = attr[attr.Length - 1];
            r._Kind = op == '>' ? Kind.GreaterOrEqual : op == '<' ? Kind.LessOrEqual : op == ':' ? Kind.Extensible : Kind.Equal;
            if (op == '>' || op == '<' || op == '~' || op == ':')
                attr = attr.Substring(0, attr.Length - 1);
            if (op == ':')
            {
                // attr[:dn]:rule:=value; the rules AD knows are matched below.
                string[] ext = attr.Split(':');
                attr = ext[0];
                r._Rule = ext[ext.Length - 1];
            }
            r._Attr = attr.Trim();
            if (r._Kind == Kind.Equal && r._Value == "*")
                r._Kind = Kind.Present;
            else if (r._Kind == Kind.Equal && r._Value.Contains("*"))
            {
                r._Kind = Kind.Substring;
                r._Parts = new List<string>(r._Value.Split('*')).ConvertAll(p => Dn.Unescape(p));
            }
            else
            {
                r._Bytes = Dn.UnescapeBytes(r._Value);
                r._Value = Encoding.UTF8.GetString(r._Bytes);
            }
            return r;
        }

        public bool Matches(Store store, Node node)
        {
            switch (_Kind)
            {
                case Kind.And:
                    return _Children.TrueForAll(c => c.Matches(store, node));
                case Kind.Or:
                    return _Children.Exists(c => c.Matches(store, node));
                case Kind.Not:
                    return !_Children[0].Matches(store, node);
            }
            List<string> values = store.Values(node, _Attr);
            if (_Kind == Kind.Present)
                return values.Count > 0;
            return values.Exists(v => MatchValue(v));
        }

        private bool MatchValue(string stored)
        {
            string attr = _Attr.ToLowerInvariant();
            switch (_Kind)
            {
                case Kind.Substring:
                    return MatchSubstring(stored);
                case Kind.GreaterOrEqual:
                    return Compare(stored, _Value) >= 0;
                case Kind.LessOrEqual:
                    return Compare(stored, _Value) <= 0;
                case Kind.Extensible:
                    long a;
                    long b;
                    if (!long.TryParse(stored, out a) || !long.TryParse(_Value, out b))
                        return false;
                    if (_Rule == "1.2.840.113556.1.4.803")
                        return (a & b) == b;
                    if (_Rule == "1.2.840.113556.1.4.804")
                        return (a & b) != 0;
                    // Any rule other than the two bitwise ones, the in-chain rule included, is
                    // compared here as plain integer equality, and a value that is not an integer
                    // never matches. AD applies each matching rule it supports, and for the
                    // in-chain rule it follows linked attributes through nested objects.
                    return a == b;
            }
            if (attr == "objectsid")
            {
                byte[] sid;
                byte[] wanted = _Value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) && Sid.TryToBytes(_Value, out sid) ? sid : _Bytes;
                return Sid.TryToBytes(stored, out sid) && Convert.ToBase64String(sid) == Convert.ToBase64String(wanted);
            }
            // Only the short names in Categories resolve here, so any other class name matches
            // nothing. AD resolves the name of any schema class to that class's default object
            // category.
            if (attr == "objectcategory" && _Value.IndexOf('=') < 0)
            {
                string category;
                return Categories.TryGetValue(_Value, out category) && string.Equals(Dn.RdnValue(stored), category, StringComparison.OrdinalIgnoreCase);
            }
            if (attr == "distinguishedname" || attr == "member" || attr == "managedby" || attr == "memberof" || attr == "objectcategory")
                return Dn.Canon(stored) == Dn.Canon(_Value);
            return string.Equals(stored, _Value, StringComparison.OrdinalIgnoreCase);
        }

        private static int Compare(string a, string b)
        {
            long x;
            long y;
            if (long.TryParse(a, out x) && long.TryParse(b, out y))
                return x.CompareTo(y);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private bool MatchSubstring(string stored)
        {
            string s = stored.ToLowerInvariant();
            int pos = 0;
            for (int i = 0; i < _Parts.Count; i++)
            {
                string part = _Parts[i].ToLowerInvariant();
                if (i == 0)
                {
                    if (!s.StartsWith(part, StringComparison.Ordinal))
                        return false;
                    pos = part.Length;
                }
                else if (i == _Parts.Count - 1)
                    return s.Length - pos >= part.Length && s.EndsWith(part, StringComparison.Ordinal);
                else
                {
                    int at = s.IndexOf(part, pos, StringComparison.Ordinal);
                    if (at < 0)
                        return false;
                    pos = at + part.Length;
                }
            }
            return true;
        }
    }
}
