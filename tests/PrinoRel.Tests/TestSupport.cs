using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoRel.Tests
{
    /// <summary>
    /// One UI thread with a message loop for the whole test run, as the program has one.
    /// </summary>
    internal static class Ui
    {
        private static readonly Form anchor;

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Form created = null;
            var thread = new Thread(delegate () { created = new Form(); IntPtr handle = created.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); ready.WaitOne();
            anchor = created;
        }

        public static T Run<T>(Func<T> work) { return (T)anchor.Invoke(work); }
        public static void Run(Action work) { anchor.Invoke(work); }
        public static void Post(Action work) { anchor.BeginInvoke(work); }

        /// <summary>
        /// Polls the condition on the UI thread until it holds or the time is up.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end) { if (Run(condition)) return true; Thread.Sleep(50); }
            return false;
        }

        /// <summary>
        /// Presses Enter in the message box whose title holds this word, as a user would.
        /// </summary>
        public static void ConfirmMessage(string title)
        {
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name " + title + " windowfocus --sync key Return") { UseShellExecute = false });
            Assert.True(search.WaitForExit(30000));
        }

        /// <summary>
        /// Closes the open windows with this title, as a user would, and says how many there were.
        /// </summary>
        public static int CloseWindows(string title)
        {
            return Run(delegate
            {
                int closed = 0;
                foreach (Form form in new System.Collections.Generic.List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                    if (form.Text == title) { form.Close(); closed++; }
                return closed;
            });
        }
    }

    /// <summary>
    /// Drops files on a control as a drag from the desktop would.
    /// </summary>
    internal static class DragAndDrop
    {
        public static void Drop(Control target, params string[] paths)
        {
            var data = new DataObject(DataFormats.FileDrop, paths);
            var args = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, new object[] { args });
        }
    }

    /// <summary>
    /// Each test starts with no config.ini, licence, trial count, settings or desktop files. The
    /// test script runs everything on a private tmpfs, HOME and XDG_DATA_HOME.
    /// </summary>
    internal static class Fresh
    {
        public static string ConfigFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRel-Config"); } }
        public static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static void Reset()
        {
            L10n.SetLanguage(0);
            Directory.CreateDirectory(ConfigFolder);
            foreach (string file in Directory.GetFiles(ConfigFolder)) File.Delete(file);
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinoRel");
            if (Directory.Exists(settings)) Directory.Delete(settings, true);
            if (Directory.Exists(Desktop)) Directory.Delete(Desktop, true);
        }

        public static void WriteConfig(params string[] lines)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllLines(Path.Combine(ConfigFolder, "config.ini"), lines);
        }
    }
}
