/*
 * Prints every row of dbo.Groups to the console, one block per group separated by a blank line,
 * with the SID resolved to domain\name.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using Alvoza;

namespace DumpDB
{
    class Program
    {
        static void Main(string[] args)
        {
            GMPDBConnection gmp = new GMPDBConnection("DumpDB");

            String groupsQuery = "SELECT GroupSid, EditMode, CoOwnerRights, Flags, Additional FROM dbo.Groups";
            SqlCommand groupsCommand = new SqlCommand(groupsQuery, gmp.Connection);

            SqlDataReader groupReader = groupsCommand.ExecuteReader();
            while (groupReader.Read())
            {
                // The ordinals below follow the SELECT column order, so reordering the query means
                // changing these indices; the typed getters throw on NULL or mismatched column
                // types.
                string sTextualSid = groupReader.GetString(0);
                string name = null;
                string domain = null;
                // If the helper leaves name or domain null, the string concatenation prints them
                // as empty text.
                Utilities.GetNameAndDomainFromGroupTextualSid(sTextualSid, out name, out domain);
                Console.WriteLine("Group Name     - " + domain + "\\" + name);                
                Console.WriteLine("Group Sid      - " + sTextualSid);
                Console.WriteLine("EditMode       - " + groupReader.GetInt32(1).ToString());
                Console.WriteLine("CoOwnersRights - " + groupReader.GetInt32(2).ToString());
                Console.WriteLine("Flags          - " + groupReader.GetInt32(3).ToString());
                Console.WriteLine("Additional     - " + groupReader.GetInt64(4).ToString());
                Console.WriteLine("");
            }            
            // The reader is closed before the connection is.
            groupReader.Close();
            gmp.Close();
        }
    }
}
