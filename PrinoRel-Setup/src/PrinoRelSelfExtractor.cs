/*
 * Unpacks a zip embedded as a resource into a new temp folder, checks that an install script and a
 * launcher program came out of it, runs the launcher and waits for it to end. Any failure along
 * the way is shown to the user in an error box, and the temp folder is deleted afterwards in every
 * case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class PrinoRelSelfExtractor
{
    [STAThread]
    private static void Main()
    {
        // The GUID in "N" format, 32 hex digits with no dashes, gives each run its own folder, so
        // separate runs never share files.
        string workspaceDirectory = Path.Combine(
            Path.GetTempPath(),
            "PrinoRel-Setup-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(workspaceDirectory);
            string payloadArchivePath = Path.Combine(workspaceDirectory, "PrinoRel-Payload.zip");

            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrinoRel.Payload.zip"))
            {
                if (resourceStream == null)
                {
                    throw new InvalidOperationException("Das Installationspaket ist unvollständig.");
                }

                using (FileStream outputStream = File.Create(payloadArchivePath))
                {
                    resourceStream.CopyTo(outputStream);
                }
            }

            // The archive sits inside the folder it is extracted into, so it is deleted right
            // after and does not remain next to the unpacked files.
            ZipFile.ExtractToDirectory(payloadArchivePath, workspaceDirectory);
            File.Delete(payloadArchivePath);

            string scriptPath = Path.Combine(workspaceDirectory, "PrinoRel-Dateien", "Installieren.ps1");
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException("Das eingebettete Installationsskript konnte nicht entpackt werden.", scriptPath);
            }

            string launcherPath = Path.Combine(workspaceDirectory, "PrinoRel-Installerstart.exe");
            if (!File.Exists(launcherPath))
            {
                throw new FileNotFoundException("Der Installationsstart fehlt.", launcherPath);
            }

            // The wait matters because the finally block deletes the folder the launcher runs
            // from. Process.Start can return null, hence the null-conditional call.
            using (Process process = Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = true }))
            {
                process?.WaitForExit();
            }
        }
        catch (Exception exception)
        {
            // The dialog blocks, so cleanup starts only after the user closes it.
            MessageBox.Show(
                "PrinoRel Setup konnte nicht gestartet werden.\r\n\r\n" + exception.Message,
                "PrinoRel Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Deletion is retried up to five times with 250 ms between tries. If all five fail,
            // the folder is left behind and no error is shown.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (Directory.Exists(workspaceDirectory))
                    {
                        Directory.Delete(workspaceDirectory, true);
                    }

                    break;
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
        }
    }
}
