using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace MagicViewerApp.Services
{
    /// <summary>
    /// zip ファイルの作成
    /// </summary>
    public class ZipService
    {
        /// <summary>
        /// フォルダの中身を、Windows のエクスプローラーでも開ける形式（ZipCrypto、UTF-8 のファイル名）で zip にする
        /// パスワードが空なら暗号化しない
        /// </summary>
        public void CreateCompatibleZip(string path, string folder, string password)
        {
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.SetLevel(6);
                if (!string.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                }
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var name = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                    var entry = new ZipEntry(ZipEntry.CleanName(name))
                    {
                        DateTime = File.GetLastWriteTime(file),
                        IsUnicodeText = true,
                    };
                    zip.PutNextEntry(entry);
                    using (var input = File.OpenRead(file))
                    {
                        input.CopyTo(zip);
                    }
                    zip.CloseEntry();
                }
            }
        }
    }
}
