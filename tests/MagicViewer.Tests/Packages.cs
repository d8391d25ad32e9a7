using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerCommon;
using Newtonsoft.Json.Linq;

namespace MagicViewer.Tests
{
    /// <summary>
    /// テスト用の教材パッケージ（.sdb）とユーザー情報を作る
    /// </summary>
    public static class Packages
    {
        /// <summary>
        /// The same id goes into product.json and the install right, so the two match.
        /// </summary>
        public const string ProductId = "0700001";

        public static byte[] Zip(Dictionary<string, byte[]> files, string password = null)
        {
            using (var memory = new MemoryStream())
            {
                // The zip stream is disposed before ToArray so its end records are written.
                // ToArray still works on a closed MemoryStream.
                using (var zip = new ZipOutputStream(memory))
                {
                    // A null password writes entries without encryption.
                    zip.Password = password;
                    foreach (var file in files)
                    {
                        zip.PutNextEntry(new ZipEntry(file.Key));
                        zip.Write(file.Value, 0, file.Value.Length);
                        zip.CloseEntry();
                    }
                }
                return memory.ToArray();
            }
        }

        public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        public static JObject TextbookJson(string bookId, string version = "1.0")
        {
            return new JObject
            {
                ["books"] = new JObject
                {
                    [bookId] = new JObject
                    {
                        ["book_id"] = bookId,
                        ["book_title"] = "数学" + bookId,
                        ["display_title"] = "数学" + bookId,
                        ["curriculum"] = "curri_a",
                        ["category"] = "math",
                        ["customer"] = "school",
                        ["type"] = "textbook",
                        ["latest_version"] = version,
                        ["divided_num"] = "1",
                        ["divided_name"] = new JObject { ["000"] = "本体", ["001"] = "第1章" },
                        ["divided_part"] = new JObject { ["000"] = "本体", ["001"] = "第1章" },
                        ["divided_latest_ver"] = new JObject { ["000"] = version, ["001"] = version },
                    }
                }
            };
        }

        /// <summary>
        /// 教材パッケージ（パート000と001）を dir に作り、そのパスを返す
        /// </summary>
        public static string WriteSdb(string dir, string bookId, string version = "1.0")
        {
            // The outer .sdb holds textbook.json plus one inner zip per part, named
            // bookId_part.zip. Only the outer archive uses SdbPassword.
            var files = new Dictionary<string, byte[]> { ["textbook.json"] = Text(TextbookJson(bookId, version).ToString()) };
            foreach (var part in new[] { "000", "001" })
            {
                files[bookId + "_" + part + ".zip"] = Zip(new Dictionary<string, byte[]>
                {
                    ["textbook/curri_a/" + bookId + "/" + part + "/index.html"] = Text("<html><title>" + bookId + "</title></html>"),
                });
            }
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, bookId + ".sdb");
            File.WriteAllBytes(path, Zip(files, Config.SdbPassword));
            return path;
        }

        public static void WriteProductJson(string dir, params string[] bookIds)
        {
            Directory.CreateDirectory(dir);
            var json = new JObject
            {
                ["product"] = new JObject { ["product_id"] = ProductId, ["group_no"] = "10", ["nendo"] = "24" },
                ["books"] = new JArray(bookIds),
            };
            File.WriteAllText(Path.Combine(dir, "product.json"), json.ToString());
        }

        /// <summary>
        /// インストール権（既定は無期限）を持つユーザー情報を書く
        /// </summary>
        public static void GrantInstallRight(string expire = "")
        {
            // An empty expire grants the right with no expiry date.
            var userInfo = new MagicViewerCommon.Services.UserService().LoadUserInfoJson();
            userInfo.AddInstallPriviledge(ProductId, expire, "10", "24");
        }
    }
}
