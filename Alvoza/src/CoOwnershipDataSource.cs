/*
 * Builds a sorted table of the co-owners recorded for a group. The group's account name is turned
 * into a textual SID, the CoOwners table is queried for owner SIDs, and each owner SID is resolved
 * to a domain account. Each account is then looked up in its domain's directory and classified as
 * a user, distribution list or security group. The rows are sorted by domain then name and
 * returned as the only table of a DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace Alvoza
{
    public class CoOwnershipDataSource
    {
        public CoOwnershipDataSource() { }

        public DataSet GetCoOwnershipList(string accountName)
        {
            string groupSid = Utilities.GetGroupTextualSidFromAccountName(accountName);

            GMPDBConnection conn = new GMPDBConnection("GetCoOwnershipList");
            // CommandText
            string cmdText = "SELECT OwnerSid FROM dbo.CoOwners WHERE (GroupSid = @GroupSid)";

            // SqlCommand instance
            SqlCommand dbCmd = new SqlCommand(cmdText, conn.Connection);
            // A null SID is replaced by an empty string so the parameter always carries a value.
            dbCmd.Parameters.AddWithValue("@GroupSid", groupSid ?? string.Empty);

            // Get a SqlDataReader instance.
            SqlDataReader dr = dbCmd.ExecuteReader();

            // Rows are filled by index below, so the column order matters: 0 Name, 1 SamName, 2
            // Domain, 3 Type.
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("Name", typeof(string)));
            dt.Columns.Add(new DataColumn("SamName", typeof(string)));
            dt.Columns.Add(new DataColumn("Domain", typeof(string)));
            dt.Columns.Add(new DataColumn("Type", typeof(string)));

            while (dr.Read())
            {
                DataRow dRow = dt.NewRow();

                string accnt = Utilities.GetAccountNameFromTextualSid(dr.GetString(0));

                // Owners whose SID no longer resolves to an account are skipped, as are accounts
                // the directory search does not find, so the table can hold fewer rows than the
                // query returned.
                if (accnt != null)
                {
                    string accntName = null;
                    string dmn = null;
                    Utilities.ParseAccountName(accnt, out accntName, out dmn);
                    string typeName = null;
                    DirectoryEntry dmnEntry = Utilities.GetDirectoryEntryFromDomainFlatName(dmn);
                    // The account name is escaped so that characters such as * or ( cannot change
                    // the filter; for example "a*b" becomes "a\2ab".
                    string dirFilter = "(sAMAccountName=" + EscapeLdapFilterValue(accntName) + ")";
                    DirectorySearcher dirSearch = new DirectorySearcher(dmnEntry, dirFilter);
                    SearchResult theResult = dirSearch.FindOne();

                    if (theResult != null)
                    {
                        if (theResult.GetDirectoryEntry().Properties["objectClass"].Contains("group"))
                        {
                            GroupType gt = (GroupType)theResult.GetDirectoryEntry().Properties["groupType"][0];
                            // Only these three group types count as distribution lists; every
                            // other group type is labeled a security group.
                            if (GroupType.DLDomainLocal == gt || GroupType.DLGlobal == gt || GroupType.DLUniversal == gt)
                            {
                                typeName = "Distribution List";
                            }
                            else
                            {
                                typeName = "Security Group";
                            }
                        }
                        else
                        {
                            // Any found object whose objectClass does not include "group" is
                            // labeled a user.
                            typeName = "User";
                        }

                        dRow[0] = Utilities.GetCommonNameFromAccountName(dmn + @"\" + accntName);
                        dRow[1] = accntName;
                        dRow[2] = dmn;
                        dRow[3] = typeName;
                        dt.Rows.Add(dRow);
                    }
                }
            }
            dr.Close();
            conn.Close();

            DataView dv = dt.DefaultView;
            // Rows are ordered by Domain, then by Name, both ascending, and ToTable copies them
            // out in that order.
            dv.Sort = "Domain, Name ASC";
            DataTable sortedDT = dv.ToTable();

            DataSet result = new DataSet();
            result.Tables.Add(sortedDT);

            return result;
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and two hex
        /// digits, as LDAP filter syntax requires; every other character is copied unchanged. Null
        /// or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
