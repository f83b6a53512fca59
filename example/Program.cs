using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CommonLibraries;
using ImageProcessing;
using PhotoPartyUpload.ImageProcessing.BackgroundCut;
using VideoProcessing;

/// <summary>
/// Usage: Example.exe image video outputFolder. Cuts the image's background, makes the image's and the
/// video's thumbnails, the re-encoded video and a GIF, then puts the cut image into a SmugMug album.
/// </summary>
public static class Program
{
    private const string EventId = "example";

    public static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example.exe image video outputFolder");
            Environment.Exit(2);
        }
        string output = Directory.CreateDirectory(args[2]).FullName;
        string image = Path.Combine(output, Path.GetFileName(args[0]));
        string video = Path.Combine(output, Path.GetFileName(args[1]));
        File.Copy(args[0], image, true);
        File.Copy(args[1], video, true);

        // Background cut: a foreground stroke through the middle, a background stroke along the edge
        string cutFile = Path.Combine(output, "cut.png");
        using (var bitmap = new Bitmap(image))
        {
            var cutter = new BackgroundCutImageProcess();
            cutter.SetImage(bitmap);
            cutter.StartSegment(0.4, 0.5, true);
            cutter.AddPoint(0.6, 0.5, true);
            cutter.StartSegment(0.01, 0.01, false);
            cutter.AddPoint(0.99, 0.01, false);
            cutter.AddPoint(0.99, 0.99, false);
            cutter.AddPoint(0.01, 0.99, false);
            cutter.AddPoint(0.01, 0.01, false);
            using (Bitmap cut = cutter.StartBackgroundCut())
            {
                cut.Save(cutFile, ImageFormat.Png);
            }
        }
        Console.WriteLine("wrote " + cutFile);

        // Thumbnails with an overlay, the re-encoded video and the video's thumbnails
        byte[] overlay = FrameOverlay();
        ImageUtils.GenerateAllThumbnailsForImage(EventId, image, overlay, overlay, null, null, null);
        VideoUtils.Converter = new VideoConverter("ffmpeg");
        VideoUtils.FFmpegFormatArgs = "-vcodec libx264 -acodec aac -f mp4";
        ImageUtils.GetReEncodedVideo(video, EventId, overlay);
        Console.WriteLine("wrote " + ImageUtils.GetVideoThumbPath(video, EventId));
        ImageUtils.GenerateAllThumbnailsForVideo(EventId, video, overlay, null, null, null);

        var frames = new List<string>();
        foreach (ImageResolution resolution in Enum.GetValues(typeof(ImageResolution)))
        {
            frames.Add(ImageUtils.GetImageFilename(image, EventId, overlay, overlay, resolution));
            frames.Add(ImageUtils.GetImageFilename(video, EventId, null, null, resolution));
        }
        foreach (string frame in frames)
        {
            Console.WriteLine("wrote " + frame);
        }
        string gif = Path.Combine(output, "thumbnails.gif");
        GifUtils.CreateGif(frames, 2, gif);
        Console.WriteLine("wrote " + gif);

        // SmugMug: an album in a folder, the cut image uploaded into it, the user's albums
        var settings = ConfigurationManager.AppSettings;
        var smugMug = new SmugMugApiV2(settings["SmugMugApiKey"], settings["SmugMugApiSecret"], settings["SmugMugAccessToken"], settings["SmugMugTokenSecret"]);
        SmugMugAlbum album = smugMug.CreateAlbumUrlWithFolder("Examples/Cuts", "Background cuts", "Unlisted");
        Console.WriteLine("album " + album.WebUrl);
        Console.WriteLine("uploaded " + smugMug.UploadRequest("cut.png", File.ReadAllBytes(cutFile), album.Uri, "image/png"));
        foreach (KeyValuePair<string, string> albumName in smugMug.GetAlbumNames())
        {
            Console.WriteLine("album " + albumName.Key + " " + albumName.Value);
        }
    }

    /// <summary>A transparent overlay with a white frame.</summary>
    private static byte[] FrameOverlay()
    {
        using (var frame = new Bitmap(400, 300))
        using (var stream = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.DrawRectangle(new Pen(Color.White, 12), 6, 6, 388, 288);
            }
            frame.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }
}
