/*
 * Keeps a shared, changeable colour palette for a WinForms UI and paints rounded custom buttons
 * from it. SetAppearance rewrites the static palette fields from a dark-mode flag and a profile
 * index, then repaints every registered button. The style helpers hook a button's events to shared
 * handlers and record a style code in ButtonStyles. PaintButton reads that code and the current
 * palette on every paint. ApplyToTree walks a control tree recursively, recolouring each control
 * by its type and by whether it sits inside a plain TabPage, and re-applying each registered
 * button's style.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PrinoRel
{
    static class UiTheme
    {
        /// <summary>
        /// These are public, changeable statics. The values set here hold until SetAppearance first
        /// runs, which then overwrites every palette field except InputSurface.
        /// </summary>
        public static Color Canvas = Color.FromArgb(228, 237, 244), Surface = Color.White;
        public static Color Navy = Color.FromArgb(20, 40, 61), Primary = Color.FromArgb(38, 137, 176);
        public static Color PrimaryLight = Color.FromArgb(72, 174, 208), Teal = Color.FromArgb(21, 143, 155);
        public static Color MutedText = Color.FromArgb(80, 98, 116), SoftBlue = Color.FromArgb(207, 228, 239);
        public static Color Danger = Color.FromArgb(181, 94, 104), SeparatorColor = Color.FromArgb(120, 164, 188);
        public static Color InputSurface = Color.FromArgb(238, 241, 244);
        public static bool DarkMode { get; private set; }
        /// <summary>
        /// This indexes the four-entry arrays in SetAppearance. It starts at 0, and SetAppearance
        /// clamps it to the range 0 to 3.
        /// </summary>
        public static int ColorProfile { get; private set; }
        static readonly Font ButtonFont = new Font("Segoe UI Semibold", 9.5f);
        static readonly Font HintFont = new Font("Segoe UI", 7.6f, FontStyle.Regular);
        /// <summary>
        /// Maps each styled button to its style code. PaintButton ignores buttons that are not in
        /// it. A button leaves it when it is disposed.
        /// </summary>
        static readonly Dictionary<Button, int> ButtonStyles = new Dictionary<Button, int>();
        /// <summary>
        /// Switches mode but keeps the current profile, so a profile chosen earlier survives a
        /// dark/light toggle.
        /// </summary>
        public static void SetDarkMode(bool enabled) { SetAppearance(enabled, ColorProfile); }
        public static void SetAppearance(bool darkMode, int colorProfile)
        {
            DarkMode = darkMode;
            // The clamp keeps the array indexing below in bounds. For example, 7 becomes 3 and -1
            // becomes 0.
            ColorProfile = Math.Max(0, Math.Min(3, colorProfile));
            // Each array below holds one entry per profile, in the same order, so one profile
            // index picks a matching set of colours.
            Color[] accents = { Color.FromArgb(45, 157, 255), Color.FromArgb(54, 166, 110), Color.FromArgb(180, 85, 105), Color.FromArgb(114, 124, 134) };
            Color[] accentsDark = { Color.FromArgb(0, 120, 212), Color.FromArgb(16, 124, 76), Color.FromArgb(128, 40, 62), Color.FromArgb(43, 49, 55) };
            Color[] accentsSoft = { Color.FromArgb(0, 153, 188), Color.FromArgb(35, 142, 102), Color.FromArgb(155, 73, 92), Color.FromArgb(98, 110, 120) };
            Color[] lightCanvases = { Color.FromArgb(195, 222, 239), Color.FromArgb(195, 225, 207), Color.FromArgb(226, 198, 207), Color.FromArgb(198, 203, 208) };
            Color[] lightSurfaces = { Color.FromArgb(249, 253, 255), Color.FromArgb(248, 253, 249), Color.FromArgb(255, 248, 250), Color.FromArgb(243, 244, 245) };
            Color[] lightSoft = { Color.FromArgb(188, 222, 243), Color.FromArgb(188, 226, 203), Color.FromArgb(232, 195, 205), Color.FromArgb(198, 202, 206) };
            Color[] lightNavy = { Color.FromArgb(10, 45, 72), Color.FromArgb(18, 65, 41), Color.FromArgb(74, 28, 41), Color.FromArgb(28, 33, 38) };
            Color[] darkCanvases = { Color.FromArgb(14, 31, 47), Color.FromArgb(12, 35, 24), Color.FromArgb(42, 17, 24), Color.FromArgb(18, 20, 22) };
            Color[] darkSurfaces = { Color.FromArgb(21, 45, 65), Color.FromArgb(22, 55, 38), Color.FromArgb(64, 27, 37), Color.FromArgb(32, 35, 38) };
            // In dark mode Navy becomes a near-white colour, because it is used as text and
            // foreground colour on the dark surfaces.
            Canvas = darkMode ? darkCanvases[ColorProfile] : lightCanvases[ColorProfile]; Surface = darkMode ? darkSurfaces[ColorProfile] : lightSurfaces[ColorProfile]; Navy = darkMode ? Color.FromArgb(235, 242, 247) : lightNavy[ColorProfile];
            // Dark mode lightens each accent slightly. For example, Primary is the profile's
            // darker accent lightened by 0.08, while light mode uses that accent unchanged.
            Primary = darkMode ? ControlPaint.Light(accentsDark[ColorProfile], .08f) : accentsDark[ColorProfile];
            PrimaryLight = darkMode ? ControlPaint.Light(accents[ColorProfile], .04f) : accents[ColorProfile];
            Teal = darkMode ? ControlPaint.Light(accentsSoft[ColorProfile], .15f) : accentsSoft[ColorProfile]; MutedText = darkMode ? Color.FromArgb(166, 184, 199) : Color.FromArgb(80, 98, 116);
            SoftBlue = darkMode ? ControlPaint.Light(darkSurfaces[ColorProfile], .12f) : lightSoft[ColorProfile]; Danger = darkMode ? Color.FromArgb(180, 88, 99) : Color.FromArgb(181, 94, 104);
            // This is derived from the Primary value just assigned, so it must stay after the
            // Primary assignment.
            SeparatorColor = darkMode ? ControlPaint.Light(Primary, .08f) : ControlPaint.Light(Primary, .22f);
            // Buttons are only invalidated here, not restyled. PaintButton reads the palette
            // fields on every paint, so a repaint picks up the new colours. Disposed buttons are
            // skipped.
            foreach (Button button in new List<Button>(ButtonStyles.Keys)) if (!button.IsDisposed) button.Invalidate();
        }
        /// <summary>
        /// Each handler is removed before it is added. Styling the same button again, as
        /// ApplyToTree does, therefore leaves one subscription per event instead of stacking
        /// duplicates. The final call sets the rounded region for the button's current size.
        /// </summary>
        static void BaseButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand;
            button.TabStop = false; button.Font = ButtonFont; button.UseVisualStyleBackColor = false;
            button.Paint -= PaintButton; button.Paint += PaintButton;
            button.Resize -= ButtonResize; button.Resize += ButtonResize;
            button.MouseEnter -= ButtonStateChanged; button.MouseEnter += ButtonStateChanged;
            button.MouseLeave -= ButtonStateChanged; button.MouseLeave += ButtonStateChanged;
            button.MouseDown -= ButtonStateChanged; button.MouseDown += ButtonStateChanged;
            button.MouseUp -= ButtonStateChanged; button.MouseUp += ButtonStateChanged;
            button.GotFocus -= RemoveButtonFocus; button.GotFocus += RemoveButtonFocus;
            button.Disposed -= ButtonDisposed; button.Disposed += ButtonDisposed;
            ButtonResize(button, EventArgs.Empty);
        }
        /// <summary>
        /// When the button takes focus, clears the form's ActiveControl and repaints. This keeps
        /// the button from holding keyboard focus.
        /// </summary>
        static void RemoveButtonFocus(object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;
            Form form = button.FindForm();
            if (form != null && form.ActiveControl == button) form.ActiveControl = null;
            button.Invalidate();
        }
        /// <summary>
        /// If a button has no entry in ButtonStyles, PaintButton leaves it with its default
        /// painting. The code 1 is also what ApplyToTree uses to re-run this method.
        /// </summary>
        public static void PrimaryButton(Button button)
        {
            BaseButton(button);
            ButtonStyles[button] = 1;
            button.BackColor = Primary;
            button.ForeColor = Color.White;
        }

        public static void SecondaryButton(Button button)
        {
            BaseButton(button);
            ButtonStyles[button] = 2;
            button.BackColor = SoftBlue;
            button.ForeColor = Navy;
        }

        public static void DangerButton(Button button)
        {
            BaseButton(button);
            ButtonStyles[button] = 3;
            button.BackColor = Danger;
            button.ForeColor = Color.White;
        }

        /// <summary>
        /// Connected buttons get code 5 and disconnected ones get code 4. PaintButton and
        /// ApplyToTree both rely on this pairing.
        /// </summary>
        public static void ConnectionButton(Button button, bool connected)
        {
            BaseButton(button);
            ButtonStyles[button] = connected ? 5 : 4;
            button.BackColor = connected ? Color.FromArgb(190, 235, 196) : Color.FromArgb(245, 190, 190);
            button.ForeColor = Navy;
        }

        /// <summary>
        /// Hover state is worked out from the cursor position at paint time, so mouse enter, leave,
        /// down and up only need a repaint.
        /// </summary>
        static void ButtonStateChanged(object sender, EventArgs e) { ((Button)sender).Invalidate(); }
        static void ButtonDisposed(object sender, EventArgs e) { ButtonStyles.Remove((Button)sender); }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, one per corner, each of size 2
        /// × radius. For example, radius 9 on bounds (0,0,99,29) places 18×18 arcs at each corner.
        /// </summary>
        static GraphicsPath RoundedPath(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        static void ButtonResize(object sender, EventArgs e)
        {
            Button button = sender as Button;
            // Buttons under 4 pixels in either dimension keep whatever region they already had.
            if (button == null || button.Width < 4 || button.Height < 4) return;
            // The rectangle is one pixel smaller than the button so the right and bottom arcs stay
            // inside it. The radius is at most 9 and at most half the height. A 30-pixel-high
            // button gets 9; a 12-pixel-high one gets 6, which gives fully round ends.
            using (GraphicsPath path = RoundedPath(new Rectangle(0, 0, Math.Max(1, button.Width - 1), Math.Max(1, button.Height - 1)), Math.Min(9, button.Height / 2))) button.Region = new Region(path);
        }

        static void PaintButton(object sender, PaintEventArgs e)
        {
            Button button = sender as Button;
            int style;
            // Buttons that were never styled, or that were removed on dispose, get no custom
            // painting.
            if (button == null || !ButtonStyles.TryGetValue(button, out style)) return;
            // A disabled button is never drawn as hot, even under the cursor.
            bool hot = button.Enabled && button.ClientRectangle.Contains(button.PointToClient(Cursor.Position));

            // Style codes are 1 for the filled accent button, 3 for danger, 4 for disconnected and
            // 5 for connected. Any unmatched code, such as 2 for secondary, gets the neutral surface
            // gradient.
            Color baseTop = style == 5 ? Color.FromArgb(221, 248, 224) : style == 4 ? Color.FromArgb(255, 218, 218) : style == 3 ? Color.FromArgb(204, 118, 126) : style == 1 ? PrimaryLight : (DarkMode ? Color.FromArgb(61, 78, 94) : Color.White);
            Color baseBottom = style == 5 ? Color.FromArgb(166, 224, 174) : style == 4 ? Color.FromArgb(239, 167, 167) : style == 3 ? Danger : style == 1 ? Primary : SoftBlue;
            // The disabled colours replace the style colours, so every style looks the same while
            // disabled.
            if (!button.Enabled) { baseTop = DarkMode ? Color.FromArgb(65, 72, 80) : Color.FromArgb(210, 216, 221); baseBottom = DarkMode ? Color.FromArgb(53, 60, 68) : Color.FromArgb(185, 192, 198); }
            // Hover lightens the top colour more than the bottom (0.46 against 0.34), so the
            // gradient gets stronger under the cursor.
            if (hot) { baseTop = ControlPaint.Light(baseTop, .46f); baseBottom = ControlPaint.Light(baseBottom, .34f); }
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, button.Width - 1), Math.Max(1, button.Height - 1));
            using (GraphicsPath path = RoundedPath(bounds, Math.Min(9, button.Height / 2)))
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, baseTop, baseBottom, LinearGradientMode.Vertical))
            {
                e.Graphics.FillPath(brush, path);
                // Only the secondary style, code 2, gets an outline.
                if (style == 2) using (Pen border = new Pen(DarkMode ? Color.FromArgb(76, 96, 112) : Color.FromArgb(174, 211, 228))) e.Graphics.DrawPath(border, path);
            }
            // White text on the filled styles, Navy on the secondary style, a dark navy on the pale
            // connection styles in either mode, grey when disabled.
            Color textColor = button.Enabled && style != 2 && style != 4 && style != 5 ? Color.White : (!button.Enabled ? (DarkMode ? Color.FromArgb(145, 152, 158) : Color.FromArgb(105, 112, 118)) : style == 2 ? Navy : Color.FromArgb(20, 40, 61));
            // The text is centred on one line across the whole client area, drawn over the
            // gradient just filled.
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Styles a round close button that sits outside ButtonStyles and BaseButton. SetAppearance
        /// and ApplyToTree therefore leave it alone, and its colours stay fixed in both modes.
        /// </summary>
        public static void CancelButton(Button button)
        {
            button.Text = ""; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(190, 72, 82);
            button.Cursor = Cursors.Hand;
            EventHandler resize = delegate
            {
                // The region uses the full width and height, while the paint handler fills an
                // ellipse one pixel smaller, inside that region.
                using (GraphicsPath path = new GraphicsPath()) { path.AddEllipse(0, 0, button.Width, button.Height); button.Region = new Region(path); }
            };
            button.Resize += resize; resize(button, EventArgs.Empty);
            button.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color circle = button.Enabled && button.ClientRectangle.Contains(button.PointToClient(Cursor.Position)) ? Color.FromArgb(238, 108, 120) : Color.FromArgb(198, 72, 82);
                using (SolidBrush fill = new SolidBrush(circle)) e.Graphics.FillEllipse(fill, 0, 0, button.Width - 1, button.Height - 1);
                // The cross inset scales with width but is at least 4. For a 24-pixel button the
                // inset is 7.44 and the pen width is max(1.6, 2.04) = 2.04, so the strokes run
                // from about 7.4 to 16.6 on each axis.
                float inset = Math.Max(4, button.Width * 0.31f);
                using (Pen pen = new Pen(Color.White, Math.Max(1.6f, button.Width * 0.085f)))
                {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(pen, inset, inset, button.Width - inset, button.Height - inset);
                    e.Graphics.DrawLine(pen, button.Width - inset, inset, inset, button.Height - inset);
                }
            };
            button.MouseEnter += delegate(object a, EventArgs b) { button.Invalidate(); };
            button.MouseLeave += delegate(object a, EventArgs b) { button.Invalidate(); };
        }

        /// <summary>
        /// Each type check stands on its own, so one control can match several. A HintLabel takes
        /// its own branch and skips the Label branch. A Label whose ForeColor is already white
        /// stays white. Registered buttons re-run their style method so that BackColor and
        /// ForeColor pick up the current palette. Children are handled before the root is
        /// invalidated.
        /// </summary>
        public static void ApplyToTree(Control root)
        {
            if (root is Form) ApplyWindowGradient((Form)root);
            // A GradientTabPage keeps its own background; other tab pages get the input surface
            // colour.
            if (root is TabPage && !(root is GradientTabPage)) root.BackColor = InputSurface;
            if (root is TextBox || root is RichTextBox) { root.BackColor = Surface; root.ForeColor = Navy; }
            if (root is ComboBox) { root.BackColor = InputSurface; root.ForeColor = Navy; }
            if (root is ThemeSeparatorPanel) root.BackColor = SeparatorColor;
            // Inside a plain TabPage the text uses Navy; elsewhere it is white.
            if (root is CheckBox) { root.BackColor = Color.Transparent; root.ForeColor = IsOnLightSurface(root) ? Navy : Color.White; }
            if (root is HintLabel) { root.BackColor = Color.Transparent; root.ForeColor = IsOnLightSurface(root) ? Color.FromArgb(76, 82, 88) : Color.FromArgb(218, 232, 246); root.Font = HintFont; }
            else if (root is Label) { root.BackColor = Color.Transparent; if (root.ForeColor != Color.White) root.ForeColor = IsOnLightSurface(root) ? Navy : Color.White; }
            Button button = root as Button;
            int style;
            if (button != null && ButtonStyles.TryGetValue(button, out style)) {
                if (style == 1) PrimaryButton(button);
                else if (style == 2) SecondaryButton(button);
                else if (style == 3) DangerButton(button);
                else ConnectionButton(button, style == 5);
            }
            foreach (Control child in root.Controls) ApplyToTree(child);
            root.Invalidate();
        }

        /// <summary>
        /// Clears any background image and sets a fixed solid back colour that does not depend on
        /// the palette. Invalidate(true) repaints the child controls too.
        /// </summary>
        public static void ApplyWindowGradient(Form form)
        {
            form.BackgroundImage = null;
            form.BackColor = Color.FromArgb(20, 43, 86);
            form.Invalidate(true);
        }

        /// <summary>
        /// The nearest TabPage-like ancestor decides the result. A GradientTabPage gives false and
        /// is checked first; any other TabPage gives true. A control with neither ancestor counts
        /// as not light.
        /// </summary>
        static bool IsOnLightSurface(Control control)
        {
            for (Control parent = control.Parent; parent != null; parent = parent.Parent) { if (parent is GradientTabPage) return false; if (parent is TabPage) return true; }
            return false;
        }

        public static void DrawWindowGradient(Graphics graphics, Rectangle bounds)
        {
            // LinearGradientBrush throws on an empty rectangle, so zero-sized bounds are skipped.
            if (bounds.Width < 1 || bounds.Height < 1) return;
            // Fills left to right with a fixed two-colour gradient that ignores DarkMode and
            // ColorProfile.
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, Color.FromArgb(24, 51, 99), Color.FromArgb(53, 72, 137), LinearGradientMode.Horizontal)) graphics.FillRectangle(brush, bounds);
        }
    }
}
