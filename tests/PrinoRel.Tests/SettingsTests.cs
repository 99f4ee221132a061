/*
 * These tests cover the user settings: the shortcut dialog refusing a key assigned twice, a save
 * and load round trip, the fallback for unreadable shortcut text, and how the permanent connect
 * code is read from config.ini. Each test starts from the state that Fresh.Reset leaves. The
 * dialog test runs on the shared UI thread through Ui and feeds keys to the input boxes by
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PrinoRel.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this reset runs before every test.
        /// </summary>
        public SettingsTests() { Fresh.Reset(); }

        private static void Press(ShortcutInputBox box, Keys keys)
        {
            // OnKeyDown is not public, so reflection calls it with a KeyEventArgs, as a real key
            // press would. Callers wrap it in Ui.Run so the box is touched only on its own thread.
            typeof(ShortcutInputBox).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(keys) });
        }

        [Fact]
        public void ShortcutDialogRefusesATwiceAssignedKeyAndSavesDistinctOnes()
        {
            UserSettings settings = UserSettings.Defaults();
            ShortcutDialog dialog = Ui.Run(() => new ShortcutDialog(settings));
            // ShowDialog blocks until the dialog closes, so it is posted. Ui.Run would wait for it
            // and never return.
            Ui.Post(() => dialog.ShowDialog());
            Assert.True(Ui.WaitUntil(() => dialog.Visible));
            ShortcutInputBox[] boxes = Ui.Run(() => dialog.Controls.OfType<ShortcutInputBox>().ToArray());
            Button save = Ui.Run(() => dialog.Controls.OfType<Button>().First(b => b.Text == "Speichern"));

            // Boxes 0 and 1 both get F11, so the following save has a duplicate to refuse.
            Ui.Run(() => { Press(boxes[0], Keys.F11); Press(boxes[1], Keys.F11); Press(boxes[1], Keys.ControlKey | Keys.Control); });
            Ui.Post(() => save.PerformClick());
            // The refusal opens one window titled "Shortcuts". Closing exactly one shows it
            // appeared. The dialog stays open and ToggleLocalRemote keeps its default F12.
            Assert.True(Ui.WaitUntil(() => Ui.CloseWindows("Shortcuts") == 1));
            Assert.True(dialog.Visible);
            Assert.Equal(Keys.F12, settings.ToggleLocalRemote.Key);

            // Box 1 now gets Alt+Shift+F9, and Delete in box 2 clears it, which leaves MonitorAll
            // with Keys.None.
            Ui.Run(() => { Press(boxes[1], Keys.F9 | Keys.Shift | Keys.Alt); Press(boxes[2], Keys.Delete); save.PerformClick(); });
            Assert.True(Ui.WaitUntil(() => !dialog.Visible));
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            Assert.Equal("Alt+Shift+F9", settings.ToggleLocalRemote.Serialize());
            Assert.Equal(Keys.None, settings.MonitorAll.Key);
            Ui.Run(() => dialog.Dispose());
        }

        [Fact]
        public void SavedSettingsWithAClearedShortcutLoadBackEqual()
        {
            UserSettings saved = UserSettings.Defaults();
            saved.Monitor2 = new ShortcutGesture();
            saved.FullScreen = new ShortcutGesture { Key = Keys.F5, Control = true, Shift = true };
            saved.Language = 1; saved.VideoQualityMode = 8; saved.HostConsentMode = 1;
            UserSettingsStore.Save(saved);
            UserSettings loaded = UserSettingsStore.Load();
            // Every public field must survive the round trip. Loaded gestures are new instances,
            // so they are compared by their serialized text.
            foreach (FieldInfo field in typeof(UserSettings).GetFields())
            {
                object a = field.GetValue(saved), b = field.GetValue(loaded);
                if (a is ShortcutGesture) Assert.Equal(((ShortcutGesture)a).Serialize(), ((ShortcutGesture)b).Serialize());
                else Assert.Equal(a, b);
            }
        }

        [Fact]
        public void ShortcutTextThatIsNoGestureGivesTheFallback()
        {
            var fallback = new ShortcutGesture { Key = Keys.F11 };
            // An unknown key name, an unknown modifier and empty text all return the very fallback
            // instance.
            Assert.Same(fallback, ShortcutGesture.Parse("Ctrl+Banana", fallback));
            Assert.Same(fallback, ShortcutGesture.Parse("Hyper+F1", fallback));
            Assert.Same(fallback, ShortcutGesture.Parse("", fallback));
        }

        [Fact]
        public void PermanentConnectCodeComesOutOfConfigInDisplayForm()
        {
            // Digits split by a space and a hyphen come back as three hyphen-joined groups of
            // three. Eight digits give an empty string.
            Fresh.WriteConfig("PermanentConnectCode=123 456-789");
            Assert.Equal("123-456-789", AppConfig.Load().PermanentConnectCode);
            Fresh.WriteConfig("PermanentConnectCode=12345678");
            Assert.Equal("", AppConfig.Load().PermanentConnectCode);
        }
    }
}
