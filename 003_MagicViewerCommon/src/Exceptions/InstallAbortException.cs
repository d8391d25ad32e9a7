using System;

namespace MagicViewerCommon.Exceptions
{
    /// <summary>
    /// インストールを中断した（メッセージは表示済み）
    /// </summary>
    public class InstallAbortException : Exception
    {
    }
}
