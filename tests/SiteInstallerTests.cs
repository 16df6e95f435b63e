/*
 * Runs the installer's commit and uninstall through InstallUtil.exe in a child process, then
 * inspects what they left in a private directory file, registry folder and site folder under a
 * fresh temp path. The constructor builds that layout and the _Machine variables that point the
 * child process at it. InDirectory points this process at the same directory file while the tests
 * read back IIS and local-group entries. Dispose deletes the whole folder. One test covers
 * install, uninstall and reinstall in order; the other shows that a wrong service-account password
 * stops the commit before anything is written.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using Xunit;

namespace Tests
{
    // The site installer (BaseSetupCustomAction) through the Windows Installer stand-in, on its own copy of the seed
    // directory, its own registry and site folder, so the installed test state stays as it is.
    public class SiteInstallerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance; xUnit makes one instance per test, so each test gets its
        /// own folder.
        /// </summary>
        readonly string _Folder = Path.Combine(Path.GetTempPath(), "gmp-site-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Environment variables passed to every InstallUtil.exe run, redirecting the directory
        /// data and registry to this test's copies.
        /// </summary>
        readonly Dictionary<string, string> _Machine = new Dictionary<string, string>();

        public SiteInstallerTests()
        {
            foreach (string platform in new[] { "x64", "x86" })
            {
                // Both platform folders are created, each holding the native utility library
                // copied under its DLL name.
                Directory.CreateDirectory(Path.Combine(_Folder, "site", "bin", platform));
                File.Copy(Path.Combine(Env.Bin, "libAlvozaNativeUtils.so"), Path.Combine(_Folder, "site", "bin", platform, "AlvozaNativeUtils.dll"));
            }
            Directory.CreateDirectory(Path.Combine(_Folder, "site", "log"));
            // The seed file comes from the build's stubs folder, and its $STATE placeholder is
            // replaced with this folder so paths inside it lead to this test's files.
            string seed = File.ReadAllText(Path.Combine(Env.Bin, "..", "..", "stubs", "data", "directory.ldif"));
            File.WriteAllText(Path.Combine(_Folder, "directory.ldif"), seed.Replace("$STATE", _Folder));
            // Copies only the installed registry's ASP.NET 2.0.50727 key. The GMP key does not
            // exist until a commit writes it.
            string aspNet = Path.Combine("LocalMachine", "software", "microsoft", "asp.net", "2.0.50727.0");
            Directory.CreateDirectory(Path.Combine(_Folder, "registry", aspNet));
            File.Copy(Path.Combine(Env.State, "registry", aspNet, "values.xml"), Path.Combine(_Folder, "registry", aspNet, "values.xml"));
            _Machine["DIRECTORY_DATA_FILE"] = Path.Combine(_Folder, "directory.ldif");
            _Machine["MONO_REGISTRY_PATH"] = Path.Combine(_Folder, "registry");
            _Machine["DISPLAY"] = "";
        }

        public void Dispose()
        {
            // The recursive delete removes the site, registry and directory copies together.
            Directory.Delete(_Folder, true);
        }

        // The setup hands the custom actions the folder it installs the site into.
        string Arguments()
        {
            // Env supplies the remaining setup arguments, including /PW=, which the wrong-password
            // test rewrites.
            return "/TARGETDIR=" + Path.Combine(_Folder, "site") + " " + Env.InstallerArguments("BaseSetupCustomAction.dll");
        }

        string GmpRegistryValues()
        {
            string file = Path.Combine(_Folder, "registry", "LocalMachine", "software", "alvoza", "gmp", "values.xml");
            // Null while the GMP key has no values file, both before a commit and after an
            // uninstall.
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        // Reads this test's directory copy through the directory stand-in.
        T InDirectory<T>(Func<T> read)
        {
            // The previous value is restored in finally, even if read throws, so later code sees
            // the installed directory again.
            string installed = Environment.GetEnvironmentVariable("DIRECTORY_DATA_FILE");
            Environment.SetEnvironmentVariable("DIRECTORY_DATA_FILE", _Machine["DIRECTORY_DATA_FILE"]);
            try
            {
                return read();
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIRECTORY_DATA_FILE", installed);
            }
        }

        static bool Exists(string path)
        {
            try
            {
                // An entry counts as present when its KeyType is non-null; any exception while
                // binding or reading counts as absent.
                return new DirectoryEntry(path).Properties["KeyType"].Value != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public void CommitSetsUpTheSiteAndUninstallTakesItAway()
        {
            // The commit runs with _Machine, so everything it writes lands under _Folder.
            Assert.Contains("Done.", Env.Run("InstallUtil.exe", Arguments(), _Machine));

            InDirectory(() =>
            {
                DirectoryEntry pool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/GMPAppPool");
                Assert.Equal(Env.ServiceAccount, pool.Properties["WAMUserName"].Value);
                // Compared through ToString, so the check holds whatever numeric type the property
                // returns.
                Assert.Equal("3", pool.Properties["AppPoolIdentityType"].Value.ToString());
                DirectoryEntry vdir = new DirectoryEntry("IIS://localhost/W3SVC/1/Root/GMP");
                Assert.Equal("4", vdir.Properties["AuthFlags"].Value.ToString());
                Assert.Equal("GMPAppPool", vdir.Properties["AppPoolId"].Value);
                Assert.Equal("2.0.50727", vdir.Properties["AspNetVersion"].Value);
                // Local group memberships are checked with IsMember through the WinNT provider.
                Assert.True((bool)new DirectoryEntry("WinNT://localhost/IIS_IUSRS").Invoke("IsMember", "WinNT://CORP/gmpsvc"));
                Assert.True((bool)new DirectoryEntry("WinNT://localhost/GMPAdmins").Invoke("IsMember", "WinNT://CORP/Domain Admins"));
                foreach (string group in new[] { "GMPManageDLs", "GMPDLMembers", "GMPManageSGs", "GMPSGMembers" })
                {
                    Assert.True((bool)new DirectoryEntry("WinNT://localhost/" + group).Invoke("IsMember", "WinNT://NT AUTHORITY/Authenticated Users"));
                }
                // InDirectory needs a return value; the asserts inside are what matter.
                return true;
            });
            string values = GmpRegistryValues();
            Assert.Contains("IIS://localhost/W3SVC/1/Root/GMP", values);
            Assert.Contains("name=\"INSTALL\"", values);
            Assert.Contains("Commit Log End", File.ReadAllText(Path.Combine(_Folder, "site", "log", "SecGMPInstallLog.txt")));

            // /u runs the uninstall with the same arguments.
            Assert.Contains("Done.", Env.Run("InstallUtil.exe", "/u " + Arguments(), _Machine));
            Assert.False(InDirectory(() => Exists("IIS://localhost/W3SVC/AppPools/GMPAppPool")));
            Assert.False(InDirectory(() => Exists("IIS://localhost/W3SVC/1/Root/GMP")));
            // Uninstall also removes the GMP registry values.
            Assert.Null(GmpRegistryValues());
            Assert.Contains("Uninstall Log End", File.ReadAllText(Path.Combine(_Folder, "site", "log", "SecGMPUninstallLog.txt")));

            // Installed again, the site gets its virtual directory and pool back.
            Assert.Contains("Done.", Env.Run("InstallUtil.exe", Arguments(), _Machine));
            Assert.Equal("GMPAppPool", InDirectory(() => new DirectoryEntry("IIS://localhost/W3SVC/1/Root/GMP").Properties["AppPoolId"].Value));
            Assert.Contains("Commit Log End", File.ReadAllText(Path.Combine(_Folder, "site", "log", "SecGMPInstallLog.txt")));
        }

        [Fact]
        public void AWrongPasswordStopsTheCommitBeforeAnyChange()
        {
            // Only the password in the generated arguments changes.
            string arguments = Arguments().Replace("/PW=" + Env.ServiceAccountPassword, "/PW=wrong");
            Assert.Contains("The installation failed", Env.Run("InstallUtil.exe", arguments, _Machine));

            string log = File.ReadAllText(Path.Combine(_Folder, "site", "log", "SecGMPInstallLog.txt"));
            Assert.Contains("Failure - Service account could NOT be verified. Username and/or Password likely incorrect.", log);
            // The failure is logged before the commit's start marker would be, and no registry
            // values or pool exist afterwards.
            Assert.DoesNotContain("Commit Log Start", log);
            Assert.Null(GmpRegistryValues());
            Assert.False(InDirectory(() => Exists("IIS://localhost/W3SVC/AppPools/GMPAppPool")));
        }
    }
}
