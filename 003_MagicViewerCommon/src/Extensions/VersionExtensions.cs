using System;

namespace MagicViewerCommon.Extensions
{
    public static class VersionExtensions
    {
        /// <summary>
        /// アプリのバージョン表記（major.minor.build）
        /// </summary>
        public static string ToAppVersionString(this Version version)
        {
            // Build is -1 when unset, so "1.2" prints as "1.2.0".
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }
}
