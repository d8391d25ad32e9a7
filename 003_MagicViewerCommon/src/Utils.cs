using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MagicViewerCommon
{
    /// <summary>
    /// 共通処理
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 既知フォルダ
        /// </summary>
        public enum KnownFolder
        {
            Downloads,
        }

        private static readonly Dictionary<KnownFolder, Guid> KnownFolderGuids = new Dictionary<KnownFolder, Guid>
        {
            { KnownFolder.Downloads, new Guid("374DE290-123F-4565-9164-39C4925E467B") },
        };

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        /// <summary>
        /// 既知フォルダのパスを返す（Windows 以外ではユーザーフォルダ直下の同名フォルダ）
        /// </summary>
        public static string GetKnownFolder(KnownFolder knownFolder)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT
                && SHGetKnownFolderPath(KnownFolderGuids[knownFolder], 0, IntPtr.Zero, out string path) == 0)
            {
                return path;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), knownFolder.ToString());
        }

        /// <summary>
        /// フォルダが存在すれば削除する（読み取り専用属性も外す）
        /// </summary>
        public static void SafeDeleteDirectory(string path, bool recursive)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            if (recursive)
            {
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
            Directory.Delete(path, recursive);
        }
    }
}
