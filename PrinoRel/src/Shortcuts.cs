using System;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// One key with its modifiers. Key None means the action has no shortcut.
    /// </summary>
    internal sealed class ShortcutGesture
    {
        public Keys Key;
        public bool Control;
        public bool Alt;
        public bool Shift;

        public ShortcutGesture Clone() { return new ShortcutGesture { Key = Key, Control = Control, Alt = Alt, Shift = Shift }; }

        /// <summary>
        /// The stored form, for example "Ctrl+Alt+F12", and "None" for a cleared gesture.
        /// </summary>
        public string Serialize()
        {
            if (Key == Keys.None) return "None";
            return (Control ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;
        }

        /// <summary>
        /// Reads what Serialize writes. Any other text gives fallback.
        /// </summary>
        public static ShortcutGesture Parse(string value, ShortcutGesture fallback)
        {
            string[] parts = (value ?? "").Trim().Split('+');
            var gesture = new ShortcutGesture();
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] == "Ctrl") gesture.Control = true;
                else if (parts[i] == "Alt") gesture.Alt = true;
                else if (parts[i] == "Shift") gesture.Shift = true;
                else return fallback;
            }
            Keys key;
            if (!Enum.TryParse(parts[parts.Length - 1], false, out key) || !Enum.IsDefined(typeof(Keys), key) || (key & Keys.Modifiers) != 0) return fallback;
            if (key == Keys.None && parts.Length > 1) return fallback;
            gesture.Key = key;
            return gesture;
        }

        /// <summary>
        /// The readable form for the input box, "Strg+Alt+F12" or "Ctrl+Alt+F12"; empty when
        /// cleared.
        /// </summary>
        public override string ToString()
        {
            if (Key == Keys.None) return "";
            string key = Key >= Keys.D0 && Key <= Keys.D9 ? ((int)(Key - Keys.D0)).ToString() : Key.ToString();
            return (Control ? L10n.T("Strg+", "Ctrl+") : "") + (Alt ? "Alt+" : "") + (Shift ? L10n.T("Umschalt+", "Shift+") : "") + key;
        }
    }

    /// <summary>
    /// The field of the shortcut dialog: a key pressed with its modifiers becomes the gesture,
    /// Delete clears it, and modifier keys alone change nothing.
    /// </summary>
    internal sealed class ShortcutInputBox : TextBox
    {
        public ShortcutGesture Gesture { get; private set; }

        public ShortcutInputBox(ShortcutGesture gesture)
        {
            ReadOnly = true;
            ShortcutsEnabled = false;
            SetGesture(gesture);
        }

        public void SetGesture(ShortcutGesture gesture)
        {
            Gesture = gesture == null ? new ShortcutGesture() : gesture.Clone();
            Text = Gesture.ToString();
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true; e.SuppressKeyPress = true;
            Keys key = e.KeyCode;
            if (key == Keys.ShiftKey || key == Keys.ControlKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin) return;
            if (key == Keys.Delete) SetGesture(new ShortcutGesture());
            else SetGesture(new ShortcutGesture { Key = key, Control = e.Control, Alt = e.Alt, Shift = e.Shift });
        }
    }
}
