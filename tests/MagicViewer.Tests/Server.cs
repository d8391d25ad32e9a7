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
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TextbookServer.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port 8090 --data \"" + DataDir + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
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
        /// settings.json の値を変える
        /// </summary>
        public void Set(string key, JToken value)
        {
            var path = Path.Combine(DataDir, "settings.json");
            var settings = JObject.Parse(File.ReadAllText(path));
            settings[key] = value;
            File.WriteAllText(path, settings.ToString());
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            // 次のテストのサーバに、止めたサーバとの接続を使い回さない
            var servicePoint = System.Net.ServicePointManager.FindServicePoint(new Uri(Url));
            servicePoint.CloseConnectionGroup(null);
            servicePoint.CloseConnectionGroup("");
        }
    }
}
