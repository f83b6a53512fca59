/*
 * Builds a VideoFileInfo from the text a converter prints about an input file, pulling out each
 * field with its own regular expression. Each pattern searches the whole text and uses its first
 * match. A field whose pattern is absent keeps its default: null, zero or TimeSpan.Zero. Width and
 * height are swapped at the end when a quarter-turn rotation is reported.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VideoProcessing
{
  public class VideoFileInfo
  {
    private VideoFileInfo()
    {
    }

    public string AudioFormat { get; private set; }

    public string VideoFormat { get; private set; }

    public double BitRate { get; private set; }

    public TimeSpan Duration { get; private set; }

    public int Height { get; private set; }

    public int Width { get; private set; }

    public double Framerate { get; private set; }

    public static VideoFileInfo Parse(string input)
    {
      if (string.IsNullOrEmpty(input))
      {
        throw new ArgumentNullException("input");
      }

      VideoFileInfo videoFileInfo = new VideoFileInfo();
      Match match;
      // For "Duration: 00:01:30.50", splitting on ':' and '.' gives four parts, so the value is
      // 0*3600 + 1*60 + 30.50 = 90.5 seconds. Any other part count leaves Duration at zero.
      Regex durationRegex = new Regex("[D|d]uration:.((\\d|:|\\.)*)");

      match = durationRegex.Match(input);
      if (match.Success)
      {
        string[] hourMinuteSeconds = match.Groups[1].Value.Split(':', '.');

        if (hourMinuteSeconds.Length == 4)
        {
          double durationSeconds = Convert.ToInt32(hourMinuteSeconds[0]) * 60 * 60 +
                                   Convert.ToInt32(hourMinuteSeconds[1]) * 60 +
                                   Convert.ToDouble(hourMinuteSeconds[2] + "." + hourMinuteSeconds[3], NumberFormatInfo.InvariantInfo);
          videoFileInfo.Duration = TimeSpan.FromSeconds(durationSeconds);
        }
      }

      // Only digits and colons are captured, so "bitrate: 1205 kb/s" yields 1205. A value that
      // fails to parse leaves 0.
      Regex bitrateRegex = new Regex("[B|b]itrate:.((\\d|:)*)");
      match = bitrateRegex.Match(input);
      double bitRate = 0;
      if (match.Success)
      {
        double.TryParse(match.Groups[1].Value, out bitRate);
      }
      videoFileInfo.BitRate = bitRate;

      Regex audioFormatRegex = new Regex(": [A|a]udio: (\\w+)");
      match = audioFormatRegex.Match(input);
      if (match.Success)
      {
        videoFileInfo.AudioFormat = match.Groups[1].Value;
      }

      Regex videoFormatRegex = new Regex(": [V|v]ideo: (\\w+)");
      match = videoFormatRegex.Match(input);
      if (match.Success)
      {
        videoFileInfo.VideoFormat = match.Groups[1].Value;
      }

      // Takes the first comma-led pair of 2-to-4-digit numbers; for example, ", 1280x720" sets
      // Width 1280 and Height 720.
      Regex videoSizeRegex = new Regex(", (\\d{2,4})x(\\d{2,4})");
      match = videoSizeRegex.Match(input);
      if (match.Success)
      {
        int width;
        int.TryParse(match.Groups[1].Value, out width);

        int height;
        int.TryParse(match.Groups[2].Value, out height);

        videoFileInfo.Width = width;
        videoFileInfo.Height = height;
      }

      Regex videoRateRegex = new Regex(", ([0-9\\.]+) fps");
      match = videoRateRegex.Match(input);
      if (match.Success)
      {
        double framerate;
        double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out framerate);

        videoFileInfo.Framerate = framerate;
      }

      // Only 90, -90 or 270 swap the size, so 1920x1080 rotated by 90 becomes Width 1080, Height
      // 1920. Values such as 180 leave it unchanged.
      Regex videoRotationRegex = new Regex(@"(?:rotate\s+:|displaymatrix: rotation of) ([0-9\-]+)");
      match = videoRotationRegex.Match(input);
      if (match.Success)
      {
        int rotation;
        int.TryParse(match.Groups[1].Value, out rotation);
        if (rotation == 90 || rotation == -90 || rotation == 270)
        {
          int newWidth = videoFileInfo.Height;
          videoFileInfo.Height = videoFileInfo.Width;
          videoFileInfo.Width = newWidth;
        }
      }

      return videoFileInfo;

    }

  }
}
