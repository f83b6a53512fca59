/*
 * Exercises ImageUtils and GifUtils on real files. Each test draws plain images or GIFs into a
 * temporary TestFolder and runs them through the thumbnail, overlay, print, 360 and GIF paths. It
 * then decodes the returned bytes with System.Drawing or Magick.NET and checks sizes and sample
 * pixel colours. Cached thumbnail names come from the source, event, overlays and resolution, so
 * several tests pass a different event id to each call. Pixel probes sit below the dark band that
 * TestFolder paints across the top tenth of every image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageMagick;
using ImageProcessing;
using Xunit;

public class ImageUtilsTests
{
    /// <summary>
    /// The MemoryStream stays undisposed because a System.Drawing Bitmap built from a stream needs
    /// that stream for as long as the bitmap lives.
    /// </summary>
    private static Bitmap Load(byte[] data)
    {
        return new Bitmap(new MemoryStream(data));
    }

    /// <summary>
    /// The three frames are red and lime at 120x80, then a smaller blue one at 60x40, so tests can
    /// tell frames apart by colour and see how a frame of another size is handled. Optional
    /// per-frame durations are passed straight to CreateGif.
    /// </summary>
    private static string ThreeFrameGif(TestFolder folder, string name, List<int> frameDurations = null)
    {
        var frames = new List<string>
        {
            folder.Image("red.png", 120, 80, Color.Red, ImageFormat.Png),
            folder.Image("green.png", 120, 80, Color.Lime, ImageFormat.Png),
            folder.Image("blue.png", 60, 40, Color.Blue, ImageFormat.Png)
        };
        GifUtils.CreateGif(frames, 5, folder.File(name), frameDurations);
        return folder.File(name);
    }

    [Fact]
    public void LandscapeThumbnailGetsTheLandscapeOverlayFitsTheBoxAndIsCached()
    {
        using (var folder = new TestFolder())
        {
            // 800x400 is landscape, so the red landscape overlay should be chosen over the lime
            // portrait one.
            string source = folder.Image("photo.jpg", 800, 400, Color.White, ImageFormat.Jpeg);
            byte[] portrait = TestFolder.Overlay(100, 100, Color.Lime);
            byte[] landscape = TestFolder.Overlay(100, 100, Color.Red);

            byte[] thumb = ImageUtils.GetImage(source, "event1", portrait, landscape, ImageResolution.MediumThumb);
            using (Bitmap image = Load(thumb))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                // 240x120 keeps the source's 2:1 ratio inside the MediumThumb box.
                Assert.Equal(new Size(240, 120), image.Size);
                // (30,30) falls in the red overlay's opaque top-left quarter and below the dark
                // band, which covers only the top 12 of 120 rows.
                Color corner = image.GetPixel(30, 30);
                Assert.True(corner.R > 200 && corner.G < 60, corner.ToString());
                // (200,100) lies outside that quarter, so the white source shows through the
                // overlay's transparent part.
                Color free = image.GetPixel(200, 100);
                Assert.True(free.R > 200 && free.G > 200, free.ToString());
            }

            // The cache file is overwritten with three bytes, and GetImage returns exactly those
            // bytes, so it serves an existing cached file instead of rendering again.
            string cached = ImageUtils.GetImageFilename(source, "event1", portrait, landscape, ImageResolution.MediumThumb);
            File.WriteAllBytes(cached, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, ImageUtils.GetImage(source, "event1", portrait, landscape, ImageResolution.MediumThumb));
        }
    }

    [Fact]
    public void ExifOrientationSixIsTurned()
    {
        using (var folder = new TestFolder())
        {
            string source = folder.Image("turned.jpg", 300, 200, Color.White, ImageFormat.Jpeg);
            using (var image = new MagickImage(source))
            {
                // Orientation 6 asks for the stored 300x200 picture to be turned a quarter turn
                // clockwise, so the thumbnail should come out 200x300.
                var profile = new ExifProfile();
                profile.SetValue(ImageMagick.ExifTag.Orientation, (ushort)6);
                image.SetProfile(profile);
                image.Orientation = OrientationType.RightTop; // Magick writes this over the profile's
                image.Write(source);
            }

            // the same with a big-endian ("MM") EXIF: an APP1 segment after the SOI, one IFD entry 0x0112 SHORT 6
            string bigEndian = folder.Image("turned-mm.jpg", 300, 200, Color.White, ImageFormat.Jpeg);
            // The bytes are read before File.Create truncates the same path. The write then keeps
            // the first two bytes, inserts the segment and appends the rest.
            byte[] jpeg = File.ReadAllBytes(bigEndian);
            byte[] app1 = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 };
            using (var stream = File.Create(bigEndian))
            {
                stream.Write(jpeg, 0, 2);
                stream.Write(app1, 0, app1.Length);
                stream.Write(jpeg, 2, jpeg.Length - 2);
            }

            foreach (string turned in new[] { source, bigEndian })
            {
                // With a null resolution, the asserted size is the source's own pixel size, only
                // turned.
                using (Bitmap thumb = Load(ImageUtils.GetImage(turned, "event1", null, null, null)))
                {
                    Assert.Equal(new Size(200, 300), thumb.Size);
                    // the dark band along the top is turned to the right side
                    Assert.True(thumb.GetPixel(195, 150).R < 60);
                    Assert.True(thumb.GetPixel(5, 150).R > 200);
                }
            }
        }
    }

    [Fact]
    public void MissingSourceThrowsImageDoesNotExists()
    {
        // Assert.Throws demands this exact exception type for a path that does not exist.
        Assert.Throws<ImageDoesNotExistsException>(() =>
            ImageUtils.GetImage("/nonexistent/photo.jpg", "event1", null, null, ImageResolution.SmallThumb));
    }

    [Fact]
    public void GifWithOverlayKeepsFramesAndDelays()
    {
        using (var folder = new TestFolder())
        {
            // the third frame is smaller and gets the default delay
            string gif = ThreeFrameGif(folder, "anim.gif", new List<int> { 100, 300 });

            string overlaid = folder.File("overlaid.gif");
            using (var original = new Bitmap(gif))
            using (var overlay = new Bitmap(new MemoryStream(TestFolder.Overlay(120, 80, Color.Yellow))))
            {
                // The overlay is the size of the first two frames, 120x80.
                GifUtils.ApplyOverlayToGif(original, overlay, overlaid);
            }

            using (var images = new MagickImageCollection(overlaid))
            {
                Assert.Equal(3, images.Count);
                // Magick.NET reports delays in hundredths of a second, so 100 and 300 ms read as
                // 10 and 30. The third frame has no entry in the list and reads 20.
                Assert.Equal(new uint[] { 10, 30, 20 }, new[] { images[0].AnimationDelay, images[1].AnimationDelay, images[2].AnimationDelay });
                // The 60x40 third frame comes back 120 wide, the size of the others.
                Assert.Equal(120u, images[2].Width);
                // Zero iterations is the GIF convention for looping without end.
                Assert.Equal(0u, images[0].AnimationIterations);
            }
        }
    }

    [Fact]
    public void Image360ThumbnailCarriesRicohMetadataAnd3DIsCutToItsTopHalf()
    {
        using (var folder = new TestFolder())
        {
            // The .360 and .3603d parts of the names are what the checks below tie to 360 and
            // stereo handling. The stereo source is square, 800x800.
            string mono = folder.Image("pano.360.jpg", 800, 400, Color.White, ImageFormat.Jpeg);
            string stereo = folder.Image("pano.3603d.jpg", 800, 800, Color.White, ImageFormat.Jpeg);

            using (var thumb = new MagickImage(ImageUtils.GetImage(mono, "event1", null, null, ImageResolution.FullSizeThumb)))
            {
                // The 360 thumbnail must carry exactly this make and model in its EXIF profile.
                Assert.Equal("RICOH", thumb.GetExifProfile().GetValue(ImageMagick.ExifTag.Make).Value);
                Assert.Equal("RICOH THETA S", thumb.GetExifProfile().GetValue(ImageMagick.ExifTag.Model).Value);
            }
            // With no resolution, the 800x800 stereo image is cut to its top half, 800x400.
            using (var thumb = new MagickImage(ImageUtils.GetImage(stereo, "event1", null, null, null)))
            {
                Assert.Equal(800u, thumb.Width);
                Assert.Equal(400u, thumb.Height);
            }
            // Get360Full3DImage keeps the full 800 height and still carries the make tag.
            using (var full = new MagickImage(ImageUtils.Get360Full3DImage(stereo, "event1")))
            {
                Assert.Equal(800u, full.Height);
                Assert.Equal("RICOH", full.GetExifProfile().GetValue(ImageMagick.ExifTag.Make).Value);
            }
        }
    }

    [Fact]
    public void PlayButtonsGiveAJpegOfTheInputSize()
    {
        // A blank 320x200 bitmap encoded as PNG is the input. Each button overlay must return a
        // JPEG of that same size.
        byte[] input = ImageUtils.GetImage(new Bitmap(320, 200), null, ImageFormat.Png);
        foreach (Func<byte[], byte[]> addButton in new Func<byte[], byte[]>[] {
            ImageUtils.AddPlayButtonOverlay, ImageUtils.Add360PlayButtonOverlay, ImageUtils.AddGifPlayButtonOverlay })
        {
            using (Bitmap output = Load(addButton(input)))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, output.RawFormat.Guid);
                Assert.Equal(new Size(320, 200), output.Size);
            }
        }
    }

    [Fact]
    public void GifThumbnailsStayAnimatedWithTheOverlayOrShowTheFrameTheNameGives()
    {
        using (var folder = new TestFolder())
        {
            // The bracketed [2-3] in the name is what the small-thumbnail check relies on: that
            // thumbnail shows the green second frame, not the red first.
            string gif = ThreeFrameGif(folder, "anim [2-3].gif");
            // At full size with a GIF overlay, the result stays an animated GIF with all three
            // frames.
            byte[] full = ImageUtils.GetImage(gif, "event1", null, null, ImageResolution.FullSizeThumb, gifOverlay: TestFolder.Overlay(120, 80, Color.Yellow));
            using (var images = new MagickImageCollection(full))
            {
                Assert.Equal(3, images.Count);
                Assert.Equal(MagickFormat.Gif, images[0].Format);
                // (20,20) lies in the yellow quarter of the 120x80 overlay (x below 60, y below
                // 40) and below the 8-row band, so the third frame, blue underneath, reads yellow.
                IMagickColor<byte> overlaid = images[2].GetPixels().GetPixel(20, 20).ToColor();
                Assert.True(overlaid.R > 200 && overlaid.G > 200 && overlaid.B < 60, overlaid.ToString());
            }

            using (Bitmap small = Load(ImageUtils.GetImage(gif, "event1", null, null, ImageResolution.SmallThumb)))
            {
                // The small thumbnail is a still image whose centre is the second frame's green.
                Color middle = small.GetPixel(small.Width / 2, small.Height / 2);
                Assert.True(middle.G > 200 && middle.R < 60, middle.ToString());
            }

            string frame = folder.File("frame3.jpg");
            // Index 7 is past the three frames, and the asserted blue is the third frame's colour.
            GifUtils.SaveGifFrame(gif, 7, frame);
            using (var image = new Bitmap(frame))
            {
                Assert.True(image.GetPixel(60, 60).B > 200 && image.GetPixel(60, 60).R < 60);
            }
        }
    }

    [Fact]
    public void GifTestModeOverlayFollowsTheGifsShape()
    {
        using (var folder = new TestFolder())
        {
            // no GIF overlay: a portrait GIF gets the portrait test overlay, a landscape one without its own none
            string tall = folder.File("tall.gif");
            // The same PNG path is listed twice, giving a two-frame 80x120 portrait GIF.
            GifUtils.CreateGif(new List<string> { folder.Image("tall.png", 80, 120, Color.Blue, ImageFormat.Png), folder.File("tall.png") }, 5, tall);
            byte[] portrait = TestFolder.Overlay(80, 120, Color.Red);
            // The sixth argument is the portrait test-mode overlay and the seventh, null, the
            // landscape one. Its red quarter covers x below 40 and y below 60, and (20,40) lies
            // there under the 12-row band.
            using (var image = new MagickImage(ImageUtils.GetImage(tall, "event1", null, null, null, portrait, null)))
            {
                IMagickColor<byte> overlaid = image.GetPixels().GetPixel(20, 40).ToColor();
                Assert.True(overlaid.R > 200 && overlaid.B < 60, overlaid.ToString());
            }
            string wide = ThreeFrameGif(folder, "wide.gif");
            // No landscape test-mode overlay is given, so the 120x80 GIF's bytes come back
            // unchanged.
            Assert.Equal(File.ReadAllBytes(wide), ImageUtils.GetImage(wide, "event1", null, null, null, portrait, null));
        }
    }

    [Fact]
    public void PrintVariantCustomSizeAndTestModeOverlay()
    {
        using (var folder = new TestFolder())
        {
            string source = folder.Image("portrait.jpg", 300, 600, Color.White, ImageFormat.Jpeg);
            // The print variant is stored under the source name plus PrintExt and is blue while
            // the source is white, so a blue pixel shows the variant was read.
            File.Copy(folder.Image("print.jpg", 300, 600, Color.Blue, ImageFormat.Jpeg), source + ImageUtils.PrintExt);

            string print = ImageUtils.GetImageFilename(source, "event1", null, null, ImageResolution.SmallThumb, isPrintImage: true);
            Assert.EndsWith(".jpg" + ImageUtils.PrintExt, print);
            using (var image = new Bitmap(print))
            {
                // SmallThumb turns 300x600 into 81x162, a scale of 0.27 that keeps the 1:2 ratio.
                Assert.Equal(new Size(81, 162), image.Size);
                Assert.True(image.GetPixel(40, 100).B > 200 && image.GetPixel(40, 100).R < 60);
            }

            byte[] testMode = TestFolder.Overlay(100, 100, Color.Red);
            // A custom 100x100 box scales by the smaller ratio, 100/600, giving 50x100.
            using (Bitmap custom = Load(ImageUtils.GetImage(source, "event2", null, null, null, testMode, null, customImageSize: new Size(100, 100))))
            {
                Assert.Equal(new Size(50, 100), custom.Size);
                // At 50x100 the overlay's red quarter covers x below 25 and y below 50. (10,30)
                // lies there, below the 10-row band.
                Assert.True(custom.GetPixel(10, 30).R > 200 && custom.GetPixel(10, 30).G < 60);
            }
            // a box larger than the image keeps the image's size
            using (Bitmap custom = Load(ImageUtils.GetImage(source, "event3", null, null, null, customImageSize: new Size(1000, 1000))))
            {
                Assert.Equal(new Size(300, 600), custom.Size);
            }
        }
    }

    [Fact]
    public void AllThumbnailsAreMadeFoundAndDeletedByEvent()
    {
        using (var folder = new TestFolder())
        {
            string source = folder.Image("photo.png", 400, 300, Color.White, ImageFormat.Png);
            // Nothing exists before generation. Generating for two events builds two separate sets
            // from one source.
            Assert.False(ImageUtils.DoAllThumbnailsForImageExist("event1", source));
            ImageUtils.GenerateAllThumbnailsForImage("event1", source, null, null, null, null, null);
            ImageUtils.GenerateAllThumbnailsForImage("event2", source, null, null, null, null, null);
            Assert.True(ImageUtils.DoAllThumbnailsForImageExist("event1", source));
            // For an image, GetSourceData returns the bytes of its LargeSizeThumb file.
            Assert.Equal(File.ReadAllBytes(ImageUtils.GetThumbPath(source, "event1", ImageResolution.LargeSizeThumb)),
                ImageUtils.GetSourceData(source, "event1", null, null));

            // DeleteThumnailsForEvent takes a Guid, so this event id is written as a Guid string.
            string eventId = "00000000-0000-0000-0000-00000000e001";
            ImageUtils.GenerateAllThumbnailsForImage(eventId, source, null, null, null, null, null);
            // Deleting one event's thumbnails leaves another event's thumbnails of the same source
            // in place.
            ImageUtils.DeleteThumnailsForEvent(folder.Path, new Guid(eventId));
            Assert.False(ImageUtils.DoAllThumbnailsForImageExist(eventId, source));
            Assert.True(ImageUtils.DoAllThumbnailsForImageExist("event2", source));

            // Thumbnails sit in a Thumbs_folder subfolder of the source's folder, and
            // DeleteAllThumbnails empties it.
            ImageUtils.DeleteAllThumbnails(folder.Path);
            Assert.Empty(Directory.GetFiles(Path.Combine(folder.Path, ImageUtils.Thumbs_folder)));
        }
    }

    [Fact]
    public void OverlayIsChosenByShapeAndImagesConvert()
    {
        byte[] portrait = TestFolder.Overlay(50, 50, Color.Lime);
        byte[] landscape = TestFolder.Overlay(50, 50, Color.Red);
        using (var tall = new Bitmap(100, 200))
        using (var wide = new Bitmap(200, 100))
        {
            // The overlay follows the image's shape: lime portrait for 100x200 and red landscape
            // for 200x100. A .gif name takes gifOverlay instead.
            Image tallOverlaid = ImageUtils.PrepareOverlayImage("tall.jpg", tall, portrait, landscape);
            Image wideOverlaid = ImageUtils.PrepareOverlayImage("wide.jpg", wide, portrait, landscape);
            Image gifOverlaid = ImageUtils.PrepareOverlayImage("wide.gif", wide, portrait, landscape, gifOverlay: portrait);
            // (10,10) is in the overlay's opaque quarter on a blank transparent bitmap, so the
            // colour must match exactly.
            Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)tallOverlaid).GetPixel(10, 10).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)wideOverlaid).GetPixel(10, 10).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)gifOverlaid).GetPixel(10, 10).ToArgb());
            // When a wide image has no landscape overlay, the same Image instance comes back, not
            // a copy.
            Assert.Same(wide, ImageUtils.PrepareOverlayImage("wide.jpg", wide, portrait, null));

            // SmallThumb fits 200x100 to 216x108.
            byte[] jpeg = ImageUtils.GetImage(wideOverlaid, ImageResolution.SmallThumb, ImageFormat.Jpeg);
            using (Image back = ImageUtils.ImageFromByte(jpeg))
            {
                Assert.Equal(new Size(216, 108), back.Size);
                // ImageToByteArray keeps the JPEG format of the decoded image.
                Assert.Equal(ImageFormat.Jpeg.Guid, ImageUtils.ImageFromByte(ImageUtils.ImageToByteArray(back)).RawFormat.Guid);
            }
        }
    }
}
