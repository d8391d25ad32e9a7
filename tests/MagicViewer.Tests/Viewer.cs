using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MagicViewerApp;
using MagicViewerApp.Forms;
using MagicViewerApp.JsBinders;

namespace MagicViewer.Tests
{
    /// <summary>
    /// ビューアを Program の Main から起動し（UIスレッドは別）、終了確認に答えて閉じる
    /// </summary>
    public sealed class Viewer : IDisposable
    {
        private readonly ManualResetEventSlim _ended;
        public MainForm Form { get; private set; }
        public WinCefJsBinder Binder => Dialogs.Get<WinCefJsBinder>(Form, "<WinCefBindObject>k__BackingField");
        public static readonly HttpClient Http = new HttpClient();

        public Viewer()
        {
            // Relative paths used by the app resolve against the build folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var program = typeof(MainForm).Assembly.GetType("MagicViewerApp.Program");
            // 新しいプロセスと同じく、検索プロキシは起動していない状態から始める
            program.GetField("_proxy", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // _ended is set when Main returns, whether it returns normally or by an exception.
            _ended = UiThread.Start(() => main.Invoke(null, null));
            // Forms left from a previous run may still be listed, so only a visible, undisposed
            // MainForm counts.
            Form = Wait(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(form => !form.IsDisposed && form.Visible), 30000);
            Wait(() => Ui(() => Form.TabPages.Any() && !Form.TabPages.Any(tab => tab.Text.Contains("Loading"))));
        }

        public static T Wait<T>(Func<T> get, int timeoutMs = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                var value = get();
                // default(T) (null, false, 0) means not ready. A predicate therefore waits for
                // true, and a genuine default result would time out.
                if (!Equals(value, default(T)))
                {
                    return value;
                }
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(100);
            }
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)Form.Invoke(func);
        }

        /// <summary>
        /// UIスレッドでダイアログに答え始める
        /// </summary>
        public Dialogs Answer(Func<Form, bool> handler = null)
        {
            return Ui(() => new Dialogs(handler));
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// 本棚以外のタブの種類と名前
        /// </summary>
        public string[] Tabs()
        {
            return Ui(() => Form.TabPages.Select(tab => tab.TabType.GetName() + ":" + tab.TabInfo.TabName).ToArray());
        }

        public void Dispose()
        {
            if (!_ended.IsSet)
            {
                // Dialogs are answered before closing, so the exit confirmation cannot block
                // Close. They are disposed on the UI thread where they were created.
                var dialogs = Answer();
                Ui(() => Form.Close());
                _ended.Wait(30000);
                UiThread.Run(dialogs.Dispose);
            }
        }
    }
}
