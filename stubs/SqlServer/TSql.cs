// SQL Server stand-in: runs the T-SQL that the project sends on the SQLite file of the session's database.
// Replaces SQL Server's query engine. A batch is split into statements, each is translated where SQLite
// differs (bracket quoting, dbo. names, INSERT without INTO, GETDATE(), @@IDENTITY, IDENTITY columns,
// ALTER TABLE ... ADD, case-insensitive text columns) and its result columns get the SQL Server type that
// their table declares, so that SqlDataReader's typed getters work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServer
{
    enum SqlType
    {
        Int, BigInt, SmallInt, TinyInt, Bit, Float, DateTime, NVarChar, NText, VarBinary
    }

    sealed class Column
    {
        public string Name;
        public SqlType Type;
    }

    // One statement's outcome: the rows of a SELECT (Columns set) or the count of rows changed.
    sealed class Result
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public long Count = -1;
        public ushort Command;
    }

    sealed class SqlError : Exception
    {
        public SqlError(int number, byte severity, string message) : base(message)
        {
            Number = number;
            Severity = severity;
        }

        public int Number { get; }

        public byte Severity { get; }
    }

    // A login's session on one database.
    sealed class SqlEngine : IDisposable
    {
        const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
        /// <summary>
        /// GETDATE() here moves in millisecond steps, while a SQL Server datetime is rounded to
        /// steps of about 3 ms.
        /// </summary>
        const string Now = "(strftime('%Y-%m-%dT%H:%M:%f', 'now', 'localtime'))";
        const string UtcNow = "(strftime('%Y-%m-%dT%H:%M:%f', 'now'))";
        static readonly Regex EmptyCall = new Regex(@"\G\s*\(\s*\)");
        static readonly string[] TextTypes = { "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname" };
        /// <summary>
        /// Only the sys views that statements read here are made, with few columns: sys.tables and
        /// sys.columns give just object_id, name and column_id, where SQL Server's have many more.
        /// </summary>
        static readonly string[] Setup =
        {
            "PRAGMA busy_timeout = 30000",
            "CREATE TEMP TABLE sys_databases (name nvarchar(128), database_id int)",
            "CREATE TEMP TABLE sys_server_principals (principal_id int, name nvarchar(128), type char(1), type_desc nvarchar(60))",
            "CREATE TEMP TABLE sys_database_principals (principal_id int, name nvarchar(128), type char(1), type_desc nvarchar(60))",
            "CREATE TEMP VIEW sys_tables AS SELECT CAST(rowid AS int) AS object_id, CAST(name AS nvarchar) AS name " +
                "FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'",
            "CREATE TEMP VIEW sys_columns AS SELECT CAST(t.rowid AS int) AS object_id, CAST(c.name AS nvarchar) AS name, " +
                "c.cid + 1 AS column_id FROM main.sqlite_master t, pragma_table_info(t.name, 'main') c " +
                "WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite%'"
        };

        readonly Catalog catalog;
        readonly SqliteConnection connection;
        readonly HashSet<string> roles;
        object identity;

        public SqlEngine(Catalog catalog, string login, string database)
        {
            this.catalog = catalog;
            Login = login;
            if (!catalog.LoginExists(login))
            {
                throw new SqlError(18456, 14, "Login failed for user '" + login + "'.");
            }
            DatabaseId = catalog.DatabaseId(database);
            IsAdmin = catalog.IsAdmin(login);
            roles = DatabaseId == 1 ? new HashSet<string> { "db_datareader" } : catalog.Roles(login, DatabaseId);
            if (DatabaseId == 0 || (!IsAdmin && roles == null))
            {
                throw new SqlError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            }
            Database = catalog.DatabaseName(DatabaseId);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = catalog.DatabaseFile(Database),
                Pooling = false
            }.ToString());
            connection.Open();
            foreach (string sql in Setup)
            {
                Run(sql, null);
            }
        }

        public string Login { get; }

        public bool IsAdmin { get; }

        public string Database { get; }

        public long DatabaseId { get; }

        public void Dispose()
        {
            connection.Dispose();
        }

        // Runs a batch; each statement's result goes to emit. The first error ends the batch.
        public void Execute(string batch, Dictionary<string, object> parameters, Action<Result> emit)
        {
            // The first error ends the whole batch here, while under SQL Server most errors, a key
            // violation for instance, end only their own statement and the batch goes on.
            parameters = parameters ?? new Dictionary<string, object>();
            foreach (string statement in Split(batch))
            {
                foreach (string sql in Translate(statement))
                {
                    if (catalog.TryExecute(this, sql, parameters))
                    {
                        emit(new Result());
                        continue;
                    }
                    ushort command = CommandOf(sql);
                    CheckPermission(sql, command);
                    if (Regex.IsMatch(sql, @"\bsys_(databases|server_principals|database_principals)\b"))
                    {
                        catalog.Fill(connection, DatabaseId);
                    }
                    Result result = Run(sql, parameters);
                    result.Command = command;
                    if (command == 0xC3)
                    {
                        // Every INSERT sets the identity from SQLite's last rowid, even into a
                        // table with no IDENTITY column, where SQL Server gives NULL for
                        // @@IDENTITY.
                        identity = raw.sqlite3_last_insert_rowid(connection.Handle);
                    }
                    emit(result);
                }
            }
        }

        static ushort CommandOf(string sql)
        {
            string verb = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
            return verb switch
            {
                "SELECT" => 0xC1,
                "INSERT" => 0xC3,
                "DELETE" => 0xC4,
                "UPDATE" => 0xC5,
                _ => 0
            };
        }

        // The server's administrators may do anything; other logins act through their fixed database roles.
        void CheckPermission(string sql, ushort command)
        {
            // The db_denydatareader and db_denydatawriter roles are not checked here, though in
            // SQL Server they take away reading or writing.
            if (IsAdmin || roles.Contains("db_owner"))
            {
                return;
            }
            // The kind of statement comes from its first word alone, so one that starts with WITH,
            // EXEC or any other word counts as DDL here and needs db_ddladmin.
            string needed = command == 0xC1 ? "db_datareader" : command != 0 ? "db_datawriter" : "db_ddladmin";
            if (!roles.Contains(needed))
            {
                string verb = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
                throw new SqlError(229, 14, "The " + verb + " permission was denied on the database '" + Database + "'.");
            }
        }

        // Splits a batch at the semicolons that are outside quotes, comments and parentheses.
        static List<string> Split(string batch)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            int depth = 0;
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    int end = EndOfQuoted(batch, i);
                    current.Append(batch, i, end - i);
                    i = end - 1;
                }
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    while (i < batch.Length && batch[i] != '\n')
                    {
                        i++;
                    }
                    current.Append('\n');
                }
                else if (c == '/' && i + 1 < batch.Length && batch[i + 1] == '*')
                {
                    int end = batch.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? batch.Length : end + 1;
                    current.Append(' ');
                }
                else if (c == ';' && depth == 0)
                {
                    // Only a semicolon ends a statement here, while SQL Server also runs
                    // statements that simply follow one another, which this code would hand to
                    // SQLite as one.
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    current.Append(c);
                }
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        static int EndOfQuoted(string s, int start)
        {
            char close = s[start] == '[' ? ']' : s[start];
            for (int i = start + 1; i < s.Length; i++)
            {
                if (s[i] == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close)
                    {
                        i++;
                        continue;
                    }
                    return i + 1;
                }
            }
            return s.Length;
        }

        static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        // Translates one T-SQL statement into the SQLite statements that do its work.
        static List<string> Translate(string statement)
        {
            StringBuilder sql = new StringBuilder();
            string s = statement.Trim();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\'' || c == '"')
                {
                    int end = EndOfQuoted(s, i);
                    sql.Append(s, i, end - i);
                    i = end;
                }
                else if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'' && (i == 0 || !IsWordChar(s[i - 1])))
                {
                    i++;
                }
                else if (c == '[')
                {
                    int end = EndOfQuoted(s, i);
                    string name = s.Substring(i + 1, Math.Max(0, end - i - 2)).Replace("]]", "]");
                    i = end;
                    if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i < s.Length && s[i] == '.')
                    {
                        i++;
                    }
                    else
                    {
                        sql.Append('"').Append(name.Replace("\"", "\"\"")).Append('"');
                    }
                }
                else if (IsWordChar(c))
                {
                    int start = i;
                    while (i < s.Length && IsWordChar(s[i]))
                    {
                        i++;
                    }
                    string word = s.Substring(start, i - start);
                    string upper = word.ToUpperInvariant();
                    bool dotFollows = i < s.Length && s[i] == '.';
                    bool callFollows = EmptyCall.IsMatch(s, i);
                    if (upper == "@@IDENTITY")
                    {
                        sql.Append("$identity");
                    }
                    else if (word.StartsWith("@", StringComparison.Ordinal) && !word.StartsWith("@@", StringComparison.Ordinal))
                    {
                        sql.Append(word.ToLowerInvariant());
                    }
                    else if (upper == "DBO" && dotFollows)
                    {
                        i++;
                    }
                    else if (upper == "SYS" && dotFollows)
                    {
                        sql.Append("sys_");
                        i++;
                    }
                    else if ((upper == "GETDATE" || upper == "GETUTCDATE" || upper == "SCOPE_IDENTITY") && callFollows)
                    {
                        // SCOPE_IDENTITY() and @@IDENTITY give the same value here, while in SQL
                        // Server they differ when a trigger inserts into another table.
                        sql.Append(upper == "GETDATE" ? Now : upper == "GETUTCDATE" ? UtcNow : "$identity");
                        i = s.IndexOf(')', i) + 1;
                    }
                    else
                    {
                        sql.Append(word);
                    }
                }
                else
                {
                    sql.Append(c);
                    i++;
                }
            }

            string text = Regex.Replace(sql.ToString(), @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
            Match create = Regex.Match(text, @"^(CREATE\s+TABLE\s+[^(]+)\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (create.Success)
            {
                IEnumerable<string> items = SplitList(create.Groups[2].Value).Select(item =>
                    Regex.IsMatch(item, @"^\s*(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK)\b", RegexOptions.IgnoreCase) ? item : ColumnDefinition(item));
                return new List<string> { create.Groups[1].Value + "(" + string.Join(", ", items) + ")" };
            }
            Match alter = Regex.Match(text, @"^ALTER\s+TABLE\s+(""(?:[^""]|"""")*""|[\w#$@]+)\s+ADD\s+(?!COLUMN\b)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (alter.Success)
            {
                // Each column is added on its own. As in SQL Server, a nullable column added with a DEFAULT
                // but without WITH VALUES stays NULL in the rows that exist already.
                List<string> statements = new List<string>();
                foreach (string item in SplitList(alter.Groups[2].Value))
                {
                    bool withValues = Regex.IsMatch(item, @"\bWITH\s+VALUES\s*$", RegexOptions.IgnoreCase);
                    string definition = ColumnDefinition(Regex.Replace(item, @"\bWITH\s+VALUES\s*$", "", RegexOptions.IgnoreCase));
                    statements.Add("ALTER TABLE " + alter.Groups[1].Value + " ADD COLUMN " + definition);
                    if (!withValues && Regex.IsMatch(definition, @"\bDEFAULT\b", RegexOptions.IgnoreCase) &&
                        !Regex.IsMatch(definition, @"\bNOT\s+NULL\b", RegexOptions.IgnoreCase))
                    {
                        string column = Regex.Match(definition, @"^\s*(""(?:[^""]|"""")*""|[\w#$@]+)").Groups[1].Value;
                        statements.Add("UPDATE " + alter.Groups[1].Value + " SET " + column + " = NULL");
                    }
                }
                return statements;
            }
            return new List<string> { text };
        }

        // Splits a column list at its top-level commas.
        static List<string> SplitList(string list)
        {
            List<string> items = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (c == '\'' || c == '"')
                {
                    i = EndOfQuoted(list, i) - 1;
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (c == ',' && depth == 0)
                {
                    items.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            items.Add(list.Substring(start).Trim());
            return items;
        }

        // An IDENTITY column becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT (a rowid alias, never reused).
        // SQLite only takes the type name INTEGER for that, so its spelling keeps the declared type:
        // "INTEGER" for bigint, "integer" for int; a plain T-SQL INTEGER column is written as int.
        // Text columns compare without case, as under SQL Server's default collation.
        static string ColumnDefinition(string definition)
        {
            Match m = Regex.Match(definition, @"^\s*(""(?:[^""]|"""")*""|[\w#$@]+)\s+(\w+)\s*(\([^)]*\))?(.*)$", RegexOptions.Singleline);
            if (!m.Success)
            {
                return definition;
            }
            string type = m.Groups[2].Value, size = m.Groups[3].Value, rest = m.Groups[4].Value;
            Regex identity = new Regex(@"\bIDENTITY\b(\s*\(\s*-?\d+\s*,\s*-?\d+\s*\))?", RegexOptions.IgnoreCase);
            Regex primaryKey = new Regex(@"\bPRIMARY\s+KEY\b", RegexOptions.IgnoreCase);
            if (identity.IsMatch(rest))
            {
                // The seed and increment are dropped, so numbers count up from 1 as SQLite's
                // AUTOINCREMENT does, and the column always becomes the primary key, whereas SQL
                // Server honours both and lets an IDENTITY column be a column that is not the key.
                rest = identity.Replace(rest, "");
                type = type.Equals("bigint", StringComparison.OrdinalIgnoreCase) ? "INTEGER" : "integer";
                size = "";
                rest = primaryKey.IsMatch(rest) ? primaryKey.Replace(rest, "PRIMARY KEY AUTOINCREMENT") : " PRIMARY KEY AUTOINCREMENT" + rest;
            }
            else if (type.Equals("integer", StringComparison.OrdinalIgnoreCase))
            {
                type = "int";
            }
            // SQLite's NOCASE folds only ASCII letters, so accented and other letters still
            // compare by case here, unlike under SQL Server's case-insensitive collations.
            string collate = TextTypes.Contains(type.ToLowerInvariant()) ? " COLLATE NOCASE" : "";
            return m.Groups[1].Value + " " + type + size + collate + (rest.Trim().Length > 0 ? " " + rest.Trim() : "");
        }

        // Runs one SQLite statement with the parameters it names.
        Result Run(string sql, Dictionary<string, object> parameters)
        {
            sqlite3 db = connection.Handle;
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt, out string tail) != raw.SQLITE_OK)
            {
                throw Error(db);
            }
            using (stmt)
            {
                Result result = new Result();
                if (stmt.IsInvalid)
                {
                    return result;
                }
                for (int p = 1; p <= raw.sqlite3_bind_parameter_count(stmt); p++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, p).utf8_to_string();
                    object value;
                    if (name == "$identity")
                    {
                        value = identity;
                    }
                    else if (!parameters.TryGetValue(name, out value))
                    {
                        throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
                    }
                    Bind(stmt, p, value);
                }
                int count = raw.sqlite3_column_count(stmt);
                List<object[]> rows = new List<object[]>();
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    object[] row = new object[count];
                    for (int c = 0; c < count; c++)
                    {
                        row[c] = raw.sqlite3_column_type(stmt, c) switch
                        {
                            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, c),
                            raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, c),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, c).utf8_to_string(),
                            raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, c).ToArray(),
                            _ => null
                        };
                    }
                    rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE)
                {
                    throw Error(db);
                }
                if (count == 0)
                {
                    result.Count = raw.sqlite3_changes(db);
                    return result;
                }
                result.Columns = new List<Column>();
                for (int c = 0; c < count; c++)
                {
                    SqlType type = TypeOf(raw.sqlite3_column_decltype(stmt, c).utf8_to_string(), rows.Select(r => r[c]));
                    result.Columns.Add(new Column { Name = raw.sqlite3_column_name(stmt, c).utf8_to_string(), Type = type });
                    foreach (object[] row in rows)
                    {
                        row[c] = Convert(row[c], type);
                    }
                }
                result.Rows = rows;
                result.Count = rows.Count;
                return result;
            }
        }

        static void Bind(sqlite3_stmt stmt, int index, object value)
        {
            switch (value)
            {
                case null:
                    raw.sqlite3_bind_null(stmt, index);
                    break;
                case long l:
                    raw.sqlite3_bind_int64(stmt, index, l);
                    break;
                case bool b:
                    raw.sqlite3_bind_int64(stmt, index, b ? 1 : 0);
                    break;
                case double d:
                    raw.sqlite3_bind_double(stmt, index, d);
                    break;
                case decimal m:
                    // A decimal with a fraction is bound as a double and can lose digits that a
                    // SQL Server decimal column would keep.
                    if (m == decimal.Truncate(m) && Math.Abs(m) < long.MaxValue)
                    {
                        raw.sqlite3_bind_int64(stmt, index, (long)m);
                    }
                    else
                    {
                        raw.sqlite3_bind_double(stmt, index, (double)m);
                    }
                    break;
                case byte[] bytes:
                    raw.sqlite3_bind_blob(stmt, index, bytes);
                    break;
                case DateTime t:
                    raw.sqlite3_bind_text(stmt, index, t.ToString(DateFormat, CultureInfo.InvariantCulture));
                    break;
                default:
                    raw.sqlite3_bind_text(stmt, index, System.Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        // The SQL Server type of a result column: from the type its table declares, else from its values.
        static SqlType TypeOf(string declared, IEnumerable<object> values)
        {
            if (declared == "INTEGER")
            {
                return SqlType.BigInt;
            }
            if (declared != null)
            {
                string name = Regex.Match(declared, @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant();
                switch (name)
                {
                    case "int":
                    case "integer":
                        return SqlType.Int;
                    case "bigint":
                        return SqlType.BigInt;
                    case "smallint":
                        return SqlType.SmallInt;
                    case "tinyint":
                        return SqlType.TinyInt;
                    case "bit":
                        return SqlType.Bit;
                    case "float":
                    case "real":
                    // decimal, numeric and money come back as float here, where SQL Server returns
                    // exact decimal values.
                    case "decimal":
                    case "numeric":
                    case "money":
                        return SqlType.Float;
                    case "datetime":
                    case "smalldatetime":
                    case "datetime2":
                    case "date":
                        return SqlType.DateTime;
                    case "nvarchar":
                    case "varchar":
                    case "nchar":
                    case "char":
                    case "sysname":
                    // uniqueidentifier comes back as text here, while SQL Server returns it as a
                    // GUID.
                    case "uniqueidentifier":
                        return declared.Contains("max", StringComparison.OrdinalIgnoreCase) ? SqlType.NText : SqlType.NVarChar;
                    case "ntext":
                    case "text":
                    case "xml":
                        return SqlType.NText;
                    case "varbinary":
                    case "binary":
                    case "image":
                        return SqlType.VarBinary;
                }
            }
            // A column with no declared type, such as an expression, takes its type from the
            // values returned: an empty result, or whole numbers within int range, gives int, and
            // a value of 3000000000 gives bigint, while SQL Server types the expression itself.
            List<object> present = values.Where(v => v != null).ToList();
            if (present.Count == 0 || present.All(v => v is long))
            {
                return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
            }
            if (present.All(v => v is long || v is double))
            {
                return SqlType.Float;
            }
            return present.All(v => v is byte[]) ? SqlType.VarBinary : SqlType.NVarChar;
        }

        static object Convert(object value, SqlType type)
        {
            if (value == null)
            {
                return null;
            }
            try
            {
                switch (type)
                {
                    case SqlType.Int:
                    case SqlType.BigInt:
                    case SqlType.SmallInt:
                    case SqlType.TinyInt:
                        return value is double d ? (long)d : System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    case SqlType.Bit:
                        return value is string s && bool.TryParse(s, out bool b) ? b : System.Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                    case SqlType.Float:
                        return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case SqlType.DateTime:
                        return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                    case SqlType.VarBinary:
                        return value as byte[] ?? Encoding.UTF8.GetBytes(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                    default:
                        return value is byte[] bytes ? System.Convert.ToHexString(bytes) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new SqlError(245, 16, "Conversion failed when converting the value '" + value + "' to data type " +
                    type.ToString().ToLowerInvariant() + ".");
            }
        }

        // SQLite's error as the SQL Server error that the same fault raises there.
        static SqlError Error(sqlite3 db)
        {
            int code = raw.sqlite3_extended_errcode(db);
            string message = raw.sqlite3_errmsg(db).utf8_to_string();
            Match name = Regex.Match(message, @"(?:: |near "")([^"":]+)""?");
            string subject = name.Success ? name.Groups[1].Value.Trim() : message;
            if (code == 2067 || code == 1555)
            {
                // Both kinds of key violation report 2627 here, while SQL Server gives 2601 for a
                // duplicate in a unique index and names the table and the key in its message.
                return new SqlError(2627, 14, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key (" + message + ").");
            }
            if (code == 1299)
            {
                return new SqlError(515, 16, "Cannot insert the value NULL into column '" + subject + "'; column does not allow nulls.");
            }
            if (message.StartsWith("no such table", StringComparison.Ordinal))
            {
                return new SqlError(208, 16, "Invalid object name '" + subject + "'.");
            }
            if (message.StartsWith("no such column", StringComparison.Ordinal))
            {
                return new SqlError(207, 16, "Invalid column name '" + subject + "'.");
            }
            if (message.Contains("already exists", StringComparison.Ordinal))
            {
                return new SqlError(2714, 16, "There is already an object named '" + Regex.Match(message, @"table ""?(\w+)").Groups[1].Value + "' in the database.");
            }
            if (message.Contains("syntax error", StringComparison.Ordinal) || message.StartsWith("incomplete input", StringComparison.Ordinal))
            {
                return new SqlError(102, 15, "Incorrect syntax near '" + subject + "'.");
            }
            if (message.StartsWith("duplicate column name", StringComparison.Ordinal))
            {
                return new SqlError(2705, 16, "Column names in each table must be unique. Column name '" + subject + "' is specified more than once.");
            }
            return new SqlError(50000, 16, message);
        }
    }
}
