using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PrinoRel.Tests
{
    /// <summary>
    /// The installer programs, started with Mono from stubs/, where the starter finds the
    /// PowerShell stand-in as WindowsPowerShell/v1.0/powershell.exe.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Five directory levels up from the test assembly's folder is the repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location), "../../../../.."));
        private static string Starter { get { return Path.Combine(Root, "PrinoRel-Installerstart/bin/Release/net48/PrinoRel-Installerstart.exe"); } }
        private static string Setup { get { return Path.Combine(Root, "PrinoRel-Setup/bin/Release/net48/PrinoRel-Setup.exe"); } }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "prinorel-installer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static Process Run(string program, Action<ProcessStartInfo> prepare = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false, WorkingDirectory = Path.Combine(Root, "stubs") };
            if (prepare != null) prepare(info);
            return Process.Start(info);
        }

        [Fact]
        public void StarterReturnsTheScriptsExitCodeAndOneWithoutAScript()
        {
            string folder = NewFolder();
            File.Copy(Starter, Path.Combine(folder, "PrinoRel-Installerstart.exe"));
            Directory.CreateDirectory(Path.Combine(folder, "PrinoRel-Dateien"));
            // The script exits with 7, so an exit code of 7 shows the starter passes the script's
            // code through.
            File.WriteAllText(Path.Combine(folder, "PrinoRel-Dateien", "Installieren.ps1"), "exit 7");
            Process withScript = Run(Path.Combine(folder, "PrinoRel-Installerstart.exe"));
            Assert.True(withScript.WaitForExit(120000));
            Assert.Equal(7, withScript.ExitCode);

            Directory.Delete(Path.Combine(folder, "PrinoRel-Dateien"), true);
            Process withoutScript = Run(Path.Combine(folder, "PrinoRel-Installerstart.exe"));
            // Without a script the starter shows a message that has to be confirmed before it
            // exits with 1.
            Ui.ConfirmMessage("Setup");
            Assert.True(withoutScript.WaitForExit(30000));
            Assert.Equal(1, withoutScript.ExitCode);
        }

        [Fact]
        public void SetupPayloadHoldsScriptAndStarterAndTheSetupInstallsTheProgram()
        {
            string extracted = NewFolder();
            // The setup carries its files as the embedded resource PrinoRel.Payload.zip.
            using (Stream payload = Assembly.LoadFile(Setup).GetManifestResourceStream("PrinoRel.Payload.zip"))
            using (var archive = new ZipArchive(payload)) archive.ExtractToDirectory(extracted);
            Assert.True(File.Exists(Path.Combine(extracted, "PrinoRel-Installerstart.exe")));
            Assert.True(File.Exists(Path.Combine(extracted, "PrinoRel-Dateien", "Installieren.ps1")));
            Assert.True(File.Exists(Path.Combine(extracted, "PrinoRel-Dateien", "PrinoRel.exe")));

            string target = Path.Combine(NewFolder(), "PrinoRel"), temp = NewFolder();
            // Both variables point at fresh folders, so the install target and the setup's
            // temporary files can be checked in isolation.
            Process setup = Run(Setup, info => { info.EnvironmentVariables["PRINOREL_INSTALL_DIR"] = target; info.EnvironmentVariables["TMPDIR"] = temp; });
            Assert.True(setup.WaitForExit(120000));
            // The installed program must match the payload's copy byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(extracted, "PrinoRel-Dateien", "PrinoRel.exe")), File.ReadAllBytes(Path.Combine(target, "PrinoRel.exe")));
            Assert.True(File.Exists(Path.Combine(target, "SharpDX.dll")));
            // The install script stays out of the program folder, and the temp folder must be
            // empty afterwards.
            Assert.False(File.Exists(Path.Combine(target, "Installieren.ps1")));
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
    }
}
