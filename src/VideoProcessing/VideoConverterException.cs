/*
 * Carries a converter failure together with the converter's log text and the argument string it
 * was launched with, and appends both to the standard exception text. The shorter constructors
 * chain into the three-argument one, which fills any value not given with an empty string.
 */
using System;
using System.Text;

namespace VideoProcessing
{
  public class VideoConverterException : Exception
  {

    public VideoConverterException(string message)
      : this(message, string.Empty)
    {
    }

    public VideoConverterException(string message, string log)
      : this(message, log, string.Empty)
    {
      this.Log = log;
    }

    public VideoConverterException(string message, string log, string arguments)
      : base(message)
    {
      this.Log = log;
      this.Arguments = arguments;
    }

    public string Log { get; private set; }
    public string Arguments { get; private set; }

    public override string ToString()
    {
      string baseMessage = base.ToString();
      StringBuilder additionalMessages = new StringBuilder();

      additionalMessages.AppendLine();
      // Each bracketed section is written only when its value is non-empty, so an exception built
      // from just a message prints the base text plus one trailing line break.
      if (!string.IsNullOrEmpty(this.Arguments))
      {
        additionalMessages.AppendLine();
        additionalMessages.AppendLine("[VIDEO CONVERTER ARGUMENTS]");
        additionalMessages.AppendLine(this.Arguments);
        additionalMessages.AppendLine("[/VIDEO CONVERTER ARGUMENTS]");
      }

      if (!string.IsNullOrEmpty(this.Log))
      {
        additionalMessages.AppendLine();
        additionalMessages.AppendLine("[VIDEO CONVERTER LOG]");
        additionalMessages.AppendLine(this.Log);
        additionalMessages.AppendLine("[/VIDEO CONVERTER LOG]");
      }
      return baseMessage + additionalMessages;
    }
  }
}
