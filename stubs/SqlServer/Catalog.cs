// SQL Server stand-in: the server's catalog and its Windows logins. Replaces SQL Server's master database
// (databases, logins, database users and their fixed role memberships, kept in <data>/catalog.sqlite, each
// database's tables in <data>/<name>.db) and its SSPI login check (NTLM/SPNEGO tokens handed to .NET's
// NegotiateAuthentication, which names the Windows login). Runs CREATE/DROP DATABASE, CREATE LOGIN ... FROM
// WINDOWS, CREATE USER ... FOR LOGIN, DROP USER and sp_addrolemember, and fills the sys.databases,
// sys.server_principals and sys.database_principals views of a session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    sealed class Catalog
    {
        const string Name = @"(""(?:[^""]|"""")*""|[\w#$@]+)";
        const string Argument = @"('(?:[^']|'')*'|@\w+)";
        static readonly string[] FixedRoles =
        {
            "db_owner", "db_datareader", "db_datawriter", "db_ddladmin", "db_securityadmin", "db_accessadmin",
            "db_backupoperator", "db_denydatareader", "db_denydatawriter"
        };

        readonly string folder;
        readonly HashSet<string> admins;
        readonly object gate = new object();

        // The administrators (sysadmin) are Windows logins named on the command line; they are added to the
        // catalog's logins, so they can connect and create everything else.
        public Catalog(string folder, IEnumerable<string> admins)
        {
            this.folder = folder;
            this.admins = new HashSet<string>(admins, StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(folder);
            Exec("CREATE TABLE IF NOT EXISTS databases (database_id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                "name TEXT NOT NULL UNIQUE COLLATE NOCASE)");
            Exec("CREATE TABLE IF NOT EXISTS logins (principal_id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                "name TEXT NOT NULL UNIQUE COLLATE NOCASE, type TEXT NOT NULL)");
            Exec("CREATE TABLE IF NOT EXISTS users (principal_id INTEGER PRIMARY KEY AUTOINCREMENT, database_id INTEGER NOT NULL, " +
                "name TEXT NOT NULL COLLATE NOCASE, login TEXT NOT NULL COLLATE NOCASE, UNIQUE (database_id, name))");
            Exec("CREATE TABLE IF NOT EXISTS role_members (database_id INTEGER NOT NULL, role TEXT NOT NULL COLLATE NOCASE, " +
                "member TEXT NOT NULL COLLATE NOCASE, UNIQUE (database_id, role, member))");
            // Only master is made here, while SQL Server also has tempdb, model and msdb, so those
            // names are unknown here and can even be created as ordinary databases.
            Exec("INSERT OR IGNORE INTO databases (database_id, name) VALUES (1, 'master')");
            foreach (string admin in this.admins)
            {
                Exec("INSERT OR IGNORE INTO logins (name, type) VALUES (@name, 'U')", ("@name", admin));
            }
        }

        public NegotiateAuthentication NewAuthentication()
        {
            return new NegotiateAuthentication(new NegotiateAuthenticationServerOptions { Package = "Negotiate" });
        }

        public bool IsAdmin(string login)
        {
            return admins.Contains(login);
        }

        public bool LoginExists(string login)
        {
            return Query("SELECT 1 FROM logins WHERE name = @name", ("@name", login)).Count > 0;
        }

        public long DatabaseId(string name)
        {
            List<object[]> rows = Query("SELECT database_id FROM databases WHERE name = @name", ("@name", name));
            return rows.Count == 0 ? 0 : (long)rows[0][0];
        }

        public string DatabaseName(long id)
        {
            return (string)Query("SELECT name FROM databases WHERE database_id = @id", ("@id", id))[0][0];
        }

        public string DatabaseFile(string name)
        {
            return Path.Combine(folder, name + ".db");
        }

        // The fixed roles of the login's user in a database; null when the login has no user there.
        public HashSet<string> Roles(string login, long databaseId)
        {
            List<object[]> users = Query("SELECT name FROM users WHERE database_id = @db AND login = @login",
                ("@db", databaseId), ("@login", login));
            if (users.Count == 0)
            {
                return null;
            }
            HashSet<string> roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object[] row in Query("SELECT role FROM role_members WHERE database_id = @db AND member = @user",
                ("@db", databaseId), ("@user", users[0][0])))
            {
                roles.Add((string)row[0]);
            }
            return roles;
        }

        // Copies the catalog into the session's sys_* tables before a statement reads them.
        public void Fill(SqliteConnection session, long databaseId)
        {
            List<object[]> databases = Query("SELECT name, database_id FROM databases ORDER BY database_id");
            // Only Windows logins appear in sys.server_principals here, while SQL Server also
            // lists sa, the server roles and its other principals.
            List<object[]> logins = Query("SELECT principal_id, name, type, 'WINDOWS_LOGIN' FROM logins");
            // Here sys.database_principals holds only the users, with none of the dbo, guest or
            // fixed role rows that SQL Server lists.
            List<object[]> users = Query("SELECT principal_id + 4, name, 'U', 'WINDOWS_USER' FROM users WHERE database_id = @db",
                ("@db", databaseId));
            Copy(session, "sys_databases", databases, "@a, @b");
            Copy(session, "sys_server_principals", logins, "@a, @b, @c, @d");
            Copy(session, "sys_database_principals", users, "@a, @b, @c, @d");
        }

        static void Copy(SqliteConnection session, string table, List<object[]> rows, string values)
        {
            using (SqliteCommand command = session.CreateCommand())
            {
                command.CommandText = "DELETE FROM temp." + table;
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO temp." + table + " VALUES (" + values + ")";
                foreach (object[] row in rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < row.Length; i++)
                    {
                        command.Parameters.AddWithValue("@" + (char)('a' + i), row[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        // Runs the statements that change the catalog; false when the statement is not one of them.
        public bool TryExecute(SqlEngine session, string sql, Dictionary<string, object> parameters)
        {
            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            Match m;
            if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+" + Name + @"\s*$", options)).Success)
            {
                string name = Unquote(m.Groups[1].Value);
                RequireAdmin(session);
                // SQL Server takes any valid identifier of up to 128 characters as a database
                // name, so this check refuses names that it would accept.
                if (!Regex.IsMatch(name, @"^[\w $#@-]+$"))
                {
                    throw new SqlError(50000, 16, "Database names here are made of letters, digits, spaces and _ $ # @ - only.");
                }
                if (DatabaseId(name) != 0)
                {
                    throw new SqlError(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
                }
                Exec("INSERT INTO databases (name) VALUES (@name)", ("@name", name));
                return true;
            }
            if ((m = Regex.Match(sql, @"^DROP\s+DATABASE\s+" + Name + @"\s*$", options)).Success)
            {
                string name = Unquote(m.Groups[1].Value);
                RequireAdmin(session);
                long id = DatabaseId(name);
                // Only master is kept from being dropped, and a database with sessions open is
                // still dropped, where SQL Server refuses while connections use it.
                if (id <= 1)
                {
                    throw new SqlError(3701, 11, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
                }
                Exec("DELETE FROM role_members WHERE database_id = @id", ("@id", id));
                Exec("DELETE FROM users WHERE database_id = @id", ("@id", id));
                name = DatabaseName(id);
                Exec("DELETE FROM databases WHERE database_id = @id", ("@id", id));
                File.Delete(DatabaseFile(name));
                File.Delete(DatabaseFile(name) + "-journal");
                return true;
            }
            if ((m = Regex.Match(sql, @"^CREATE\s+LOGIN\s+" + Name + @"\s+FROM\s+WINDOWS\s*$", options)).Success)
            {
                string name = Unquote(m.Groups[1].Value);
                RequireAdmin(session);
                // The Windows account itself is not looked up here, while SQL Server rejects a
                // name that Windows does not know.
                if (LoginExists(name))
                {
                    throw new SqlError(15025, 16, "The server principal '" + name + "' already exists.");
                }
                Exec("INSERT INTO logins (name, type) VALUES (@name, 'U')", ("@name", name));
                return true;
            }
            if ((m = Regex.Match(sql, @"^CREATE\s+USER\s+" + Name + @"\s+(?:FOR|FROM)\s+LOGIN\s+" + Name + @"\s*$", options)).Success)
            {
                string name = Unquote(m.Groups[1].Value), login = Unquote(m.Groups[2].Value);
                RequireAdmin(session);
                if (!LoginExists(login))
                {
                    throw new SqlError(15007, 16, "'" + login + "' is not a valid login or you do not have permission.");
                }
                // A login that already has another user in this database is not refused here as it
                // is in SQL Server, and Roles then reads only the first of its users.
                if (UserExists(session.DatabaseId, name))
                {
                    throw new SqlError(15023, 16, "User, group, or role '" + name + "' already exists in the current database.");
                }
                Exec("INSERT INTO users (database_id, name, login) VALUES (@db, @name, @login)",
                    ("@db", session.DatabaseId), ("@name", name), ("@login", login));
                return true;
            }
            if ((m = Regex.Match(sql, @"^DROP\s+USER\s+" + Name + @"\s*$", options)).Success)
            {
                string name = Unquote(m.Groups[1].Value);
                RequireAdmin(session);
                if (!UserExists(session.DatabaseId, name))
                {
                    throw new SqlError(15151, 16, "Cannot drop the user '" + name + "', because it does not exist or you do not have permission.");
                }
                Exec("DELETE FROM role_members WHERE database_id = @db AND member = @name", ("@db", session.DatabaseId), ("@name", name));
                Exec("DELETE FROM users WHERE database_id = @db AND name = @name", ("@db", session.DatabaseId), ("@name", name));
                return true;
            }
            if ((m = Regex.Match(sql, @"^EXEC(?:UTE)?\s+sp_addrolemember\s+" + Argument + @"\s*,\s*" + Argument + @"\s*$", options)).Success)
            {
                string role = Value(m.Groups[1].Value, parameters), member = Value(m.Groups[2].Value, parameters);
                RequireAdmin(session);
                // Only the fixed database roles exist here, while SQL Server also accepts roles
                // made with CREATE ROLE.
                if (Array.FindIndex(FixedRoles, r => r.Equals(role, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    throw new SqlError(15014, 16, "The role '" + role + "' does not exist in the current database.");
                }
                if (!UserExists(session.DatabaseId, member))
                {
                    throw new SqlError(15410, 11, "User or role '" + member + "' does not exist in this database.");
                }
                Exec("INSERT OR IGNORE INTO role_members (database_id, role, member) VALUES (@db, @role, @member)",
                    ("@db", session.DatabaseId), ("@role", role.ToLowerInvariant()), ("@member", member));
                return true;
            }
            return false;
        }

        static void RequireAdmin(SqlEngine session)
        {
            // Only sysadmin may change the catalog here, whereas SQL Server also lets roles such
            // as securityadmin, dbcreator, db_owner or db_accessadmin run some of these
            // statements.
            if (!session.IsAdmin)
            {
                throw new SqlError(15247, 16, "User does not have permission to perform this action.");
            }
        }

        static string Unquote(string name)
        {
            return name.StartsWith("\"", StringComparison.Ordinal) ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"") : name;
        }

        static string Value(string argument, Dictionary<string, object> parameters)
        {
            if (argument.StartsWith("'", StringComparison.Ordinal))
            {
                return argument.Substring(1, argument.Length - 2).Replace("''", "'");
            }
            if (!parameters.TryGetValue(argument, out object value))
            {
                throw new SqlError(137, 15, "Must declare the scalar variable \"" + argument + "\".");
            }
            return Convert.ToString(value);
        }

        bool UserExists(long databaseId, string name)
        {
            return Query("SELECT 1 FROM users WHERE database_id = @db AND name = @name", ("@db", databaseId), ("@name", name)).Count > 0;
        }

        void Exec(string sql, params (string, object)[] parameters)
        {
            Query(sql, parameters);
        }

        List<object[]> Query(string sql, params (string, object)[] parameters)
        {
            lock (gate)
            {
                using (SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(folder, "catalog.sqlite"),
                    Pooling = false
                }.ToString()))
                {
                    connection.Open();
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    {
                        foreach ((string name, object value) in parameters)
                        {
                            command.Parameters.AddWithValue(name, value);
                        }
                        List<object[]> rows = new List<object[]>();
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                        }
                        return rows;
                    }
                }
            }
        }
    }
}
