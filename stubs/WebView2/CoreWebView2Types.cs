// Stand-in for the Microsoft.Web.WebView2.Core environment, event argument and download types
// that the viewer uses.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal const string Version = "120.0.0.0";

        /// <summary>
        /// A fixed value in this stub; WebView2 reports the version of the installed runtime.
        /// </summary>
        public string BrowserVersionString => Version;

        /// <summary>
        /// Both folders are ignored in this stub and it always succeeds; WebView2 uses them to find
        /// the runtime and keep user data, and fails when no runtime is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception exception)
        {
            InitializationException = exception;
        }

        public bool IsSuccess => InitializationException == null;
        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation)
        {
            DownloadOperation = operation;
            ResultFilePath = operation.ResultFilePath;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed,
    }

    public enum CoreWebView2DownloadInterruptReason
    {
        None,
        UserCanceled,
        NetworkFailed,
    }

    /// <summary>
    /// Saves the answer's body to ResultFilePath, raising BytesReceivedChanged as it goes and
    /// StateChanged at the end.
    /// </summary>
    public class CoreWebView2DownloadOperation
    {
        private readonly HttpResponseMessage _response;
        private readonly SynchronizationContext _context;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        internal CoreWebView2DownloadOperation(string uri, HttpResponseMessage response, SynchronizationContext context)
        {
            _response = response;
            _context = context;
            var headers = response.Content.Headers;
            ContentDisposition = headers.ContentDisposition?.ToString() ?? "";
            TotalBytesToReceive = (ulong?)headers.ContentLength;
            var name = headers.ContentDisposition?.FileName?.Trim('"') ?? Path.GetFileName(new Uri(uri).LocalPath);
            // The default file goes to the temp folder here; WebView2 defaults to the user's
            // download folder.
            ResultFilePath = Path.Combine(Path.GetTempPath(), name);
        }

        public string ContentDisposition { get; }
        public string ResultFilePath { get; internal set; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; private set; }
        public CoreWebView2DownloadState State { get; private set; } = CoreWebView2DownloadState.InProgress;
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }

        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;

        public void Cancel()
        {
            _cancel.Cancel();
        }

        private void Post(Action action)
        {
            _context.Post(_ => action(), null);
        }

        internal void Start()
        {
            Task.Run(async () =>
            {
                try
                {
                    // The browser makes the folder of the result file before it writes.
                    Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath));
                    using (var source = await _response.Content.ReadAsStreamAsync())
                    using (var dest = File.Create(ResultFilePath))
                    {
                        var buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
                        {
                            await dest.WriteAsync(buffer, 0, read);
                            total += read;
                            var received = total;
                            Post(() =>
                            {
                                BytesReceived = received;
                                BytesReceivedChanged?.Invoke(this, null);
                            });
                        }
                    }
                    Post(() =>
                    {
                        TotalBytesToReceive = TotalBytesToReceive ?? (ulong)BytesReceived;
                        State = CoreWebView2DownloadState.Completed;
                        StateChanged?.Invoke(this, null);
                    });
                }
                catch (Exception)
                {
                    Post(() =>
                    {
                        InterruptReason = _cancel.IsCancellationRequested ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.NetworkFailed;
                        State = CoreWebView2DownloadState.Interrupted;
                        StateChanged?.Invoke(this, null);
                    });
                }
                finally
                {
                    _response.Dispose();
                }
            });
        }
    }
}
