/*
 * Builds and caches files derived from event media: scaled JPEG thumbnails, overlay-stamped
 * copies, print variants, preview frames of videos, re-encoded videos and panorama images.
 * GetImageFilename is the central path. It derives a cache name through GetThumbPath from the
 * source name, event id, last-write ticks and resolution, and returns that name at once if the
 * file exists. Otherwise it renders the file through AddOverlay and ResizeImage. The GetImage,
 * GetSourceData and Get360Full3DImage readers only load whatever file those name builders return,
 * and they turn any failure into ImageDoesNotExistsException. Cache files live in a thumbs folder
 * beside the source, while staged overlays and intermediates go to the system temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExifLibrary;
using VideoProcessing;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

namespace ImageProcessing
{
	/// <summary>
	/// All members are static and no instance state exists. Callers share work through the cache
	/// files on disk, whose names GetThumbPath derives.
	/// </summary>
	public class ImageUtils
	{
		/// <summary>
		/// Upper bound for the cached video frame in GetImageFilename. Larger frames are scaled to
		/// fit inside it with their aspect ratio kept, and smaller ones are left as they are.
		/// </summary>
		public static readonly Size iPadVideoFileSize = new Size(1920, 1920);
		public static readonly Size iPadAnimGifFileSize = new Size(1024, 768);
		public static readonly IEnumerable<string> ImageExts = new[] {
            ".jpg", ".jpeg", ".png", ".gif"
        };
		/// <summary>
		/// IsVideoFile compares these against the lower-cased Path.GetExtension result, so each
		/// entry must be lower case and include the leading dot.
		/// </summary>
		public static readonly IEnumerable<string> VideoExts = new[] {
            ".mp4", ".avi", ".mov", ".mpeg", ".mkv", ".mpg", ".flv", ".ogg", ".wmv"
        };
		/// <summary>
		/// Extension given to re-encoded videos and staged promo files. GetOriginalVideoFrameFile
		/// also strips it from the part before the frame tag.
		/// </summary>
		public static readonly string VideoFinalExt = ".mp4";
		/// <summary>
		/// JPEG quality handed to the Quality encoder parameter in ResizeImage. It is a long to
		/// suit EncoderParameter's constructor.
		/// </summary>
		public const long ImageQuality = 95L;
		/// <summary>
		/// GetOrigionalFile cuts a name at the first occurrence of this tag.
		/// </summary>
		public static readonly string EffectedFilenameTag = "-lappe-";
		/// <summary>
		/// Appended to a source path to find its print variant, and to a cache path to keep print
		/// renders apart from screen renders.
		/// </summary>
		public static readonly string PrintExt = ".print";
		public const string Thumbs_folder = "thumbs";
		public const string Effected_folder = "effected";
		public const string EffectedIncoming_folder = "incoming";
		/// <summary>
		/// GetImageFilename drops the portrait and landscape overlays for source names whose part
		/// before the extension contains this tag.
		/// </summary>
		public static readonly string EditedFilenameTag = "-ppuedit-";
		/// <summary>
		/// Separates the video name from the frame time in frame file names, e.g.
		/// "clip.mp4-ppuvideoframe-12.jpg".
		/// </summary>
		public static readonly string VideoFrameFilenameTag = "-ppuvideoframe-";
		/// <summary>
		/// Separates the GIF name from the frame number, in the same way as the video frame tag.
		/// </summary>
		public static readonly string GifFrameFilenameTag = "-ppugifframe-";
		public static readonly string ProcessingExt = ".processing";
		/// <summary>
		/// IsVideoFile counts this extension as a video.
		/// </summary>
		public static readonly string VideoGifExt = ".video";

		/// <summary>
		/// The MemoryStream is not disposed here because GDI+ needs the stream to stay readable for
		/// as long as the returned Image is in use.
		/// </summary>
		public static Image ImageFromByte(byte[] byteArrayIn)
		{
			return Image.FromStream(new MemoryStream(byteArrayIn));
		}

		public static byte[] ImageToByteArray(Image image)
		{
			using (var ms = new MemoryStream())
			{
				// RawFormat keeps the format the image was decoded from, so a decoded JPEG comes
				// back as JPEG bytes.
				image.Save(ms, image.RawFormat);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Scales orig to fit inside dst with its aspect ratio kept, by dividing both sides by the
		/// larger of the width and height ratios. It enlarges as well as shrinks. Example:
		/// 3000x4000 into 1800x1600 gives ratios 1.667 and 2.5, so both sides are divided by 2.5,
		/// giving 1200x1600. 800x600 into 1800x1600 is divided by 0.444, giving 1800x1350.
		/// </summary>
		public static System.Drawing.Size Resize(Size orig, Size dst)
		{
			var wR = (double)orig.Width / dst.Width;
			var hR = (double)orig.Height / dst.Height;

			// image too wide?
			var dR = wR > hR ? wR : hR;

			// Rounding instead of truncating keeps the constrained side at the target even when
			// floating-point division lands just below it, e.g. 215.9999 becomes 216.
			var newW = (int)Math.Round(orig.Width / dR);
			var newH = (int)Math.Round(orig.Height / dR);

			return new Size(newW, newH);
		}

		/// <summary>
		/// Draws original stretched onto a new bitmap of exactly width by height, so callers pass a
		/// size from Resize to keep the aspect ratio. The returned stream is not disposed and its
		/// position is at the end. Callers use ToArray, which ignores the position, and they own
		/// the stream.
		/// </summary>
		public static MemoryStream ResizeImage(Image original, int width, int height, PixelFormat pixelFormat, ImageFormat format)
		{
			using (var bmp = new Bitmap(width, height, pixelFormat))
			using (var gfx = Graphics.FromImage(bmp))
			{
				gfx.SmoothingMode = SmoothingMode.AntiAlias;
				gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
				gfx.CompositingQuality = CompositingQuality.HighQuality;
				gfx.Clear(Color.Transparent);
				gfx.DrawImage(original, new Rectangle(new Point(0, 0), new Size(width, height)));

				var ms = new MemoryStream();
				// Only JPEG gets an explicit encoder carrying ImageQuality. Other formats are
				// saved with the GDI+ defaults.
				if (format == ImageFormat.Jpeg)
				{
					var jpgEncoder = GetEncoder(format);
					var myEncoder = System.Drawing.Imaging.Encoder.Quality;
					var myEncoderParameters = new EncoderParameters(1);
					var myEncoderParameter = new EncoderParameter(myEncoder, ImageQuality);

					myEncoderParameters.Param[0] = myEncoderParameter;
					bmp.Save(ms, jpgEncoder, myEncoderParameters);
				}
				else
					bmp.Save(ms, format);

				return ms;
			}
		}

		/// <summary>
		/// These are bounding boxes passed to Resize, so real thumbnails fit inside them rather
		/// than matching them exactly. Any other value, including an integer cast to the enum,
		/// throws.
		/// </summary>
		public static Size GetSizeForResolution(ImageResolution res)
		{
			switch (res)
			{
				case ImageResolution.SmallThumb: return new Size(216, 162);
				case ImageResolution.MediumThumb: return new Size(240, 180);
				case ImageResolution.FullSizeThumb: return new Size(788, 699);
				case ImageResolution.LargeSizeThumb: return new Size(1800, 1600);
				default: throw new ArgumentOutOfRangeException("res");
			}
		}

		/// <summary>
		/// Empties the thumbs folder beside path and the one under its effected folder, deleting
		/// files and subfolders but keeping the two thumbs folders. Each failed delete, for example
		/// a file held open, is swallowed so the remaining items are still removed.
		/// </summary>
		public static void DeleteAllThumbnails(string path)
		{
			// A lock statement serialises concurrent calls within this process only.
			lock (lockDeleteAllThumbnails)
			{
				string normalThumbsPath = Path.Combine(path, Thumbs_folder);
				if (Directory.Exists(normalThumbsPath))
				{
					var normalThumbFiles = Directory.GetFiles(normalThumbsPath);
					foreach (var normalThumbFile in normalThumbFiles)
					{
						try { File.Delete(normalThumbFile); }
						catch { }
					}
					var normalThumbDirs = Directory.GetDirectories(normalThumbsPath);
					foreach (var normalThumbDir in normalThumbDirs)
					{
						try { Directory.Delete(normalThumbDir, true); }
						catch { }
					}
				}

				// GetEffectedPath treats path as a folder, so this resolves to
				// path\effected\thumbs.
				string effectedThumbsPath = Path.Combine(GetEffectedPath(path), Thumbs_folder);
				if (Directory.Exists(effectedThumbsPath))
				{
					var effectedThumbFiles = Directory.GetFiles(effectedThumbsPath);
					foreach (var effectedThumbFile in effectedThumbFiles)
					{
						try { File.Delete(effectedThumbFile); }
						catch { }
					}
					var effectedThumbDirs = Directory.GetDirectories(effectedThumbsPath);
					foreach (var effectedThumbDir in effectedThumbDirs)
					{
						try { Directory.Delete(effectedThumbDir, true); }
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Deletes top-level files in the thumbs folder whose names contain the id. Guid.ToString()
		/// gives the hyphenated lower-case form, so this matches only cache names built from that
		/// same text. Subfolders are not touched, and delete errors are swallowed.
		/// </summary>
		public static void DeleteThumnailsForEvent(string imageFolderAbsPath, Guid eventId)
		{
			if (Directory.Exists(Path.Combine(imageFolderAbsPath, Thumbs_folder)))
			{
				string thumbsPath = Path.Combine(imageFolderAbsPath, Thumbs_folder);
				if (Directory.Exists(thumbsPath))
				{

					var thumbFiles = Directory.GetFiles(thumbsPath, "*" + eventId.ToString() + "*");
					foreach (var thumbFile in thumbFiles)
					{
						try { File.Delete(thumbFile); }
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Reads the source timestamp once so that both GetThumbPath calls use the same value. Like
		/// GetThumbPath, this also makes sure the thumbs folder exists.
		/// </summary>
		public static string GetVideoThumbPath(string sourceImageAbsPath, string eventId, ImageResolution? resolution)
		{
			string fileTimeStamp = GetFileTimeStamp(sourceImageAbsPath);
			GetThumbPath(sourceImageAbsPath, eventId, null, fileTimeStamp, false);
			return GetThumbPath(sourceImageAbsPath, eventId, resolution, fileTimeStamp, false);
		}

		/// <summary>
		/// Builds the cache path "{name}_{eventId}_{ticks}_{resolution}.jpg" in the thumbs folder
		/// next to the source, creating that folder if needed. A null resolution becomes
		/// LargeSizeThumb unless IgnoreNullResolution is set. In that case the resolution part is
		/// empty and the name ends in "_.jpg", which is the form GetImageFilename uses for video
		/// frames. The ticks come from the source's last write time, so editing the source produces
		/// a new name and the old cache file is no longer found.
		/// </summary>
		public static string GetThumbPath(string sourceImageAbsPath, string eventId, ImageResolution? resolution, string fileTimeStamp = null, bool IgnoreNullResolution = false)
		{
			if (!resolution.HasValue && !IgnoreNullResolution)
			{
				resolution = ImageResolution.LargeSizeThumb;
			}
			string sourceDir = Path.GetDirectoryName(sourceImageAbsPath);

			// A source that is already inside thumbs, such as a video frame thumb, keeps that
			// folder instead of getting a nested thumbs\thumbs.
			if (!sourceDir.EndsWith(Path.DirectorySeparatorChar + Thumbs_folder))
				sourceDir = Path.Combine(sourceDir, Thumbs_folder);
			if (!Directory.Exists(sourceDir))
				Directory.CreateDirectory(sourceDir);

			string filename = Path.GetFileName(sourceImageAbsPath);

			// Strips an earlier frame-thumb suffix so a thumb derived from a thumb is named after
			// the original. Example: with eventId "E", "clip.mp4_E_123456789012345678_.jpg"
			// becomes "clip.mp4", and the LargeSizeThumb path is then
			// "clip.mp4_E_{ticks}_LargeSizeThumb.jpg".
			var regex = new Regex("_" + eventId.ToString() + "_[0-9]{18,20}_.jpg");
			filename = regex.Replace(filename, "");

			// Only placeholder {1} is used, so ending is "_{eventId}_.jpg". A name that still ends
			// this way after the regex step has it removed.
			string ending = string.Format("_{1}_.jpg", filename, eventId, resolution);
			if (filename.EndsWith(ending))
				filename = filename.Substring(0, filename.Length - ending.Length);

			// The timestamp is read here only when the caller passed none. Callers that build
			// several names pass one value so that all the names agree.
			if (fileTimeStamp == null)
			{
				fileTimeStamp = GetFileTimeStamp(sourceImageAbsPath);
			}

			var thumbFile = string.Format("{0}_{1}_{2}_{3}.jpg", filename, eventId, fileTimeStamp, resolution);

			foreach (char c in System.IO.Path.GetInvalidFileNameChars())
			{
				thumbFile.Replace(c, '_');
			}

			// GIF sources get a .gif cache name, which is how GetImageFilename recognises them and
			// keeps their animation at large sizes.
			if (Path.GetExtension(sourceImageAbsPath).Equals(".gif", StringComparison.InvariantCultureIgnoreCase))
				thumbFile = Path.ChangeExtension(thumbFile, ".gif");

			return Path.Combine(sourceDir, thumbFile.ToString());
		}

		/// <summary>
		/// Path of the re-encoded MP4 for a video: "{name}_{eventId}_{ticks}.mp4" in the thumbs
		/// folder, with characters that are invalid in file names replaced by "_". Unlike
		/// GetThumbPath, it always appends thumbs to the source folder.
		/// </summary>
		public static string GetVideoThumbPath(string sourceVideoAbsPath, string eventId)
		{
			var sourceDir = Path.Combine(Path.GetDirectoryName(sourceVideoAbsPath), Thumbs_folder);
			if (!Directory.Exists(sourceDir))
				Directory.CreateDirectory(sourceDir);

			var filename = Path.GetFileName(sourceVideoAbsPath);

			string fileTimeStamp = GetFileTimeStamp(sourceVideoAbsPath);

			var sb = new StringBuilder(String.Format("{0}_{1}_{2}{3}", filename, eventId, fileTimeStamp, VideoFinalExt));

			foreach (char c in Path.GetInvalidFileNameChars())
			{
				sb.Replace(c, '_');
			}

			return Path.Combine(sourceDir, sb.ToString());
		}

		/// <summary>
		/// Despite the parameter name, this takes a folder and returns its effected subfolder.
		/// </summary>
		public static string GetEffectedPath(string sourceImageAbsPath)
		{
			return Path.Combine(sourceImageAbsPath, Effected_folder);
		}

		public static string GetEffectedIncomingPath(string sourceImageAbsPath)
		{
			return Path.Combine(Path.Combine(sourceImageAbsPath, Effected_folder), EffectedIncoming_folder);
		}

		/// <summary>
		/// Returns the text before the first EffectedFilenameTag. When the tag is absent, IndexOf
		/// gives -1 and Remove throws ArgumentOutOfRangeException.
		/// </summary>
		public static string GetOrigionalFile(string imageName)
		{
			return imageName.Remove(imageName.IndexOf(EffectedFilenameTag));
		}

		/// <summary>
		/// Re-encodes an in-memory image, scaled to fit the resolution box or kept at its own size
		/// when resolution is null. PNG is the default, and 32bpp ARGB keeps transparency. A JPEG
		/// request goes through the quality encoder in ResizeImage.
		/// </summary>
		public static byte[] GetImage(Image image, ImageResolution? resolution, ImageFormat imageFormat = null)
		{
			var workingSize = resolution != null ? Resize(image.Size, GetSizeForResolution(resolution.Value)) : image.Size;

			using (var ms = ResizeImage(image, workingSize.Width, workingSize.Height, PixelFormat.Format32bppArgb, imageFormat == null ? ImageFormat.Png : imageFormat))
			{
				return ms.ToArray();
			}
		}

		public static bool IsVideoFrameFile(string fileName)
		{
			return fileName.Contains(VideoFrameFilenameTag);
		}
		/// <summary>
		/// Returns the text before the frame tag without a trailing .mp4, so
		/// "clip.mp4-ppuvideoframe-12.jpg" gives "clip". Names without the tag come back unchanged.
		/// </summary>
		public static string GetOriginalVideoFrameFile(string fileName)
		{
			if (fileName.Contains(VideoFrameFilenameTag))
			{
				fileName = fileName.Substring(0, fileName.IndexOf(VideoFrameFilenameTag));
				if (fileName.EndsWith(VideoFinalExt))
					fileName = fileName.Substring(0, fileName.Length - VideoFinalExt.Length);
			}
			return fileName;
		}
		/// <summary>
		/// Parses the text after the tag, up to its first dot, using invariant culture, so
		/// "clip.mp4-ppuvideoframe-12.jpg" gives 12. Names without the tag give 0, and a
		/// non-numeric remainder throws FormatException.
		/// </summary>
		public static double GetVideoFrameTime(string fileName)
		{
			double frameTime = 0.0;
			if (fileName.Contains(VideoFrameFilenameTag))
			{
				string timeString = fileName.Substring(fileName.IndexOf(VideoFrameFilenameTag) + VideoFrameFilenameTag.Length);
				if (timeString.Contains("."))
				{
					timeString = timeString.Substring(0, timeString.IndexOf("."));
				}
				frameTime = double.Parse(timeString, CultureInfo.InvariantCulture.NumberFormat);
			}
			return frameTime;
		}

		/// <summary>
		/// This is a case-insensitive extension check only. Names ending in ".video" also count as
		/// video.
		/// </summary>
		public static bool IsVideoFile(string fileName)
		{
			var AllVideoExts = new List<string>();
			AllVideoExts.AddRange(VideoExts);
			AllVideoExts.Add(VideoGifExt);
			var fileExt = Path.GetExtension(fileName).ToLower();
			return AllVideoExts.Contains(fileExt);
		}

		/// <summary>
		/// True for a .gif extension in any letter case. The frame count is not checked.
		/// </summary>
		public static bool IsAnimGifFile(string fileName)
		{
			return Path.GetExtension(fileName).ToLower() == ".gif";
		}

		public static bool IsGifFrameFile(string fileName)
		{
			return fileName.Contains(GifFrameFilenameTag);
		}
		/// <summary>
		/// Returns the text before the GIF frame tag. Unlike the video variant, no extension is
		/// stripped.
		/// </summary>
		public static string GetOriginalGifFrameFile(string fileName)
		{
			if (fileName.Contains(GifFrameFilenameTag))
			{
				fileName = fileName.Substring(0, fileName.IndexOf(GifFrameFilenameTag));
			}
			return fileName;
		}
		/// <summary>
		/// Same parsing as GetVideoFrameTime but as an integer, so "anim.gif-ppugifframe-3.png"
		/// gives 3. A missing tag gives 0, and non-digits throw.
		/// </summary>
		public static int GetGifFrameNumber(string fileName)
		{
			int frameNumber = 0;
			if (fileName.Contains(GifFrameFilenameTag))
			{
				string timeString = fileName.Substring(fileName.IndexOf(GifFrameFilenameTag) + GifFrameFilenameTag.Length);
				if (timeString.Contains("."))
				{
					timeString = timeString.Substring(0, timeString.IndexOf("."));
				}
				frameNumber = int.Parse(timeString, CultureInfo.InvariantCulture.NumberFormat);
			}
			return frameNumber;
		}


		/// <summary>
		/// Re-encodes a video once per event and source version, into the path from
		/// GetVideoThumbPath. An existing file at that path counts as done. Overlay and promo bytes
		/// are staged in temp files named by event id, and these are rewritten only when missing or
		/// of a different length.
		/// </summary>
		public static void GetReEncodedVideo(string sourceImageAbsPath, string eventId, byte[] Overlay = null, byte[] promoVideo = null)
		{
			string destinationReencodedVideoPath = GetVideoThumbPath(sourceImageAbsPath, eventId);

			if (File.Exists(destinationReencodedVideoPath))
				return;

			string overlayAbsPath = null;

			if (Overlay != null)
			{
				overlayAbsPath = Path.Combine(Path.GetTempPath(), string.Format("Overlay_{0}.png", eventId));

				var overlayFile = new FileInfo(overlayAbsPath);
				if (!overlayFile.Exists || overlayFile.Length != Overlay.Length)
				{
					// File.Delete does not throw when the file is absent, so this also works on
					// first use.
					File.Delete(overlayFile.FullName);
					File.WriteAllBytes(overlayAbsPath, Overlay);
				}
			}

			string promoVideoAbsPath = GetPromoVideoAbsPath(eventId, promoVideo);

			// Conversion writes to a .tmp name and the file is moved into place afterwards. The
			// final name therefore appears only once the file is complete, and
			// GetSourceDataFilename polls for that name.
			string tmpReencodedVideoPath = destinationReencodedVideoPath + ".tmp";

			VideoUtils.ConvertVideoFile(sourceImageAbsPath, overlayAbsPath, promoVideoAbsPath,
				tmpReencodedVideoPath);

			// File.Move throws if the destination exists, so a file that appeared during
			// conversion is removed first.
			if (File.Exists(destinationReencodedVideoPath))
				File.Delete(destinationReencodedVideoPath);

			File.Move(tmpReencodedVideoPath, destinationReencodedVideoPath);
		}

		public static bool IsProcessingPreviewFile(string fileName)
		{
			return Path.GetExtension(fileName).ToLower() == ProcessingExt;
		}

		/// <summary>
		/// Loads the bytes of the file that GetSourceDataFilename picks, which for videos can block
		/// for up to ten minutes. Any read failure, including a missing file, becomes
		/// ImageDoesNotExistsException carrying both paths.
		/// </summary>
		public static byte[] GetSourceData(string sourceImageAbsPath, string eventId, byte[] portraitOverlay, byte[] landscapeOverlay,
			byte[] portraitOverlayTestMode = null, byte[] landscapeOverlayTestMode = null, byte[] videoOverlay = null, byte[] promoVideo = null, byte[] gifOverlay = null)
		{
			// Work out destination filename for whilelist cache
			string destFilename = GetSourceDataFilename(sourceImageAbsPath, eventId, portraitOverlay, landscapeOverlay,
				portraitOverlayTestMode, landscapeOverlayTestMode, videoOverlay, promoVideo, gifOverlay);

			try
			{
				var imageSourceFileBytes = File.ReadAllBytes(destFilename);
				return imageSourceFileBytes;
			}
			catch (Exception ex)
			{
				throw new ImageDoesNotExistsException("Image Filename:" + sourceImageAbsPath + " / Thumb Filename:" + destFilename, ex);
			}
		}

		/// <summary>
		/// For a video, waits for the re-encoded MP4 at the GetVideoThumbPath location, checking
		/// once a second and throwing after ten minutes; any non-empty file counts as ready. For
		/// other sources it returns GetImageFilename with a null resolution. That request is
		/// rendered at full size but named as LargeSizeThumb, so it shares that cache name.
		/// </summary>
		public static string GetSourceDataFilename(string sourceImageAbsPath, string eventId, byte[] portraitOverlay, byte[] landscapeOverlay,
				byte[] portraitOverlayTestMode = null, byte[] landscapeOverlayTestMode = null, byte[] videoOverlay = null, byte[] promoVideo = null, byte[] gifOverlay = null)
		{

			// if full size video then return fall back to the last reencoded thumbnail
			if (IsVideoFile(sourceImageAbsPath))
			{
				var promoThumbnail = GetVideoThumbPath(sourceImageAbsPath, eventId);

				DateTime startTime = DateTime.Now;

				while (true)
				{
					try
					{
						// Exceptions while probing the file are ignored and polling continues.
						FileInfo fileInfo = new FileInfo(promoThumbnail);
						if (fileInfo.Exists && fileInfo.Length > 0)
						{
							return promoThumbnail;
						}
					}
					catch { }


					var span = DateTime.Now - startTime;

					if (span.TotalMinutes > 10)
						throw new Exception("Video conversion timeout: " + sourceImageAbsPath);

					Thread.Sleep(1000);//Wait before trying again
				}
			}

			return GetImageFilename(sourceImageAbsPath, eventId, portraitOverlay, landscapeOverlay, null, portraitOverlayTestMode, landscapeOverlayTestMode
							, null, null, false, null, gifOverlay);
		}

		/// <summary>
		/// Stages promo bytes as "promoVideo_{eventId}.mp4" in the temp folder, reusing an existing
		/// file of the same length. Returns null when no promo is given.
		/// </summary>
		private static string GetPromoVideoAbsPath(string eventId, byte[] promoVideo)
		{
			string promoVideoAbsPath = null;

			if (promoVideo != null)
			{
				promoVideoAbsPath = Path.Combine(Path.GetTempPath(), string.Format("promoVideo_{0}{1}", eventId, VideoFinalExt));

				var promoVideoFile = new FileInfo(promoVideoAbsPath);

				if (!promoVideoFile.Exists || promoVideoFile.Length != promoVideo.Length)
				{
					File.Delete(promoVideoFile.FullName);
					File.WriteAllBytes(promoVideoAbsPath, promoVideo);
				}
			}
			return promoVideoAbsPath;
		}

		/// <summary>
		/// Returns the bytes of the cache file that GetImageFilename names, generating the file
		/// first when absent. Read failures are wrapped the same way as in GetSourceData.
		/// </summary>
		public static byte[] GetImage(string sourceImageAbsPath, string eventId, byte[] portraitOverlay, byte[] landscapeOverlay,
			ImageResolution? resolution, byte[] portraitOverlayTestMode = null, byte[] landscapeOverlayTestMode = null, byte[] videoOverlay = null, byte[] promoVideo = null, bool isPrintImage = false, Size? customImageSize = null, byte[] gifOverlay = null)
		{
			// Work out destination filename for whilelist cache
			string destFilename = GetImageFilename(sourceImageAbsPath, eventId, portraitOverlay, landscapeOverlay, resolution, portraitOverlayTestMode,
			  landscapeOverlayTestMode, videoOverlay, promoVideo, isPrintImage, customImageSize, gifOverlay);

			try
			{
				var imageFileBytes = File.ReadAllBytes(destFilename);
				return imageFileBytes;
			}
			catch (Exception ex)
			{
				throw new ImageDoesNotExistsException("Image Filename:" + sourceImageAbsPath + " / Thumb Filename:" + destFilename, ex);
			}
		}


		/// <summary>
		/// Returns the path of a cached render, creating it when absent. A video is first reduced
		/// to a cached preview frame. GIFs at null, FullSizeThumb or LargeSizeThumb resolution keep
		/// their animation, and 360 panoramas have their own branch. Everything else is rotated
		/// according to EXIF, overlaid and scaled to JPEG. On a cache hit with isOriginalSize set,
		/// the source path (the frame path for videos) is returned instead of the render.
		/// </summary>
		public static string GetImageFilename(string sourceImageAbsPath, string eventId, byte[] portraitOverlay, byte[] landscapeOverlay,
			ImageResolution? resolution, byte[] portraitOverlayTestMode = null, byte[] landscapeOverlayTestMode = null, byte[] videoOverlay = null, byte[] promoVideo = null, bool isPrintImage = false, Size? customImageSize = null, byte[] gifOverlay = null, bool isOriginalSize = false)
		{

			string resultAbsFilename = "";
			string thumb = "";

			// Do not cache overlay on effected images - overlay is applied BEFORE effecting since overlay edits does not change the file
			if (Path.GetFileNameWithoutExtension(sourceImageAbsPath).Contains(ImageUtils.EditedFilenameTag))
			{
				portraitOverlay = null;
				landscapeOverlay = null;
			}

			if (!File.Exists(sourceImageAbsPath))
				throw new ImageDoesNotExistsException(sourceImageAbsPath);

			// Keeps the caller's path because sourceImageAbsPath is switched to the frame thumb
			// for videos, while the .print sibling is looked up from the original path.
			string srcImgFilename = sourceImageAbsPath;

			string fileTimeStamp = GetFileTimeStamp(sourceImageAbsPath);

			string destAbsFilename = "";

			//If video, the requested   video thumbnails are used...		
			if (IsVideoFile(sourceImageAbsPath))
			{
				// The frame thumb keeps the null resolution, so its name ends in "_.jpg", e.g.
				// "clip.mp4_E_{ticks}_.jpg". It is built once per source version and shared by all
				// resolutions.
				thumb = GetThumbPath(sourceImageAbsPath, eventId, null, fileTimeStamp, true);
				if (!File.Exists(thumb))
				{
					// Playback video frame at selected point creating preview image
					var intermediateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
					try
					{
						// The preview is first requested with -1 and, if that throws, again with
						// 0.
						VideoUtils.GetPreviewImage(sourceImageAbsPath, null, intermediateFile, -1, true);
					}
					catch
					{
						VideoUtils.GetPreviewImage(sourceImageAbsPath, null, intermediateFile, 0, true);
					}
					// Image.FromFile keeps the intermediate file locked until the image is
					// disposed, which is why the delete below comes after Dispose.
					var video_thumb = Image.FromFile(intermediateFile);

					// Frames of 360 videos get no overlay. For other videos, the overlay is
					// stretched over the whole frame.
					if (videoOverlay != null && !Is360DegreeFile(sourceImageAbsPath))
					{
						var tempOverlayFilenameAbsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
						File.WriteAllBytes(tempOverlayFilenameAbsPath, videoOverlay);
						using (var overlayImg = Image.FromFile(tempOverlayFilenameAbsPath))
						{
							// do the overlay
							using (Graphics g = Graphics.FromImage(video_thumb))
							{
								g.InterpolationMode = InterpolationMode.HighQualityBicubic;
								g.DrawImage(overlayImg, 0, 0, video_thumb.Width, video_thumb.Height);
							}
						}
						try { File.Delete(tempOverlayFilenameAbsPath); }
						catch { };
					}

					var videoFrameCacheImageSize = video_thumb.Size;
					// Frames larger than 1920 on either side are scaled to fit 1920x1920, e.g.
					// 3840x2160 becomes 1920x1080.
					if (video_thumb.Width > iPadVideoFileSize.Width || video_thumb.Height > iPadVideoFileSize.Height)
					{
						videoFrameCacheImageSize = Resize(video_thumb.Size, iPadVideoFileSize);
					}

					using (var ms = ResizeImage(video_thumb, videoFrameCacheImageSize.Width, videoFrameCacheImageSize.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg))
					{
						video_thumb.Dispose();

						try
						{
							File.Delete(intermediateFile);
						}
						catch { }

						File.WriteAllBytes(thumb, ms.ToArray());
					}
				}

				//Clear ouput buffer since the output result would never be a portrait or landscape image..
				portraitOverlay = null;
				// Test-mode overlays are not cleared here, so they are still drawn on the frame
				// below.
				landscapeOverlay = null;
				// From here on the frame thumb is the source. GetThumbPath's regex turns its name
				// back into the video's name, so the render becomes
				// "clip.mp4_E_{ticks}_{resolution}.jpg" beside the frame.
				sourceImageAbsPath = thumb;
				destAbsFilename = GetThumbPath(thumb, eventId, resolution, fileTimeStamp);
			}
			else
				destAbsFilename = GetThumbPath(sourceImageAbsPath, eventId, resolution, fileTimeStamp);

			// Print renders are cached under the screen name plus ".print", so they never collide
			// with the screen render.
			if (isPrintImage)
			{
				destAbsFilename = destAbsFilename + ImageUtils.PrintExt;
			}


			/* Image generation */

			if (File.Exists(destAbsFilename))
			{
				destAbsFilename = (isOriginalSize == true) ? sourceImageAbsPath : destAbsFilename;
				return destAbsFilename;
			}

			// The GIF path is chosen from the destination name. GetThumbPath keeps .gif only for
			// GIF sources, so video frames never take this branch.
			bool isAnimGifFile = new FileInfo(destAbsFilename).Extension.Equals(".gif", StringComparison.InvariantCultureIgnoreCase);

			if (isAnimGifFile)
			{
				//When the original size or large size image is need - amature original gif image shoud be returned without any processing.
				if (resolution == null || resolution == ImageResolution.FullSizeThumb || resolution == ImageResolution.LargeSizeThumb)
				{
					bool Isportrait = false;

					if (gifOverlay != null)
					{
						// A null resolution yields the LargeSizeThumb name here, so for a
						// LargeSizeThumb request this is the destination itself. For
						// FullSizeThumb, the result is copied to the destination and the
						// LargeSizeThumb-named file is removed.
						thumb = GetThumbPath(sourceImageAbsPath, eventId, null, fileTimeStamp);
						if (!File.Exists(thumb))
						{
							var intermediateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

							File.WriteAllBytes(intermediateFile, gifOverlay);
							try
							{
								using (var transparentGIF = new Bitmap(intermediateFile))
								using (var origGIF = new Bitmap(sourceImageAbsPath))
								{
									if (origGIF.Width > origGIF.Height)
									{ Isportrait = false; }
									else
									{ Isportrait = true; }

									var intermediateFile2 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

									// GifUtils.ApplyOverlayToGif writes the overlaid GIF to a
									// fresh temp file, which is then moved to the cache name.
									GifUtils.ApplyOverlayToGif(origGIF, transparentGIF, intermediateFile2);
									File.Move(intermediateFile2, thumb);
								}
							}
							finally
							{
								try
								{
									File.Delete(intermediateFile);
								}
								catch { }
							}
						}

						if (thumb != destAbsFilename)
						{
							File.Copy(thumb, destAbsFilename);
							File.Delete(thumb);
						}

						resultAbsFilename = destAbsFilename;
					}


					else
					{
						// Without a GIF overlay, the animated file is cached byte for byte.
						File.Copy(sourceImageAbsPath, destAbsFilename);
						resultAbsFilename = destAbsFilename;
					}

					// testTransparentGIF stays non-null after its using block ends, so it also
					// serves as the flag that a test overlay was written to the temp file.
					Bitmap testTransparentGIF = null;
					if (portraitOverlayTestMode != null || landscapeOverlayTestMode != null)
					{
						var intermediateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");

						using (var gifImage = new Bitmap(destAbsFilename))
						{
							// Square GIFs count as portrait, matching the still-image branch
							// below.
							Isportrait = gifImage.Width <= gifImage.Height;
							if (Isportrait == true && portraitOverlayTestMode != null)
							{
								using (var ms = new MemoryStream(portraitOverlayTestMode))
								using (testTransparentGIF = new Bitmap(ms))
								{
									GifUtils.ApplyOverlayToGif(gifImage, testTransparentGIF, intermediateFile);
								}
							}

							else if (Isportrait == false && landscapeOverlayTestMode != null)
							{
								using (var ms = new MemoryStream(landscapeOverlayTestMode))
								using (testTransparentGIF = new Bitmap(ms))
								{
									GifUtils.ApplyOverlayToGif(gifImage, testTransparentGIF, intermediateFile);
								}
							}
						}

						if (testTransparentGIF != null)
						{
							// Overwrite is required because destAbsFilename was just created
							// above.
							File.Copy(intermediateFile, destAbsFilename, true);
							File.Delete(intermediateFile);
						}
					}
				}
			}


			if (string.IsNullOrEmpty(resultAbsFilename))//not generated yet - render the file now...
			{
				// Panoramas skip the EXIF rotation and the portrait choice below, and they always
				// use the landscape overlay. A print request reuses an existing .print sibling as
				// is.
				if (Is360DegreeFile(sourceImageAbsPath))
				{
					if (isPrintImage && File.Exists(srcImgFilename + ImageUtils.PrintExt))
					{
						File.Copy(srcImgFilename + ImageUtils.PrintExt, destAbsFilename);
						return destAbsFilename;
					}
					var complete360Image = Image.FromFile(sourceImageAbsPath);

					if (Is360Degree3DFile(sourceImageAbsPath))
					{
						// The full-height image is drawn at the origin of a bitmap half as tall,
						// so the bottom half is clipped and only the top half remains.
						var newImage = new Bitmap(complete360Image.Width, complete360Image.Height / 2);
						using (Graphics newG = Graphics.FromImage(newImage))
						{
							newG.DrawImage(complete360Image, 0, 0, complete360Image.Width, complete360Image.Height);
						}
						complete360Image.Dispose();
						complete360Image = newImage;
					}

					//Add Overlay

					if (landscapeOverlay != null)
					{
						Image overlayed360Image = AddOverlay(landscapeOverlay, complete360Image, false);
						complete360Image.Dispose();
						complete360Image = overlayed360Image;
					}

					var workingSize = resolution != null ? Resize(complete360Image.Size, GetSizeForResolution(resolution.Value)) : complete360Image.Size;

					using (var ms = ResizeImage(complete360Image, workingSize.Width, workingSize.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg))
					{
						complete360Image.Dispose();
						var render360Image = ms.ToArray();
						File.WriteAllBytes(destAbsFilename, render360Image);
						// The metadata is added after the file is written because ExifLibrary
						// reads and rewrites the saved JPEG.
						Add360MetadataToImage(destAbsFilename);
						return destAbsFilename;
					}
				}

				Image image = null;

				if (isAnimGifFile == true)
				{
					// At small and medium sizes, a GIF is flattened to one still frame here.
					var intermediateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
					image = Image.FromFile(sourceImageAbsPath);
					if (resolution == ImageResolution.SmallThumb || resolution == ImageResolution.MediumThumb)
					{
						// Picks the start frame named in the file name, such as "[5-12]", instead
						// of the first frame.
						SetGifActiveFrame(image, sourceImageAbsPath);
					}

					if (gifOverlay != null)
					{
						try
						{

							File.WriteAllBytes(intermediateFile, gifOverlay);
							using (Image overlayImg = Image.FromFile(intermediateFile))
							{
								Image tmpImage = image;
								// Drawing onto a new Bitmap flattens the selected frame, so the
								// overlay lands on that frame only.
								Bitmap newImage = new Bitmap(tmpImage.Width, tmpImage.Height);
								using (Graphics newG = Graphics.FromImage(newImage))
								{
									newG.InterpolationMode = InterpolationMode.HighQualityBicubic;
									newG.DrawImage(tmpImage, 0, 0, tmpImage.Width, tmpImage.Height);
									newG.DrawImage(overlayImg, 0, 0, tmpImage.Width, tmpImage.Height);
								}
								tmpImage.Dispose();
								image = newImage;
							}
						}
						finally
						{
							try
							{
								File.Delete(intermediateFile);
							}
							catch { }
						}
					}
				}


				else
				{
					if (isPrintImage)
					{
						try
						{
							// Print renders prefer the .print sibling and fall back to the source
							// when the sibling cannot be loaded.
							image = Image.FromFile(srcImgFilename + ImageUtils.PrintExt);
						}
						catch
						{
							image = Image.FromFile(sourceImageAbsPath);
						}
					}
					else
					{
						image = Image.FromFile(sourceImageAbsPath);
					}

				}

				using (image)
				{

					/* Check if the image is rotated */
					bool isRotated = false;

					// 0x0112 is the EXIF Orientation tag, a 16-bit value from 1 to 8. For those
					// values one of its two bytes is zero, so OR-ing them gives the value in
					// either byte order. For example, 6 stored as {6,0} or {0,6} gives 6, which
					// turns the image 90 degrees clockwise.
					if (image.PropertyIdList.Contains(0x0112))
					{
						// isRotated records that the pixels now differ from the file, which rules
						// out the byte-copy shortcut below. The later redraw into a new bitmap
						// carries no EXIF, so viewers do not rotate the image a second time.
						isRotated = true;
						switch (image.GetPropertyItem(0x0112).Value[0] | image.GetPropertyItem(0x0112).Value[1])
						{
							case 1:
								isRotated = false;
								break;
							case 2:
								image.RotateFlip(RotateFlipType.RotateNoneFlipX);
								break;
							case 3:
								image.RotateFlip(RotateFlipType.Rotate180FlipNone);
								break;
							case 4:
								image.RotateFlip(RotateFlipType.Rotate180FlipX);
								break;
							case 5:
								image.RotateFlip(RotateFlipType.Rotate90FlipX);
								break;
							case 6:
								image.RotateFlip(RotateFlipType.Rotate90FlipNone);
								break;
							case 7:
								image.RotateFlip(RotateFlipType.Rotate270FlipX);
								break;
							case 8:
								image.RotateFlip(RotateFlipType.Rotate270FlipNone);
								break;
							default:
								isRotated = false;
								break;
						}
					}

					bool isPortrait;

					// Width less than or equal to height counts as portrait, so square images take
					// the portrait overlay.
					if (image.Width > image.Height)
						isPortrait = false;
					else
						isPortrait = true;


					Image newImage;

					if (isAnimGifFile == false)
					{
						if (isPortrait == true && portraitOverlay != null)
						{
							newImage = AddOverlay(portraitOverlay, image, isPortrait);
						}
						else if (isPortrait == false && landscapeOverlay != null)
						{
							newImage = AddOverlay(landscapeOverlay, image, isPortrait);
						}
						else
						{
							newImage = image;
						}
					}
					else
					{
						newImage = image;
					}

					// overlaidImage remembers the regular overlay result so it can be disposed
					// when a test overlay replaces it. The loaded image itself is left to the
					// using block.
					Image overlaidImage = newImage;
					if (isPortrait == true && portraitOverlayTestMode != null)
					{
						newImage = AddOverlay(portraitOverlayTestMode, newImage, isPortrait);
					}
					else if (isPortrait == false && landscapeOverlayTestMode != null)
					{
						newImage = AddOverlay(landscapeOverlayTestMode, newImage, isPortrait);
					}
					if (overlaidImage != image && overlaidImage != newImage)
						overlaidImage.Dispose();

					// Unchanged full-size non-GIF images are copied byte for byte, keeping the
					// original encoding and metadata. A print request copies the .print sibling
					// when it exists.
					if (isAnimGifFile == false && resolution == null && image == newImage && !isRotated && customImageSize == null)
					{
						if (isPrintImage && File.Exists(srcImgFilename + ImageUtils.PrintExt))
						{
							sourceImageAbsPath = srcImgFilename + ImageUtils.PrintExt;
						}

						File.Copy(sourceImageAbsPath, destAbsFilename);
						resultAbsFilename = destAbsFilename;
					}


					if (string.IsNullOrEmpty(resultAbsFilename))
					{
						//Apply resolution scaling...

						// images that are a specific size to the thumbnail 
						// and cause a distortion are resized to max possible size
						var workingSize = resolution != null ? Resize(newImage.Size, GetSizeForResolution(resolution.Value)) : newImage.Size;
						// A custom size replaces the resolution box but never enlarges. For
						// example, 1000x800 into 2000x2000 scales to 2000x1600, which exceeds both
						// sides, so 1000x800 is kept.
						if (customImageSize != null)
						{
							workingSize = Resize(newImage.Size, customImageSize.Value);
							if (workingSize.Width > newImage.Size.Width && workingSize.Height > newImage.Size.Height)
							{
								workingSize = newImage.Size;
							}
						}

						using (var ms = ResizeImage(newImage, workingSize.Width, workingSize.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg))
						{
							if (File.Exists(destAbsFilename))
							{
								File.Delete(destAbsFilename);
							}

							var msArr = ms.ToArray();

							File.WriteAllBytes(destAbsFilename, msArr);

							resultAbsFilename = destAbsFilename;

						}
					}
					// image is disposed by the using block, so only a separate overlaid copy needs
					// disposing here.
					if (newImage != image)
						newImage.Dispose();
				}
			}

			return resultAbsFilename;
		}

		/// <summary>
		/// Applies the same overlay choice as GetImageFilename to an image already in memory,
		/// without caching or scaling. A GIF name selects gifOverlay, which is drawn like any still
		/// overlay onto the current frame. When no overlay applies, the returned object is
		/// origImage itself, so callers must not dispose both.
		/// </summary>
		public static System.Drawing.Image PrepareOverlayImage(String ImageName, Image origImage, byte[] portraitOverlay,
			byte[] landscapeOverlay, byte[] portraitOverlayTestMode = null, byte[] landscapeOverlayTestMode = null
			, byte[] gifOverlay = null)
		{

			// Only the extension of ImageName is examined; no file is opened.
			bool isAnimGifFile = new FileInfo(ImageName).Extension.Equals(".gif", StringComparison.InvariantCultureIgnoreCase);

			System.Drawing.Image newOverlayImage = null;

			bool isPortrait;

			if (origImage.Width > origImage.Height)
				isPortrait = false;
			else
				isPortrait = true;

			if (isAnimGifFile == false)
			{
				if (isPortrait == true && portraitOverlay != null)
				{
					newOverlayImage = AddOverlay(portraitOverlay, origImage, isPortrait);
				}
				else if (isPortrait == false && landscapeOverlay != null)
				{
					newOverlayImage = AddOverlay(landscapeOverlay, origImage, isPortrait);
				}
				else
				{
					newOverlayImage = origImage;
				}
			}
			else
			{

				if (gifOverlay != null)
				{
					newOverlayImage = AddOverlay(gifOverlay, origImage, isPortrait);
				}
				else
				{
					newOverlayImage = origImage;
				}
			}

			if (isPortrait == true && portraitOverlayTestMode != null)
			{
				newOverlayImage = AddOverlay(portraitOverlayTestMode, newOverlayImage, isPortrait);
			}
			else if (isPortrait == false && landscapeOverlayTestMode != null)
			{
				newOverlayImage = AddOverlay(landscapeOverlayTestMode, newOverlayImage, isPortrait);
			}

			return newOverlayImage;
		}

		/// <summary>
		/// Returns a new full-size copy of origImage with the overlay stretched over all of it.
		/// origImage is left unchanged, and the caller owns both images.
		/// </summary>
		public static Image AddOverlay(byte[] overlayBytes, Image origImage, bool portrait)
		{
			// Locking on the byte array serialises calls that share the same overlay array
			// instance. Calls with different arrays do not block each other.
			lock (overlayBytes)
			{
				using (var imgWatermarkMS = new MemoryStream(overlayBytes))
				{
					using (var imgWatermark = Image.FromStream(imgWatermarkMS))
					{
						var imgWidth = (double)origImage.Width;
						var imgHeight = (double)origImage.Height;
						int cropX = 0, cropY = 0;

						// A crop rectangle covering the whole image makes CropImage a plain copy.
						// That copy is a bitmap Graphics.FromImage can draw on even when origImage
						// uses an indexed pixel format.
						Image paddedImage = CropImage(origImage, new Rectangle(cropX, cropY, (int)imgWidth, (int)imgHeight));

						using (var g = Graphics.FromImage(paddedImage))
						{
							g.DrawImage(imgWatermark, 0, 0, paddedImage.Width, paddedImage.Height);
							g.Save();
						}
						return paddedImage;
					}


				}
			}
		}


		/// <summary>
		/// Returns image encoder of a given type
		/// </summary>
		/// <param name="format">Format to get the encoder for</param>
		/// <returns>Encoder info for the specified format</returns>
		private static ImageCodecInfo GetEncoder(ImageFormat format)
		{
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
			foreach (ImageCodecInfo codec in codecs)
			{
				// Matches the format's Guid against the installed codec list. Returns null when
				// nothing matches.
				if (codec.FormatID == format.Guid)
				{
					return codec;
				}
			}
			return null;
		}

		/// <summary>
		/// new Bitmap(img) copies the pixels into a fresh 32bpp ARGB bitmap, and Clone copies the
		/// area out of it. The result therefore does not depend on img or on the temporary bitmap.
		/// </summary>
		private static Image CropImage(Image img, Rectangle cropArea)
		{
			using (Bitmap bmpImage = new Bitmap(img))
			{
				return bmpImage.Clone(cropArea, bmpImage.PixelFormat);
			}
		}

		/// <summary>
		/// Uses the last-write time in UTC ticks, so rewriting the source gives a larger number and
		/// therefore new cache names. Any exception, such as one from a malformed path, yields the
		/// fixed "000000000".
		/// </summary>
		private static string GetFileTimeStamp(string filename)
		{
			try
			{
				var fileInfo = new FileInfo(filename);
				return fileInfo.LastWriteTimeUtc.Ticks.ToString();
			}
			catch
			{
				return "000000000";
			}
		}


		/// <summary>
		/// True only when a cache file exists for every ImageResolution value. Print, custom-size
		/// and GIF-overlay files are not checked.
		/// </summary>
		public static bool DoAllThumbnailsForImageExist(string eventId, string sourceImageAbsPath)
		{
			return (from ImageResolution r in Enum.GetValues(typeof(ImageResolution))
					select GetThumbPath(sourceImageAbsPath, eventId, r))
				.All(x => File.Exists(x));
		}

		/// <summary>
		/// Mirrors GetImageFilename's naming for videos: the video's LargeSizeThumb-named path,
		/// plus every resolution derived from the "_.jpg" frame-thumb name. All of these use one
		/// timestamp read.
		/// </summary>
		public static bool DoAllThumbnailsForVideoExist(string eventId, string sourceVideoAbsPath)
		{
			string videoFileTimestamp = GetFileTimeStamp(sourceVideoAbsPath);
			var videoThumb = GetThumbPath(sourceVideoAbsPath, eventId, null, videoFileTimestamp, false);

			return (new[] { videoThumb }.Concat((from ImageResolution r in Enum.GetValues(typeof(ImageResolution))
												 select GetThumbPath(GetThumbPath(sourceVideoAbsPath, eventId, null, videoFileTimestamp, true), eventId, r, videoFileTimestamp)))).All(x => File.Exists(x));
		}

		/// <summary>
		/// Generate all thumbnails for a given video (used when adding new renders to events)
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="sourceVideoAbsPath"></param>
		public static void GenerateAllThumbnailsForVideo(string eventId, string sourceVideoAbsPath, byte[] videoOverlay, byte[] promoVideo, byte[] landScapeOverlay, byte[] portraitOverlay)
		{
			// Renders every resolution through GetImageFilename. The overlays are passed in the
			// test-mode positions, which the video branch keeps after clearing the regular
			// overlays, so they are drawn on each render. The file for the last enum value is then
			// copied over the "_.jpg" frame-thumb name, so later renders start from it.
			string destAbsFilename = "";
			foreach (ImageResolution rType in Enum.GetValues(typeof(ImageResolution)))
			{
				destAbsFilename = GetImageFilename(sourceVideoAbsPath, eventId, null, null, rType, portraitOverlay, landScapeOverlay, videoOverlay, promoVideo);
			}

			string fileTimeStamp = GetFileTimeStamp(sourceVideoAbsPath);
			string originalSizeFilename = GetThumbPath(sourceVideoAbsPath, eventId, resolution: null, fileTimeStamp: fileTimeStamp, IgnoreNullResolution: true);
			File.Copy(destAbsFilename, originalSizeFilename, overwrite: true);
		}

		/// <summary>
		/// Generate all thumbnails for a given image (used when adding new renders to events)
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="sourceImageAbsPath"></param>
		public static void GenerateAllThumbnailsForImage(string eventId, string sourceImageAbsPath, byte[] portraitOverlay, byte[] landscapeOverlay, byte[] gifOverlay, byte[] landscapeTestOverlay, byte[] portraitTestOverlay)
		{
			// Runs only to fill the cache, so the returned names are discarded. Each overlay goes
			// to the matching GetImageFilename parameter even though the two test overlays arrive
			// in swapped order.
			foreach (ImageResolution rType in Enum.GetValues(typeof(ImageResolution)))
			{
				GetImageFilename(sourceImageAbsPath, eventId, portraitOverlay, landscapeOverlay, rType, portraitTestOverlay, landscapeTestOverlay, null, null, false, null, gifOverlay);
			}
		}

		/// <summary>
		/// Centres a play badge from video_play_overlay.png in the application folder over the
		/// image, scaled to fit a third of each side, and returns JPEG bytes. Example: a 1200x900
		/// image gives a 400x300 box, so a 512x512 badge becomes 300x300 with its top-left corner
		/// at (450, 300). The using blocks dispose in reverse order, so the input stream outlives
		/// the image, as GDI+ requires.
		/// </summary>
		public static byte[] AddPlayButtonOverlay(byte[] inputImage)
		{
			using (MemoryStream inputImageMS = new MemoryStream(inputImage))
			using (Image image = Image.FromStream(inputImageMS))
			using (Image playButtonOverlay = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "video_play_overlay.png")))
			{
				Size playButtonSize = Resize(playButtonOverlay.Size, new Size(image.Size.Width / 3, image.Size.Height / 3));

				using (var g = Graphics.FromImage(image))
				{
					int playButtonX = (image.Width - playButtonSize.Width) / 2;
					int playButtonY = (image.Height - playButtonSize.Height) / 2;

					g.DrawImage(playButtonOverlay, playButtonX, playButtonY, playButtonSize.Width, playButtonSize.Height);
					g.Save();
				}
				using (var outputImageMS = new MemoryStream())
				{
					image.Save(outputImageMS, ImageFormat.Jpeg);
					return outputImageMS.ToArray();
				}
			}
		}

		/// <summary>
		/// Same as AddPlayButtonOverlay, but with the 360_play_overlay.png badge.
		/// </summary>
		public static byte[] Add360PlayButtonOverlay(byte[] inputImage)
		{
			using (MemoryStream inputImageMS = new MemoryStream(inputImage))
			using (Image image = Image.FromStream(inputImageMS))
			using (Image playButtonOverlay = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "360_play_overlay.png")))
			{
				Size playButtonSize = Resize(playButtonOverlay.Size, new Size(image.Size.Width / 3, image.Size.Height / 3));

				using (var g = Graphics.FromImage(image))
				{
					int playButtonX = (image.Width - playButtonSize.Width) / 2;
					int playButtonY = (image.Height - playButtonSize.Height) / 2;

					g.DrawImage(playButtonOverlay, playButtonX, playButtonY, playButtonSize.Width, playButtonSize.Height);
					g.Save();
				}
				using (var outputImageMS = new MemoryStream())
				{
					image.Save(outputImageMS, ImageFormat.Jpeg);
					return outputImageMS.ToArray();
				}
			}
		}

		/// <summary>
		/// Same as AddPlayButtonOverlay, but with the gif_play_overlay.png badge.
		/// </summary>
		public static byte[] AddGifPlayButtonOverlay(byte[] inputImage)
		{
			using (MemoryStream inputImageMS = new MemoryStream(inputImage))
			using (Image image = Image.FromStream(inputImageMS))
			using (Image playButtonOverlay = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gif_play_overlay.png")))
			{
				Size playButtonSize = Resize(playButtonOverlay.Size, new Size(image.Size.Width / 3, image.Size.Height / 3));

				using (var g = Graphics.FromImage(image))
				{
					int playButtonX = (image.Width - playButtonSize.Width) / 2;
					int playButtonY = (image.Height - playButtonSize.Height) / 2;

					g.DrawImage(playButtonOverlay, playButtonX, playButtonY, playButtonSize.Width, playButtonSize.Height);
					g.Save();
				}
				using (var outputImageMS = new MemoryStream())
				{
					image.Save(outputImageMS, ImageFormat.Jpeg);
					return outputImageMS.ToArray();
				}
			}
		}

		/// <summary>
		/// Values are assigned implicitly from 0 in declaration order, so MEAFilterTypeCount equals
		/// 50, the number of members before it. Inserting or reordering members changes every later
		/// value.
		/// </summary>
		public enum MEAFilterType
		{
			MEAFilterType160NC,
			MEAFilterTypeAntique,
			MEAFilterTypeNoir,
			MEAFilterTypeBleachByPass,
			MEAFilterTypeBlush,
			MEAFilterTypeChocolateHaze,
			MEAFilterTypeCinnamon,
			MEAFilterTypeCool,
			MEAFilterTypeCrossProcess,
			MEAFilterTypeDecay,
			MEAFilterTypeDefocus,
			MEAFilterTypeGolden,
			MEAFilterTypeLoFi,
			MEAFilterTypeLoMo,
			MEAFilterTypeRust,
			MEAFilterTypeSilverGelatin,
			MEAFilterTypeSpring,
			MEAFilterTypeVintage,
			MEAFilterTypePolaroid,
			MEAFilterTypeRetro,
			MEAFilterTypeCanvas,
			MEAFilterTypeDisposableCamera,
			MEAFilterTypeCyanotype,
			MEAFilterTypeDesaturate,
			MEAFilterTypeGrain,
			MEAFilterTypeToyCamera,
			MEAFilterTypeTinType,
			MEAFilterTypeScratches,
			MEAFilterTypeHandTint,
			MEAFilterTypeHolga,
			MEAFilterTypeCreme,
			MEAFilterTypeBnW,
			MEAFilterTypeFog,
			MEAFilterTypeLightLeaks,
			MEAFilterTypeSilver,
			MEAFilterTypeSepia,
			MEAFilterTypeLight,
			MEAFilterTypeFlax,
			MEAFilterTypePolarizer,
			MEAFilterTypeCoffee,
			MEAFilterTypeInfrared,
			MEAFilterTypeVignetting,
			MEAFilterTypeWhitePointAdjustment,
			MEAFilterTypeExposureAdjustment,
			MEAFilterTypeColorControlAdjustment,
			MEAFilterTypeMidTonesAdjustment,
			MEAFilterTypeHilightShadowsAdjustment,
			MEAFilterTypeSharpness,
			MEAFilterTypeScale,
			MEAFilterTypeCrop,
			MEAFilterTypeCount,
		};

		/// <summary>
		/// Static field initialisers run before first use, so declaring this after
		/// DeleteAllThumbnails is fine.
		/// </summary>
		private static object lockDeleteAllThumbnails = new object();

		/// <summary>
		/// Selects the start frame when the name ends with "[start-end].gif", optionally with a
		/// space and a parenthesised number such as " (2)" before the extension, e.g.
		/// "party[5-12].gif". It acts only when end equals the real frame count and start lies
		/// within 1..count. It then selects frame start-1 because frames are zero-based. Any
		/// failure leaves the active frame unchanged.
		/// </summary>
		public static void SetGifActiveFrame(Image image, string filename)
		{
			try
			{
				Regex reg = new Regex(".*\\[(\\d+)\\-(\\d+)\\]( \\([0-9]+\\))?.gif$", RegexOptions.IgnoreCase);
				var match = reg.Match(filename);
				if (match.Success)
				{
					int startFrame = Int32.Parse(match.Groups[1].Value);
					int endFrame = Int32.Parse(match.Groups[2].Value);
					var dimension = new FrameDimension(image.FrameDimensionsList[0]);
					int numberOfFrames = image.GetFrameCount(dimension);
					if (numberOfFrames == endFrame && startFrame >= 1 && startFrame <= numberOfFrames)
					{
						image.SelectActiveFrame(dimension, startFrame - 1);
					}
				}
			}
			catch { }
		}



		/// <summary>
		/// Case-sensitive test on the name without its extension, so "pano.360.JPG" matches but
		/// "pano.360" alone does not.
		/// </summary>
		public static bool Is360Degree2DFile(string fileName)
		{
			return Path.GetFileNameWithoutExtension(fileName).EndsWith(".360");
		}

		public static bool Is360Degree3DFile(string fileName)
		{
			// Case-insensitive, e.g. "pano.3603D.jpg" matches. Such a name does not end in ".360",
			// so the 2D and 3D tests never both succeed.
			return Path.GetFileNameWithoutExtension(fileName).ToLower().EndsWith(".3603d");

		}

		public static bool Is360DegreeFile(string fileName)
		{
			return Is360Degree2DFile(fileName) || Is360Degree3DFile(fileName);
		}

		/// <summary>
		/// Reads the saved JPEG's EXIF with ExifLibrary, adds Make and Model properties with fixed
		/// camera strings, and saves the file in place. It runs after each panorama write in this
		/// class.
		/// </summary>
		private static void Add360MetadataToImage(string imageFilename)
		{
			ExifFile exifFile = ExifFile.Read(imageFilename);

			ExifAscii make = new ExifAscii(ExifTag.Make, "RICOH");
			ExifProperty makeProperty = ExifPropertyFactory.Get(make.Interoperability, exifFile.ByteOrder, make.IFD);
			exifFile.Properties.Add(ExifTag.Make, makeProperty);

			ExifAscii model = new ExifAscii(ExifTag.Model, "RICOH THETA S");
			ExifProperty modelProperty = ExifPropertyFactory.Get(model.Interoperability, exifFile.ByteOrder, model.IFD);
			exifFile.Properties.Add(ExifTag.Model, modelProperty);
			exifFile.Save(imageFilename);
		}

		/// <summary>
		/// Reads the file that Get360Full3DImageFilename names, wrapping failures the same way as
		/// GetImage.
		/// </summary>
		public static byte[] Get360Full3DImage(string sourceImageAbsPath, string eventId)
		{
			// Work out destination filename for whilelist cache
			string destFilename = Get360Full3DImageFilename(sourceImageAbsPath, eventId);

			try
			{
				var imageFileBytes = File.ReadAllBytes(destFilename);
				return imageFileBytes;
			}
			catch (Exception ex)
			{
				throw new ImageDoesNotExistsException("Image Filename:" + sourceImageAbsPath + " / Thumb Filename:" + destFilename, ex);
			}
		}

		public static string Get360Full3DImageFilename(string sourceImageAbsPath, string eventId)
		{
			// For 3D panoramas, caches the whole stacked image rather than the top half
			// GetImageFilename keeps. It is stored at full size under the LargeSizeThumb-named
			// path with "3D_" prefixed. Other files fall back to GetImageFilename with no overlays
			// and a null resolution.
			if (Is360Degree3DFile(sourceImageAbsPath))
			{
				var fileTimeStamp = GetFileTimeStamp(sourceImageAbsPath);
				var destAbsFilename = GetThumbPath(sourceImageAbsPath, eventId, null, fileTimeStamp);
				destAbsFilename = Path.Combine(Path.GetDirectoryName(destAbsFilename), "3D_" + Path.GetFileName(destAbsFilename));

				if (File.Exists(destAbsFilename))
				{
					return destAbsFilename;
				}
				else
				{
					using (Image image = Image.FromFile(sourceImageAbsPath))
					{
						// Re-encoding at its own size turns any source into a quality-95 JPEG
						// without EXIF, before the panorama tags are added.
						using (var ms = ResizeImage(image, image.Width, image.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg))
						{
							var msArr = ms.ToArray();
							File.WriteAllBytes(destAbsFilename, msArr);
							Add360MetadataToImage(destAbsFilename);
							return destAbsFilename;
						}
					}
				}
			}
			else
			{
				return GetImageFilename(sourceImageAbsPath, eventId, null, null, null); // return original image.
			}
		}
		/// <summary>
		/// Retrieve image of video frame at specified time, overlaid if supplied
		/// </summary>
		/// <param name="videoFilename"></param>
		/// <param name="frameTime"></param>
		/// <param name="landscapeOverlayData"></param>
		/// <param name="portraitOverlayData"></param>
		/// <returns></returns>
		public static byte[] GetVideoFrameImage(
			string videoFilename,
			double frameTime,
			byte[] landscapeOverlayData,
			byte[] portraitOverlayData,
			ImageResolution? resolution)
		{
			// The frame is read through a MemoryStream of the file's bytes, so no lock stays on
			// the temp file. The finally block deletes it even when extraction or overlaying
			// throws.
			var videoFrameTempFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".jpg");

			System.Drawing.Image videoFrameImage = null;

			try
			{
				// Get frame at specified time, return portrait or landscape version as appropriate
				VideoUtils.GetPreviewImage(videoFilename, null, videoFrameTempFilename, frameTime, false);
				videoFrameImage = new Bitmap(new MemoryStream(File.ReadAllBytes(videoFrameTempFilename)));

				byte[] overlayData = null;
				// Square frames count as landscape here, unlike in GetImageFilename. If no overlay
				// exists for the frame's orientation, the frame is left bare.
				if (videoFrameImage.Width >= videoFrameImage.Height && landscapeOverlayData != null)
				{
					overlayData = landscapeOverlayData;
				}
				if (videoFrameImage.Width < videoFrameImage.Height && portraitOverlayData != null)
				{
					overlayData = portraitOverlayData;
				}
				if (overlayData != null)
				{
					using (var overlayDataStream = new MemoryStream(overlayData))
					using (var overlayImage = System.Drawing.Image.FromStream(overlayDataStream))
					{
						int newWidth = videoFrameImage.Width;
						int newHeight = videoFrameImage.Height;

						// The canvas is padded with black to the overlay's aspect ratio and the
						// frame is centred at its own size, so the stretched overlay is not
						// distorted. Example: a 1920x1080 frame (ratio 1.78) under a 1000x1000
						// overlay (1.0) takes the else branch, newHeight becomes 1920, and the
						// frame is drawn at y = 420. Equal ratios also take the else branch and
						// add no padding.
						double newImageRatio = (double)videoFrameImage.Width / (double)videoFrameImage.Height;
						double overlayImageRatio = (double)overlayImage.Width / (double)overlayImage.Height;

						if (newImageRatio < overlayImageRatio)
						{
							// new image is narrower for it's height compared to the overlay - so increase width
							newWidth = (int)Math.Round(videoFrameImage.Height * overlayImageRatio);
						}
						else
						{
							// new image is wider for it's height compared to the overlay - so increase height
							newHeight = (int)Math.Round(videoFrameImage.Width / overlayImageRatio);
						}

						var workingSize = new Bitmap(newWidth, newHeight);

						using (Graphics gfx = Graphics.FromImage(workingSize))
						{
							gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
							gfx.Clear(Color.Black);

							gfx.DrawImage(
								videoFrameImage,
								(newWidth - videoFrameImage.Width) / 2,
								(newHeight - videoFrameImage.Height) / 2,
								videoFrameImage.Width,
								videoFrameImage.Height
								);

							gfx.DrawImage(overlayImage, 0, 0, workingSize.Width, workingSize.Height);
						}
						videoFrameImage.Dispose();
						videoFrameImage = workingSize;
					}
				}
			}
			finally
			{
				try { System.IO.File.Delete(videoFrameTempFilename); }
				catch { }
			}

			//Apply resolution scaling...
			var returnImageSize = resolution != null ? Resize(videoFrameImage.Size, GetSizeForResolution(resolution.Value)) : videoFrameImage.Size;

			// Scaling happens after padding, so the resolution box bounds the padded canvas, not
			// the bare frame.
			byte[] returnImageData;
			using (var ms = ResizeImage(videoFrameImage, returnImageSize.Width, returnImageSize.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg))
			{
				returnImageData = ms.ToArray();
			}
			videoFrameImage.Dispose();

			return returnImageData;
		}
	}
}
