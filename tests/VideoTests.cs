/*
 * Runs VideoUtils, VideoConverter and the video paths of ImageUtils against a real ffmpeg. Each
 * test makes short blue clips with ffmpeg's lavfi sources in its own TestFolder and converts them.
 * It then reads back size, duration and codecs through GetVideoFileInfo, or grabs JPEG frames and
 * samples pixels. The constructor sets the static VideoUtils.Converter and FFmpegFormatArgs before
 * any VideoUtils call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ImageProcessing;
using VideoProcessing;
using Xunit;

public class VideoTests : IDisposable
{
    private readonly TestFolder _folder = new TestFolder();
    private readonly VideoConverter _converter = new VideoConverter("ffmpeg");

    public VideoTests()
    {
        // as a host program does
        VideoUtils.Converter = _converter;
        // These arguments give H.264 video, AAC audio and an MP4 container, which the codec checks
        // below expect.
        VideoUtils.FFmpegFormatArgs = "-vcodec libx264 -preset ultrafast -acodec aac -f mp4";
    }

    public void Dispose()
    {
        _folder.Dispose();
    }

    /// <summary>Makes a blue video with ffmpeg's lavfi sources, with a tone when sound is asked for.</summary>
    private string Video(string name, int width, int height, double seconds, bool sound = true)
    {
        string path = _folder.File(name);
        // Without sound the clip has no audio stream at all, which the promo tests use to check
        // that an AAC track still appears.
        string audio = sound ? string.Format(" -f lavfi -i sine=frequency=440:duration={0}", seconds) : "";
        _converter.LaunchConverter2(string.Format("-f lavfi -i color=c=blue:size={0}x{1}:rate=25:duration={2}{3} -pix_fmt yuv420p -y \"{4}\"",
            width, height, seconds, audio, path));
        return path;
    }

    [Fact]
    public void FileInfoReadsSizeDurationAndFormats()
    {
        VideoFileInfo info = _converter.GetVideoFileInfo(Video("clip.mp4", 320, 240, 2));
        Assert.Equal(320, info.Width);
        Assert.Equal(240, info.Height);
        // Duration is compared to one decimal place.
        Assert.Equal(2.0, info.Duration.TotalSeconds, 1);
        Assert.Equal("h264", info.VideoFormat);
        Assert.Equal("aac", info.AudioFormat);
        Assert.Equal(25, info.Framerate);
    }

    [Fact]
    public void RotatedStreamsSwapWidthAndHeight()
    {
        // today's ffmpeg prints a display matrix
        string rotated = _folder.File("rotated.mp4");
        _converter.LaunchConverter2(string.Format("-i \"{0}\" -c copy -metadata:s:v:0 rotate=90 -y \"{1}\"", Video("clip.mp4", 320, 240, 0.5), rotated));
        VideoFileInfo info = _converter.GetVideoFileInfo(rotated);
        // A 90-degree rotation swaps the reported size, so 320x240 becomes 240x320.
        Assert.Equal(new Size(240, 320), new Size(info.Width, info.Height));

        // older ones a rotate tag
        info = VideoFileInfo.Parse("  Duration: 00:01:02.50, start: 0.000000, bitrate: 1200 kb/s" +
            "    Stream #0:0(und): Video: h264 (High), yuv420p, 1920x1080, 1000 kb/s, 29.97 fps" +
            "    Metadata:      rotate          : 90");
        // The strings are joined with no newline, yet parsing still finds 1920x1080 and the rotate
        // tag, giving 1080x1920. 00:01:02.50 becomes 62.5 seconds.
        Assert.Equal(new Size(1080, 1920), new Size(info.Width, info.Height));
        Assert.Equal(62.5, info.Duration.TotalSeconds);
        Assert.Equal(1200, info.BitRate);
        // Without an Audio stream line, AudioFormat is null.
        Assert.Null(info.AudioFormat);
    }

    private string Overlay(string name, int width, int height, Color color)
    {
        File.WriteAllBytes(_folder.File(name), TestFolder.Overlay(width, height, color));
        return _folder.File(name);
    }

    private Bitmap Frame(string video, double seconds)
    {
        // A fresh name per call keeps frames apart. The bytes are copied into memory so the Bitmap
        // does not hold the JPEG file.
        string jpg = _folder.File(Guid.NewGuid() + ".jpg");
        _converter.GetPreviewImage(seconds, video, jpg);
        return new Bitmap(new MemoryStream(File.ReadAllBytes(jpg)));
    }

    private static bool IsRed(Color c)
    {
        // Loose thresholds allow for colour shifts from H.264 and JPEG compression.
        return c.R > 180 && c.G < 80 && c.B < 80;
    }

    [Fact]
    public void ConvertWithOverlayGivesAnOverlaidMp4OfTheSourceSize()
    {
        string output = _folder.File("out.mp4");
        // The red overlay fills the top-left quarter, 160x120 at the source size, so (40,40) is
        // red and (280,200) is not.
        VideoUtils.ConvertVideoFile(Video("clip.avi", 320, 240, 1), Overlay("overlay.png", 320, 240, Color.Red), null, output);

        VideoFileInfo info = _converter.GetVideoFileInfo(output);
        Assert.Equal(new Size(320, 240), new Size(info.Width, info.Height));
        Assert.Equal("aac", info.AudioFormat);
        using (Bitmap frame = Frame(output, 0.5))
        {
            Assert.True(IsRed(frame.GetPixel(40, 40)));
            Assert.False(IsRed(frame.GetPixel(280, 200)));
        }
    }

    [Fact]
    public void PromoVideoIsPutFirstAndItsDurationAdded()
    {
        string silentSource = Video("silent.avi", 320, 240, 2, sound: false);
        string promo = Video("promo.mp4", 160, 120, 1);
        string output = _folder.File("promo-first.mp4");
        // A 1-second 160x120 promo before a 2-second silent source gives about 3 seconds at the
        // source's 320x240. The output has an AAC track although the source had no sound.
        VideoUtils.ConvertVideoFile(silentSource, null, promo, output);
        VideoFileInfo info = _converter.GetVideoFileInfo(output);
        Assert.Equal(new Size(320, 240), new Size(info.Width, info.Height));
        Assert.InRange(info.Duration.TotalSeconds, 2.9, 3.2);
        Assert.Equal("aac", info.AudioFormat);
    }

    [Fact]
    public void SizeIsKeptCutTo1920OrMadeEvenAndAFinalMp4IsCopied()
    {
        string mp4 = Video("ready.mp4", 320, 240, 1);
        string copy = _folder.File("copy.mp4");
        // An input that is already a final MP4 is copied byte for byte.
        VideoUtils.ConvertVideoFile(mp4, null, null, copy);
        Assert.Equal(File.ReadAllBytes(mp4), File.ReadAllBytes(copy));

        string large = _folder.File("large.mp4");
        VideoUtils.ConvertVideoFile(Video("large.avi", 2000, 1000, 0.2), null, null, large);
        VideoFileInfo info = _converter.GetVideoFileInfo(large);
        // Width is capped at 1920 with the ratio kept: 1000 x 1920 / 2000 = 960.
        Assert.Equal(new Size(1920, 960), new Size(info.Width, info.Height));

        string odd = _folder.File("odd.mp4");
        VideoUtils.ConvertVideoFile(Video("odd.avi", 321, 241, 0.2), null, null, odd);
        info = _converter.GetVideoFileInfo(odd);
        // Odd dimensions are brought down to even ones, 321x241 to 320x240.
        Assert.Equal(new Size(320, 240), new Size(info.Width, info.Height));
    }

    [Fact]
    public void ConversionThatMakesNoFileThrowsWithTheLog()
    {
        string notAVideo = _folder.File("broken.avi");
        File.WriteAllText(notAVideo, "not a video");
        // When ffmpeg makes no output file, VideoConverterException carries ffmpeg's log in Log.
        var e = Assert.Throws<VideoConverterException>(() => VideoUtils.ConvertVideoFile(notAVideo, null, null, _folder.File("none.mp4")));
        Assert.Contains("Invalid data", e.Log);
        Assert.Contains(e.Log.Split('\n'), line => line.StartsWith(notAVideo + ": Invalid data")); // ffmpeg's lines kept apart
        // ToString adds labelled sections for the arguments and the log.
        Assert.Contains("[VIDEO CONVERTER ARGUMENTS]", e.ToString());
        Assert.Contains("[VIDEO CONVERTER LOG]", e.ToString());
    }

    [Fact]
    public void Video360GetsTheSphericalAtomInItsVideoTrack()
    {
        // a final mp4 is copied, anything else converted; ffmpeg reads the atom as the video stream's side data
        string fastStart = _folder.File("fast.360.mp4"); // its index before the media data
        // +faststart gives a third layout, with the index ahead of the media data, unlike the
        // other two sources.
        _converter.LaunchConverter2(string.Format("-i \"{0}\" -c copy -movflags +faststart -y \"{1}\"", Video("clip.mp4", 320, 160, 0.5), fastStart));
        // Only the .3603d source is stereo. All three outputs must report equirectangular, and
        // only that one top and bottom.
        string[] sources = { Video("pano.360.mp4", 320, 160, 0.5), Video("pano.3603d.avi", 320, 320, 0.5), fastStart };
        for (int i = 0; i < sources.Length; i++)
        {
            string output = _folder.File("out" + i + ".mp4");
            VideoUtils.ConvertVideoFile(sources[i], null, null, output);

            // ffmpeg prints the spherical side data when it only describes the input.
            string log = _converter.LaunchConverter(string.Format("-i \"{0}\"", output));
            Assert.Contains("spherical: equirectangular", log);
            Assert.Equal(i == 1, log.Contains("stereo3d: top and bottom"));
            Assert.Equal("h264", _converter.GetVideoFileInfo(output).VideoFormat);
            // A decode that shows only errors prints nothing, so the file decodes cleanly with the
            // atom added.
            Assert.Equal("", _converter.LaunchConverter(string.Format("-v error -i \"{0}\" -f null -", output)));
        }
    }

    [Fact]
    public void VideoThumbnailsAreOverlaidFramesFittedIntoTheBox()
    {
        string video = Video("party.mp4", 320, 240, 2);
        byte[] overlay = TestFolder.Overlay(320, 240, Color.Red);

        using (Bitmap thumb = new Bitmap(new MemoryStream(ImageUtils.GetImage(video, "event1", null, null, ImageResolution.SmallThumb, videoOverlay: overlay))))
        {
            Assert.Equal(ImageFormat.Jpeg.Guid, thumb.RawFormat.Guid);
            // SmallThumb fits the 320x240 frame to 216x162. (20,20) falls in the overlay's red
            // quarter, and (200,150) shows the blue video.
            Assert.Equal(new Size(216, 162), thumb.Size);
            Assert.True(IsRed(thumb.GetPixel(20, 20)));
            Assert.True(thumb.GetPixel(200, 150).B > 180);
        }

        Assert.False(ImageUtils.DoAllThumbnailsForVideoExist("event2", video));
        ImageUtils.GenerateAllThumbnailsForVideo("event2", video, overlay, null, null, null);
        Assert.True(ImageUtils.DoAllThumbnailsForVideoExist("event2", video));
        // Besides the sized thumbnails, one at the video's own size is written.
        Assert.True(File.Exists(ImageUtils.GetThumbPath(video, "event2", null, IgnoreNullResolution: true))); // and the original size is kept
    }

    [Fact]
    public void ReEncodedVideoCarriesOverlayAndPromoAndIsTheVideosSourceData()
    {
        // the overlay lies on the source's part only; a silent promo gets silence
        string video = Video("party.avi", 320, 240, 1);
        byte[] promo = File.ReadAllBytes(Video("promo.mp4", 320, 240, 2, sound: false));
        // The overlay lies on the 1-second source only, which follows the 2-second silent promo.
        ImageUtils.GetReEncodedVideo(video, "event3", TestFolder.Overlay(320, 240, Color.Red), promo);

        string reEncoded = ImageUtils.GetVideoThumbPath(video, "event3");
        // The re-encoded file is kept in a thumbs folder beside the source.
        Assert.Equal(Path.Combine(_folder.Path, "thumbs"), Path.GetDirectoryName(reEncoded));
        VideoFileInfo info = _converter.GetVideoFileInfo(reEncoded);
        Assert.InRange(info.Duration.TotalSeconds, 2.9, 3.2);
        Assert.Equal("aac", info.AudioFormat);
        // At 1.0 s the promo shows without the overlay. At 2.5 s the source part shows, red in its
        // corner.
        using (Bitmap promoFrame = Frame(reEncoded, 1.0))
        using (Bitmap sourceFrame = Frame(reEncoded, 2.5))
        {
            Assert.False(IsRed(promoFrame.GetPixel(40, 40)));
            Assert.True(IsRed(sourceFrame.GetPixel(40, 40)));
        }
        // For a video, GetSourceData returns the re-encoded file's bytes.
        Assert.Equal(File.ReadAllBytes(reEncoded), ImageUtils.GetSourceData(video, "event3", null, null));
    }

    [Fact]
    public void FramesAreTakenAtTheTimeAskedAndLetterboxedToTheOverlay()
    {
        // two seconds of blue, then two of green; the name says where the preview lies
        string blue = Video("blue.mp4", 320, 240, 2);
        // The name's bracketed range, 2.5 to 3 seconds, lies in the green half, where the preview
        // is checked below.
        string video = _folder.File("clip [2.5-3].mp4");
        _converter.LaunchConverter2(string.Format("-i \"{0}\" -f lavfi -i color=c=green:size=320x240:rate=25:duration=2 " +
            "-filter_complex \"[0:v][1:v]concat\" -y \"{1}\"", blue, video));

        string preview = _folder.File("preview.jpg");
        // With a null time, the asserted green frame is from the name's range.
        VideoUtils.GetPreviewImage(video, null, preview);
        using (var image = new Bitmap(preview))
        {
            Assert.True(image.GetPixel(160, 120).G > 100 && image.GetPixel(160, 120).B < 80);
        }

        // At 1.0 s the frame is blue. The 200x100 overlay is 2:1, so the 320x240 frame is
        // letterboxed to 480x240 with 80-pixel dark bars on each side. (20,200) is bar, (240,200)
        // is video and (20,20) is overlay red.
        byte[] frame = ImageUtils.GetVideoFrameImage(video, 1.0, TestFolder.Overlay(200, 100, Color.Red), null, null);
        using (var image = new Bitmap(new MemoryStream(frame)))
        {
            Assert.Equal(new Size(480, 240), image.Size);
            Assert.True(IsRed(image.GetPixel(20, 20)));
            Assert.True(image.GetPixel(20, 200).GetBrightness() < 0.1);
            Assert.True(image.GetPixel(240, 200).B > 180);
        }
    }

    [Fact]
    public void ConverterRunsItsFormatsAndConcatenates()
    {
        string source = Video("clip.mp4", 320, 240, 1);
        string small = _folder.File("small.mp4");
        // In this format string {0} is the input, {1} the output and {2}x{3} the size.
        _converter.ConvertVideoFile("-i {0} -s {2}x{3} -y {1}", new Size(160, 120), source, small);
        Assert.Equal(160, _converter.GetVideoFileInfo(small).Width);

        string overlaid = _folder.File("overlaid.mp4");
        // With an overlay, {0} is the input, {1} the overlay, {2} the output and {3}:{4} the size.
        _converter.ConvertVideoFileWithOverlay("-i {0} -i {1} -filter_complex \"[0:v]scale={3}:{4}[s];[1:v]scale={3}:{4}[o];[s][o]overlay\" -y {2}",
            new Size(160, 120), source, Overlay("overlay.png", 320, 240, Color.Red), overlaid);
        using (Bitmap frame = Frame(overlaid, 0.5))
        {
            Assert.Equal(new Size(160, 120), frame.Size);
            Assert.True(IsRed(frame.GetPixel(20, 20)));
        }

        string[] parts = { _folder.File("a.ts"), _folder.File("b.ts") };
        foreach (string part in parts)
        {
            _converter.LaunchConverter2(string.Format("-i \"{0}\" -c copy -y \"{1}\"", source, part));
        }
        string joined = _folder.File("joined.mp4");
        // Two 1-second copies join to about 2 seconds.
        _converter.ConcatenateVideoFiles("-i {0} -c copy -y {1}", parts, joined);
        Assert.InRange(_converter.GetVideoFileInfo(joined).Duration.TotalSeconds, 1.9, 2.2);

        // MakeThumbnail scales the 400x300 PNG to the 40x30 asked for.
        using (var thumb = new Bitmap(new MemoryStream(VideoConverter.MakeThumbnail(File.ReadAllBytes(Overlay("big.png", 400, 300, Color.Red)), 40, 30))))
        {
            Assert.Equal(new Size(40, 30), thumb.Size);
        }
    }

    [Fact]
    public void LaunchConverter2ThrowsWithTheLogWhenFfmpegFails()
    {
        // When ffmpeg fails, LaunchConverter2 throws a plain Exception whose message includes
        // ffmpeg's log.
        var e = Assert.Throws<Exception>(() => _converter.LaunchConverter2("-i \"" + _folder.File("missing.mp4") + "\" -y out.mp4"));
        Assert.Contains("FFMPEG log:", e.Message);
        Assert.Contains("No such file or directory", e.Message);

        // a converter that can't be started is no empty log
        Assert.Throws<VideoConverterException>(() => new VideoConverter(_folder.File("no-ffmpeg")).GetVideoFileInfo(Video("clip.mp4", 320, 240, 0.2)));
    }
}
