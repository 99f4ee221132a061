/*
 * Renders buttons styled by UiTheme into bitmaps on the UI thread and checks their colours. It
 * samples the centre pixel for the secondary and danger styles, and the darkest pixel for the
 * connection button under the dark appearance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PrinoRel.Tests
{
    public class ThemeTests
    {
        /// <summary>
        /// Paints a button of this style as its window would, with the pointer away from it.
        /// </summary>
        private static Bitmap Paint(Action<Button> style, string text)
        {
            return Ui.Run(() =>
            {
                // The pointer is moved off the button so that the plain look, not a hover look, is
                // painted.
                Cursor.Position = new Point(1270, 790);
                using (var button = new Button { Text = text, Size = new Size(160, 38) })
                {
                    style(button);
                    var bitmap = new Bitmap(160, 38);
                    button.DrawToBitmap(bitmap, new Rectangle(0, 0, 160, 38));
                    return bitmap;
                }
            });
        }

        [Fact]
        public void SecondaryDangerAndDarkConnectionButtonsPaintTheirOwnLook()
        {
            // Pixel (80, 19) is the centre of the 160 by 38 button.
            Color secondary = Paint(UiTheme.SecondaryButton, "").GetPixel(80, 19);
            Assert.True(secondary.R > 200 && secondary.G > 200 && secondary.B > 200, secondary.ToString());
            Color danger = Paint(UiTheme.DangerButton, "").GetPixel(80, 19);
            Assert.True(danger.R > danger.B + 50, danger.ToString());

            // The dark appearance is global, so the finally block switches it back for later
            // tests.
            UiTheme.SetAppearance(true, 0);
            try
            {
                Bitmap connection = Paint(button => UiTheme.ConnectionButton(button, false), "Verbinden");
                float darkest = 1;
                // Skipping 4 rows at the top and bottom keeps the edges out of the darkest-pixel
                // search.
                for (int x = 0; x < connection.Width; x++)
                    for (int y = 4; y < connection.Height - 4; y++) darkest = Math.Min(darkest, connection.GetPixel(x, y).GetBrightness());
                Assert.True(darkest < 0.3f, darkest.ToString());
            }
            finally { UiTheme.SetAppearance(false, 0); }
        }
    }
}
