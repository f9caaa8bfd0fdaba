using System;

namespace ControlGradeDesign
{
    /// <summary>
    /// An export to a control file that failed: Message tells why, MessageSummary is the title the
    /// window shows it under.
    /// </summary>
    public class ExportControlFileException : Exception
    {
        public ExportControlFileException(string error, string summary)
            : base(error)
        {
            MessageSummary = summary;
        }

        public string MessageSummary { get; }
    }
}
