using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using Alvoza;

namespace ManageErrorLog
{
    class Program
    {
        /// <summary>
        /// Writes every error row with ErrorId above zero to a new text file, and only prints an
        /// error if the file already exists, so an earlier dump is never overwritten.
        /// </summary>
        private static void DumpToFile( string filename )
        {
            SqlDataReader reader = null;

            if( !File.Exists(filename) )
            {
                using( StreamWriter writer = File.CreateText(filename) )
                {
                    GMPDBConnection cn = new GMPDBConnection("DumpToFile");
                    string query = "SELECT ErrorId, ErrorDate, ErrorType, ErrorText FROM dbo.Errors WHERE (ErrorId > 0)";
                    SqlCommand cmd = new SqlCommand(query, cn.Connection);
                    // Fields are read by position, so the column order in the SELECT must match
                    // indexes 0 to 3; a NULL type or text makes GetString throw, and the exception
                    // goes to the catch in Main.
                    reader = cmd.ExecuteReader();
                    
                    while( reader.Read() )
                    {
                        Int64 id    = reader.GetInt64(0);
                        DateTime dt = reader.GetDateTime(1);
                        string type = reader.GetString(2);
                        string text = reader.GetString(3);

                        // Each row becomes an "id  date" line, then the type and the text indented
                        // by four spaces, then two blank lines; for example, id 7 gives "7  "
                        // followed by the date in the current culture's format.
                        writer.WriteLine( id.ToString()+"  "+dt.ToString());
                        writer.WriteLine( "    "+type );
                        writer.WriteLine( "    "+text );
                        writer.WriteLine();
                        writer.WriteLine();
                    }
                
                    cn.Close();

                    Console.Write("Logs successfully written to - "+filename);
                }
            }
            else
            {
                Console.Write("ERROR - File already exists!!");
            }
        }

        private static void Clear()
        {
            // Deletes the same rows the dump reads (ErrorId above zero), so dumping first and
            // clearing after covers one set of rows, unless rows are added in between.
            GMPDBConnection cn = new GMPDBConnection("ClearErrorLog");
            SqlCommand cmd = null;
            string query = "DELETE FROM dbo.Errors WHERE (ErrorId > 0)";

            cmd = new SqlCommand(query, cn.Connection);
            cmd.ExecuteNonQuery();

            cn.Close();
        }

        private static void Usage()
        {
            Console.WriteLine("Usage: ManageErrorLog <option>");
            Console.WriteLine("   Options");
            Console.WriteLine("       -clear  : clears all errors out of the error log");
            Console.WriteLine("       -dump <filename> : dumps all error logs to the specified file");
        }

        static void Main(string[] args)
        {
            try
            {
                // Only the first argument picks the mode, and the comparison ignores case, so
                // "-CLEAR" also works; arguments beyond those a mode uses are ignored.
                if( args.Length < 1 || args[0] == null )
                {
                    Usage();
                    return;
                }

                if( args[0].Equals("-clear", StringComparison.InvariantCultureIgnoreCase) )
                {
                    Clear();
                }
                else if( args[0].Equals("-dump", StringComparison.InvariantCultureIgnoreCase) )
                {
                    if( args.Length < 2 || args[1] == null )
                    {
                        Console.WriteLine("ERROR : A file must be specified!!");
                        return;
                    }

                    DumpToFile(args[1]);
                }
                else
                {
                    Usage();
                    return;
                }
            }
            catch( System.Exception e )
            {
                // Any exception from either mode ends up here and prints the usage, then the full
                // exception text; if it happens during a dump, the file created so far stays, so a
                // rerun with that name reports that it exists.
                Usage();
                Console.WriteLine();
                Console.Write( e.ToString() );
            }
        }
    }
}
