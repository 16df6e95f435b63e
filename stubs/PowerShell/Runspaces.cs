// Stand-in for the Windows PowerShell host (System.Management.Automation) with the Exchange 2007
// management shell snap-in. Only the members the project calls are here; the one cmdlet,
// Set-DistributionGroup, changes the group's mail and display name in the directory data through
// the directory stand-in.
using System;
using System.Collections.ObjectModel;
using System.DirectoryServices;

namespace System.Management.Automation
{
    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }

    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public const string ExchangeSnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!ExchangeSnapIn.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                throw new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this machine.");
            }
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace();
        }
    }

    public class Runspace
    {
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }
    }

    public class Pipeline
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            foreach (Command command in Commands)
            {
                if (!command.CommandText.Equals("Set-DistributionGroup", StringComparison.OrdinalIgnoreCase))
                {
                    // Every command except Set-DistributionGroup fails here with
                    // InvalidOperationException. PowerShell raises CommandNotFoundException for an
                    // unknown command.
                    throw new InvalidOperationException("The term '" + command.CommandText + "' is not recognized as a cmdlet.");
                }
                SetDistributionGroup(command);
            }
            return new Collection<PSObject>();
        }

        private static void SetDistributionGroup(Command command)
        {
            string identity = (string)command.Value("Identity");
            // Without a domain controller the cmdlet works in the domain this machine belongs to.
            string domainController = (string)command.Value("DomainController") ??
                (string)new DirectoryEntry("WinNT://localhost").Properties["domain"].Value;
            if (identity == null)
            {
                throw new InvalidOperationException("Set-DistributionGroup needs -Identity.");
            }
            // The group is looked up only by sAMAccountName or name. The Exchange cmdlet also
            // takes identities such as a distinguished name, a GUID or an email address.
            string name = identity.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + domainController),
                "(&(objectClass=group)(|(sAMAccountName=" + name + ")(name=" + name + ")))");
            SearchResult result = searcher.FindOne();
            if (result == null)
            {
                throw new InvalidOperationException("The operation couldn't be performed because object '" + identity + "' couldn't be found.");
            }
            DirectoryEntry group = result.GetDirectoryEntry();
            if (command.Value("WindowsEmailAddress") != null)
            {
                group.Properties["mail"].Value = command.Value("WindowsEmailAddress");
            }
            if (command.Value("DisplayName") != null)
            {
                group.Properties["displayName"].Value = command.Value("DisplayName");
            }
            group.CommitChanges();
        }
    }

    public class CommandCollection : Collection<Command>
    {
    }

    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
        }

        public string CommandText { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();

        /// <summary>
        /// Nothing checks the parameters the cmdlet does not bind, so a misspelled one is silently
        /// ignored. PowerShell fails on it with a parameter binding error.
        /// </summary>
        internal object Value(string name)
        {
            foreach (CommandParameter parameter in Parameters)
            {
                if (parameter.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return parameter.Value;
                }
            }
            return null;
        }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
    }

    public class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
