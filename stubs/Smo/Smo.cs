// SMO stand-in: replaces Microsoft.SqlServer.Management.Smo (SQL Server Management Objects) for the members
// GMDBSetup calls. Each object issues plain T-SQL through System.Data.SqlClient to the server it names,
// with the connection the project uses (Windows login); databases, logins, users and tables are read from
// the server's catalog views (sys.databases, sys.server_principals, sys.database_principals, sys.tables,
// sys.columns) on every access, so nothing is cached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType
    {
        WindowsUser = 0
    }

    public class Server
    {
        public Server(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        public LoginCollection Logins
        {
            get { return new LoginCollection(this); }
        }

        // A round trip to the server: an unreachable or unknown server throws here.
        public void Initialize()
        {
            ReadNames(null, "SELECT name FROM sys.databases");
        }

        internal static string Quote(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        internal SqlConnection Open(string database)
        {
            string connectString = "Persist Security Info=False;Integrated Security=SSPI;server=" + Name;
            if (database != null)
            {
                connectString += ";database=" + database;
            }
            SqlConnection connection = new SqlConnection(connectString);
            connection.Open();
            return connection;
        }

        internal List<string> ReadNames(string database, string sql, params SqlParameter[] parameters)
        {
            List<string> names = new List<string>();
            using (SqlConnection connection = Open(database))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        names.Add(reader.GetString(0));
                    }
                }
            }
            return names;
        }

        internal void Execute(string database, string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = Open(database))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }
    }

    public class DatabaseCollection : IEnumerable
    {
        private readonly Server server;
        private readonly List<string> names;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
            names = server.ReadNames(null, "SELECT name FROM sys.databases");
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public Database this[string name]
        {
            get
            {
                string found = names.Find(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                return found == null ? null : new Database(server, found);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string name in names)
            {
                yield return new Database(server, name);
            }
        }
    }

    public class Database
    {
        public Database(Server server, string name)
        {
            Parent = server;
            Name = name;
        }

        public Server Parent { get; private set; }

        public string Name { get; private set; }

        public TableCollection Tables
        {
            get { return new TableCollection(this); }
        }

        public UserCollection Users
        {
            get { return new UserCollection(this); }
        }

        public void Create()
        {
            Parent.Execute(null, "CREATE DATABASE " + Server.Quote(Name));
        }

        public void Drop()
        {
            Parent.Execute(null, "DROP DATABASE " + Server.Quote(Name));
        }
    }

    public class TableCollection : IEnumerable
    {
        private readonly List<Table> tables = new List<Table>();

        internal TableCollection(Database database)
        {
            foreach (string name in database.Parent.ReadNames(database.Name, "SELECT name FROM sys.tables ORDER BY name"))
            {
                tables.Add(new Table(database, name));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return tables.GetEnumerator();
        }
    }

    public class Table
    {
        internal Table(Database database, string name)
        {
            Parent = database;
            Name = name;
        }

        public Database Parent { get; private set; }

        public string Name { get; private set; }

        public ColumnCollection Columns
        {
            get { return new ColumnCollection(this); }
        }
    }

    public class ColumnCollection
    {
        private readonly List<string> names;

        internal ColumnCollection(Table table)
        {
            names = table.Parent.Parent.ReadNames(table.Parent.Name,
                "SELECT c.name FROM sys.columns c JOIN sys.tables t ON c.object_id = t.object_id " +
                "WHERE t.name = @table ORDER BY c.column_id",
                new SqlParameter("@table", table.Name));
        }

        public bool Contains(string name)
        {
            return names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class LoginCollection : IEnumerable
    {
        private readonly Server server;
        private readonly List<string> names;

        internal LoginCollection(Server server)
        {
            this.server = server;
            // Only Windows users, Windows groups and SQL logins are read, so logins mapped to
            // certificates or asymmetric keys are missing. SMO's Logins collection includes them.
            names = server.ReadNames(null, "SELECT name FROM sys.server_principals WHERE type IN ('U', 'G', 'S') ORDER BY name");
        }

        public bool Contains(string name)
        {
            return names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string name in names)
            {
                yield return new Login(server, name);
            }
        }
    }

    public class Login
    {
        private readonly Server server;

        public Login(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public LoginType LoginType { get; set; }

        public void Create()
        {
            // LoginType is never read, so every login is created FROM WINDOWS. SMO builds the
            // statement from the type, for example a SQL Server login with a password.
            server.Execute(null, "CREATE LOGIN " + Server.Quote(Name) + " FROM WINDOWS");
        }
    }

    public class UserCollection : IEnumerable
    {
        private readonly List<User> users = new List<User>();

        internal UserCollection(Database database)
        {
            // As with logins, only principal types U, G and S are read, so users mapped to
            // certificates or asymmetric keys are left out. SMO's Users collection includes them.
            foreach (string name in database.Parent.ReadNames(database.Name,
                "SELECT name FROM sys.database_principals WHERE type IN ('U', 'G', 'S') ORDER BY name"))
            {
                users.Add(new User(database, name));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return users.GetEnumerator();
        }
    }

    public class User
    {
        private readonly Database database;

        public User(Database database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        public string Login { get; set; }

        public void Create()
        {
            database.Parent.Execute(database.Name,
                "CREATE USER " + Server.Quote(Name) + " FOR LOGIN " + Server.Quote(Login));
        }

        public void AddToRole(string role)
        {
            database.Parent.Execute(database.Name, "EXEC sp_addrolemember @role, @user",
                new SqlParameter("@role", role), new SqlParameter("@user", Name));
        }

        public void Drop()
        {
            database.Parent.Execute(database.Name, "DROP USER " + Server.Quote(Name));
        }
    }
}
