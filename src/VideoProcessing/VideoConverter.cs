using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Drawing;
using System.Globalization;

namespace VideoProcessing
{
  /// <summary>
  /// Runs an external converter executable with ffmpeg-style arguments and returns its log text.
  /// Each call starts a new process and blocks until that process exits.
  /// </summary>
  public class VideoConverter
  {
    public VideoConverter(string converterPath)
    {
      // An empty path is rejected as well, with the same exception type as null.
      if (String.IsNullOrEmpty(converterPath))
      {
        throw new ArgumentNullException("converterPath");
      }

      this.ConverterPath = converterPath;
    }

    /// <summary>
    /// Gets the file path of the video converter executable file.
    /// </summary>
    public string ConverterPath { get; private set; }

    /// <summary>
    /// Converts a video file to a different format and size. The conversion format is following:
    /// {0} - Source file path
    /// {1} - Destination file path
    /// {2} - Destination file width
    /// {3} - Destination file height
    /// </summary>
    /// <param name="h264ConversionFormat">The format of the "convert video" operation.</param>
    /// <param name="newVideoSize">The size of the video to be converted to.</param>
    /// <param name="sourceFilePath">The path of the video file to be converted. Must be in
    /// a readable path.</param>
    /// <param name="destinationFilePath">The path of the video file to be created.</param>
    /// <returns>The video converter's log stream if any.</returns>
    public string ConvertVideoFile(string h264ConversionFormat, Size newVideoSize, string sourceFilePath,
      string destinationFilePath)
    {
      if (String.IsNullOrEmpty(h264ConversionFormat))
      {
        throw new ArgumentNullException("h264ConversionFormat");
      }

      // Paths are wrapped in double quotes so that ones containing spaces stay single arguments.
      // The format may use only placeholders {0} to {3}; any higher index makes String.Format
      // throw FormatException.
      string formattedArgument = String.Format(h264ConversionFormat, 
        String.Format("\"{0}\"", sourceFilePath),
        String.Format("\"{0}\"", destinationFilePath),
        newVideoSize.Width, newVideoSize.Height);

      return LaunchConverter(formattedArgument);
    }

    /// <summary>
    /// Converts a video file to a different format and size with an overlay image. 
    /// The conversion format is following:
    /// {0} - Source file path
    /// {1} - Overlay image path
    /// {2} - Destination file path
    /// {3} - Destination file width
    /// {4} - Destination file height
    /// </summary>
    /// <param name="h264ConversionFormat">The format of the "convert video with overlay" operation.</param>
    /// <param name="newVideoSize">The size of the video to be converted to.</param>
    /// <param name="sourceFilePath">The path of the video file to be converted. Must be in
    /// a readable path.</param>
    /// <param name="overlayImagePath">The path of the overlay image to be added to the created video file..</param>
    /// <param name="destinationFilePath">The path of the video file to be created.</param>
    /// <returns>The video converter's log stream if any.</returns>
    public string ConvertVideoFileWithOverlay(string h264ConversionFormat, Size newVideoSize, string sourceFilePath,
      string overlayImagePath, string destinationFilePath)
    {
      if (String.IsNullOrEmpty(h264ConversionFormat))
      {
        throw new ArgumentNullException("h264ConversionFormat");
      }

      if (String.IsNullOrEmpty(sourceFilePath))
      {
        throw new ArgumentNullException("sourceFilePath");
      }

      if (String.IsNullOrEmpty(overlayImagePath))
      {
        throw new ArgumentNullException("overlayImagePath");
      }

      if (String.IsNullOrEmpty(destinationFilePath))
      {
        throw new ArgumentNullException("destinationFilePath");
      }

      // Same quoting rule as above, with placeholders limited to {0} through {4}.
      string formattedArgument = String.Format(h264ConversionFormat,
        String.Format("\"{0}\"", sourceFilePath),
        String.Format("\"{0}\"", overlayImagePath),
        String.Format("\"{0}\"", destinationFilePath),
        newVideoSize.Width, newVideoSize.Height);

      return LaunchConverter(formattedArgument);
    }

    /// <summary>
    /// Gets a video file information.
    /// </summary>
    /// <param name="filePath">The full path of the video file.</param>
    /// <returns>The <see cref="VideoFileInfo"/> object with the video file info.</returns>
    public VideoFileInfo GetVideoFileInfo(string filePath)
    {
      if (String.IsNullOrEmpty(filePath))
      {
        throw new ArgumentNullException("filePath");
      }

      // No output file is given, so the run only prints the stream details into the log that
      // LaunchConverter returns; VideoFileInfo.Parse reads them from there.
      string arguments = String.Format("-i \"{0}\"", filePath);
      string converterOutput = LaunchConverter(arguments);

      return VideoFileInfo.Parse(converterOutput);
    }

    /// <summary>
    /// Gets a preview image.
    /// </summary>
    /// <param name="previewFramePosition">The position of the frame (in seconds) to be captured.</param>
    /// <param name="sourceFilePath">The video fiel to be used to capture the frame.</param>
    /// <param name="previewImagePath">The destination path of the preview frame.</param>
    /// <returns>The converter's executable command output.</returns>
    public string GetPreviewImage(double previewFramePosition, string sourceFilePath, string previewImagePath)
    {
      if (String.IsNullOrEmpty(sourceFilePath))
      {
        throw new ArgumentNullException("sourceFilePath");
      }

      if (String.IsNullOrEmpty(previewImagePath))
      {
        throw new ArgumentNullException("previewImagePath");
      }

      // Invariant culture keeps a decimal point in any locale, so 12.5 becomes "12.500". Here {2}
      // is the position and {1} the output; -y lets an existing preview file be overwritten.
      string arguments = String.Format(CultureInfo.InvariantCulture.NumberFormat, "-i {0} -vcodec mjpeg -ss {2:0.000} -vframes 1 -y {1}",
                                       String.Format("\"{0}\"", sourceFilePath),
                                       String.Format("\"{0}\"", previewImagePath),
                                       previewFramePosition);

      return LaunchConverter(arguments);
    }

    /// <summary>
    /// Concatenates video files into one.
    /// </summary>
    /// <param name="fileConcatenationFormat">
    /// A format where:
    /// {0} - The intermediate joint file names separataed by pipes.
    /// {1} - The output destination file.
    /// </param>
    /// <param name="sourceFilePathes">An array of paths of the sources files in the order to be concatenated.</param>
    /// <param name="destinationFilePath">The file path of the destination file.</param>
    public string ConcatenateVideoFiles(string fileConcatenationFormat, string[] sourceFilePathes, string destinationFilePath)
    {
      if (String.IsNullOrEmpty(fileConcatenationFormat))
      {
        throw new ArgumentNullException("fileConcatenationFormat");
      }
      if (sourceFilePathes == null)
      {
        throw new ArgumentNullException("sourceFilePathes");
      }
      if (String.IsNullOrEmpty(destinationFilePath))
      {
        throw new ArgumentNullException("destinationFilePath");
      }

      // The inputs are pipe-joined for the concat input, so {"a.ts", "b.ts"} gives
      // "concat:a.ts|b.ts" in quotes. An empty array still yields "concat:".
      string arguments = String.Format(
          fileConcatenationFormat,
          String.Format("\"concat:{0}\"", String.Join("|", sourceFilePathes)),
          String.Format("\"{0}\"", destinationFilePath));
      return LaunchConverter(arguments);
    }

    /// <summary>
    /// Créé une miniature à partir d'un image (généralement un jpg)
    /// </summary>
    /// <returns>byte array</returns>
    public static byte[] MakeThumbnail(byte[] myImage, int thumbWidth, int thumbHeight)
    {
      using (MemoryStream ms = new MemoryStream())
      using (MemoryStream myMemStream = new MemoryStream(myImage))
      using (System.Drawing.Image sourceImage = System.Drawing.Image.FromStream(myMemStream))
      using (System.Drawing.Image thumbImage = sourceImage.GetThumbnailImage(thumbWidth, thumbHeight, null, IntPtr.Zero))
      {
        thumbImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
      }
    }
    /// <summary>
    /// Launches the converter command.
    /// </summary>
    public string LaunchConverter(string arguments)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo(this.ConverterPath, arguments)
      {
        UseShellExecute = false, // enables output redirection
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };

      StringBuilder output = new StringBuilder();
      StringBuilder error = new StringBuilder();
      // Both pipes are read asynchronously so that neither fills up and stalls the child. The exit
      // code is not checked; only a failure to start or wait is rethrown, wrapped with the log so
      // far and the arguments.
      try
      {
        using (Process process = new Process())
        {
          process.StartInfo = startInfo;
          process.EnableRaisingEvents = true;
          process.OutputDataReceived += (s, args) => output.Append(args.Data);
          process.ErrorDataReceived += (s, args) => { if (args.Data != null) error.AppendLine(args.Data); };

          process.Start();

          process.BeginOutputReadLine();
          process.BeginErrorReadLine();

          // The parameterless WaitForExit also waits for the asynchronous readers to finish, so
          // the error text is complete afterwards.
          process.WaitForExit();
        }
      }
      catch (Exception e)
      {
        throw new VideoConverterException(e.Message, error.ToString(), arguments);
      }
      // Returns standard error, where the converter writes its log; standard output is collected
      // but never returned.
      return error.ToString();
    }

    /// <summary>
    /// Same as LaunchConverter, except that a nonzero exit code throws with the log and start
    /// failures are not wrapped.
    /// </summary>
    public string LaunchConverter2(string arguments)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo(this.ConverterPath, arguments)
      {
        UseShellExecute = false, // enables output redirection
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };

      StringBuilder output = new StringBuilder();
      StringBuilder error = new StringBuilder();

      using (Process process = new Process())
      {
        process.StartInfo = startInfo;
        process.EnableRaisingEvents = true;
        process.OutputDataReceived += (s, args) => output.Append(args.Data);
        process.ErrorDataReceived += (s, args) => { if (args.Data != null) error.AppendLine(args.Data); };

        process.Start();

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        process.WaitForExit();
        if (process.ExitCode != 0)
        {
          throw new Exception("FFMPEG log: " + Environment.NewLine + error.ToString());
        }
      }
      return error.ToString();
    }
  }
}
