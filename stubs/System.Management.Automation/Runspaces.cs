// Stand-in for System.Management.Automation.Runspaces (Windows PowerShell 5.1 hosting), which cannot
// load under Mono. Each runspace is one long-lived pwsh 7.6.10 child process running PwshHost.ps1;
// pipelines are sent to it and run there in one session (global scope, as Pipeline.Invoke does).
// Settings (environment variable, else appSettings key of the same name):
//   CALRANEX_PWSH           the pwsh executable (default: pwsh on PATH)
//   CALRANEX_PSMODULEPATH   folders put before PSModulePath, where the modules of InitialSessionState are found
// A module that InitialSessionState names by a path that does not exist here (a Windows path) is
// imported by its name: the file name without extension, found on the module path.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Calranex.PwshHost;

namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState
    {
        BeforeOpen, Opening, Opened, Closed, Closing, Broken, Disconnecting, Disconnected, Connecting
    }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state)
        {
            State = state;
        }

        public RunspaceState State { get; private set; }

        public override string ToString()
        {
            return State.ToString();
        }
    }

    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public void ImportPSModule(string[] name)
        {
            Modules.AddRange(name);
        }

        public AuthorizationManager AuthorizationManager { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState);
        }
    }

    public sealed class Runspace : IDisposable
    {
        const string Mark = "#CALRANEX# ";
        readonly InitialSessionState iss;
        readonly Queue<string> stderr = new Queue<string>();
        RunspaceState state = RunspaceState.BeforeOpen;
        Process pwsh;
        StreamWriter input;

        internal Runspace(InitialSessionState iss)
        {
            this.iss = iss;
        }

        public RunspaceStateInfo RunspaceStateInfo
        {
            get { return new RunspaceStateInfo(state); }
        }

        internal static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? ConfigurationManager.AppSettings[name] : value;
        }

        static string Resource(string name)
        {
            using (var reader = new StreamReader(typeof(Runspace).Assembly.GetManifestResourceStream(name)))
                return reader.ReadToEnd();
        }

        // A module named by a path that is not here (a Windows path) is found by its name on the module path.
        static string ModuleName(string module)
        {
            if (File.Exists(module) || Directory.Exists(module) || module.IndexOfAny(new[] { '\\', '/' }) < 0)
                return module;
            return Path.GetFileNameWithoutExtension(module.Split('\\', '/').Last());
        }

        public void Open()
        {
            state = RunspaceState.Opening;
            try
            {
                string modulePath = string.Join(Path.PathSeparator.ToString(), new[] { Setting("CALRANEX_PSMODULEPATH"), Environment.GetEnvironmentVariable("PSModulePath") }.Where(p => !string.IsNullOrEmpty(p)));
                string boot = "$i=[Console]::In; $u=[Text.Encoding]::UTF8; & ([scriptblock]::Create($u.GetString([Convert]::FromBase64String($i.ReadLine())))) $u.GetString([Convert]::FromBase64String($i.ReadLine()))";
                var psi = new ProcessStartInfo(Setting("CALRANEX_PWSH") ?? "pwsh", "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(boot)))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.EnvironmentVariables["PSModulePath"] = modulePath;
                psi.EnvironmentVariables["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
                psi.EnvironmentVariables["POWERSHELL_UPDATECHECK"] = "Off";
                pwsh = Process.Start(psi);
                pwsh.ErrorDataReceived += (s, e) =>
                {
                    lock (stderr)
                    {
                        if (e.Data != null)
                            stderr.Enqueue(e.Data);
                        if (stderr.Count > 20)
                            stderr.Dequeue();
                    }
                };
                pwsh.BeginErrorReadLine();
                input = new StreamWriter(pwsh.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                input.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(Resource("PwshHost.ps1"))));
                input.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(Resource("Wire.cs"))));
                Call(Wire.Open());
                state = RunspaceState.Opened;
                foreach (string module in iss.Modules)
                {
                    var import = new Command("Import-Module");
                    import.Parameters.Add("Name", ModuleName(module));
                    var errors = new List<string>();
                    string faultType, fault;
                    Wire.ReadResult(Call(Wire.Commands(new[] { import })), errors, out faultType, out fault);
                    foreach (string error in errors.Concat(new[] { fault }).Where(e => e != null))
                        Trace.TraceWarning("Import-Module {0}: {1}", module, error);
                }
            }
            catch (Exception)
            {
                Close();
                state = RunspaceState.Broken;
                throw;
            }
        }

        // One request, one reply; lines without the mark are what the session wrote to the console.
        internal XElement Call(XElement request)
        {
            lock (this)
            {
                if (pwsh == null)
                    throw new InvalidOperationException("The runspace is not open (" + state + ").");
                bool done = false;
                try
                {
                    input.WriteLine(Wire.Pack(request));
                    string line;
                    while ((line = pwsh.StandardOutput.ReadLine()) != null)
                    {
                        int mark = line.IndexOf(Mark);
                        if (mark != 0)
                            Trace.WriteLine(mark < 0 ? line : line.Substring(0, mark));
                        if (mark >= 0)
                        {
                            done = true;
                            return Wire.Unpack(line.Substring(mark + Mark.Length));
                        }
                    }
                    lock (stderr)
                        throw new RuntimeException("pwsh exited: " + string.Join(Environment.NewLine, stderr));
                }
                finally
                {
                    // A call that did not finish (pwsh gone, thread aborted) leaves the session out of step.
                    if (!done)
                    {
                        Close();
                        state = RunspaceState.Broken;
                    }
                }
            }
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Close()
        {
            Process p = pwsh;
            pwsh = null;
            if (state != RunspaceState.Broken)
                state = RunspaceState.Closed;
            if (p == null)
                return;
            try
            {
                input.Close();
                if (!p.WaitForExit(5000))
                    p.Kill();
            }
            catch (Exception)
            {
            }
            p.Dispose();
        }

        public void CloseAsync()
        {
            state = RunspaceState.Closing;
            ThreadPool.QueueUserWorkItem(_ => Close());
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class Pipeline : IDisposable
    {
        readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
            Output = new PipelineReader<PSObject>(new PSObject[0]);
            Error = new PipelineReader<object>(new object[0]);
        }

        public CommandCollection Commands { get; private set; }

        public PipelineReader<PSObject> Output { get; private set; }

        public PipelineReader<object> Error { get; private set; }

        // Output comes back; non-terminating errors go to Error; a terminating error is thrown.
        public Collection<PSObject> Invoke()
        {
            var errors = new List<string>();
            string faultType, fault;
            Collection<PSObject> output = Wire.ReadResult(runspace.Call(Wire.Commands(Commands)), errors, out faultType, out fault);
            Error = new PipelineReader<object>(errors.Select(e => new PSObject(new ErrorRecord(e))));
            if (fault != null)
                throw new RuntimeException(fault);
            return output;
        }

        public void Dispose()
        {
        }
    }

    public sealed class PipelineReader<T>
    {
        readonly Queue<T> items;

        internal PipelineReader(IEnumerable<T> items)
        {
            this.items = new Queue<T>(items);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool EndOfPipeline
        {
            get { return items.Count == 0; }
        }

        public T Read()
        {
            return items.Count == 0 ? default(T) : items.Dequeue();
        }
    }

    public sealed class Command
    {
        public Command(string command) : this(command, false, false)
        {
        }

        /// <summary>
        /// useLocalScope is dropped: PowerShell runs a command given true in a new local scope,
        /// while this stub runs every command in the session's global scope.
        /// </summary>
        public Command(string command, bool isScript, bool useLocalScope)
        {
            CommandText = command;
            IsScript = isScript;
            Parameters = new CommandParameterCollection();
        }

        public string CommandText { get; private set; }

        public bool IsScript { get; private set; }

        public CommandParameterCollection Parameters { get; private set; }

        public override string ToString()
        {
            return CommandText;
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        internal CommandCollection()
        {
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true, false));
        }
    }

    public sealed class CommandParameter
    {
        public CommandParameter(string name) : this(name, null)
        {
        }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        internal CommandParameterCollection()
        {
        }

        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }
}
