using System.Drawing;
using PhotoPartyUpload.ImageProcessing.BackgroundCut;
using Xunit;

public class BackgroundCutTests
{
    // A dark disc on a light ground, 400 x 300
    private static Bitmap DiscImage()
    {
        var image = new Bitmap(400, 300);
        using (Graphics g = Graphics.FromImage(image))
        {
            g.Clear(Color.FromArgb(230, 230, 220));
            g.FillEllipse(new SolidBrush(Color.FromArgb(30, 40, 90)), 100, 50, 200, 200);
        }
        return image;
    }

    private static BackgroundCutImageProcess WithStrokes(Bitmap image)
    {
        var process = new BackgroundCutImageProcess();
        process.SetImage(image);
        process.StartSegment(0.45, 0.5, true);
        process.AddPoint(0.55, 0.5, true);
        process.StartSegment(0.02, 0.02, false);
        process.AddPoint(0.98, 0.02, false);
        process.AddPoint(0.98, 0.98, false);
        return process;
    }

    [Fact]
    public void CutKeepsTheDiscAndClearsTheGround()
    {
        using (Bitmap image = DiscImage())
        using (Bitmap cut = WithStrokes(image).StartBackgroundCut())
        {
            Assert.Equal(image.Size, cut.Size);
            Color centre = cut.GetPixel(180, 150);
            Assert.True(centre.A > 0);
            Assert.Equal(Color.FromArgb(30, 40, 90).ToArgb() & 0xFFFFFF, centre.ToArgb() & 0xFFFFFF);
            Assert.Equal(0, cut.GetPixel(5, 5).A);
            Assert.Equal(0, cut.GetPixel(5, 290).A);
            Assert.Equal(0, cut.GetPixel(390, 290).A);
        }
    }
}
