// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2: no renderer and no script engine.
// Navigate raises NavigationStarting (Cancel honoured), fetches the URL over HTTP, and raises
// NavigationCompleted with the page's <title> as DocumentTitle. An answer sent as an attachment
// raises DownloadStarting instead. ExecuteScriptAsync runs no script and answers "null".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png,
        Jpeg,
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 Chrome/" + CoreWebView2Environment.Version;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    /// <summary>
    /// The stand-in keeps no cookies, so there is nothing to delete.
    /// </summary>
    public class CoreWebView2CookieManager
    {
        public void DeleteAllCookies()
        {
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });

        private readonly Control _control;
        private readonly SynchronizationContext _context;
        private readonly List<string> _history = new List<string>();
        private int _historyIndex = -1;

        internal CoreWebView2(Control control, CoreWebView2Environment environment, SynchronizationContext context)
        {
            _control = control;
            _context = context ?? new SynchronizationContext();
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public bool CanGoBack => _historyIndex > 0;
        public bool CanGoForward => _historyIndex < _history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            Load(uri, () =>
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
                _history.Add(uri);
                _historyIndex = _history.Count - 1;
            });
        }

        public void Reload()
        {
            if (Source != null)
            {
                Load(Source, () => { });
            }
        }

        public void GoBack()
        {
            if (CanGoBack)
            {
                var index = _historyIndex - 1;
                Load(_history[index], () => _historyIndex = index);
            }
        }

        public void GoForward()
        {
            if (CanGoForward)
            {
                var index = _historyIndex + 1;
                Load(_history[index], () => _historyIndex = index);
            }
        }

        private void Post(Action action)
        {
            _context.Post(_ => action(), null);
        }

        private void Load(string uri, Action onStarted)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                return;
            }
            onStarted();
            Task.Run(async () =>
            {
                HttpResponseMessage response = null;
                string body = null;
                try
                {
                    // A browser never sends the fragment.
                    var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uri).GetLeftPart(UriPartial.Query));
                    request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    request.Headers.ConnectionClose = true;
                    response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    var disposition = response.Content.Headers.ContentDisposition;
                    if (disposition != null && disposition.DispositionType == "attachment")
                    {
                        Post(() => StartDownload(uri, response));
                        return;
                    }
                    body = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                    response = null;
                }
                Post(() => Complete(uri, response, body));
            });
        }

        private void Complete(string uri, HttpResponseMessage response, string body)
        {
            Source = uri;
            var match = body == null ? Match.Empty : Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var title = match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : uri;
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(response != null && response.IsSuccessStatusCode));
        }

        private void StartDownload(string uri, HttpResponseMessage response)
        {
            var operation = new CoreWebView2DownloadOperation(uri, response, _context);
            var args = new CoreWebView2DownloadStartingEventArgs(operation);
            DownloadStarting?.Invoke(this, args);
            if (args.Cancel)
            {
                response.Dispose();
                return;
            }
            operation.ResultFilePath = args.ResultFilePath;
            operation.Start();
        }

        /// <summary>
        /// No script engine: nothing runs and the answer is "null".
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        /// <summary>
        /// No script engine: no page can call the host object, so nothing is kept.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject)
        {
        }

        /// <summary>
        /// Writes an image of the control into the stream.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var width = Math.Max(_control.Width, 1);
            var height = Math.Max(_control.Height, 1);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // The picture holds only the document title on white, unlike WebView2, which
                    // captures the rendered page.
                    graphics.Clear(Color.White);
                    graphics.DrawString(DocumentTitle ?? "", SystemFonts.DefaultFont, Brushes.Black, 4, 4);
                }
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens nothing in this stub, unlike WebView2, which opens the DevTools window.
        /// </summary>
        public void OpenDevToolsWindow()
        {
        }
    }
}
