using System;
using System.Data.SqlClient;

namespace Alvoza
{
    /// <summary>
    /// An open connection to the GMDB database on the server that the registry names, made with
    /// the Windows login of the account the portal runs as.
    /// </summary>
    public class GMPDBConnection
    {
        private SqlConnection _Connection;

        /// <param name="caller">Name of the calling function.</param>
        public GMPDBConnection(string caller)
        {
            string connectString = "Persist Security Info=False;Integrated Security=SSPI;" +
                "database=GMDB;server=" + Config.GetDBLocation();

            _Connection = new SqlConnection(connectString);
            _Connection.Open();
        }

        public SqlConnection Connection
        {
            get
            {
                return _Connection;
            }
        }

        public void Close()
        {
            _Connection.Close();
        }
    }
}
