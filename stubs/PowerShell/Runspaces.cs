// Stand-in for the Windows PowerShell host (System.Management.Automation) as the Exchange 2007
// management shell is reached through it. Only the members the project calls are here.
// Until the mail issue gives it behaviour, Pipeline.Invoke throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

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

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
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
            throw new NotImplementedException();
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
