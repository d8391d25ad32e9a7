// Book, download, cooperation and exercise endpoints of the textbook server's replacement.
// A download or update is prepared as the real server does it: 202 with Location and
// Retry-After, then a 302 to the package, a zip holding textbook.json and one
// "<book>_<part>.zip" for each asked part, built from data/books/<book>/parts/<part>/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace TextbookServer
{
    partial class Program
    {
        private const string BookTokenAccount = "*books*";
        private static readonly ConcurrentDictionary<string, Package> Packages = new ConcurrentDictionary<string, Package>();

        private class Package
        {
            public string BookId;
            public string[] Parts;
            public string FileName;
        }

        private static JObject Book(string bookId)
        {
            var path = Path.Combine(_dataDir, "books", bookId, "book.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// textbook.json の形（"books" と、あれば "contents"）
        /// </summary>
        private static JObject TextbookJson(JObject book)
        {
            var contents = book["contents"];
            var data = (JObject)book.DeepClone();
            data.Remove("contents");
            var json = new JObject { ["books"] = new JObject { [book.Value<string>("book_id")] = data } };
            if (contents != null)
            {
                json["contents"] = contents;
            }
            return json;
        }

        private static void File404(HttpListenerContext context, string path)
        {
            if (!File.Exists(path))
            {
                Json(context, 404, Error("not_found"));
                return;
            }
            var bytes = File.ReadAllBytes(path);
            context.Response.StatusCode = 200;
            context.Response.ContentType = path.EndsWith(".json") ? "application/json; charset=utf-8" : "text/csv; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private static void Prepare(HttpListenerContext context, string bookId, IEnumerable<string> parts, string fileName, JObject answer)
        {
            var id = Guid.NewGuid().ToString("N");
            Packages[id] = new Package { BookId = bookId, Parts = parts.Distinct().ToArray(), FileName = fileName };
            context.Response.Headers["Location"] = "http://localhost:" + context.Request.Url.Port + "/v1/downloads/" + id;
            context.Response.Headers["Retry-After"] = "1";
            Json(context, 202, answer);
        }

        private static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipOutputStream(memory))
                {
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

        private static byte[] BuildPackage(Package package)
        {
            var files = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("textbook.json", System.Text.Encoding.UTF8.GetBytes(TextbookJson(Book(package.BookId)).ToString())),
            };
            foreach (var part in package.Parts)
            {
                var dir = Path.Combine(_dataDir, "books", package.BookId, "parts", part);
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                var partFiles = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Select(file => new KeyValuePair<string, byte[]>(file.Substring(dir.Length + 1).Replace('\\', '/'), File.ReadAllBytes(file)));
                files.Add(new KeyValuePair<string, byte[]>(package.BookId + "_" + part + ".zip", Zip(partFiles)));
            }
            return Zip(files);
        }

        private static bool BookApi(HttpListenerContext context, string path, string body)
        {
            var request = context.Request;
            var method = request.HttpMethod;
            Match m;
            if (path == "/books/token" && method == "POST")
            {
                if (Bearer(request) != Settings.Value<string>("secret_key"))
                {
                    Json(context, 401, Error("invalid_secret"));
                    return true;
                }
                Json(context, 200, new JObject { ["auth"] = new JObject { ["token"] = NewToken(BookTokenAccount), ["valid_until"] = Settings.Value<int>("token_lifetime_seconds").ToString() } });
            }
            else if ((m = Regex.Match(path, "^/books/([^/]+)(/update)?$")).Success)
            {
                // 教材API: 秘密鍵で得たトークンが要る
                var book = Book(m.Groups[1].Value);
                if (TokenAccount(Bearer(request)) != BookTokenAccount)
                {
                    Json(context, 401, Error("invalid_token"));
                }
                else if (book == null)
                {
                    Json(context, 404, Error("book_not_found"));
                }
                else if (m.Groups[2].Success && method == "POST")
                {
                    var parts = JObject.Parse(body)["parts"].Select(part => part.Value<string>());
                    Prepare(context, book.Value<string>("book_id"), parts, "books_diff.zip", new JObject { ["book"] = new JObject { ["book_id"] = book["book_id"] } });
                }
                else
                {
                    Json(context, 200, TextbookJson(book));
                }
            }
            else if ((m = Regex.Match(path, "^/accounts/([^/]+)/books/chapters$")).Success && method == "GET")
            {
                var accountId = Uri.UnescapeDataString(m.Groups[1].Value);
                if (TokenAccount(Bearer(request)) != accountId)
                {
                    Json(context, 401, Error("token_expired"));
                    return true;
                }
                // アカウントの商品に含まれる教材と、その商品（有効期限つき）
                var books = new JObject();
                foreach (JObject product in Account(accountId)["products"])
                {
                    foreach (var bookId in product["book_ids"].Select(id => id.Value<string>()))
                    {
                        var book = Book(bookId);
                        if (book == null)
                        {
                            continue;
                        }
                        if (books[bookId] == null)
                        {
                            book.Remove("contents");
                            book["products"] = new JArray();
                            // book.json が求める最小のビューアのバージョン（min_viewer_version）と、ビューアが送るバージョンを比べる
                            var minViewerVersion = book.Value<string>("min_viewer_version");
                            book["is_compatible"] = minViewerVersion == null || (Version.TryParse(request.Headers["APP-VIEWER-VERSION"], out var viewerVersion) && viewerVersion >= new Version(minViewerVersion));
                            books[bookId] = book;
                        }
                        ((JArray)books[bookId]["products"]).Add(new JObject { ["product_id"] = product["product_id"], ["expire_at"] = product["expire_at"] });
                    }
                }
                Json(context, 200, new JObject { ["books"] = books });
            }
            else if ((m = Regex.Match(path, "^/accounts/([^/]+)/products/([^/]+)/books/([^/]+)/download$")).Success && method == "POST")
            {
                var accountId = Uri.UnescapeDataString(m.Groups[1].Value);
                if (TokenAccount(Bearer(request)) != accountId)
                {
                    Json(context, 401, Error("token_expired"));
                    return true;
                }
                var product = Account(accountId)["products"].FirstOrDefault(p => p.Value<string>("product_id") == m.Groups[2].Value);
                var bookId = m.Groups[3].Value;
                if (product == null || !product["book_ids"].Any(id => id.Value<string>() == bookId) || Book(bookId) == null)
                {
                    Json(context, 403, Error("no_right"));
                    return true;
                }
                var parts = JObject.Parse(body)["whole"].Select(part => part.Value<string>());
                Prepare(context, bookId, parts, "books.zip", new JObject { ["book"] = new JObject { ["book_id"] = bookId, ["expire_at"] = product["expire_at"] } });
            }
            else if ((m = Regex.Match(path, "^/downloads/([^/]+)(/file)?$")).Success && method == "GET")
            {
                if (!Packages.TryGetValue(m.Groups[1].Value, out var package))
                {
                    Json(context, 404, Error("not_found"));
                }
                else if (!m.Groups[2].Success)
                {
                    // 準備ができたのでファイルへ
                    context.Response.StatusCode = 302;
                    context.Response.Headers["Location"] = "http://localhost:" + request.Url.Port + "/v1/downloads/" + m.Groups[1].Value + "/file";
                    context.Response.OutputStream.Close();
                }
                else
                {
                    var bytes = BuildPackage(package);
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/zip";
                    context.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + package.FileName + "\"";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.OutputStream.Close();
                }
            }
            else if ((m = Regex.Match(path, "^/renkei/([^/]+)/([^/]+)$")).Success && method == "GET")
            {
                File404(context, Path.Combine(_dataDir, "renkei", Path.GetFileName(Uri.UnescapeDataString(m.Groups[1].Value)), Path.GetFileName(Uri.UnescapeDataString(m.Groups[2].Value))));
            }
            else if ((m = Regex.Match(path, "^/exercise/([^/]+)/exercise_common.json$")).Success && method == "GET")
            {
                File404(context, Path.Combine(_dataDir, "exercise", Path.GetFileName(Uri.UnescapeDataString(m.Groups[1].Value)), "exercise_common.json"));
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
