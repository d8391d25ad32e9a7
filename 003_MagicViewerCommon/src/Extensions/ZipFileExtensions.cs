using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace MagicViewerCommon.Extensions
{
    /// <summary>
    /// 教材ファイル（zip）の操作
    /// 連携ファイルは「…/bookCooperation.json」と同じフォルダ、演習共通ファイルは「…/{演習ID}/exercise_common.json」と同じフォルダにある
    /// </summary>
    public static class ZipFileExtensions
    {
        public static bool ContainsEntry(this ZipFile zip, string entryName)
        {
            return zip.GetEntry(entryName) != null;
        }

        public static bool EntriesAny(this ZipFile zip, Func<ZipEntry, bool> predicate)
        {
            return zip.Cast<ZipEntry>().Any(predicate);
        }

        public static double GetUncompressedFileSizeInGigaByte(this ZipFile zip)
        {
            // The total of entry sizes is in bytes, so 1,610,612,736 bytes gives 1.5.
            return zip.Cast<ZipEntry>().Sum(entry => entry.Size) / (1024d * 1024d * 1024d);
        }

        public static Task ExtractAllAsync(this ZipFile zip, string outPath, TaskScheduler scheduler)
        {
            // This cannot be cancelled. It runs on the scheduler the caller passes.
            return Task.Factory.StartNew(() => zip.ExtractAll(outPath), CancellationToken.None, TaskCreationOptions.None, scheduler);
        }

        /// <summary>
        /// すべてのエントリを展開する（パスワードは zip.Password のもの）
        /// </summary>
        public static void ExtractAll(this ZipFile zip, string outPath)
        {
            foreach (ZipEntry entry in zip)
            {
                // Entry names use '/' and are joined under outPath as they are.
                zip.ExtractEntry(entry, Path.Combine(outPath, entry.Name));
            }
        }

        private static void ExtractEntry(this ZipFile zip, ZipEntry entry, string path)
        {
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(path);
                return;
            }
            // Parent folders are created because file entries may come before their folder entries
            // or without them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var input = zip.GetInputStream(entry))
            using (var output = File.Create(path))
            {
                input.CopyTo(output);
            }
        }

        private static ZipEntry FindEntry(this ZipFile zip, string fileName)
        {
            // The first file with that name in any folder wins, and the folder is not checked.
            return zip.Cast<ZipEntry>().FirstOrDefault(entry => entry.IsFile && Path.GetFileName(entry.Name) == fileName);
        }

        private static JObject ReadJson(this ZipFile zip, ZipEntry entry)
        {
            using (var reader = new StreamReader(zip.GetInputStream(entry)))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// 直下の textbook.json。なければ null
        /// </summary>
        public static JObject ExtractTextbookJson(this ZipFile zip)
        {
            // Only the entry at the archive root matches, unlike FindEntry.
            var entry = zip.GetEntry(Config.TextbookJsonFileName);
            return entry == null ? null : zip.ReadJson(entry);
        }

        /// <summary>
        /// 連携バージョンJSON。なければ null
        /// </summary>
        public static JToken ExtractRenkeiJson(this ZipFile zip)
        {
            var entry = zip.FindEntry(Config.RenkeiVersionJsonFileName);
            return entry == null ? null : zip.ReadJson(entry);
        }

        /// <summary>
        /// 演習共通JSON（演習ID → 内容）。なければ null
        /// </summary>
        public static Dictionary<string, JToken> ExtractExerciseCommonJson(this ZipFile zip)
        {
            var entry = zip.FindEntry(Config.ExerciseCommonJsonFileName);
            if (entry == null)
            {
                return null;
            }
            // The id is the name of the JSON's parent folder: "a/EX01/exercise_common.json" gives
            // "EX01".
            var id = Path.GetFileName(Path.GetDirectoryName(entry.Name));
            return new Dictionary<string, JToken> { { id, zip.ReadJson(entry) } };
        }

        /// <summary>
        /// 連携ファイルを教材ファイルから連携フォルダにコピーする
        /// </summary>
        public static void DownloadRenkeiFiles(this ZipFile zip)
        {
            // The entry must exist, as when ExtractRenkeiJson is non-null. Otherwise versionEntry
            // is null.
            var versionEntry = zip.FindEntry(Config.RenkeiVersionJsonFileName);
            var id = zip.ReadJson(versionEntry).Value<string>("ID");
            // "ID" in the version JSON names the destination subfolder.
            zip.CopyFolderFiles(Path.GetDirectoryName(versionEntry.Name), Path.Combine(Config.RenkeiFolderPath, id));
        }

        /// <summary>
        /// 演習共通ファイルを教材ファイルから演習フォルダにコピーする
        /// </summary>
        public static void DownloadExerciseCommonFiles(this ZipFile zip, string exerciseId)
        {
            var jsonEntry = zip.FindEntry(Config.ExerciseCommonJsonFileName);
            zip.CopyFolderFiles(Path.GetDirectoryName(jsonEntry.Name), Path.Combine(Config.ExercisePath, exerciseId));
        }

        private static void CopyFolderFiles(this ZipFile zip, string folder, string destDir)
        {
            // GetDirectoryName may return '\' separators, but zip names use '/'. An empty folder
            // means root-level files.
            var prefix = string.IsNullOrEmpty(folder) ? "" : folder.Replace('\\', '/') + "/";
            foreach (ZipEntry entry in zip)
            {
                // Only direct children are copied. With prefix "x/r/", "x/r/a.png" is copied as
                // a.png, but "x/r/s/b.png" is skipped.
                if (entry.IsFile && entry.Name.StartsWith(prefix) && entry.Name.IndexOf('/', prefix.Length) < 0)
                {
                    zip.ExtractEntry(entry, Path.Combine(destDir, entry.Name.Substring(prefix.Length)));
                }
            }
        }
    }
}
