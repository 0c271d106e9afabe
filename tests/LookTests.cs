/*
 * Renders pages and dialogs through the --preview command line at 900x700 with the dark theme
 * forced. Each run must exit with 0 and write an image at least 400 by 200 pixels whose centre
 * pixel has a brightness under 0.35, and the image is deleted afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class LookTests
{
    [Theory]
    [InlineData("Settings", "details")]
    [InlineData("Maintenance", "bottom")]
    [InlineData("Start", "dialog-ask")]
    [InlineData("Start", "dialog-danger")]
    public void PreviewDrawsThePageOrDialogInTheForcedDarkTheme(string page, string mode)
    {
        string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        try
        {
            string output;
            int code = Window.Program("--preview \"" + image + "\" \"" + page + "\" " + mode + " 900x700 1 dark", out output);
            Assert.True(code == 0, output);
            using (Bitmap shot = new Bitmap(image))
            {
                Assert.True(shot.Width >= 400 && shot.Height >= 200, shot.Size.ToString());
                // The dark theme: the middle of the image is no light colour.
                Assert.True(shot.GetPixel(shot.Width / 2, shot.Height / 2).GetBrightness() < 0.35f);
            }
        }
        finally { File.Delete(image); }
    }
}
