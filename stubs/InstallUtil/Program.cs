// Stand-in for Windows Installer running a setup's custom actions (and for InstallUtil.exe):
// loads an installer assembly, creates each [RunInstaller(true)] class, hands it the /KEY=VALUE
// arguments as its InstallContext parameters, then runs Install and Commit, or Uninstall with /u.
// Before Install it does the setup's own part that the custom actions rely on: the site's virtual
// directory /SITE/Root/VDIR, pointing at the folder the site is installed into (/TARGETDIR).
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.InteropServices;

namespace InstallUtil
{
    class Program
    {
        static int Main(string[] args)
        {
            string assemblyPath = null;
            bool uninstall = false;
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                {
                    uninstall = true;
                }
                else if (arg.StartsWith("/") && arg.Contains("="))
                {
                    string[] pair = arg.Substring(1).Split(new char[] { '=' }, 2);
                    context.Parameters[pair[0]] = pair[1];
                }
                else
                {
                    assemblyPath = arg;
                }
            }
            if (assemblyPath == null)
            {
                Console.WriteLine("Usage: InstallUtil [/u] [/KEY=VALUE ...] <installer assembly>");
                return 2;
            }

            try
            {
                if (!uninstall)
                {
                    CreateVirtualDirectory(context);
                }
                foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
                {
                    RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    IDictionary state = new Hashtable();
                    if (uninstall)
                    {
                        Console.WriteLine("Uninstall - " + type.FullName);
                        installer.Uninstall(state);
                    }
                    else
                    {
                        Console.WriteLine("Install and Commit - " + type.FullName);
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("The installation failed: " + e);
                return 1;
            }
            Console.WriteLine("Done.");
            return 0;
        }

        static void CreateVirtualDirectory(InstallContext context)
        {
            string site = context.Parameters["SITE"];
            string vDir = context.Parameters["VDIR"];
            string folder = context.Parameters["TARGETDIR"];
            if (site == null || vDir == null || folder == null)
            {
                return;
            }
            // The site is given as "/LM/W3SVC/<number>", as the installers read it.
            DirectoryEntry root = new DirectoryEntry("IIS://localhost/" + site.Remove(0, 4) + "/Root");
            try
            {
                root.Children.Find(vDir, "IIsWebVirtualDir");
            }
            catch (COMException)
            {
                Console.WriteLine("Creating the virtual directory " + vDir + " - " + folder);
                DirectoryEntry entry = root.Children.Add(vDir, "IIsWebVirtualDir");
                entry.Properties["Path"].Value = folder;
                entry.CommitChanges();
            }
        }
    }
}
