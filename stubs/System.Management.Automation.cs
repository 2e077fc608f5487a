// Stand-in for Windows PowerShell's engine, handing commands to pwsh; the thread and
// execution-policy settings don't reach it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Management.Automation.Runspaces;
using Microsoft.PowerShell;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy { Bypass }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { UseCurrentThread }

    public class InitialSessionState
    {
        public ExecutionPolicy ExecutionPolicy;
        public ApartmentState ApartmentState;
        public PSThreadOptions ThreadOptions;

        public static InitialSessionState CreateDefault() => new InitialSessionState();
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The session argument is ignored, whereas the real factory builds the runspace from that
        /// initial state.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState session) => new Runspace();
    }

    public class Runspace : IDisposable
    {
        public ApartmentState ApartmentState;
        public PSThreadOptions ThreadOptions;

        /// <summary>
        /// Open does nothing here; the real Open starts the runspace before commands can run in it.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation
{
    public class ExitException : Exception { }

    public class ErrorRecord
    {
        public Exception Exception;
        public string ScriptStackTrace;

        public override string ToString() => Exception.Message;
    }

    public class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        private string command;

        public Runspace Runspace;
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors => Streams.Error.Count > 0;

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string command)
        {
            this.command = "[PowerShell]::Create().AddCommand('" + command.Replace("'", "''") + "')";
            return this;
        }

        public PowerShell AddParameter(string name)
        {
            command += ".AddParameter('" + name + "')";
            return this;
        }

        public void Invoke()
        {
            // Hosted so, pwsh splits errors as the engine does. A throw exits 1; other errors come
            // back as message and stack trace, each ended by a unit separator.
            string text = "trap { [Console]::Error.Write($_.Exception.InnerException.Message); exit 1 } $p = "
                + command + "; [void]$p.Invoke(); $p.Streams.Error | % { [Console]::Error.Write("
                + "\"$_`u{1f}$($_.ScriptStackTrace)`u{1f}\") }";
            ProcessStartInfo start = new ProcessStartInfo("pwsh", "-NoProfile -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(text))) { UseShellExecute = false, RedirectStandardError = true };

            using (Process process = Process.Start(start))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    // A terminating error arrives as a plain Exception holding pwsh's error text,
                    // where the real Invoke throws a RuntimeException.
                    throw new Exception(errors);
                }

                string[] parts = errors.Split('\x1f');
                for (int i = 1; i < parts.Length; i += 2)
                {
                    Streams.Error.Add(new ErrorRecord { Exception = new Exception(parts[i - 1]), ScriptStackTrace = parts[i] });
                }
            }
        }

        public void Dispose() { }
    }
}
