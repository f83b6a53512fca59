/*
 * Converts uploaded videos to H.264 MP4 and extracts preview frames by building ffmpeg command
 * lines and passing them to the shared static Converter. ConvertVideoFile probes the source, picks
 * a target size, then either copies the file or encodes it, optionally with an overlay image
 * and/or a promo clip placed before it. Files whose names mark them as 360-degree take a separate
 * path that keeps the original size and then calls Mp4360MetadataHelper. That helper rewrites the
 * MP4 box tree to insert a spherical-video metadata box into the first video track and moves chunk
 * offsets to match. Every conversion and preview ends with ThrowExceptionIfFileDoesNotExist, which
 * turns a missing or empty output into a VideoConverterException.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Configuration;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Globalization;

using VideoProcessing;

namespace ImageProcessing
{
    /// <summary>
    /// All members are static, so Converter and FFmpegFormatArgs are process-wide settings.
    /// Converter must be assigned before any conversion or preview call, because every such path
    /// dereferences it.
    /// </summary>
    public class VideoUtils
    {
        public static VideoConverter Converter { get; set; }

        /// <summary>
        /// Prepended as-is to every encode's argument string, ahead of the -aspect and -b:v
        /// options. A null value concatenates as an empty string.
        /// </summary>
        public static string FFmpegFormatArgs { get; set; }

        /// <summary>
        /// Written in the same lowercase, dot-prefixed form that ConvertVideoFile builds with
        /// Path.GetExtension(...).ToLower().
        /// </summary>
        public static string[] SupportedFormats = new string[] { ".avi", ".mpg" };

        public const string H264ConvertedExtension = ".mp4";
        public const string PreviewImageExtension = ".jpg";


        /// <summary>Конвертирует видео файл в H264+AAC формат.
        /// Тип файла определяется расширением - используемым контейнером.</summary>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="overlayImagePath">Путь к картинке для наложения на видео</param>
        /// <param name="destinationFilePath">Путь к результирующему файлу</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="sourceFilePath"/> is <strong>null</strong> or empty.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="destinationFilePath"/> is <strong>null</strong> or empty.</exception>
        /// <exception cref="VideoProcessing.VideoConverterException">VideoConverter exception.</exception>
        /// <exception cref="System.IO.IOException">An I/O error occurred.</exception>
        public static void ConvertVideoFile(string sourceFilePath, string overlayImagePath, string promoVideoAbsPath, string destinationFilePath)
        {
            #region (==== Проверка параметров ====)
            // Only the source and destination are required. A null or empty overlay or promo path
            // just selects a different branch further down.
            if (String.IsNullOrEmpty(sourceFilePath))
            {
                throw new ArgumentNullException("sourceFilePath");
            }

            if (String.IsNullOrEmpty(destinationFilePath))
            {
                throw new ArgumentNullException("destinationFilePath");
            }
            #endregion

            // The source is probed first because its dimensions, codec name and audio presence
            // decide between copying and encoding and which filter graph to build.
            VideoFileInfo sourceInfo = Converter.GetVideoFileInfo(sourceFilePath);

            // Вычисление размеров результирующего файла
            Size originalSize = new Size(sourceInfo.Width, sourceInfo.Height);

            // Lowercased so that ".MP4" and ".mp4" compare equal to ImageUtils.VideoFinalExt.
            string ext = Path.GetExtension(sourceFilePath).ToLower();

            // Convert 360 downloads to mp4
            if(Is360DegreeFile(sourceFilePath))
            {
                // A 360 file that is already in the final container with an H.264 stream is copied
                // rather than re-encoded. The codec counts as H.264 when it reports "h264" or a
                // name starting with "avc".
                if(ext == ImageUtils.VideoFinalExt
                   && (sourceInfo.VideoFormat == "h264"
                       || (sourceInfo.VideoFormat != null && sourceInfo.VideoFormat.StartsWith("avc"))))
                {
                    // File.Copy without the overwrite flag throws an IOException if the
                    // destination already exists.
                    File.Copy(sourceFilePath, destinationFilePath);
                }
                else
                {
                    // 360 output keeps the source dimensions, with no resizing or even-rounding.
                    // The aspect is passed as width:height, so a 3840x1920 source gives "-aspect
                    // 3840:1920".
                    var args = FFmpegFormatArgs + string.Format(" -aspect {0}:{1}", originalSize.Width, originalSize.Height);
                    // Adding the bitrate to the ffmpeg formatting.
                    args += string.Format(" -b:v {0:0}k", CalculateVideoBitrate(originalSize.Width, originalSize.Height, 30));

                    // The placeholders are filled out of order: {0} is the quoted source, {2} is
                    // the format/bitrate options, and {1}, the quoted destination, comes last. -y
                    // lets ffmpeg overwrite an existing output.
                    var convArgs = String.Format("-i {0} -vf \"format=yuv420p\" {2} -y {1}",
                        String.Format("\"{0}\"", sourceFilePath),
                        String.Format("\"{0}\"", destinationFilePath),
                        args);
                    string log360 = Converter.LaunchConverter(convArgs);
                    ThrowExceptionIfFileDoesNotExist(destinationFilePath, "The conversion is failed.", log360, convArgs);
                }



                // NOTE we don't support 360 promo/overlay, if we ever do this call must move above return statements
                var is3Dselected = Is360Degree3DFile(sourceFilePath);
                // Runs after both the copy and the encode branch, so every 360 result gets the
                // metadata box. The helper swallows its own errors, so a failure here leaves the
                // MP4 without the box and does not throw.
                Mp4360MetadataHelper.AddVr360MetadataToMp4Video(destinationFilePath, is3Dselected);
                return;
            }

            // Cut the size of a conversion to specified format.
            Size resultSize;

            // The original size is kept only when both dimensions are strictly below the iPad
            // size. If either one reaches or exceeds its limit, the size comes from
            // ImageUtils.Resize against iPadVideoFileSize.
            if ((originalSize.Width < ImageUtils.iPadVideoFileSize.Width) && (originalSize.Height < ImageUtils.iPadVideoFileSize.Height))
            {
                resultSize = originalSize;
            }
            else
            {
                resultSize = ImageUtils.Resize(originalSize, ImageUtils.iPadVideoFileSize);
            }
            // size will be not odd (too odd will cause ffmpeg error)
            if (resultSize.Width % 2 != 0)
                resultSize.Width -= 1;
            // Width and height are checked independently. For example, 1281x721 becomes 1280x720
            // and 1280x721 becomes 1280x720.
            if (resultSize.Height % 2 != 0)
                resultSize.Height -= 1;

            // Unlike the 360 path, the aspect and the bitrate here follow the possibly reduced
            // result size. The bitrate always assumes 30 fps.
            var readyArgs = FFmpegFormatArgs + String.Format(" -aspect {0}:{1}", resultSize.Width, resultSize.Height);

            // Adding the bitrate to the ffmpeg formatting.
            readyArgs += string.Format(" -b:v {0:0}k", CalculateVideoBitrate(resultSize.Width, resultSize.Height, 30));

            string arguments;
            // Four branches cover the combinations of the overlay and promo paths: neither,
            // overlay only, promo only, or both.
            if (String.IsNullOrEmpty(overlayImagePath) && String.IsNullOrEmpty(promoVideoAbsPath))
            {
                // A plain copy is allowed only when container, codec and size all stay unchanged.
                // If any of them differs, the file is re-encoded with an explicit -s size.
                if (ext == ImageUtils.VideoFinalExt
                    && (sourceInfo.VideoFormat == "h264" || (sourceInfo.VideoFormat != null && sourceInfo.VideoFormat.StartsWith("avc")))
                    && (resultSize == originalSize))
                {
                    File.Copy(sourceFilePath, destinationFilePath);
                    return;
                }
                else
                {
                   arguments = String.Format("-i {0} -s {2}x{3} -vf \"format=yuv420p\" {4} -y {1}",
                      String.Format("\"{0}\"", sourceFilePath),
                      String.Format("\"{0}\"", destinationFilePath),
                      resultSize.Width,
                      resultSize.Height,
                      readyArgs);
                }
            }
            else if (!String.IsNullOrEmpty(overlayImagePath) && String.IsNullOrEmpty(promoVideoAbsPath))
            {
                // Both the video and the overlay are scaled to the same result size with square
                // pixels, so an overlay at 0:0 covers the whole frame. The combined stream is
                // labelled [v].
                var vFilter =
                    String.Format(
                        "[0:v]scale={0}:{1}, setsar=1:1 [scaled_v];  [1:v]scale={0}:{1}, setsar=1:1 [watermark]; [scaled_v][watermark]overlay=0:0[v]",
                        resultSize.Width, resultSize.Height);

                // Source audio is mapped only when probing reported an audio format, so -map never
                // refers to an audio stream that does not exist.
                var inputVideoArgs = String.IsNullOrEmpty(sourceInfo.AudioFormat)
                                         ? "-i {0} -i {2} -filter_complex \"{3}\" {4} -y -map [v] {1}"
                                         : "-i {0} -i {2} -filter_complex \"{3}\" {4} -y -map [v] -map 0:a {1}";

                arguments = String.Format(inputVideoArgs,
                    String.Format("\"{0}\"", sourceFilePath),
                    String.Format("\"{0}\"", destinationFilePath),
                    String.Format("\"{0}\"", overlayImagePath),
                    vFilter,
                    readyArgs);
            }
            else if (String.IsNullOrEmpty(overlayImagePath) && !String.IsNullOrEmpty(promoVideoAbsPath))
            {
                // The promo is probed for its audio presence and its duration, which sizes any
                // generated silence.
                VideoFileInfo promoInfo = Converter.GetVideoFileInfo(promoVideoAbsPath);

                // Not all promo videos have audio - fill end with silence
                string aevalTarget = "";
                // Defaults assume both clips have audio. Because the promo is passed first, [0:a]
                // is the promo's audio and [1:a] is the source's audio.
                string labelAttachApromo = "[1:a]";
                string aevalPromo = "";
                string labelAttachA = "[0:a]";
                if(String.IsNullOrEmpty(promoInfo.AudioFormat))
                {
                    // When the promo has no audio, a silent stereo source of the promo's length
                    // stands in for [0:a]; for example, 5.5 s gives
                    // "aevalsrc=0|0:d=5.50000[promosilence]; ". The invariant culture keeps the
                    // decimal point a dot on any system locale.
                    aevalPromo = string.Format(NumberFormatInfo.InvariantInfo, "aevalsrc=0|0:d={0:0.00000}[promosilence]; ", 
                        promoInfo.Duration.TotalSeconds);
                    labelAttachA = "[promosilence]";
                }
                if (String.IsNullOrEmpty(sourceInfo.AudioFormat))
                {
                    // The same substitution applies to the source: silence of the source's
                    // duration replaces [1:a] when the source has no audio.
                    aevalTarget = string.Format(NumberFormatInfo.InvariantInfo, "aevalsrc=0|0:d={0:0.00000}[videosilence]; ",
                        sourceInfo.Duration.TotalSeconds);
                    labelAttachApromo = "[videosilence]";
                }
                // concat takes video/audio pairs in input order, promo first and then source, so
                // the promo plays before the video. Both videos are scaled to the same size first,
                // because concat needs matching frame sizes.
                var vFilter =
                    String.Format(
                        "{2}{3}[0:v]scale={0}:{1}, setsar=1:1 [scaled_v1]; [1:v]scale={0}:{1}, setsar=1:1 [scaled_v2]; [scaled_v1] {4} [scaled_v2] {5} concat=a=1 [v] [a]",
                        resultSize.Width, resultSize.Height, aevalPromo, aevalTarget, labelAttachA, labelAttachApromo );

                // -i {2} (the promo) comes before -i {0} (the source), which makes the promo input
                // 0 as the filter labels expect.
                var inputVideoArgs = "-i {2} -i {0} -filter_complex \"{3}\" {4} -y -map [v] -map [a] {1}";

                arguments = String.Format(inputVideoArgs,
                                          String.Format("\"{0}\"", sourceFilePath),
                                          String.Format("\"{0}\"", destinationFilePath),
                                          String.Format("\"{0}\"", promoVideoAbsPath),
                                          vFilter,
                                          readyArgs);
            }
            else
            {
                // Same as the promo-only branch, except that a third input carries the overlay
                // image.
                VideoFileInfo promoInfo = Converter.GetVideoFileInfo(promoVideoAbsPath);

                // Not all promo videos have audio - fill end with silence
                string aevalTarget = "";
                string labelAttachApromo = "[1:a]";

                string aevalPromo = "";
                string labelAttachA = "[0:a]";
                if (String.IsNullOrEmpty(promoInfo.AudioFormat))
                {
                    aevalPromo = string.Format(NumberFormatInfo.InvariantInfo, "aevalsrc=0|0:d={0:0.00000}[promosilence]; ",
                        promoInfo.Duration.TotalSeconds);
                    labelAttachA = "[promosilence]";
                }
                if (String.IsNullOrEmpty(sourceInfo.AudioFormat))
                {
                    aevalTarget = string.Format(NumberFormatInfo.InvariantInfo, "aevalsrc=0|0:d={0:0.00000}[videosilence]; ",
                        sourceInfo.Duration.TotalSeconds);
                    labelAttachApromo = "[videosilence]";
                }

                // Only the source clip ([1:v]) gets the overlay, so the promo part of the output
                // stays unmarked.
                var vFilter =
                    String.Format(
                        "{2}{3}[0:v]scale={0}:{1}, setsar=1:1 [scaled_v1]; [1:v]scale={0}:{1}, setsar=1:1 [scaled_v2]; [2:v]scale={0}:{1}, setsar=1:1 [watermark];[scaled_v2][watermark]overlay=0:0[watermarked_v2]; [scaled_v1] {4} [watermarked_v2] {5} concat=a=1 [v] [a]",
                        resultSize.Width, resultSize.Height, aevalPromo, aevalTarget, labelAttachA, labelAttachApromo );

                // Input order is promo (0), source (1), overlay (2); {5} holds the promo path so
                // that it lands first.
                var inputVideoArgs = "-i {5} -i {0} -i {2} -filter_complex \"{3}\" {4} -y -map [v] -map [a] {1}";

                arguments = String.Format(inputVideoArgs,
                                          String.Format("\"{0}\"", sourceFilePath),
                                          String.Format("\"{0}\"", destinationFilePath),
                                          String.Format("\"{0}\"", overlayImagePath),
                                          vFilter,
                                          readyArgs,
                                          String.Format("\"{0}\"", promoVideoAbsPath));
            }

            // Every non-copy branch ends here. The output counts as successful only if the file
            // exists and is non-empty.
            string log = Converter.LaunchConverter(arguments);
            ThrowExceptionIfFileDoesNotExist(destinationFilePath, "The conversion is failed.", log, arguments);
        }

        /// <summary>
        /// Metodet henter bitraten i append ffmpeg filen (web.config) eller beregner bitraten
        /// </summary>
        public static int CalculateVideoBitrate(int width, int height, double framerate)
        {
            // Retrieve the bitrate from the configuration
            try
            {
                // A "VideoBitrate" app setting overrides the formula and is returned verbatim, in
                // kbit/s as used by "-b:v {0}k". If the setting is missing, empty or unparsable,
                // the method falls back to the formula.
                string configFormatBitrateSetting = ConfigurationManager.AppSettings["VideoBitrate"];
                if (!String.IsNullOrEmpty(configFormatBitrateSetting))
                    return Int32.Parse(configFormatBitrateSetting);
            }
            catch { }

            // Target bits per pixel
            double bpp = 0.15;

            // Calculate bitrate
            int bitRate = (int)((width * height * framerate * bpp) / 1024);
            // The result is width times height times fps times 0.15 bits per pixel, divided by
            // 1024. For example, 1280x720 at 30 fps gives 921600·30·0.15/1024 = 4050, so "-b:v
            // 4050k".
            return bitRate;
        }

        /// <summary>
        /// Picks a time position in seconds and asks Converter to write one frame there as an
        /// image. A negative position means choose one automatically. With skipPromoVideo,
        /// positions are measured from the end of a prepended promo clip.
        /// </summary>
        public static void GetPreviewImage(string videoFilePath, string promoVideoAbsPath, string previewImageFilePath,
                                           double thumbnailTimePosition = -1, bool skipPromoVideo = true)
        {
            // beregn promo video længde (0 hvis promoen ikke bruges)
            double promoOffset = 0;
            // The offset is the promo's full duration and is only used when a promo path is given.
            // It shifts both the name-based position and the 10% default past the promo.
            if (skipPromoVideo && promoVideoAbsPath != null && promoVideoAbsPath.Length > 0)
            {
                promoOffset = VideoUtils.Converter.GetVideoFileInfo(promoVideoAbsPath).Duration.TotalSeconds;
            } else promoOffset = 0;

            VideoFileInfo info = Converter.GetVideoFileInfo(videoFilePath);

            if (thumbnailTimePosition < 0)
            {
                try
                {
                    // Find suggested thumbnail pos
                    Regex frameNoRe = new Regex(".*\\[([0-9\\.]+)\\-([0-9\\.]+)\\]( \\([0-9]+\\))?\\.", RegexOptions.IgnoreCase);
                    // Looks for a "[start-end]" range just before a dot in the path, optionally
                    // followed by " (n)". For example, "clip[12.5-20].mp4" gives start 12.5.
                    Match match = frameNoRe.Match(videoFilePath);
                    if (match.Success)
                    {
                        double start = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture.NumberFormat);
                        double end = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture.NumberFormat);
                        start += promoOffset;
                        // Only the range start is used, shifted by the promo offset. It is
                        // accepted only if it falls inside the video's duration; otherwise the
                        // default below applies.
                        if (start >= 0 && start < info.Duration.TotalSeconds)
                        {
                            thumbnailTimePosition = start;
                        }
                    }

                }
                catch { }
                // The default is 10% into the part after the promo. For example, a 60 s video with
                // a 10 s promo gives 10 + 50/10 = 15 s.
                if (thumbnailTimePosition < 0)
                    // If the time position is not specified get the one 10 percents into video duration
                    thumbnailTimePosition = promoOffset + (info.Duration.TotalSeconds - promoOffset) / 10;
            }

            thumbnailTimePosition = Math.Max(0, thumbnailTimePosition);
            // The position is clamped to lie between 0 and 0.1 s before the end, so a 20 s video
            // never seeks past 19.9 s.
            thumbnailTimePosition = Math.Min(info.Duration.TotalSeconds - 0.1, thumbnailTimePosition);

            string log = Converter.GetPreviewImage(thumbnailTimePosition, videoFilePath, previewImageFilePath);
            ThrowExceptionIfFileDoesNotExist(previewImageFilePath, "The getting of preview image is failed.", log);
        }

        /// <summary>
        /// Treats a missing output file or a zero-length one as a failed ffmpeg run. The exception
        /// carries the converter log and, when given, the command arguments for diagnosis.
        /// </summary>
        public static void ThrowExceptionIfFileDoesNotExist(string filePath, string message, string log, string arguments = null)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (!fileInfo.Exists)
            {
                throw new VideoConverterException(message, log, arguments);
            }

            // An empty output is deleted first, on a best-effort basis, so that it cannot later
            // pass for a result. The exception is thrown either way.
            if (fileInfo.Length == 0)
            {
                try
                {
                    File.Delete(filePath);
                }
                catch { }

                throw new VideoConverterException(message, log, arguments);
            }
        }
        /// <summary>
        /// Checks the name without its last extension, so "tour.360.mp4" matches. The comparison is
        /// case-sensitive.
        /// </summary>
        public static bool Is360Degree2DFile(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName).EndsWith(".360");
        }
        /// <summary>
        /// Lowercased before comparing, so "tour.3603D.mp4" and "tour.3603d.mp4" both match.
        /// </summary>
        public static bool Is360Degree3DFile(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName).ToLower()
                .EndsWith(".3603d");
        }
        public static bool Is360DegreeFile(string fileName)
        {
            return Is360Degree2DFile(fileName) ||  Is360Degree3DFile(fileName);
        }
    }

    /// <summary>
    /// Edits an MP4 in place by parsing just enough of the box tree: it reads 8-byte headers, walks
    /// siblings by their sizes and descends only into known container boxes.
    /// </summary>
    public class Mp4360MetadataHelper
    {
        /// <summary>
        /// Holds an MP4 box header: Size is the 32-bit big-endian length including the header, and
        /// Position is the stream offset of the header's first byte.
        /// </summary>
        public class Mp4Atom
        {
            public int Size { get; set; }

            public string Name { get; set; }

            public long Position { get; set; }
        }

        /// <summary>
        /// Finds the top-level 'moov' box and, inside it, the first 'trak' whose handler is 'vide'.
        /// It then writes a copy with a uuid box holding the spherical XML appended at the end of
        /// that trak. The enclosing moov and trak sizes are enlarged by the same amount, and chunk
        /// offsets behind the old moov end are moved. If no moov or no video trak is found, or
        /// anything throws, the original file is left as it is.
        /// </summary>
        public static void AddVr360MetadataToMp4Video(string videoFilename, bool is3D)
        {
            // {0} is filled with the stereo mode: "top-bottom" for 3D input and "mono" otherwise.
            const string metadataXML =
                "<rdf:SphericalVideo xmlns:GSpherical='http://ns.google.com/videos/1.0/spherical/'\r\n" +
                "  xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'>\r\n" +
                "  <GSpherical:Spherical>true</GSpherical:Spherical>\r\n" +
                "  <GSpherical:Stitched>true</GSpherical:Stitched>\r\n" +
                "  <GSpherical:StitchingSoftware>Photo Both Upload</GSpherical:StitchingSoftware>\r\n" +
                "  <GSpherical:ProjectionType>equirectangular</GSpherical:ProjectionType>\r\n" +
                "  <GSpherical:StereoMode>{0}</GSpherical:StereoMode>\r\n" +
                "</rdf:SphericalVideo>";

            FileStream sourceStream = null;
            FileStream destStream = null;
            // Tick count suffix gives a temporary file next to the original, which is later moved
            // over it.
            string tempFilename = videoFilename + DateTime.Now.Ticks + ".mp4";
            try
            {
                sourceStream = new FileStream(videoFilename, FileMode.Open, FileAccess.Read);
                // Find 'moov'
                Mp4Atom moovAtom = null;
                // Walks the top-level boxes from the start of the file until 'moov' appears or a
                // header can no longer be read.
                while (true)
                {
                    Mp4Atom atom = LoadAtom(sourceStream);
                    if (atom == null)
                        break;

                    if (atom.Name == "moov")
                    {
                        moovAtom = atom;
                        break;
                    }

                    // Jumps to the next sibling using the declared size, since the header read
                    // alone leaves the stream just 8 bytes in.
                    sourceStream.Seek(atom.Position + atom.Size, SeekOrigin.Begin);
                }

                if (moovAtom != null)
                {
                    // Search for a video track in the 'moov' child atoms
                    // Skip the 8 bytes of the atom header
                    sourceStream.Seek((moovAtom.Position + 8), SeekOrigin.Begin);
                    // The end of moov bounds the child scan, so later top-level boxes are not
                    // mistaken for tracks.
                    long end = moovAtom.Position + moovAtom.Size;
                    Mp4Atom trakAtom = null;

                    while (true)
                    {
                        Mp4Atom atom = LoadAtom(sourceStream);
                        if (atom == null) break;

                        if (atom.Name == "trak" && IsTrakVideo(sourceStream, atom))
                        {
                            trakAtom = atom;
                            break;
                        }

                        // Stops once a child reaches the end of moov, so the scan never reads the
                        // next top-level box as a moov child.
                        if ((atom.Position + atom.Size) >= end) break;

                        sourceStream.Seek(atom.Position + atom.Size, SeekOrigin.Begin);
                    }

                    // If there is a video track, then we found it
                    if (trakAtom != null)
                    {
                        // Define the 360 XML atom we want to inject
                        byte[] uuid = new byte[] { 0xFF, 0xCC, 0x82, 0x63, 0xF8, 0x55, 0x4A, 0x93, 0x88, 0x14, 0x58, 0x7A, 0x02, 0x52, 0x1F, 0xDD };

                        // Encoded as UTF-8; the XML itself is plain ASCII apart from the inserted
                        // mode word.
                        byte[] metadataBytes = Encoding.UTF8.GetBytes(string.Format(metadataXML, is3D ? "top-bottom" : "mono"));
                        int metadataLength = metadataBytes.Length;
                        // A trailing zero byte, if present, is left out of the written box.
                        if(metadataBytes[metadataBytes.Length-1] == 0)
                            metadataLength = metadataBytes.Length -1;

                        // For example, a 500-byte XML gives 8 + 16 + 500 = 524, which is added to
                        // both the moov and trak sizes.
                        int atomLength = 4 + 4 + 16 + metadataLength; // atom size int32, 'uuid' string, uuid data, xml data (metadataLength could be less after removing null byte)
                        
                        // Create the additional atom pieces (header, uuid, xml)
                        destStream = new FileStream(tempFilename, FileMode.Create, FileAccess.ReadWrite);

                        // Copy everything before the 'moov' atom
                        CopyData(sourceStream, destStream, 0, moovAtom.Position);

                        // Copy 'moov' header (type + length) and its atoms (before 'trak'), but set the new length as well
                        WriteInt32(destStream, (moovAtom.Size + atomLength));
                        // Starting at Position+4 skips only the old size field. The copy therefore
                        // includes the 'moov' type name and every child before the video trak.
                        CopyData(sourceStream, destStream, (moovAtom.Position + 4), trakAtom.Position);

                        // Copy 'trak' header (type + length) and its atoms, but set the new length as well
                        WriteInt32(destStream, (trakAtom.Size + atomLength));
                        // The whole trak body after its size field is copied unchanged. The new
                        // box is then written directly after it, so it ends up as the trak's last
                        // child.
                        CopyData(sourceStream, destStream, (trakAtom.Position + 4), (trakAtom.Position + trakAtom.Size));

                        // Write the additional atom data
                        WriteInt32(destStream, atomLength);
                        // A uuid box consists of its size, the type "uuid", a 16-byte identifier
                        // and then the payload.
                        destStream.Write(Encoding.ASCII.GetBytes("uuid"), 0, 4);
                        destStream.Write(uuid, 0, uuid.Length);
                        destStream.Write(metadataBytes, 0, metadataLength);

                        // Copy everything after 'trak'
                        CopyData(sourceStream, destStream, (trakAtom.Position + trakAtom.Size), sourceStream.Length);

                        // Media data after 'moov' (as in fast-start files) moved by the new atom: so do its chunk offsets
                        ShiftChunkOffsets(destStream, moovAtom.Position, moovAtom.Position + moovAtom.Size + atomLength, moovAtom.Position + moovAtom.Size, atomLength);

                        // Both streams are closed before the delete and move, because open handles
                        // would block replacing the file.
                        destStream.Close();

                        sourceStream.Close();

                        // Set to null so that the finally block does not close them a second time.
                        destStream = null;
                        sourceStream = null;

                        // The original is deleted only after the full copy is written. An
                        // exception during the copy leaves the original file in place.
                        File.Delete(videoFilename);
                        File.Move(tempFilename, videoFilename);
                    }
                }
            }
            catch (Exception)
            {
                // No log is in place - just ignore the data and return
            }
            finally
            {
                // Runs on every exit path, including the early ones with no moov or no video trak.
                if (sourceStream != null)
                    sourceStream.Close();

                if (destStream != null)
                    destStream.Close();

            }
        }

        /// <summary>
        /// Reads an 8-byte header at the current position and leaves the stream just past it, at
        /// the box's first child or payload byte. A short read at end of stream returns null, which
        /// ends every scanning loop.
        /// </summary>
        private static Mp4Atom LoadAtom(Stream stream)
        {
            long position = stream.Position;

            // Read the atom size
            byte[] data = new byte[4];
            // Big-endian size: for example, bytes 00 00 00 18 give 24.
            if (stream.Read(data, 0, 4) != 4)
            {
                return null;
            }

            // Big endian - high byte first
            int size = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];

            // Read the atom name
            if (stream.Read(data, 0, 4) != 4)
            {
                return null;
            }

            // The four type bytes are read as ASCII, so names compare directly with strings such
            // as "moov".
            string name = Encoding.ASCII.GetString(data, 0, 4);

            return new Mp4Atom
                {
                    Position = position,
                    Name = name,
                    Size = size
                };
        }

        /// <summary>
        /// Decides whether a trak holds video by reading the handler type in its mdia/hdlr box. Any
        /// box missing along that path yields false.
        /// </summary>
        private static bool IsTrakVideo(Stream stream, Mp4Atom trakAtom)
        {
            // Skip the 8 bytes of the atom header
            stream.Seek((trakAtom.Position + 8), SeekOrigin.Begin);

            // Locate the 'mdia' atom
            Mp4Atom mdiaAtom = null;

            while (true)
            {
                Mp4Atom atom = LoadAtom(stream);
                if (atom == null) break;

                if (atom.Name == "mdia")
                {
                    mdiaAtom = atom;
                    break;
                }

                // Skips non-mdia children of the trak by their declared sizes.
                stream.Seek(atom.Position + atom.Size, SeekOrigin.Begin);
            }


            // If we found the 'mdia' atom, then search inside it for the 'hdlr' atom
            if (mdiaAtom != null)
            {
                Mp4Atom hdlrAtom = null;

                // LoadAtom left the stream just past the mdia header, so this loop scans mdia's
                // own children.
                while (true)
                {
                    Mp4Atom atom = LoadAtom(stream);
                    if (atom == null) break;

                    if (atom.Name == "hdlr")
                    {
                        hdlrAtom = atom;
                        break;
                    }

                    stream.Seek(atom.Position + atom.Size, SeekOrigin.Begin);
                }

                if (hdlrAtom != null)
                {
                    // Skip the 8 bytes of the atom header, then skip the 8 bytes in the 'hdlr' atom data
                    stream.Seek((hdlrAtom.Position + 8 + 8), SeekOrigin.Begin);

                    // Read the handler type
                    byte[] data = new byte[4];
                    // In an hdlr box, version/flags and a 4-byte pre-defined field come before the
                    // 4-character handler type; "vide" marks a video track.
                    stream.Read(data, 0, 4);

                    if (Encoding.ASCII.GetString(data, 0, 4) == "vide")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Recursively walks boxes in [position, end) and adds shift to every stco/co64 entry at or
        /// beyond movedFrom. Media stored before moov keeps its offsets, while media after moov
        /// moved by the inserted box's length. It works on the already-written output stream and
        /// overwrites entries in place.
        /// </summary>
        private static void ShiftChunkOffsets(Stream stream, long position, long end, long movedFrom, int shift)
        {
            while (position < end)
            {
                stream.Seek(position, SeekOrigin.Begin);
                Mp4Atom atom = LoadAtom(stream);
                // A size below 8 would not advance the position, so the walk stops there.
                if (atom == null || atom.Size < 8) break;

                // Only these container boxes lead down to the sample tables; all other boxes are
                // skipped whole.
                if (atom.Name == "moov" || atom.Name == "trak" || atom.Name == "mdia" || atom.Name == "minf" || atom.Name == "stbl")
                {
                    ShiftChunkOffsets(stream, atom.Position + 8, atom.Position + atom.Size, movedFrom, shift);
                }
                else if (atom.Name == "stco" || atom.Name == "co64")
                {
                    // Skip version and flags, read the entry count, then each 32 or 64 bit offset (big endian)
                    byte[] data = new byte[atom.Name == "stco" ? 4 : 8];
                    // Skips the 8-byte header and 4 bytes of version/flags to reach the 32-bit
                    // entry count.
                    stream.Seek(atom.Position + 12, SeekOrigin.Begin);
                    stream.Read(data, 0, 4);
                    // The count always takes the first 4 bytes of the buffer; the buffer is 4
                    // bytes for stco entries and 8 for co64 entries.
                    long count = ((long)data[0] << 24) | ((long)data[1] << 16) | ((long)data[2] << 8) | data[3];
                    for (long i = 0; i < count; i++)
                    {
                        stream.Read(data, 0, data.Length);
                        long offset = 0;
                        foreach (byte b in data) offset = (offset << 8) | b;
                        // For example, with the old moov ending at 1032 and a 524-byte insert, an
                        // offset of 2000 becomes 2524 while 40 stays 40.
                        if (offset < movedFrom) continue;

                        offset += shift;
                        // Writes the shifted value back big-endian over the entry just read, then
                        // steps back so that the next read continues at the following entry.
                        for (int b = data.Length - 1; b >= 0; b--, offset >>= 8) data[b] = (byte)offset;
                        stream.Seek(-data.Length, SeekOrigin.Current);
                        stream.Write(data, 0, data.Length);
                    }
                }

                // Moves on to the next sibling by declared size, whether or not this box was
                // examined.
                position = atom.Position + atom.Size;
            }
        }

        /// <summary>
        /// Writes the value as 4 big-endian bytes, matching the box size fields read by LoadAtom.
        /// </summary>
        private static void WriteInt32(Stream stream, int i)
        {
            byte[] value = new byte[4];
            // The cast to long keeps the 0xFF000000 mask in a wide type, so the top byte comes out
            // correctly for negative values too.
            value[0] = (byte)((((long)i) & 0xFF000000) >> 24);
            value[1] = (byte)((i & 0x00FF0000) >> 16);
            value[2] = (byte)((i & 0x0000FF00) >> 8);
            value[3] = (byte)(i & 0x000000FF);

            stream.Write(value, 0, 4);
        }

        /// <summary>
        /// Copies bytes [startPosition, endPosition) from the source to the current position of the
        /// destination in 1 KB pieces. A zero-length range writes nothing.
        /// </summary>
        private static void CopyData(Stream sourceStream, Stream destStream, long startPosition, long endPosition)
        {
            long size = (endPosition - startPosition);
            sourceStream.Seek(startPosition, SeekOrigin.Begin);

            // Copy data in chunks
            byte[] tempData = new byte[1024];
            long remaining = size;

            do
            {
                // The last piece is shorter; for example, 2500 bytes are copied as 1024, 1024 and
                // 452.
                int todo = (int)Math.Min(tempData.Length, remaining);

                if (sourceStream.Read(tempData, 0, todo) == todo)
                {
                    destStream.Write(tempData, 0, todo);
                    remaining -= todo;
                }
                else
                {
                    // A short read means the source ended before the range did.
                    // AddVr360MetadataToMp4Video catches this, which abandons the rewrite.
                    throw new Exception(string.Format("End of stream. Start: {0}, Remaining: {1}", startPosition, remaining));
                }
            }
            while (remaining != 0);
        }

    }
}
