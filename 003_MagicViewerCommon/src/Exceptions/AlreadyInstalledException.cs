using System;

namespace MagicViewerCommon.Exceptions
{
    /// <summary>
    /// すでにインストールされている
    /// </summary>
    public class AlreadyInstalledException : Exception
    {
        /// <summary>
        /// The caller's text becomes Exception.Message unchanged.
        /// </summary>
        public AlreadyInstalledException(string message) : base(message)
        {
        }
    }
}
