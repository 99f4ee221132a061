/*
 * Runs a PowerShell installer script from the "PrinoRel-Dateien" folder next to the executable,
 * waits for it and returns its exit code as this program's exit code. Missing files or a failed
 * start are caught in one place, shown in an error dialog and reported as exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Die kleine, gut wiedererkennbare Einstiegsdatei für die Installation.
/// </summary>
internal static class PrinoRelInstallerStart
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // Paths come from the executable's folder, not the current directory, so starting it
            // from elsewhere still finds the script.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string installerScript = Path.Combine(baseDirectory, "PrinoRel-Dateien", "Installieren.ps1");
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Built from the system folder rather than resolved through PATH.
            string powerShellPath = Path.Combine(systemFolder, "WindowsPowerShell", "v1.0", "powershell.exe");

            if (!File.Exists(installerScript))
            {
                throw new FileNotFoundException("Die PrinoRel-Installationsdatei wurde nicht gefunden.", installerScript);
            }

            if (!File.Exists(powerShellPath))
            {
                throw new FileNotFoundException("Windows PowerShell wurde nicht gefunden.", powerShellPath);
            }

            // The quotes keep a script path with spaces intact, and no window is shown, so script
            // output stays hidden.
            var startInfo = new ProcessStartInfo
            {
                FileName = powerShellPath,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + installerScript + "\"",
                WorkingDirectory = baseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Die PrinoRel-Installation konnte nicht gestartet werden.");
                }

                // ExitCode can only be read once the process has exited.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die PrinoRel-Installation konnte nicht gestartet werden.\r\n\r\n" + ex.Message,
                "PrinoRel – Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // A script exiting with 1 looks the same to the caller.
            return 1;
        }
    }
}
