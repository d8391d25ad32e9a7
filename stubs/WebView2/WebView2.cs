// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2. The real control hosts the WebView2
// runtime, a Windows-only renderer that cannot run here. This control renders nothing: it loads
// pages over HTTP through CoreWebView2 and raises the same events, so the viewer's code runs.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public bool AllowExternalDrop { get; set; } = true;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>
        /// Creates the CoreWebView2 (events are raised on the calling UI thread) and raises
        /// CoreWebView2InitializationCompleted.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment(), SynchronizationContext.Current);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Setting it navigates to the URL.
        /// </summary>
        public Uri Source
        {
            get { return CoreWebView2 == null || CoreWebView2.Source == null ? null : new Uri(CoreWebView2.Source); }
            set { CoreWebView2?.Navigate(value.AbsoluteUri); }
        }
    }
}
