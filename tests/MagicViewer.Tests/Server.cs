using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace MagicViewer.Tests
{
    /// <summary>
    /// 教材サーバの代替（stubs/TextbookServer）を、データの写しで起動する
    /// </summary>
    public sealed class Server : IDisposable
    {
        public const string Url = "http://localhost:8090";
        private readonly Process _process;
        public string DataDir { get; }

        public Server()
        {
            DataDir = Path.Combine(TestEnv.NewTempDir(), "data");
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), DataDir);
            // The expiry is written into the copied data before the server starts, so licence
            // checks hold whatever day the tests run. The shipped data folder itself is never
            // modified.
            SetExpiry(Expiry);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TextbookServer.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port 8090 --data \"" + DataDir + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            // The server counts as ready once a search request succeeds. A refused connection
            // surfaces from .Result as AggregateException and counts as not ready, until Wait
            // times out after 15 s.
            Viewer.Wait(() =>
            {
                try
                {
                    return Viewer.Http.GetAsync(Url + "/search/books?q=x").Result.IsSuccessStatusCode;
                }
                catch (AggregateException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// File.Copy does not overwrite, so `to` must be new or empty. DataDir always lies in a
        /// fresh temp folder.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (var dir in Directory.GetDirectories(from))
            {
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// 商品の有効期限（今日から一年後。固定の日付ではその日からテストが通らなくなる）
        /// </summary>
        public static DateTime Expiry => DateTime.Today.AddYears(1);

        /// <summary>
        /// accounts.json の商品の有効期限を変える
        /// </summary>
        public void SetExpiry(DateTime date)
        {
            var path = Path.Combine(DataDir, "accounts.json");
            var accounts = JObject.Parse(File.ReadAllText(path));
            // "$..products[*]" matches every products array at any depth. The invariant culture
            // keeps the month-first format independent of the current culture.
            foreach (var product in accounts.SelectTokens("$..products[*]"))
            {
                product["expire_at"] = date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            File.WriteAllText(path, accounts.ToString());
        }

        /// <summary>
        /// settings.json の値を変える
        /// </summary>
        public void Set(string key, JToken value)
        {
            var path = Path.Combine(DataDir, "settings.json");
            var settings = JObject.Parse(File.ReadAllText(path));
            // Adds or replaces only this key. Other settings are rewritten unchanged.
            settings[key] = value;
            File.WriteAllText(path, settings.ToString());
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            // 次のテストのサーバに、止めたサーバとの接続を使い回さない
            var servicePoint = System.Net.ServicePointManager.FindServicePoint(new Uri(Url));
            // Both the null and the empty group names are closed, so pooled connections under
            // either are dropped.
            servicePoint.CloseConnectionGroup(null);
            servicePoint.CloseConnectionGroup("");
        }
    }
}
