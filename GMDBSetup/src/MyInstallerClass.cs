/*
 * Runs as a setup installer that, on commit, prepares the SQL Server database for a web
 * application and records where it lives. Commit reads the SITE, VDIR, DB and SA parameters from
 * the install context. It resolves the virtual directory's physical folder through IIS and opens a
 * log file under it. It then checks that the database server answers, writes the server name to
 * the registry, and calls CreateGMDB. CreateGMDB reads that name back from the registry, so
 * SetDBLocation must run first. The method builds a new GMDB database or upgrades an existing one,
 * then maps the service account's login to a database user. Install, Rollback and the two commit
 * event handlers do nothing, and Uninstall only writes one line to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;              // Registry classes
using System.ComponentModel;        // RunInstaller attribute
using System.Security.AccessControl;
using System.Security;
using System.Data.SqlClient;        // For SQL server access
using System.Runtime.CompilerServices;
using System.DirectoryServices;
using System.Collections;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;

namespace GMDBSetup
{
  /// <summary>
  /// MyInstallerClass - custom installer class
  /// </summary>
  [RunInstaller(true)]
  public class MyInstallerClass : System.Configuration.Install.Installer
  {
    
    /// <summary>
    /// The database name used in the connect string, in every Server.Databases lookup and in
    /// FindTable.
    /// </summary>
    const string DB_NAME = "GMDB";
    /// <summary>
    /// Compared case-sensitively against table names when checking for the table.
    /// CreateRecentlyDeletedTable spells the name out in its own SQL, so the two must be kept in
    /// step.
    /// </summary>
    const string TABLE_RECENTLY_DELETED_NAME = "RecentlyDeleted";

    /// <summary>
    /// ctor - register events that this class will fire funcs for
    /// </summary>
    public MyInstallerClass()
    {
      // Attach the Commited event handler.
      this.Committed += new System.Configuration.Install.InstallEventHandler(MyInstaller_Committed);

      // Attach the Committing event handler.
      this.Committing += new System.Configuration.Install.InstallEventHandler(MyInstaller_Committing);
    }
    /// <summary>
    /// MyInstaller_Committing - do nothing event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MyInstaller_Committing(object sender,
      System.Configuration.Install.InstallEventArgs e)
    {
    }
    /// <summary>
    /// // Event handler for 'committed' event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MyInstaller_Committed(object sender,
      System.Configuration.Install.InstallEventArgs e)
    {
    }
    /// <summary>
    /// WriteInstallLogLine - line out to install log file
    /// </summary>
    /// <param name="sw"></param>
    /// <param name="s"></param>
    private static void WriteInstallLogLine(StreamWriter sw, string s)
    {
      // The null check lets callers pass no writer and still call the logging helpers without
      // throwing.
      if (sw != null)
      {
        // The writer is closed by the caller's using block, which also flushes it.
        sw.WriteLine(s);
      }
    }
    /// <summary>
    /// WriteInstallLogException - any exception into install log
    /// </summary>
    /// <param name="sw"></param>
    /// <param name="ex"></param>
    private static void WriteInstallLogException(StreamWriter sw, Exception ex)
    {
      if (sw != null)
      {
        // Uses Write rather than WriteLine, so the exception's type, message and stack trace end
        // without a trailing newline, and the next logged text starts on the same line.
        sw.Write(ex.ToString());
      }
    }
    /// <summary>
    /// CheckDatabaseServerInput - can we connect to the given database server
    /// </summary>
    /// <param name="context"></param>
    /// <param name="sw"></param>
    private static void CheckDatabaseServerInput(System.Configuration.Install.InstallContext context, StreamWriter sw)
    {
      // Get database server current input string                   
      string strDB = context.Parameters["DB"];

      // Log it
      WriteInstallLogLine(sw, "Checking database server input - " + strDB);

      // Only reachability is tested here; whether the GMDB database exists is settled later in
      // CreateGMDB.
      try
      {
        // The SMO Server constructor does not connect by itself. Initialize forces a round trip to
        // the server, so a wrong or unreachable name fails at this point rather than later.
        Server server = new Server(strDB);
        server.Initialize();
      }
      catch (Exception ex)
      {
        // The failure is logged and shown to the user before the exception is rethrown. Commit
        // calls this outside its try block, so the exception leaves Commit without the exception
        // text being written to the log.
        WriteInstallLogLine(sw, "Failure - Could NOT find database server installation will fail.");

        // Inform user.
        MessageBox.Show("Installation Failure : The database server cannot be contacted or is incorrect, please re-install with the correct database server.");

        // Propagate to caller
        throw ex;
      }

      // Log it
      WriteInstallLogLine(sw, "Database server exists, installation will continue");
    }
    /// <summary>
    /// CheckInputs
    /// </summary>
    /// <param name="context"></param>
    /// <param name="sw"></param>
    private static void CheckInputs(System.Configuration.Install.InstallContext context, StreamWriter sw)
    {
      // db server
      CheckDatabaseServerInput(context, sw);
    }
    /// <summary>
    /// SetDBLocation
    /// </summary>
    /// <param name="location"></param>
    private static void SetDBLocation(string location)
    {
      // CreateSubKey opens each level if it exists and creates it if not. The call needs write
      // access to HKEY_LOCAL_MACHINE.
      RegistryKey softwareKey = Registry.LocalMachine.CreateSubKey("Software");
      RegistryKey alvozaKey = softwareKey.CreateSubKey("Alvoza");
      RegistryKey gmpKey = alvozaKey.CreateSubKey("GMP");

      // GetDBLocation reads this GMDBPATH value back, so CreateGMDB sees the server chosen in this
      // run.
      gmpKey.SetValue("GMDBPATH", location);
      // The keys are closed from the innermost level outward.
      gmpKey.Close();
      alvozaKey.Close();
      softwareKey.Close();
    }
    /// <summary>
    /// GetDBLocation
    /// </summary>
    /// <returns></returns>
    private static string GetDBLocation()
    {
      // Relies on SetDBLocation having created this key earlier in Commit. If the key is absent,
      // OpenSubKey returns null and the GetValue call on the next line throws.
      RegistryKey gmpKey =
        Registry.LocalMachine.OpenSubKey(@"Software\Alvoza\GMP",
          RegistryKeyPermissionCheck.ReadSubTree);

      // The cast returns null if the value is missing, and that null then ends up in the connect
      // string and the Server name.
      return (string) gmpKey.GetValue("GMDBPATH");
    }
    /// <summary>
    /// CreateRecentlyDeletedTable
    /// </summary>
    /// <param name="sw"></param>
    /// <param name="connection"></param>
    private static void CreateRecentlyDeletedTable(StreamWriter sw, SqlConnection connection)
    {
      // The caller owns the connection and must already have opened it against GMDB. No error is
      // caught, so running this when the table already exists throws a SqlException.
      WriteInstallLogLine(sw, "    CreateGMDB - create Recently Deleted table");

      string sqlCommand =
        "CREATE TABLE dbo.RecentlyDeleted " +
        "(DeletedId bigint IDENTITY PRIMARY KEY NOT NULL, " +
        "GroupSid nvarchar(385) NULL, " +
        "GroupAccountName nvarchar(385) NULL, " +
        "Expiration datetime DEFAULT GETDATE(), " +
        "Additional bigint DEFAULT 0)";
      // Shared by the fresh-database path and by the path that adds the table to an existing
      // database.
      SqlCommand command = new SqlCommand(sqlCommand, connection);
      command.ExecuteNonQuery();
    }
    /// <summary>
    /// QuoteName - bracket quote an identifier for use in SQL
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    private static string QuoteName(string name)
    {
      // Doubles any closing bracket so the name cannot end the quoted identifier early. For
      // example, "a]b" becomes "[a]]b]" and null becomes "[]".
      return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }
    /// <summary>
    /// AddColumn
    /// </summary>
    /// <param name="connectString"></param>
    /// <param name="t"></param>
    /// <param name="columnName"></param>
    /// <param name="dataType"></param>
    private static void AddColumn(string connectString, Microsoft.SqlServer.Management.Smo.Table t, string columnName, string dataType)
    {
      // Each call opens and closes its own connection, so adding several columns costs one
      // connection per column.
      SqlConnection connection = new SqlConnection(connectString);
      connection.Open();

      // Only the two names are quoted; dataType is inserted exactly as given. For example, table
      // Config, column Title and type "nvarchar(256)" give "ALTER TABLE [Config] ADD [Title]
      // nvarchar(256)".
      string sqlCommand = "ALTER TABLE " + QuoteName(t.Name) + " ADD " + QuoteName(columnName) +" " + dataType;
      SqlCommand command = new SqlCommand(sqlCommand, connection);
      command.ExecuteNonQuery();
      connection.Close();
    }
    /// <summary>
    /// FindTable
    /// </summary>
    /// <param name="dbLocation"></param>
    /// <param name="tableName"></param>
    /// <returns></returns>
    private static Microsoft.SqlServer.Management.Smo.Table FindTable(string dbLocation, string tableName)
    {
      // A new Server object is built on every call, so the table list is read from the server and
      // includes tables created moments earlier.
      Server server = new Server(dbLocation);
      // Assumes the GMDB database exists; every caller reaches this only after the database has
      // been created or found.
      Database db = server.Databases[DB_NAME];

      // The match is exact and case-sensitive. The method returns null when no table has the given
      // name.
      foreach (Microsoft.SqlServer.Management.Smo.Table t in db.Tables)
      {
        if (t.Name.Equals(tableName))
        {
          return t;
        }
      }
      return null;
    }
    /// <summary>
    /// InstallerCreateTable - create and if find the db and are able to create the Table referenced
    /// </summary>
    /// <param name="dbLocation"></param>
    /// <param name="tableName"></param>
    /// <param name="sw"></param>
    /// <param name="connectString"></param>
    /// <param name="creationString"></param>
    /// <returns></returns>
    private static Microsoft.SqlServer.Management.Smo.Table InstallerCreateTable(string dbLocation,
      string tableName, StreamWriter sw, string connectString, string creationString)
    {
      // Creates the table from the caller's full CREATE statement and then returns its SMO object,
      // whether it was just created or was already there.
      Microsoft.SqlServer.Management.Smo.Table t = null;

      WriteInstallLogLine(sw, "    InstallerCreateTable - open DB to create table '" + tableName + "'");

      SqlConnection connection = new SqlConnection(connectString);
      // The connect string names GMDB as its database, so the CREATE statement runs in that
      // database.
      connection.Open();

      SqlCommand command = new SqlCommand(creationString, connection);

      // Only "table already exists" (error 2714) is logged as already existing; any other
      // failure is passed on and stops the install.
      try
      {
        command.ExecuteNonQuery();

        WriteInstallLogLine(sw, "    InstallerCreateTable - table " + tableName + " created");
      }
      catch (SqlException ex)
      {
        // Any SqlException other than 2714 is rethrown and stops the install. Non-SQL exceptions
        // are not caught at all.
        if (ex.Number != 2714)
          throw;
        // already exists
        WriteInstallLogLine(sw, "    InstallerCreateTable - table " + tableName + " already exists");
      }

      // Closed before the lookup below, which reads the table list through SMO instead of this
      // connection.
      connection.Close();

      Server server = new Server(dbLocation);
      Database db = server.Databases[DB_NAME];

      // Returns null if the table still cannot be found after the CREATE statement.
      t = FindTable(dbLocation, tableName);

      return t;
    }
    /// <summary>
    /// CreateGMDB - for installation we do this
    /// </summary>
    /// <param name="serviceAccount"></param>
    /// <param name="sw"></param>
    private static void CreateGMDB(string serviceAccount, StreamWriter sw)
    {
      // Called from Commit after SetDBLocation and does its work in a fixed order: login, database
      // and base tables, Config and Groups tables, the RecentlyDeleted table, and finally the
      // database user.
      WriteInstallLogLine(sw, "    CreateGMDB START");

      // Get db location
      string strDBLocation = GetDBLocation();
      // The location comes from the registry value written earlier in the same Commit, not
      // straight from the DB parameter.
      WriteInstallLogLine(sw, "    CreateGMDB - location - " + strDBLocation);

      // Construct connect string
      string connectString = "Persist Security Info=False;Integrated Security=SSPI;" +
        "database=" + DB_NAME + ";" +
        "server=" + strDBLocation + ";Connect Timeout=30";
      // Integrated security means every statement runs as the Windows identity running the
      // installer. That identity needs rights to create logins, databases and users.
      WriteInstallLogLine(sw, "    CreateGMDB - connectString - " + connectString);

      // Look for the database
      Server dbServer = new Server(strDBLocation);

      // Look for the service account login 
      Login login = null;

      // If the server has no login with this name, a Windows login is created for it. Otherwise
      // the existing login is looked up.
      if (!dbServer.Logins.Contains(serviceAccount))
      {
        // Create it
        WriteInstallLogLine(sw, "    CreateGMDB - creating login - " + serviceAccount);

        login = new Login(dbServer, serviceAccount);

        // As a WindowsUser login, the service account must be a Windows account name, and no
        // password is stored with it.
        login.LoginType = LoginType.WindowsUser;
        login.Create();
      }
      else
      {
        WriteInstallLogLine(sw, "    CreateGMDB - finding existing login - " + serviceAccount);

        // get existing login
        foreach (Microsoft.SqlServer.Management.Smo.Login l in dbServer.Logins)
        {
          // Matched without regard to case, as the server found the login.
          if (l.Name.Equals(serviceAccount, StringComparison.OrdinalIgnoreCase))
          {
            // This login is later bound to the database user, so the loop stops at the first name
            // that matches.
            login = l;
            break;
          }
        }

      }

      // Local name for this user account
      string serviceUserName = "GMP Service Account";

      // Look for the database 
      Database db = null;

      // All base tables are created only when the database itself is new. An existing database is
      // never checked for them, only for Config, Groups and RecentlyDeleted below.
      if (!dbServer.Databases.Contains(DB_NAME))
      {
        // create it

        WriteInstallLogLine(sw, "    CreateGMDB - create - location - " + strDBLocation);

        db = new Database(dbServer, DB_NAME);
        db.Create();

        // Pauses ten seconds after the database is created, before opening the connection below
        // whose connect string names the new database.
        Thread.Sleep(10000);

        WriteInstallLogLine(sw, "    CreateGMDB - second open - " + connectString);

        SqlConnection connection = new SqlConnection(connectString);
        // One connection is used for every CREATE TABLE in this block. A failure partway through
        // throws out of CreateGMDB and leaves the database with only the tables created so far.
        connection.Open();

        SqlCommand command = null;

        // First create the tables

        // group access requests
        WriteInstallLogLine(sw, "    CreateGMDB - create Requests table");

        // Config and Groups are not created in this block. They are handled after it for both new
        // and existing databases.
        string sqlCommand =
          "CREATE TABLE dbo.Requests " +
          "(RequestId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "GroupSid nvarchar(385) NOT NULL, " +
          "GroupType int NOT NULL, " +
          "MemberSid nvarchar(128) NOT NULL, " +
          "RequestorSid nvarchar(128) NOT NULL, " +
          "RequestType int NOT NULL, " +
          "RequestState int NOT NULL, " +
          "BusinessJustification ntext NULL, " +
          "SubmitDate datetime DEFAULT GETDATE(), " +
          "Additional bigint DEFAULT 0)";

        // Each command object replaces the last one on the same open connection, and the
        // statements run one after another.
        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        WriteInstallLogLine(sw, "    CreateGMDB - create CoOwners table");

        sqlCommand =
          "CREATE TABLE dbo.CoOwners " +
          "(OwnerId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "OwnerSid nvarchar(128) NOT NULL, " +
          "GroupSid nvarchar(385) NULL, " +
          "OwnerType int NOT NULL, " +
          "Additional bigint DEFAULT 0)";

        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        // logs
        WriteInstallLogLine(sw, "    CreateGMDB - create Logs table");
        
        sqlCommand =
          "CREATE TABLE dbo.Logs " +
          "(LogId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "GroupSid nvarchar(385) NOT NULL, " +
          "MemberSid nvarchar(128) NOT NULL, " +
          "RequestorSid nvarchar(128) NULL, " +
          "ActionType int NOT NULL, " + 
          "Information ntext NULL, " + 
          "ActionDate datetime DEFAULT GETDATE(), " +
          "Additional bigint DEFAULT 0)";

        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        // config

        WriteInstallLogLine(sw, "    CreateGMDB - create DomainConfig table");

        // DomainName is UNIQUE, so the table holds at most one row per domain name.
        sqlCommand =
          "CREATE TABLE dbo.DomainConfig " +
          "(ConfigId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "DomainName nvarchar(256) NOT NULL UNIQUE, " +
          "DLOrgUnit nvarchar(512) NULL, " +
          "SGOrgUnit nvarchar(512) NULL, " +
          "EmailSuffix nvarchar(256) NULL, " +
          "DLMax int DEFAULT 10, " +
          "SGMax int DEFAULT 10, " +
          "DLDefaultType bigint DEFAULT 0, " +
          "SGDefaultType bigint DEFAULT 0, " +
          "UseDLPrefix bit, " +
          "UseSGPrefix bit, " +
          "DLPrefix nvarchar(256) NULL, " +
          "SGPrefix nvarchar(256) NULL, " +
          "DisplayNameSameAsName bit, " +
          "EmailSameAsName bit, " +
          "NameMin int DEFAULT 1, " +
          "Flags int DEFAULT 0, " +
          "ExchVersion int DEFAULT 0, " + 
          "Additional bigint DEFAULT 0)";

        // Several columns get defaults here, such as DLMax and SGMax of 10 and NameMin of 1, which
        // apply when an insert leaves them out.
        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        // errors
        
        WriteInstallLogLine(sw, "    CreateGMDB - create Errors table");

        // ErrorType and ErrorText are NOT NULL, so every error row must supply both.
        sqlCommand =
          "CREATE TABLE dbo.Errors " +
          "(ErrorId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "ErrorDate datetime DEFAULT GETDATE(), " +
          "ErrorType nvarchar(64) NOT NULL, " +
          "ErrorText nvarchar(2048) NOT NULL, " +
          "Additional bigint DEFAULT 0)";

        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        WriteInstallLogLine(sw, "    CreateGMDB - create DC Cache table");

        // GroupSid is nullable here, unlike in Requests and Logs.
        sqlCommand =
          "CREATE TABLE dbo.GroupDCCache " +
          "(CacheId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "OwnerSid nvarchar(128) NOT NULL, " +
          "GroupSid nvarchar(385) NULL, " +
          "GroupName nvarchar(257) NULL, " +
          "GroupDomain nvarchar(257) NULL, " +
          "DomainController nvarchar(257) NULL, " +
          "JustCreated bit, " +
          "Expiration datetime DEFAULT GETDATE(), " +
          "Additional bigint DEFAULT 0)";

        command = new SqlCommand(sqlCommand, connection);
        command.ExecuteNonQuery();

        // Recently Deleted "table"
        CreateRecentlyDeletedTable(sw, connection);

        // Close the connection
        WriteInstallLogLine(sw, "    CreateGMDB - close second open");
        // Closed before the SMO lookups below, which use their own Server objects.
        connection.Close();
      }
      else
      {
        // The existing database is reused; none of its current tables or data are dropped.
        WriteInstallLogLine(sw, "    CreateGMDB - database exists");

        // get it 
        db = dbServer.Databases[DB_NAME];
      }

      // the config table
      Microsoft.SqlServer.Management.Smo.Table t =
        FindTable(strDBLocation, "Config");

      // A missing Config table is created with every column, including those the upgrade branch
      // would otherwise add.
      if (t == null)
      {
        // Id has no IDENTITY, unlike the other tables' keys, so each insert must supply its own
        // Id.
        string sqlCommand =
          "CREATE TABLE dbo.Config " +
          "(Id bigint PRIMARY KEY NOT NULL, " +
          " MailServer nvarchar(256) NOT NULL, " +
          "EditMode int NOT NULL, " +
          "CoOwnerRights int NOT NULL, " +
          "ShowDeliveryReport bit, " +
          "DeliveryReport int NOT NULL, " +
          "Flags int DEFAULT 0, " +
          "ExchVersion int DEFAULT 0, " + 
          "Additional bigint DEFAULT 0, " +
          "ContactSearchOUs ntext NULL, " +
          "ExclusionSearchOUs ntext NULL, " +
          "RemoveIllegalEmailChars int DEFAULT 1, " +
          "Title nvarchar(256), " + 
          "AllowOutlookModify int DEFAULT 0, " + 
          "DefaultOutlookModifyValue int DEFAULT 0, " +
          "DontShowChangeMembershipChoice int DEFAULT 0)";

        t = InstallerCreateTable(strDBLocation, "Config", 
          sw, connectString, sqlCommand);
      }
      else
      {
        // Each later column is added only if the table lacks it, so running the installer again
        // over an upgraded database adds nothing. The names are checked against the column list
        // read by FindTable.
        string columnName = "ContactSearchOUs";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          // ntext NULL leaves existing rows with NULL in the new column.
          AddColumn(connectString, t, columnName, "ntext NULL");
        }
        columnName = "ExclusionSearchOUs";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          AddColumn(connectString, t, columnName, "ntext NULL");
        }
        columnName = "RemoveIllegalEmailChars";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          // Because the column is nullable and no WITH VALUES is given, SQL Server fills existing
          // rows with NULL. Only rows inserted later get the default of 1.
          AddColumn(connectString, t, columnName, "int DEFAULT 1");
        }
        columnName = "Title";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          // Added without a default, so existing and new rows hold NULL until the value is set.
          AddColumn(connectString, t, columnName, "nvarchar(256)");
        } 
        columnName = "AllowOutlookModify";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          // As with the other nullable defaults, existing rows get NULL and only new rows get 0.
          AddColumn(connectString, t, columnName, "int DEFAULT 0");
        } 
        columnName = "DefaultOutlookModifyValue";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          AddColumn(connectString, t, columnName, "int DEFAULT 0");
        }
        columnName = "DontShowChangeMembershipChoice";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to config table");

          AddColumn(connectString, t, columnName, "int DEFAULT 0");
        }

      }

      // The same create-or-upgrade pattern as Config, with only one column that may need adding.
      t = FindTable(strDBLocation, "Groups");

      if (t == null)
      {
        // AllowOutlookModify is part of the fresh CREATE, so the upgrade branch adds it only to
        // tables created without it.
        string sqlCommand =
          "CREATE TABLE dbo.Groups" +
          "(GroupId bigint IDENTITY PRIMARY KEY NOT NULL, " +
          "GroupSid nvarchar(385) NOT NULL, " +
          "EditMode int NOT NULL, " +
          "Description ntext NULL, " +
          "CoOwnerRights int NOT NULL, " +
          "Flags int DEFAULT 0, " +
          "Additional bigint DEFAULT 0, " +
          "AllowOutlookModify int DEFAULT 0)";

        t = InstallerCreateTable(strDBLocation, "Groups", 
          sw, connectString, sqlCommand);
      }
      else
      {
        string columnName = "AllowOutlookModify";
        if (!t.Columns.Contains(columnName))
        {
          WriteInstallLogLine(sw, "    CreateGMDB - adding column (" +
            columnName + ") to Groups table");

          AddColumn(connectString, t, columnName, "int DEFAULT 0");
        }
      }

      // Searches the db object's own table collection rather than calling FindTable, comparing
      // names case-sensitively with the constant.
      Microsoft.SqlServer.Management.Smo.Table tableDeleted = null;
      foreach (Microsoft.SqlServer.Management.Smo.Table t2 in db.Tables)
      {
        if (t2.Name.Equals(TABLE_RECENTLY_DELETED_NAME))
        {
          tableDeleted = t2;
          break;
        }
      }

      // On the fresh path the table was made along with the others, so this mainly covers existing
      // databases that lack it.
      if (tableDeleted == null)
      {
        WriteInstallLogLine(sw, "    CreateGMDB - open existing DB to create recently deleted table - " + connectString);

        // A separate connection is opened here because the one from the fresh-database block is
        // already closed.
        SqlConnection connection = new SqlConnection(connectString);
        connection.Open();

        CreateRecentlyDeletedTable(sw, connection);

        connection.Close();
      }

      // Fix up the server login
      WriteInstallLogLine(sw, "    CreateGMDB - find old svcaccount user if there");

      // find existing user

      foreach (User u in db.Users)
      {
        // Any user with the fixed name is dropped so that the create below does not collide and
        // the user is bound to the current login.
        if (u.Name.Equals(serviceUserName))
        {
          // trash it
          WriteInstallLogLine(sw, "    CreateGMDB - deleting old svcaccount user");
          u.Drop();
          break;
        }
      }

      WriteInstallLogLine(sw, "    CreateGMDB - creating svcaccount user - " + serviceUserName);

      // The user name is fixed, while the login it maps to comes from the SA parameter.
      User user = new User(db, serviceUserName);

      // Uses the login created or found at the start of this method.
      user.Login = login.Name;
      user.Create();
      // Grants only read and write on data, through the two fixed database roles.
      user.AddToRole("db_datareader");
      user.AddToRole("db_datawriter");

      // Log it
      WriteInstallLogLine(sw, "    CreateGMDB END");

    }
    /// <summary>
    /// DeleteGMDB - drop the DB
    /// </summary>
    private static void DeleteGMDB()
    {
      // Drops the database on the server recorded in the registry.
      string dbLocation = GetDBLocation();

      Server dbServer = new Server(dbLocation);

      // Dropping the database deletes all of its tables and data.
      Database db = dbServer.Databases[DB_NAME];

      // Get rid of it ..
      db.Drop();
    }
    /// <summary>
    /// GetVDirPath
    /// </summary>
    /// <returns></returns>
    private static string GetVDirPath()
    {
      // Unlike GetDBLocation, this returns null when the key is absent instead of throwing.
      RegistryKey gmpKey =
        Registry.LocalMachine.OpenSubKey(@"Software\Alvoza\GMP",
          RegistryKeyPermissionCheck.ReadSubTree);

      if (gmpKey == null)
        return null;

      // VDIRPATH is read here but never written by this class.
      return (string)gmpKey.GetValue("VDIRPATH");
    }
    /// <summary>
    /// Install Func
    /// </summary>
    /// <param name="savedState"></param>
    public override void Install(System.Collections.IDictionary savedState)
    {
    }
    /// <summary>
    /// GetPathToApp
    /// </summary>
    /// <param name="vDirPath"></param>
    /// <returns></returns>
    private static string GetPathToApp(string vDirPath)
    {
      string physicalPath = null;

      DirectoryEntry de = new DirectoryEntry(vDirPath);

      if (de == null)
        return null;

      // Any error while reading the property is caught and gives a null result instead of an
      // exception.
      if (de.Properties != null)
      {
        try
        {
          if (de.Properties.Contains("Path"))
          {
            // Takes the first value of the Path property as the physical folder.
            physicalPath = (string)de.Properties["Path"][0];

            // A trailing backslash is added so callers can append "log\..." directly. For example,
            // "C:\Sites\App" becomes "C:\Sites\App\".
            if (!physicalPath.EndsWith(@"\"))
              physicalPath += @"\";
          }
        }
        catch (Exception)
        {
          // A null result makes the callers' concatenation produce a relative "log\..." path,
          // resolved against the current directory.
          physicalPath = null;
        }
      }

      // Also null when the entry has no Path property.
      return physicalPath;
    }
    /// <summary>
    /// Commit func
    /// </summary>
    /// <param name="savedState"></param>
    public override void Commit(System.Collections.IDictionary savedState)
    {
      // The Site parameter is currently constructed as /LM/W3SVC/<digits>
      string site = Context.Parameters["SITE"];
      // Dropping the four-character prefix "/LM/" leaves the site's metabase path, e.g.
      // "/LM/W3SVC/1" becomes "W3SVC/1". A null or shorter value throws here, before any log
      // file exists.
      site = site.Remove(0, 4);

      // This gives a metabase path such as "W3SVC/1/Root/<VDIR>", which is then prefixed with the
      // IIS ADSI root.
      string vDir = site + "/Root/" + Context.Parameters["VDIR"];

      string vDirFullPath = "IIS://localhost/" + vDir;
      // Ends in a backslash when the path is found. When it is not, the value is null and the log
      // path below becomes relative.
      string vDirPath = GetPathToApp(vDirFullPath);

      // The log sits in a "log" subfolder of the application. File.CreateText replaces an existing
      // file and throws if that folder does not exist.
      string path = vDirPath + @"log\SecGMPDBInstallLog.txt";

      // The using block closes the log even when a check or database step throws.
      using (StreamWriter sw = File.CreateText(path))
      {
        // Runs before the try block, so a failed server check is logged only by its own lines, not
        // by the handler below.
        CheckInputs(Context, sw);

        try
        {
          WriteInstallLogLine(sw, "Commit Log Start");

          // The database location
          string strDB = Context.Parameters["DB"];

          // This registry write must come before CreateGMDB, which reads the location back from
          // the registry.
          WriteInstallLogLine(sw, "Set the DB location");

          // Tell the website where to find it..
          SetDBLocation(strDB);

          WriteInstallLogLine(sw, "DB location set - " + strDB);

          // The service account
          string serviceAccount = Context.Parameters["SA"];

          string serviceAccountPassword = Context.Parameters["PW"];

          WriteInstallLogLine(sw, "About to create the DB");

          // Create the database or use it
          CreateGMDB(serviceAccount, sw);

          WriteInstallLogLine(sw, "Created the DB");

        }
        catch (Exception ex)
        {
          // The exception text is logged and the exception rethrown, so the installer framework
          // sees the commit as failed. Rollback is empty, so nothing done so far is undone.
          WriteInstallLogLine(sw, "Exception Thrown");
          WriteInstallLogException(sw, ex);

          throw ex;
        }

        // Written only when every step above succeeded.
        WriteInstallLogLine(sw, "Commit Log End");

      }
    }
    /// <summary>
    /// Rollback - do nothing here
    /// </summary>
    /// <param name="savedState"></param>
    public override void Rollback(IDictionary savedState)
    {
    }
    /// <summary>
    /// Uninstall
    /// </summary>
    /// <param name="savedState"></param>
    public override void Uninstall(System.Collections.IDictionary savedState)
    {
      // Get to the website virtual directory
      string virtualDirPath = GetVDirPath();

      // Locates the application folder from the registry's VDIRPATH value rather than from the
      // install parameters used by Commit.
      string physicalPath = GetPathToApp(virtualDirPath);

      // Like the install log, it sits in the application's "log" subfolder, and a null folder
      // gives a relative path.
      string uninstallLogPath = physicalPath + @"log\SecGMPDBUninstallLog.txt";

      using (StreamWriter sw = File.CreateText(uninstallLogPath))
      {
        // Uninstall writes only this line; it does not drop the database or remove the registry
        // values.
        WriteInstallLogLine(sw, "Uninstall Log End");
      }
    }
    /// <summary>
    /// Main
    /// </summary>
    public static void Main()
    {
    }
  }
}
