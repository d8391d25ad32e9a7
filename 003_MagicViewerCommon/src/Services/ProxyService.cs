/*
 * Runs a local HTTP listener that forwards each incoming request to a search base URL obtained
 * from ApiClientService, copying the method, headers and body out and then copying the status,
 * headers and body back. Start and Stop share the listener field: Start accepts contexts in a loop
 * and hands each to HandleRequestAsync on the thread pool, and Stop closes the listener to end
 * that loop. A second, synchronous set of methods follows the BeginGetContext/EndGetContext
 * pattern. In it, HandleRequest sends origin-form URLs to ProcessLocalRequest and absolute URLs to
 * ProcessProxyRequest, which builds the outgoing request with CreateRequest and streams bodies
 * with Relay.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace MagicViewerCommon.Services
{
    public class ProxyService
    {
        private HttpListener listener;

        /// <summary>
        /// async void: Start returns to the caller at the first await, and the accept loop keeps
        /// running in the background until Stop, which ends it quietly.
        /// </summary>
        public async void Start()
        {
            // A non-null listener means the proxy is already running, so a repeated Start is
            // ignored.
            if (listener != null) {
                return;
            }

            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8062/");
            listener.Start();
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) {
                    // Stop で待ち受けが閉じられた
                    return;
                }
                // Not awaited, so the loop returns to accepting the next request while this one is
                // handled; HandleRequestAsync catches its own failures.
                Task.Run(() => HandleRequestAsync(context));
            }
        }

        public void Stop()
        {
            if (listener == null) {
                return;
            }

            // Stop makes the pending GetContextAsync in Start throw, and Start then returns.
            listener.Stop();
            listener.Close();

            // Clearing the field lets a later Start create a fresh listener.
            listener = null;
        }

        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            try {
                // リクエストのURLを作成
                var clientUrl = ApiClientService.Instance.GetStdbSearchBaseUrl() + context.Request.RawUrl;

                // RawUrl keeps the path and query, so a request for /items?q=1 is sent to the base
                // URL followed unchanged by /items?q=1.
                var clientReq = WebRequest.CreateHttp(clientUrl);
                clientReq.Method = context.Request.HttpMethod;

                // リクエストヘッダーのコピー
                foreach (string key in context.Request.Headers) {
                    var keyword = key.ToLower();
                    // HttpWebRequest manages these three headers itself, and other headers it
                    // refuses are silently dropped by the empty catch.
                    if (keyword != "host" && keyword != "content-length" && keyword != "connection") {
                        try {
                            clientReq.Headers[key] = context.Request.Headers[key];
                        } catch { }
                    }
                }
                // Content-Type cannot be set through the Headers collection on HttpWebRequest, so
                // it is copied through the property.
                clientReq.ContentType = context.Request.ContentType;

                // POST・PUTはリクエストストリームをコピー
                if (context.Request.HttpMethod == "POST" || context.Request.HttpMethod == "PUT") {
                    using (var clientStream = await clientReq.GetRequestStreamAsync()) {
                        await context.Request.InputStream.CopyToAsync(clientStream);
                    }
                }

                // リクエスト
                using (var clientResp = (HttpWebResponse)(await clientReq.GetResponseAsync())) {
                    // レスポンスヘッダーのコピー
                    context.Response.StatusCode = (int)clientResp.StatusCode;
                    context.Response.StatusDescription = clientResp.StatusDescription;
                    foreach (string key in clientResp.Headers) {
                        var keyword = key.ToLower();
                        // These framing headers are left to HttpListenerResponse, because the body
                        // is streamed rather than sent with a fixed length.
                        if (keyword != "transfer-encoding" && keyword != "content-length" && keyword != "connection") {
                            context.Response.Headers[key] = clientResp.Headers[key];
                        }
                    }
                    context.Response.ContentType = clientResp.ContentType;

                    // レスポンスストリームをコピー
                    using (var clientStream = clientResp.GetResponseStream()) {
                        await clientStream.CopyToAsync(context.Response.OutputStream);
                    }
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse errorResp) {
                // Reached when the upstream answers with a non-success status; the upstream status
                // and body are passed through instead of becoming a 500.
                context.Response.StatusCode = (int)errorResp.StatusCode;
                context.Response.ContentType = errorResp.ContentType;
                using (var clientStream = errorResp.GetResponseStream()) {
                    if (clientStream != null) {
                        await clientStream.CopyToAsync(context.Response.OutputStream);
                    }
                }
            }
            catch (Exception e) {
                // Failures that carry no HTTP response, such as connection errors, become a 500
                // whose body is the exception message.
                context.Response.StatusCode = 500;
                using (var writer = new StreamWriter(context.Response.OutputStream)) {
                    await writer.WriteAsync(e.Message);
                }
            }
            finally {
                // Closing the output stream completes the response on every path, including both
                // error paths.
                context.Response.OutputStream.Close();
            }
        }

        /// <summary>
        /// Re-arms BeginGetContext before ending the current one, so accepting continues while this
        /// request is handled; on failure the response is aborted, and in all cases it is closed.
        /// </summary>
        private void EndGetContext(IAsyncResult ar)
        {
            var listener = ar.AsyncState as HttpListener;
            if (!listener.IsListening) {
                return;
            }

            HttpListenerContext context = null;
            try {
                listener.BeginGetContext(new AsyncCallback(EndGetContext), listener);
                context = listener.EndGetContext(ar);
                HandleRequest(context);
            }
            catch (Exception) {
                if (context != null)
                    context.Response.Abort();
            }
            finally {
                if (context != null)
                    context.Response.Close();
            }
        }

        private HttpWebRequest CreateRequest(HttpListenerContext context, bool keepalive)
        {
            HttpListenerRequest request = context.Request;

            // RawUrl is used as the whole target, so this path expects absolute URLs as a proxy
            // client sends them.
            HttpWebRequest clientReq = WebRequest.Create(request.RawUrl) as HttpWebRequest;

            clientReq.Method = request.HttpMethod;
            clientReq.ProtocolVersion = HttpVersion.Version11;
            clientReq.KeepAlive = keepalive;

            for (int i = 0; i < request.Headers.Count; ++i) {
                string key = request.Headers.GetKey(i).ToLower();
                // Only the name is lowercased for the switch; each value is forwarded as sent.
                string val = request.Headers.Get(i);
                // Headers that HttpWebRequest exposes as properties are mapped onto them; all
                // others go through Headers.Set, and any rejected by Set are dropped.
                switch (key) {
                case "host":
                    break;
                case "connection":
                case "proxy-connection":
                    clientReq.KeepAlive = keepalive;
                    break;
                case "referer":
                    clientReq.Referer = val;
                    break;
                case "user-agent":
                    clientReq.UserAgent = val;
                    break;
                case "accept":
                    clientReq.Accept = val;
                    break;
                case "content-length":
                    // The length comes from ContentLength64 rather than from parsing the header
                    // string.
                    clientReq.ContentLength = request.ContentLength64;
                    break;
                case "content-type":
                    clientReq.ContentType = val;
                    break;
                case "if-modified-since":
                    clientReq.IfModifiedSince = DateTime.Parse(val);
                    break;
                default:
                    try { clientReq.Headers.Set(key, val); } catch { }
                    break;
                }
            }

            return clientReq;
        }

        private void HandleRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;

            bool keepalive = request.KeepAlive;

            // Keep-alive is forced on when either header contains keep-alive in any case, even if
            // request.KeepAlive was false.
            if ((!String.IsNullOrEmpty(request.Headers["Connection"]) && request.Headers["Connection"].IndexOf("keep-alive", StringComparison.InvariantCultureIgnoreCase) >= 0) ||
                (!String.IsNullOrEmpty(request.Headers["Proxy-Connection"]) && request.Headers["Proxy-Connection"].IndexOf("keep-alive", StringComparison.InvariantCultureIgnoreCase) >= 0)) {
                keepalive = true;
            }

            // Origin-form URLs starting with "/" and the local-host prefix are answered locally;
            // every other URL is proxied.
            if (request.RawUrl.StartsWith("/") || request.RawUrl.StartsWith("http://local.ptron/")) {

                this.ProcessLocalRequest(context, keepalive);
            }
            else {

                this.ProcessProxyRequest(context, keepalive);
            }
        }

        private void ProcessProxyRequest(HttpListenerContext context, bool keepalive)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;

            HttpWebRequest clientReq = CreateRequest(context, keepalive);

            // Relay closes the upstream request stream, which completes the upload before
            // GetResponse is called.
            if (request.HasEntityBody) {
                Relay(request.InputStream, clientReq.GetRequestStream());
            }
            HttpWebResponse clientResp = null;
            try {
                clientResp = clientReq.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex) {
                clientResp = ex.Response as HttpWebResponse;
            }

            if (clientResp == null) {
                this.SendResponse(context, 502, "Bad Gateway", keepalive, null);
                return;
            }

            response.ProtocolVersion = HttpVersion.Version11;
            response.StatusCode = (int)clientResp.StatusCode;
            response.StatusDescription = clientResp.StatusDescription;
            response.KeepAlive = keepalive;

            for (int i = 0; i < clientResp.Headers.Count; ++i) {
                string key = clientResp.Headers.GetKey(i).ToLower();
                string val = clientResp.Headers.Get(i);
                switch (key) {
                // The keep-alive header is dropped, content-length is set through its property,
                // and the chunked flag is derived from the value, so "gzip, chunked" enables
                // chunking.
                case "keep-alive":
                    break;
                case "content-length":
                    response.ContentLength64 = clientResp.ContentLength;
                    break;
                case "transfer-encoding":
                    response.SendChunked = val.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                default:
                    try { response.Headers.Set(key, val); } catch { }
                    break;
                }
            }
            // Relay closes both the upstream body and the client output stream, which ends the
            // response before clientResp is closed.
            Relay(clientResp.GetResponseStream(), response.OutputStream);
            clientResp.Close();
        }

        private void ProcessLocalRequest(HttpListenerContext context, bool keepalive)
        {
            HttpListenerRequest request = context.Request;

            // Only an exact root URL gets the fixed text; any other local path gets 404.
            if (request.RawUrl.Equals("/") || request.RawUrl.Equals("http://local.ptron/")) {
                this.SendResponse(context, 200, "OK", keepalive, System.Text.Encoding.Default.GetBytes("Hello World"));
            }
            else {
                this.SendResponse(context, 404, "Not Found", keepalive, System.Text.Encoding.Default.GetBytes("404 not found"));
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, then closes both streams, so callers
        /// must not use either stream afterwards.
        /// </summary>
        private void Relay(Stream input, Stream output)
        {
            byte[] buf = new byte[4096];
            while (true) {
                int c = input.Read(buf, 0, buf.Length);
                if (c == 0) { break; }
                output.Write(buf, 0, c);
            }
            input.Close();
            output.Close();
        }

        private void SendResponse(HttpListenerContext context, int code, string description, bool keepalive, byte[] body)
        {
            HttpListenerResponse response = context.Response;

            response.StatusCode = code;
            response.StatusDescription = description;
            response.ProtocolVersion = HttpVersion.Version11;
            response.KeepAlive = keepalive;

            // With a body, closing the output stream finishes the response; with a null body only
            // the length is set to 0 and the stream stays open.
            if (body != null) {
                response.ContentType = "text/plain";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.OutputStream.Close();
            }
            else {
                response.ContentLength64 = 0;
            }
        }
        /// <summary>
        /// Behaves like SendResponse, except that the caller supplies the Content-Type for the
        /// body.
        /// </summary>
        private void SendFile(HttpListenerContext context, int code, string description, bool keepalive, byte[] body, string contentType)
        {
            HttpListenerResponse response = context.Response;

            response.StatusCode = code;
            response.StatusDescription = description;
            response.ProtocolVersion = HttpVersion.Version11;
            response.KeepAlive = keepalive;

            if (body != null) {
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.OutputStream.Close();
            }
            else {
                response.ContentLength64 = 0;
            }
        }

    }
}
