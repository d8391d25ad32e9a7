using System;

namespace MagicViewerCommon.Exceptions
{
    /// <summary>
    /// textbook.jsonの形式が正しくない
    /// </summary>
    public class TextbookJsonFormatException : Exception
    {
        /// <summary>
        /// The caller's text describes what is wrong in textbook.json.
        /// </summary>
        public TextbookJsonFormatException(string message) : base(message)
        {
        }
    }
}
