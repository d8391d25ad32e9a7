using System.IO;
using System.Linq;

namespace MagicViewerCommon.Extensions
{
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// サブフォルダを含めたファイルサイズの合計
        /// </summary>
        public static long GetTotalFileSize(this DirectoryInfo directory)
        {
            // Every nested file is counted. An empty folder gives 0, and a missing folder throws.
            return directory.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
    }
}
