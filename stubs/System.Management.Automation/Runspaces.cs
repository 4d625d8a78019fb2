// Stand-in for System.Management.Automation: PowerShell is a host program that this machine lacks.
// It holds only the members that Service1.RunScript calls and runs nothing: Pipeline.Invoke writes the
// commands it was handed to standard error and returns no objects.
using System;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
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

        public void Close()
        {
        }
    }

    public class CommandCollection : Collection<string>
    {
        public void AddScript(string scriptContents)
        {
            Add(scriptContents);
        }
    }

    public class Pipeline
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            Console.Error.WriteLine("PowerShell stand-in, nothing run: " + string.Join("\n", Commands));
            return new Collection<PSObject>();
        }
    }
}
