using System;

namespace MagicViewerCommon.Exceptions
{
    /// <summary>
    /// ログインの有効期限切れ
    /// </summary>
    public class LoginSessionExpiredException : Exception
    {
        /// <summary>
        /// This has a fixed message and takes no arguments.
        /// </summary>
        public LoginSessionExpiredException() : base("ログインの有効期限が切れました。")
        {
        }
    }
}
