/*
 * Implements an installer custom action that, on commit, checks a domain service account by
 * logging it on and then sets up IIS and ASP.NET for it. The commit gives the account IIS
 * worker-process group membership, points an IIS virtual directory at a dedicated application pool
 * and creates local groups. On uninstall it removes the virtual directory, the pool and the
 * application's registry key. SetupUnsafeUtilities wraps Win32 and native helper calls that report
 * domain names, the ASP.NET tool folder and the processor width. Commit stores the virtual
 * directory's metabase path in the registry, and Uninstall reads it back to find the directory,
 * the install folder and the log location, so that write must precede any uninstall. Each step
 * logs to a file in the application's log folder; some failures stop the installation while others
 * are only logged.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BaseSetupCustomAction
{
    /// <summary>
    /// Static interop helpers. The native helpers write into a caller-provided char buffer, report
    /// a length through a pointer and return 0 on success; the wrappers read the buffer only in
    /// that case and otherwise return null.
    /// </summary>
    public class SetupUnsafeUtilities
    {
        /// <summary>
        /// Win32 logon type and provider values passed to LogonUserA.
        /// </summary>
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        public const int LOGON32_LOGON_NETWORK = 3;
        public const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Returns nonzero on success and writes a token handle that the caller must release with
        /// CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int LogonUserA(String lpszUserName, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("SetupNativeUtils")]
        private static extern unsafe int GetDomainName(char* lpDomain, int* pcchDomain);

        [DllImport("SetupNativeUtils")]
        private static extern unsafe int GetDNSDomainName(char* lpFlatDomainName, char* lpDomain, int* pcchDomain);

        [DllImport("SetupNativeUtils")]
        private static extern unsafe int GetASPNetUtilsPath(char* lpPath, int* pcchPath);

        /// <summary>
        /// Decides whether Commit copies the x64 or the x86 build of the native DLL into the bin
        /// folder.
        /// </summary>
        [DllImport("SetupNativeUtils")]
        public static extern bool Is64Bit();

        /// <summary>
        /// Pins a 513-char buffer so the native call can write into it, then builds the string from
        /// the first size characters the call reports. A nonzero result leaves the result null.
        /// </summary>
        public static unsafe string GetMachineDomainName()
        {
            string domainName = null;
            int size = 0;
            char [] chars = new char[513];
            fixed (char * buf = chars)
            {
                int result = GetDomainName(buf, &size);
                if (result == 0)
                {
                    domainName = new string(chars, 0, size);
                }
            }

            return domainName;
        }

        /// <summary>
        /// Turns a flat domain name into an LDAP-style distinguished name, for example
        /// "corp.example.com" becomes "DC=corp,DC=example,DC=com". If the native call fails,
        /// the result is null.
        /// </summary>
        public static unsafe string GetFQDNDomainName(string flatDomainName)
        {
            string domainName = null;
            int size = 0;
            char[] chars = new char[513];
            // The appended '\0' terminates the name for the native side, since a pinned char array
            // carries no terminator of its own.
            char[] domainNameIn = (flatDomainName + "\0").ToCharArray();
            fixed (char* flatName = domainNameIn)
            {
                fixed (char* buf = chars)
                {
                    int result = GetDNSDomainName(flatName, buf, &size);
                    if (result == 0)
                    {
                        domainName = new string(chars, 0, size);
                    }
                }
            }

            string ldapDomainName = null;

            string[] dcs = null;
            string delim = ".";
            char[] delimiters = delim.ToCharArray();
            // A failed native call returns null here, before any splitting.
            if (domainName == null)
                return null;
            dcs = domainName.Split(delimiters);
            // Each label gets a DC= prefix, and the null check puts a comma before every label but
            // the first, so a single label such as "corp" yields just "DC=corp".
            for (int i = 0; i < dcs.Length; ++i)
            {
                if(ldapDomainName != null)
                    ldapDomainName += ",";
                ldapDomainName += "DC=" + dcs[i];
            }

            return ldapDomainName;
        }

        public static unsafe string GetASPNetUtilitiesPath()
        {
            string aspnetUtilsPath = null;
            // Unlike the other wrappers, size starts at the buffer capacity of 513, so the call is
            // told how much room it has before it reports a length.
            int size = 513;
            char[] chars = new char[513];
            fixed (char* buf = chars)
            {
                int result = GetASPNetUtilsPath(buf, &size);
                if (result == 0)
                {
                    // size - 1 treats the reported count as including the terminating null: a
                    // reported 20 gives a 19-character path.
                    aspnetUtilsPath = new string(chars, 0, size - 1);
                }
            }

            return aspnetUtilsPath;
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools find this class. The real work is in Commit and
    /// Uninstall, while Install and Rollback only defer to the base class.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstallerClass : Installer
    {
        /// <summary>
        /// Pool created or reused at commit, deleted at uninstall, and assigned to the virtual
        /// directory through AppPoolId.
        /// </summary>
        private const String APP_POOL_NAME = "GMPAppPool";
        /// <summary>
        /// ADSI metabase path under which the pool is looked up, created and deleted.
        /// </summary>
        private const String APP_POOL_ROOT_PATH = "IIS://localhost/W3SVC/AppPools";

        public MyInstallerClass()
            : base()
        {
            // Both handlers have empty bodies, so all commit work runs in the Commit override.
            Committed += new InstallEventHandler(MyInstaller_Committed);
            Committing += new InstallEventHandler(MyInstaller_Committing);
        }

        private void MyInstaller_Committing(object sender, InstallEventArgs e)
        {
        }

        private void MyInstaller_Committed(object sender, InstallEventArgs e)
        {
        }

        /// <summary>
        /// Both log helpers do nothing when the writer is null, so callers need not check it.
        /// </summary>
        static private void WriteInstallLogLine(StreamWriter sw, String s)
        {
            if (sw != null)
            {
                sw.WriteLine(s);
            }
        }

        static private void WriteInstallLogException(StreamWriter sw, Exception ex)
        {
            if (sw != null)
            {
                sw.Write(ex.ToString());
            }
        }

        static private void CheckServiceAccountNameInput(InstallContext context, StreamWriter sw)
        {
            String rawAccountName = context.Parameters["SA"];
            String password = context.Parameters["PW"];


            WriteInstallLogLine(sw, "Checking service account exists - " + rawAccountName);
            try
            {
                // The limit of 2 keeps any later backslashes in the user part: "CORP\svc\x" splits
                // into "CORP" and "svc\x".
                String[] splits = rawAccountName.Split(new char[] { '\\' } /* Domain delimiter */, 2 /* Should just have 2 splits */);
                String domainName = splits[0];
                String userName = splits[1];
                
                IntPtr tokenHandle = new IntPtr(0);


                // A network logon only checks the credentials; a nonzero return means success. The
                // token handle is closed at once.
                int ret = SetupUnsafeUtilities.LogonUserA(userName, domainName, password,
                    SetupUnsafeUtilities.LOGON32_LOGON_NETWORK, SetupUnsafeUtilities.LOGON32_PROVIDER_DEFAULT, ref tokenHandle);

                if (ret != 0)
                {
                    SetupUnsafeUtilities.CloseHandle(tokenHandle);
                    WriteInstallLogLine(sw, "Service account verified, installation will continue");
                }
                else
                {
                    WriteInstallLogLine(sw, "Failure - Service account could NOT be verified. Username and/or Password likely incorrect.");
                    MessageBox.Show("Installation Failure : The service account username or password is incorrect, please re-install.");
                    // This throw is caught by the catch below, so a rejected logon writes two
                    // failure lines and shows two message boxes before the exception leaves the
                    // method.
                    throw new Exception("Logonuser failed");
                }
            }
            catch(Exception e)
            {
                WriteInstallLogLine(sw, "Failure - Service Account Password appears incorrect install fail.");
                WriteInstallLogLine(sw, "Service account password exception :\n" + e.ToString());
                MessageBox.Show("Installation Failure : The service account password is incorrect, please re-install with the correct service account password.");
                throw e;
            }

            // Reached only after a successful logon, since every failure path rethrows.
            WriteInstallLogLine(sw, "Service account exists, installation will continue");
        }

        static private void CheckInputs(InstallContext context, StreamWriter sw)
        {
            CheckServiceAccountNameInput(context, sw);
        }

        /// <summary>
        /// CreateSubKey opens the parent key, creating it if absent. The child key is deleted only
        /// if it can be opened, so a second uninstall does not fail here.
        /// </summary>
        static private void DeleteGMPRegKey()
        {
            RegistryKey localMachine = Registry.LocalMachine.CreateSubKey("Software\\Alvoza");

            if (localMachine != null)
            {
                if (localMachine.OpenSubKey("GMP") != null)
                {
                    localMachine.DeleteSubKey("GMP");
                }
            }
        }

        /// <summary>
        /// The UTC time is stored as text, formatted by DateTime.ToString with the current culture.
        /// </summary>
        static private void SetInstallTime()
        {
            RegistryKey localMachine = Registry.LocalMachine.CreateSubKey("Software");
            RegistryKey alvozaKey = localMachine.CreateSubKey("Alvoza");
            RegistryKey gmpKey = alvozaKey.CreateSubKey("GMP");

            DateTime currentTime = DateTime.UtcNow;
            gmpKey.SetValue("INSTALL", currentTime.ToString());
        }

        /// <summary>
        /// Each CreateSubKey call opens or creates its level, so the value is written even on a
        /// machine where none of the keys exist yet.
        /// </summary>
        static private void SetVDirPath(String path)
        {
            RegistryKey localMachine = Registry.LocalMachine.CreateSubKey("Software");
            RegistryKey alvozaKey = localMachine.CreateSubKey("Alvoza");
            RegistryKey gmpKey = alvozaKey.CreateSubKey("GMP");

            gmpKey.SetValue("VDIRPATH", path);
        }

        /// <summary>
        /// Returns null when the key or the VDIRPATH value is missing. Uninstall derives both the
        /// log location and the virtual directory from this value.
        /// </summary>
        static private String GetVDirPath()
        {
            RegistryKey gmpKey = Registry.LocalMachine.OpenSubKey("Software\\Alvoza\\GMP", RegistryKeyPermissionCheck.ReadSubTree);

            if(gmpKey == null)
            {
                return null;
            }

            return (String)gmpKey.GetValue("VDIRPATH");
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
        }

        /// <summary>
        /// Picks the local worker-process group from the OS version string, then checks membership
        /// first so that a repeated install does not try to add the account twice.
        /// </summary>
        static private void AddMemberToIISWPG(String accountName)
        {
            String[] splits = accountName.Split(new char[] { '\\' } /* Domain delimiter */, 2 /* Should just have 2 splits */);
            DirectoryEntry iiswpg = null;

            if (System.Environment.OSVersion.Version.ToString().StartsWith("5")) //< Windows XP
            {
                iiswpg = new DirectoryEntry("WinNT://localhost/IIS_WPG");
            }
            else if (System.Environment.OSVersion.Version.ToString().StartsWith("6")) //< Windows 7/Server 2008
            {
                iiswpg = new DirectoryEntry("WinNT://localhost/IIS_IUSRS");
            }

            String name = "WinNT://" + splits[0] + "/" + splits[1];

            bool isAlreadyMember = (bool)iiswpg.Invoke("IsMember", new object[] { name });
            if (!isAlreadyMember)
            {
                iiswpg.Invoke("Add", new object[] { name });
            }
        }

        /// <summary>
        /// Ensures a local group exists, creating it with the given description, and then ensures
        /// the member account belongs to it.
        /// </summary>
        static private void CreateLocalMachineGroupAndAddMember(StreamWriter sw, String groupName, String memberAccountName, String description)
        {
            String[] splits = memberAccountName.Split(new char[] { '\\' } /* Domain delimiter */, 2 /* Should just have 2 splits */);
            DirectoryEntry group = null;
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://localhost");

            try
            {
                // Children.Find throws when the group does not exist, so the catch block is the
                // path that creates the group and commits its description.
                group = localMachine.Children.Find(groupName, "group");
                WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Found group - " + groupName);
            }
            catch
            {
                WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Group needs to be created - " + groupName);
                group = localMachine.Children.Add(groupName, "group");
                group.Properties["Description"].Add(description);
                group.CommitChanges();
                WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Group created");
            }

            String name = "WinNT://" + splits[0] + "/" + splits[1];
            bool isAlreadyMember = (bool)group.Invoke("IsMember", new object[] { name });
            if (!isAlreadyMember)
            {
                WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Member needs to be added - " + name);
                // A failed add is logged and swallowed, so one group's failure does not stop the
                // remaining groups or the commit.
                try
                {
                    WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Attempt to add member to - " + groupName);
                    group.Invoke("Add", new object[] { name });
                    WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Member added");
                }
                catch
                {
                    WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - The attempt to add the member - " + memberAccountName + "   --   to - " + groupName + " failed");
                }
            }
            else
            {
                WriteInstallLogLine(sw, "CreateLocalMachineGroupAndAddMember - Already a member - " + memberAccountName);
            }
        }

        /// <summary>
        /// Finds the pool by a case-insensitive name match or creates it, then sets its identity to
        /// the service account and password.
        /// </summary>
        static private void CreateAppPool(StreamWriter sw, String serviceAccount, String password)
        {
            WriteInstallLogLine(sw, "    CreateAppPool - App pool identity: " + serviceAccount + " -- " + APP_POOL_NAME);

            DirectoryEntry iisAppPools = new DirectoryEntry(APP_POOL_ROOT_PATH);
            DirectoryEntry secGMPAppPool = null;

            // Enumerates all pools because the loop below needs an entry object to update, whether
            // it already exists or has just been created.
            foreach (DirectoryEntry entry in iisAppPools.Children)
            {
                if (!entry.Name.Equals(APP_POOL_NAME, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                secGMPAppPool = entry;
                break;
            }

            if (secGMPAppPool == null)
            {
                secGMPAppPool = (DirectoryEntry)iisAppPools.Invoke("Create", new object[] { "IIsApplicationPool", APP_POOL_NAME });
                secGMPAppPool.CommitChanges();
                WriteInstallLogLine(sw, "    CreateAppPool - App pool created");
            }
            else
            {
                WriteInstallLogLine(sw, "    CreateAppPool - App pool already exists");
            }

            WriteInstallLogLine(sw, "    CreateAppPool - Changing app pool identity - " + secGMPAppPool.Name);


            // Set custom identity.
            secGMPAppPool.Invoke("Put", new object[] { "AppPoolIdentityType", 3 });
            secGMPAppPool.Invoke("Put", new object[] { "WAMUserName", serviceAccount });
            secGMPAppPool.Invoke("Put", new object[] { "WAMUserPass", password });

            // SetInfo writes the three cached Put values to the metabase together; without it the
            // identity change is not saved.
            secGMPAppPool.Invoke("SetInfo");

            WriteInstallLogLine(sw, "    CreateAppPool - Starting app pool");

            // Start application pool. Skip this on Windows 7/Server 2008.
            if (System.Environment.OSVersion.Version.ToString().StartsWith("5"))
            {
                secGMPAppPool.Invoke("Start");
            }
        }

        /// <summary>
        /// Stops and deletes the pool; errors are logged and not rethrown so Uninstall can go on to
        /// the registry cleanup.
        /// </summary>
        static private void DeleteAppPool(StreamWriter sw)
        {
            WriteInstallLogLine(sw, "    DeleteAppPool get application pools - IIS://localhost/W3SVC/AppPools");
            DirectoryEntry iisAppPools = new DirectoryEntry(APP_POOL_ROOT_PATH);
            if (iisAppPools == null)
            {
                WriteInstallLogLine(sw, "    DeleteAppPool could not get application pools");
                return;
            }

            WriteInstallLogLine(sw, "    DeleteAppPool got application pools");

            try
            {
                WriteInstallLogLine(sw, "    DeleteAppPool find our application pool - " + APP_POOL_NAME);
                // The name match here is case-sensitive. A matching pool is stopped through a
                // separate entry bound to its full path, which is then closed.
                foreach (DirectoryEntry entry in iisAppPools.Children)
                {
                    if (entry.Name.Equals(APP_POOL_NAME))
                    {
                        WriteInstallLogLine(sw, "    DeleteAppPool found our application pool, will now stop it");
                        DirectoryEntry secGMPAppPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + APP_POOL_NAME);
                        secGMPAppPool.Invoke("Stop");
                        secGMPAppPool.Close();
                    }
                }

                WriteInstallLogLine(sw, "    DeleteAppPool about to invoke delete of our application pool");
                // Delete is invoked whether or not the loop found the pool.
                iisAppPools.Invoke("Delete", new object[] { "IIsApplicationPool", APP_POOL_NAME });
                WriteInstallLogLine(sw, "    DeleteAppPool invoked delete of our application pool");
            }
            catch (Exception ex)
            {
                WriteInstallLogLine(sw, "    DeleteAppPool threw exception - " + ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it, and does nothing when it does not exist.
        /// </summary>
        static private void DeleteDir(String dir)
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// A failure is logged and not rethrown, so the commit goes on without the extension.
        /// </summary>
        static private void TurnOnAspDotNetv20Extension(StreamWriter sw)
        {
            WriteInstallLogLine(sw, "Allow the ASP.NET version 2 web service extension");

            try
            {
                DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC");
                root.Invoke("EnableWebServiceExtension", "ASP.NET v2.0.50727");
            }
            catch (Exception ex)
            {
                WriteInstallLogLine(sw, "ERROR : Failed to allow the ASP.NET version 2 web service extension");
                WriteInstallLogException(sw, ex);
            }
        }

        /// <summary>
        /// Returns the entry's Path property with a trailing backslash, so callers can append
        /// "log\..." or "bin\..." directly: "C:\Sites\App" becomes "C:\Sites\App\". Returns null
        /// when the property is absent or reading it throws.
        /// </summary>
        static private String GetPathToApp(String vDirPath)
        {
            String pathToApp = null;

            DirectoryEntry tempDirEntry = new DirectoryEntry(vDirPath);
            if (tempDirEntry == null)
            {
                return null;
            }

            if (tempDirEntry.Properties != null)
            {
                try
                {
                    if (tempDirEntry.Properties.Contains("Path"))
                    {
                        pathToApp = (String)tempDirEntry.Properties["Path"][0];
                        if (!pathToApp.EndsWith("\\"))
                        {
                            pathToApp = pathToApp + "\\";
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }

            return pathToApp;
        }

        /// <summary>
        /// Deletes the virtual directory recorded in the registry and returns its file system path
        /// through dir, which stays null when no path could be read.
        /// </summary>
        static private void DeleteVDir(StreamWriter sw, out String dir)
        {
            dir = null;
            String vDirPath = GetVDirPath();

            WriteInstallLogLine(sw, "    DeleteVDir path - " + vDirPath);

            if (vDirPath == null)
            {
                WriteInstallLogLine(sw, "    DeleteVDir NO PATH");
                return;
            }


            DirectoryEntry tempDirEntry = new DirectoryEntry(vDirPath);
            if (tempDirEntry == null)
            {
                WriteInstallLogLine(sw, "    DeleteVDir could not get DirectoryEntry");
                return;
            }

            WriteInstallLogLine(sw, "    DeleteVDir got DirectoryEntry");

            if (tempDirEntry.Properties != null)
            {
                try
                {
                    if (tempDirEntry.Properties.Contains("Path"))
                    {
                        dir = (String)tempDirEntry.Properties["Path"][0];
                        WriteInstallLogLine(sw, "    DeleteVDir got file system path - " + dir);
                    }
                }
                catch (Exception e)
                {
                    WriteInstallLogLine(sw, "    DeleteVDir exception when getting file system path - " + e.ToString());
                    return;
                }
            }

            String[] splits = vDirPath.Split('/');
            String vDirName = splits[splits.Length - 1];

            String parentPath = vDirPath.Remove(vDirPath.Length - (vDirName.Length + 1), vDirName.Length + 1);

            WriteInstallLogLine(sw, "    DeleteVDir parent - " + parentPath);

            DirectoryEntry parent = new DirectoryEntry(parentPath);

            WriteInstallLogLine(sw, "    DeleteVDir got parent");

            WriteInstallLogLine(sw, "    DeleteVDir about to invoke vdir delete");
            // The delete goes through the parent because an ADSI child is removed by naming its
            // class and name on its container.
            parent.Invoke("Delete",
                                 new object[] { "IIsWebVirtualDir", vDirName });
            WriteInstallLogLine(sw, "    DeleteVDir invoked vdir delete");
        }

        /// <summary>
        /// Starts aspnet_regiis.exe -ga with the quoted account in a hidden window, from the folder
        /// the native helper reports. Process.Start does not wait, so the tool may still run as
        /// Commit continues, and its exit code is not checked; only a failure to start is logged.
        /// </summary>
        static private void AllowServiceAccountToSupportASPNet(StreamWriter sw, String serviceAccount)
        {
            try
            {
                String path = SetupUnsafeUtilities.GetASPNetUtilitiesPath();
                String utilLoc = path + @"\" + "aspnet_regiis.exe";
                ProcessStartInfo processInfo = new ProcessStartInfo(utilLoc);
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.Arguments = "-ga \"" + serviceAccount + "\"";
                Process.Start(processInfo);
            }
            catch (Exception exception)
            {
                WriteInstallLogException(sw, exception);
                WriteInstallLogLine(sw, "FAILED - Set AllowServiceAccountToSupportASPNet");
            }
        }

        /// <summary>
        /// Runs aspnet_regiis.exe -s on the site-relative path, e.g. "W3SVC/1/Root/App", with the
        /// same start-and-continue behaviour as the method above.
        /// </summary>
        static private void ChangeASPNETVersion(StreamWriter sw, String localVDirPath)
        {
            try
            {
                String path = SetupUnsafeUtilities.GetASPNetUtilitiesPath();
                String utilLoc = path + @"\" + "aspnet_regiis.exe";
                WriteInstallLogLine(sw, "Change ASP.NET version 2 - " + utilLoc);
                ProcessStartInfo processInfo = new ProcessStartInfo(utilLoc);
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.Arguments = "-s \"" + localVDirPath + "\"";
                Process.Start(processInfo);
            }
            catch (Exception exception)
            {
                WriteInstallLogException(sw, exception);
                WriteInstallLogLine(sw, "FAILED - Set ASP.NET version 2");
            }
        }

        /// <summary>
        /// Runs after base.Commit; all setup and logging happens here rather than in Install.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            String rawSiteId = Context.Parameters["SITE"];
            rawSiteId = rawSiteId.Remove(0, 4); // Remove "/LM/" from the temporary variable.
            String localVDirPath = rawSiteId + "/Root/" + Context.Parameters["VDIR"];
            String logVDirPath = "IIS://localhost/" + localVDirPath;

            // The install folder is read from the virtual directory's Path property, so the log
            // and the DLL copy both depend on it.
            String filePath = GetPathToApp(logVDirPath);

            String installLogName = filePath + "log\\SecGMPInstallLog.txt";
            String source = filePath + "bin\\";
            // The DLL copy happens before the log file is opened, so a copy failure leaves no
            // commit log.
            if (SetupUnsafeUtilities.Is64Bit())
            {
                source = source + "x64\\AlvozaNativeUtils.dll";
            }
            else
            {
                source = source + "x86\\AlvozaNativeUtils.dll";
            }

            String dest = filePath + "bin\\AlvozaNativeUtils.dll";

            // Copy operating system dependent DLL into place as AlvozaNativeUtils.
            System.IO.File.Copy(source, dest, true);

            // CreateText overwrites any earlier log, and the using block closes the file even when
            // an exception leaves Commit.
            using (StreamWriter sw = System.IO.File.CreateText(installLogName))
            {
                // CheckInputs runs outside the try because it logs its own failure and rethrows;
                // an exception here ends Commit before any IIS, registry or group change.
                CheckInputs(this.Context, sw);
                try
                {
                    WriteInstallLogLine(sw, "Commit Log Start");
                    String userName = Context.Parameters["SA"];
                    String password = Context.Parameters["PW"];

                    WriteInstallLogLine(sw, "About to add account to IIS_WPG");
                    AddMemberToIISWPG(userName);
                    WriteInstallLogLine(sw, "Added - " + userName + " - to IIS_WPG");

                    WriteInstallLogLine(sw, "About to create App Pool");
                    CreateAppPool(sw, userName, password);
                    WriteInstallLogLine(sw, "Created App Pool with account - " + userName);

                    WriteInstallLogLine(sw, "Creating VDIR - " + logVDirPath);
                    // Property values set on this entry are cached until CommitChanges below,
                    // which runs after both aspnet_regiis processes have been started.
                    DirectoryEntry tempDirEntry = new DirectoryEntry(logVDirPath);
                
                    WriteInstallLogLine(sw, "Set Auth Flags on VDIR");
                    tempDirEntry.Properties["AuthFlags"].Value = 4; // 0x4 Anonymous access enabled

                    WriteInstallLogLine(sw, "Set App Pool ID");
                    tempDirEntry.Properties["AppPoolId"].Value = APP_POOL_NAME;

                    WriteInstallLogLine(sw, "Set ASP.NET version 2");
                    ChangeASPNETVersion(sw, localVDirPath); // Set 2.0 for GMP if it is not already
                    TurnOnAspDotNetv20Extension(sw);

                    WriteInstallLogLine(sw, "Set up ASP.NET for service account - " + userName);
                    AllowServiceAccountToSupportASPNet(sw, userName);

                    WriteInstallLogLine(sw, "About to commit changes on VDIR");
                    tempDirEntry.CommitChanges();
                    WriteInstallLogLine(sw, "Committed changes on VDIR");

                    WriteInstallLogLine(sw, "About to set VDIR path in registry");
                    // Storing the path lets Uninstall find the virtual directory and the install
                    // folder later.
                    SetVDirPath(logVDirPath);
                    WriteInstallLogLine(sw, "Set VDIR path in registry - " + logVDirPath);

                    SetInstallTime();

                    // Domain admins of the machine's domain go into the admin group; the other
                    // four groups each receive all authenticated users.
                    CreateLocalMachineGroupAndAddMember(sw, "GMPAdmins", SetupUnsafeUtilities.GetMachineDomainName() + "\\Domain Admins", "Administrators of the GMP application");
                    CreateLocalMachineGroupAndAddMember(sw, "GMPManageDLs", "NT AUTHORITY\\Authenticated Users", "Members of this group are able to manage distribution lists through the GMP application");
                    CreateLocalMachineGroupAndAddMember(sw, "GMPDLMembers", "NT AUTHORITY\\Authenticated Users", "Members of this group can make requests to join and leave distribution lists through the GMP application");
                    CreateLocalMachineGroupAndAddMember(sw, "GMPManageSGs", "NT AUTHORITY\\Authenticated Users", "Members of this group are able to manage security groups through the GMP application");
                    CreateLocalMachineGroupAndAddMember(sw, "GMPSGMembers", "NT AUTHORITY\\Authenticated Users", "Members of this group may make requests to join and leave security groups through the GMP application");
                }
                catch (Exception e)
                {
                    WriteInstallLogLine(sw, "Exception Thrown");
                    WriteInstallLogException(sw, e);
                    // The rethrow comes after logging, so the exception detail is in the file
                    // before the installation fails.
                    throw e;
                }
                WriteInstallLogLine(sw, "Commit Log End");
            }
        }

        /// <summary>
        /// Defers to the base class; nothing done by Commit is undone here.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // The stored path is read before DeleteVDir and DeleteGMPRegKey run, because the log
            // location is derived from it.
            String vDirPath = GetVDirPath();
            String secGMPInstallPath = GetPathToApp(vDirPath);

            // GetPathToApp's trailing backslash lets the log name be appended directly.
            String logName = secGMPInstallPath + "log\\SecGMPUninstallLog.txt";

            using (StreamWriter sw = System.IO.File.CreateText(logName))
            {
                try
                {
                    String filePath = null;

                    WriteInstallLogLine(sw, "Uninstall Log Start");

                    WriteInstallLogLine(sw, "About to delete VDIR");
                    DeleteVDir(sw, out filePath);
                    WriteInstallLogLine(sw, "Deleted VDIR");

                    WriteInstallLogLine(sw, "About to delete App Pool");
                    DeleteAppPool(sw);
                    WriteInstallLogLine(sw, "Deleted App Pool");

                    // Registry cleanup comes last because DeleteVDir reads the stored path from
                    // this key.
                    DeleteGMPRegKey();
                }
                catch (Exception e)
                {
                    WriteInstallLogLine(sw, "Exception Thrown");
                    WriteInstallLogException(sw, e);
                    throw e;
                }
                WriteInstallLogLine(sw, "Uninstall Log End");
            }
        }

        /// <summary>
        /// Empty entry point; the installer framework drives the class through its overrides
        /// instead.
        /// </summary>
        public static void Main()
        {
        }
    }
}
