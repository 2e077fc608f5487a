/*
 * Runs the bundled PowerShell script core\Ixvitec.ps1 from the executable's folder, passing
 * -StartHidden through as a switch if it was given. The script runs in a runspace on the calling
 * STA thread, so any UI it builds lives on the launcher's own thread. The first script error and
 * any startup exception are appended to a log file. The exit code is 1 when the script is missing
 * or startup throws, and 0 otherwise, even if the script reported errors.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.PowerShell;

internal static class IxvitecLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Resolved from the executable's folder, so launching from another working directory still
        // finds it.
        string script = Path.Combine(root, @"core\Ixvitec.ps1");

        if (!File.Exists(script))
        {
            MessageBox.Show(
                "Some of Ixvitec Create's files are missing.\r\n\r\nPlease install Ixvitec Create again.",
                "Ixvitec Create",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return 1;
        }

        bool startHidden = false;

        foreach (string arg in args)
        {
            if (string.Equals(arg, "-StartHidden", StringComparison.OrdinalIgnoreCase))
            {
                startHidden = true;
            }
        }

        // Relative paths inside the script then resolve against the install folder.
        Directory.SetCurrentDirectory(root);

        try
        {
            InitialSessionState session = InitialSessionState.CreateDefault();
            session.ExecutionPolicy = ExecutionPolicy.Bypass;
            session.ApartmentState = ApartmentState.STA;
            // UseCurrentThread, set here and again on the runspace, keeps execution on Main's STA
            // thread instead of a pooled thread.
            session.ThreadOptions = PSThreadOptions.UseCurrentThread;

            using (Runspace runspace = RunspaceFactory.CreateRunspace(session))
            {
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();

                using (PowerShell shell = PowerShell.Create())
                {
                    shell.Runspace = runspace;
                    shell.AddCommand(script);

                    if (startHidden)
                    {
                        shell.AddParameter("StartHidden");
                    }

                    shell.Invoke();

                    // Only the first error record is logged; ExitException records are skipped as
                    // deliberate exits.
                    if (shell.HadErrors && shell.Streams.Error.Count > 0)
                    {
                        ErrorRecord e = shell.Streams.Error[0];
                        if (e != null && e.Exception != null && !(e.Exception is ExitException))
                        {
                            Log(e.ToString() + "\r\n" + e.ScriptStackTrace);
                        }
                    }
                }
            }
        }
        catch (ExitException)
        {
            // Clean exit.
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            MessageBox.Show(
                "Ixvitec Create couldn't start:\r\n\r\n" + ex.Message,
                "Ixvitec Create",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Appends to ApplicationData\Ixvitec\launcher.log with a sortable timestamp; any failure is
    /// swallowed so logging never raises a second exception.
    /// </summary>
    private static void Log(string text)
    {
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Ixvitec"
            );

            Directory.CreateDirectory(folder);

            File.AppendAllText(
                Path.Combine(folder, "launcher.log"),
                DateTime.Now.ToString("s") + "  Ixvitec Create\r\n" + text + "\r\n\r\n"
            );
        }
        catch
        {
        }
    }
}
