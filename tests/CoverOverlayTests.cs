/*
 * Checks that the cover overlay renderer writes a new PNG next to a source it leaves untouched,
 * keeps the source's 320 by 180 size, and draws its dark band at the top or bottom as asked. A
 * second call with an unparseable colour string must still produce a file that opens as an image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AuraGraphiteStudio.Core;
using Xunit;

public class CoverOverlayTests
{
    [Fact]
    public void OverlayWritesNewPngOfSameSizeWithBandAtChosenPosition()
    {
        string src = Path.Combine(StudioMeta.OutputImagesDir, "overlay_src.png");
        using (var bmp = new Bitmap(320, 180))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(200, 200, 200));
            bmp.Save(src, ImageFormat.Png);
        }
        // The source bytes are captured so the test can show that neither overlay call rewrote its
        // input.
        byte[] before = File.ReadAllBytes(src);

        string bottom = LocalCoverComposer.RenderCoverOverlay(src, "ТЕСТ ОБЛОЖКИ", "0 токенов", "AURA HD", "bottom", "#7C3AED");
        string top = LocalCoverComposer.RenderCoverOverlay(src, "ТЕСТ", "", "", "top", "not a colour");

        Assert.NotEqual(src, bottom);
        Assert.NotEqual(bottom, top);
        Assert.Equal(before, File.ReadAllBytes(src));
        using (var b = new Bitmap(bottom))
        using (var t = new Bitmap(top))
        {
            Assert.Equal(320, b.Width);
            Assert.Equal(180, b.Height);
            // The dark band darkens the bottom edge of one and the top edge of the other.
            Assert.True(b.GetPixel(300, 178).R < 150);
            // The opposite edge keeps the source's grey of exactly 200, so each band stays at its
            // chosen end and does not tint the whole frame.
            Assert.Equal(200, b.GetPixel(300, 2).R);
            Assert.True(t.GetPixel(300, 2).R < 150);
            Assert.Equal(200, t.GetPixel(300, 178).R);
        }
    }
}
