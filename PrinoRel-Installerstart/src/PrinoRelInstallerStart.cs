/*
 * Runs a bundled PowerShell install script from the program's own folder and returns the script's
 * exit code as its own. Main finds the script through FindInstallScript, starts system Windows
 * PowerShell hidden, and waits for it to finish. Any failure on the way shows a German error
 * dialog and returns 1.
 */
using System;

internal static class PrinoRelInstallerStart
{
    [STAThread]
    static int Main()
    {
        try
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string scriptPath = FindInstallScript(baseDirectory);
            // The path comes from the system folder rather than PATH, so a missing executable is
            // caught by the check below.
            string powershell = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

            if (string.IsNullOrEmpty(scriptPath) || !System.IO.File.Exists(scriptPath))
                throw new System.IO.FileNotFoundException("Die PrinoRel-Installationsdatei wurde im entpackten Setup nicht gefunden.");

            if (!System.IO.File.Exists(powershell))
                throw new System.IO.FileNotFoundException("Windows PowerShell wurde nicht gefunden.", powershell);

            var psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = powershell;
            // The path is quoted so spaces in the folder survive.
            psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
            // Relative paths inside the script resolve against the script's own folder.
            psi.WorkingDirectory = System.IO.Path.GetDirectoryName(scriptPath);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            using (var process = System.Diagnostics.Process.Start(psi))
            {
                if (process == null) throw new InvalidOperationException("Die PrinoRel-Installation konnte nicht gestartet werden.");
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("Die PrinoRel-Installation konnte nicht gestartet werden.\r\n\r\n" + ex.Message, "PrinoRel – Setup", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Tries the PrinoRel-Dateien subfolder, then the base folder, then a recursive search, and
    /// returns null if nothing is found.
    /// </summary>
    static string FindInstallScript(string baseDirectory)
    {
        string direct = System.IO.Path.Combine(baseDirectory, "PrinoRel-Dateien", "Installieren.ps1");
        if (System.IO.File.Exists(direct)) return direct;

        string beside = System.IO.Path.Combine(baseDirectory, "Installieren.ps1");
        if (System.IO.File.Exists(beside)) return beside;

        try
        {
            // Errors during the search are swallowed and lead to null. With several matches, the
            // first entry GetFiles returns is used.
            var found = System.IO.Directory.GetFiles(baseDirectory, "Installieren.ps1", System.IO.SearchOption.AllDirectories);
            if (found.Length > 0) return found[0];
        }
        catch { }

        return null;
    }
}
