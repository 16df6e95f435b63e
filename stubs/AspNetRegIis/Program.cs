// Stand-in for ASP.NET 2.0's aspnet_regiis.exe, which the site installer starts. It records in
// the IIS metabase data what it was asked: "-s <path>" sets ASP.NET 2.0 on that metabase path,
// "-ga <account>" grants the account the rights ASP.NET needs.
using System;
using System.DirectoryServices;

namespace AspNetRegIis
{
    class Program
    {
        const string Version = "2.0.50727";

        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "-s")
            {
                DirectoryEntry vdir = new DirectoryEntry("IIS://localhost/" + args[1]);
                vdir.Properties["AspNetVersion"].Value = Version;
                vdir.CommitChanges();
            }
            else if (args.Length == 2 && args[0] == "-ga")
            {
                DirectoryEntry service = new DirectoryEntry("IIS://localhost/W3SVC");
                if (!service.Properties["AspNetGrantedAccounts"].Contains(args[1]))
                {
                    service.Properties["AspNetGrantedAccounts"].Add(args[1]);
                    service.CommitChanges();
                }
            }
            else
            {
                Console.WriteLine("Usage: aspnet_regiis -s <metabase path> | -ga <account>");
                return 2;
            }
            Console.WriteLine("aspnet_regiis " + args[0] + " " + args[1] + " done.");
            return 0;
        }
    }
}
