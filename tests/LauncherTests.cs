/*
 * Each test runs the launcher's private static Main by reflection against a script written into
 * core\Ixvitec.ps1 under the test output folder. It then checks the exit code, any file the script
 * wrote, whether a form was open during the run, and only the launcher log text that the run
 * appended.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// One class: the tests share the install folder, and xunit runs classes in parallel.
public class LauncherTests
{
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The launcher log is under the user's roaming application data, so it persists and grows
    /// across runs and test sessions.
    /// </summary>
    private static readonly string Log = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Ixvitec\launcher.log");

    private bool dialog;
    private string logged;

    private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    // Runs Main from another folder, closing its dialog as a user would.
    private int Run(string script, params string[] args)
    {
        // Deleting first means a null script leaves no file behind, which is how the
        // missing-script case is set up.
        File.Delete(Root + @"\core\Ixvitec.ps1");
        if (script != null)
        {
            File.WriteAllText(Root + @"\core\Ixvitec.ps1", script);
        }

        // The log length is remembered so that the Substring on the log below keeps only text
        // written during this Main call.
        int before = Read(Log).Length;
        // A Windows Forms timer ticks through the message loop a modal dialog runs, so it can
        // close that dialog from the same thread; each close sets dialog, which stays true for
        // that test instance.
        Timer timer = new Timer { Enabled = true };
        timer.Tick += (sender, e) =>
        {
            if (Application.OpenForms.Count > 0)
            {
                dialog = true;
                Application.OpenForms[0].Close();
            }
        };
        // Moving the current directory to temp means seen.txt landing under Root shows the
        // launcher ran the script from its install folder, not from the caller's folder.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        int code = (int)Assembly.Load("IxvitecLauncher").GetType("IxvitecLauncher")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        timer.Dispose();
        logged = Read(Log).Substring(before);
        return code;
    }

    [Fact]
    public void StartRunsScriptInInstallFolder()
    {
        string script = "param([switch]$StartHidden)\n\"$StartHidden\" > seen.txt";
        // The switch is passed in upper case, so this passes only if the argument is matched
        // without regard to case.
        Assert.Equal(0, Run(script, "x", "-STARTHIDDEN"));
        Assert.Equal("True\n", Read(Root + @"\seen.txt"));
        Assert.Equal(0, Run(script, "x"));
        Assert.Equal("False\n", Read(Root + @"\seen.txt"));
    }

    [Fact]
    public void MissingScriptWarnsWithoutLogging()
    {
        Assert.Equal(1, Run(null));
        Assert.True(dialog);
        Assert.Empty(logged);
    }

    [Fact]
    public void ScriptErrorsLogOnlyTheFirst()
    {
        Assert.Equal(0, Run("Write-Error first\n1/0"));
        // The logged text must hold the first error's message, then its script stack trace on the
        // next line.
        Assert.Matches("first\r\nat <ScriptBlock>, .*Ixvitec.ps1: line 1", logged);
        Assert.DoesNotContain("divide", logged);
        Assert.False(dialog);
    }

    [Fact]
    public void FailedStartLogsAndWarns()
    {
        Assert.Equal(1, Run("throw 'broken'"));
        Assert.Contains("broken", logged);
        Assert.True(dialog);
    }
}
