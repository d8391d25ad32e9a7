// Replacement for the textbook server that the viewer talks to through ApiClientService (account,
// book, download, cooperation and exercise APIs) and the search API that its proxy relays to.
// The real server cannot be had here. This small HTTP server answers each endpoint from the data
// folder (accounts.json, settings.json, books/, renkei/, exercise/) and the request; its tokens are
// signed, not stored.
//   mono TextbookServer.exe [--port 8090] [--data <folder>]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TextbookServer
{
    partial class Program
    {
        private static string _dataDir;

        static void Main(string[] args)
        {
            var port = 8090;
            _dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") _dataDir = Path.GetFullPath(args[i + 1]);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("TextbookServer listening on http://localhost:" + port + "/ with data " + _dataDir);
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static JObject Settings => JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "settings.json")));

        private static JObject Accounts => JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "accounts.json")));

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
            try
            {
                if (path.StartsWith("/search"))
                {
                    Search(context, path.Substring("/search".Length), body);
                }
                else if (path == "/stdb/login" && request.HttpMethod == "POST")
                {
                    StdbLogin(context, HttpUtility.ParseQueryString(body));
                }
                else if (path.StartsWith("/v1/"))
                {
                    if (Settings.Value<bool>("maintenance"))
                    {
                        Json(context, 503, new JObject { ["error"] = new JObject { ["code"] = "maintenance", ["message"] = "メンテナンス中です。" } });
                    }
                    else
                    {
                        Api(context, path.Substring("/v1".Length), body);
                    }
                }
                else
                {
                    Json(context, 404, Error("not_found"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Json(context, 500, Error(ex.Message));
            }
        }

        private static JObject Error(string code)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code } };
        }

        internal static void Json(HttpListenerContext context, int status, JToken json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private static string Bearer(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            return authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length) : "";
        }

        /// <summary>
        /// A signed token "account.expiry.signature", so it stays valid across restarts until it
        /// expires.
        /// </summary>
        private static string NewToken(string accountId)
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(accountId)) + "." + DateTime.UtcNow.AddSeconds(Settings.Value<int>("token_lifetime_seconds")).Ticks;
            return payload + "." + Sign(payload);
        }

        private static string Sign(string payload)
        {
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(Settings.Value<string>("secret_key"))))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
            }
        }

        /// <summary>
        /// The account of a token that is signed here and has not expired, or null.
        /// </summary>
        private static string TokenAccount(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2] || !long.TryParse(parts[1], out var ticks) || ticks < DateTime.UtcNow.Ticks)
            {
                return null;
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
        }

        private static JObject Account(string accountId)
        {
            return accountId == null ? null : Accounts[accountId] as JObject;
        }

        private static void StdbLogin(HttpListenerContext context, System.Collections.Specialized.NameValueCollection form)
        {
            var accountId = form["userId"];
            var account = Account(accountId);
            // パスワード、またはソーシャルログインで得たトークン
            var valid = account != null && (form["password"] != null
                ? account.Value<string>("password") == form["password"]
                : form["status"] == "200" && TokenAccount(form["token"]) == accountId);
            Json(context, 200, valid
                ? new JObject { ["resultCode"] = "00000", ["apiToken"] = NewToken(accountId) }
                : new JObject { ["resultCode"] = "10001", ["message"] = "ログインできませんでした。" });
        }

        /// <summary>
        /// Finds the books whose title or id contains q (query string, or "q" in a JSON body).
        /// </summary>
        private static void Search(HttpListenerContext context, string path, string body)
        {
            if (path != "/books")
            {
                Json(context, 404, Error("not_found"));
                return;
            }
            var q = context.Request.QueryString["q"];
            if (q == null && body.Length > 0)
            {
                q = JObject.Parse(body).Value<string>("q");
            }
            if (string.IsNullOrEmpty(q))
            {
                Json(context, 400, Error("q_required"));
                return;
            }
            var results = new JArray(Books()
                .Where(book => book.Value<string>("book_id").Contains(q) || book.Value<string>("book_title").Contains(q))
                .Select(book => new JObject { ["book_id"] = book["book_id"], ["book_title"] = book["book_title"] }));
            Json(context, 200, new JObject { ["q"] = q, ["results"] = results });
        }

        private static JObject[] Books()
        {
            var dir = Path.Combine(_dataDir, "books");
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, "book.json"))).Select(d => JObject.Parse(File.ReadAllText(Path.Combine(d, "book.json")))).ToArray()
                : new JObject[0];
        }

        private static void Api(HttpListenerContext context, string path, string body)
        {
            var request = context.Request;
            Match m;
            if ((m = Regex.Match(path, "^/accounts/([^/]+)/token$")).Success && request.HttpMethod == "POST")
            {
                // アカウントトークン: Bearer はパスワード
                var accountId = Uri.UnescapeDataString(m.Groups[1].Value);
                var account = Account(accountId);
                if (account == null || account.Value<string>("password") != Bearer(request))
                {
                    Json(context, 401, new JObject { ["error"] = new JObject { ["code"] = "invalid_credentials", ["message"] = "アカウントIDまたはパスワードが正しくありません。" } });
                    return;
                }
                Json(context, 200, new JObject { ["account"] = new JObject { ["id"] = accountId, ["token"] = NewToken(accountId) } });
            }
            else if ((m = Regex.Match(path, "^/accounts/([^/]+)(/products)?$")).Success && request.HttpMethod == "GET")
            {
                // アカウント情報・商品一覧: 失敗は 200 の本文の status で返す
                var accountId = Uri.UnescapeDataString(m.Groups[1].Value);
                if (TokenAccount(request.QueryString["token"]) != accountId)
                {
                    Json(context, 200, new JObject { ["status"] = "401", ["error"] = new JObject { ["code"] = "token_expired" } });
                    return;
                }
                var account = Account(accountId);
                Json(context, 200, m.Groups[2].Success
                    ? new JObject { ["status"] = "200", ["products"] = account["products"] }
                    : new JObject { ["status"] = "200", ["account"] = new JObject { ["id"] = accountId, ["name"] = account["name"], ["type"] = account["type"] } });
            }
            else if (BookApi(context, path, body))
            {
            }
            else
            {
                Json(context, 404, Error("not_found"));
            }
        }
    }
}
