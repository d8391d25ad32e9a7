/*
 * Serves files from one root folder over HTTP with an HttpListener that starts listening for the
 * given prefixes at construction. Run starts a pool-thread loop that blocks on GetContext and
 * hands each request to its own pool work item. That item maps the URL to a file through the
 * responder delegate (SendResponse) and picks a Content-Type from the extension. It then writes
 * either the whole file or, for a listed media type with a parseable Range start, one chunk of at
 * most about 5 MB with status 206; a null mapping gives an empty body. Stop, or an error in the
 * accept loop, shuts the listener down, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace DrasaVo.Http
{
    public class WebServer
    {
        /// <summary>
        /// The one listener is shared by the constructor, the accept loop, every request work item
        /// and Stop.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Set to SendResponse in the constructor and called once per request to turn it into a
        /// local file path or null.
        /// </summary>
        private readonly Func<HttpListenerRequest, string> _responderMethod;
        /// <summary>
        /// The decoded URL path, which begins with a backslash, is appended to this root by plain
        /// string concatenation.
        /// </summary>
        private string PATH;
        // 媒体类型静态字典
        private readonly Dictionary<string, string> MultimediaContentTypeList = new Dictionary<string, string>()
        {
            {".mp3","audio/mpeg" },
            {".ogg","audio/ogg" },
            {".ogv","video/ogg" },
            {".mp4","video/mp4" },
            {".wmv","video/x-ms-wmv" },
            {".webm","video/webm" },
        };
        // 设置缓存大小（1M）
        private readonly int BufferSize = 1024 * 1024;

        /// <summary>
        /// Constructs a web server from a listing of URI prefixes. 
        /// </summary>
        ///
        /// <param name="prefixes"> 
        /// A string array of URI prefixes. Must end the URI with a '/'. 
        ///</param>
        /// <param name="path">The server-side root path of the served files.</param> 
        public WebServer(string[] prefixes, string path)
        {
            PATH = path;

            // The listener needs platform support, so construction fails before any prefix is
            // added.
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            }

            // URI prefixes are required. 
            if (prefixes == null || prefixes.Length == 0)
            {
                // A null or empty list is rejected before the listener is touched, so the listener
                // never starts without a prefix.
                throw new ArgumentException("prefixes");
            }

            // Add the prefixes. 
            foreach (string s in prefixes)
            {
                // HttpListener rejects a prefix that does not end in '/', so a malformed entry
                // throws here and the listener is not started.
                _listener.Prefixes.Add(s);
            }

            // Routing requests through this delegate is what gives every request work item in Run
            // its file lookup.
            _responderMethod = SendResponse;
            // Listening starts here, and Run's loop relies on IsListening already being true when
            // it begins.
            _listener.Start();
        }

        /// <summary>
        /// Maps the requested URL to a local file path.
        /// Returns null if the file does not exist or lies outside the served root.
        /// </summary>
        /// <param name="request"></param>
        public string SendResponse(HttpListenerRequest request)
        {
            // RawUrl holds both the path and the query. It is URL-decoded and its slashes become
            // backslashes, so '/book/a%20b.png?v=2' becomes '\book\a b.png?v=2'.
            string tempPath = HttpUtility.UrlDecode(request.RawUrl).Replace("/", "\\");
            // Drops everything from the first '?' to the end, so the example above becomes
            // '\book\a b.png'.
            tempPath = Regex.Replace(tempPath, "\\?.*$", "");
            // With a root of 'C:\data\books' the example yields 'C:\data\books\book\a b.png'.
            string path = PATH + tempPath;
            // The canonical root ends in exactly one separator, so a sibling folder such as
            // 'C:\data\books2' does not pass the prefix test below.
            string root = Path.GetFullPath(PATH.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // The candidate is resolved with GetFullPath, which collapses '..' segments. It must
            // both exist as a file and start with the root, compared case-insensitively, so
            // '/../other.txt' resolves above the root and yields null.
            if (System.IO.File.Exists(path) && Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            else
            {
                return null;
            }
        }

        /// <summary> 
        /// Starts the web server. When a request is received the.
        /// subroutine specified at initialization is called.
        /// </summary> 
        public void Run()
        {
            // The accept loop runs on a pool thread, so Run returns to its caller at once.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                System.Console.WriteLine("Webserver running...");
                try
                {
                    int minWorkerThreads;
                    int minCompletionPortThreads;
                    ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
                    // The minimum is raised to 20 worker threads, with the completion-port minimum
                    // unchanged, so the long-blocking accept loop and concurrent requests get
                    // threads without waiting for the pool's gradual thread growth.
                    ThreadPool.SetMinThreads(20, minCompletionPortThreads);

                    // Each pass first evaluates GetContext, which blocks until one request
                    // arrives, and then queues that context. Once the listener is stopped,
                    // GetContext throws and control lands in the outer catch.
                    while (_listener.IsListening)
                    {
                        // Each request runs on its own pool thread while this loop goes back to
                        // waiting; the unsafe variant does not carry over the execution context.
                        ThreadPool.UnsafeQueueUserWorkItem((c) =>
                        {
                            var context = c as HttpListenerContext;
                            try
                            {
                                string filePath = _responderMethod(context.Request);
                                // Lowercased so '.PNG' matches. A null path gives a null
                                // extension, which the null branch below never looks up.
                                string fileExtension = System.IO.Path.GetExtension(filePath?.ToLower());

                                // start stays null unless a media file was requested with a
                                // parseable Range start, and that value alone chooses between
                                // partial and whole-file output.
                                long? start = null;
                                long? end = null;
                                if (filePath != null)
                                {
                                    // Each listed extension gets a fixed Content-Type. Anything
                                    // neither listed here nor in the media dictionary falls back
                                    // to text/html.
                                    if (fileExtension == ".css")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/css";
                                    }
                                    else if (fileExtension == ".js")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/javascript";
                                    }
                                    else if (fileExtension == ".png")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "image/png";
                                    }
                                    else if (fileExtension == ".gif")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "image/gif";
                                    }
                                    else if (fileExtension == ".jpg")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "image/jpg";
                                    }
                                    else if (fileExtension == ".svg")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "image/svg+xml";
                                    }
                                    else if (fileExtension == ".xhtml")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/html";
                                    }
                                    else if (fileExtension == ".csv")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/csv";
                                    }
                                    else if (fileExtension == ".dat")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/plain";
                                    }
                                    else if (fileExtension == ".html")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/html";
                                    }
                                    else if (fileExtension == ".pdf")
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "application/pdf";
                                    }
                                    else if (MultimediaContentTypeList.ContainsKey(fileExtension))
                                    {
                                        //将请求的对应类型mime给响应设置（原样返回）
                                        context.Response.Headers[HttpResponseHeader.ContentType] = MultimediaContentTypeList[fileExtension];


                                        //Range:bytes=0-1 接收到的请求头属性部分（范围请求）
                                        var headers = context.Request.Headers;
                                        //如果请求头包含Range属性，则将Range属性按照格式取出需要的具体值（Start坐标）
                                        if (headers.AllKeys.Any(key => key == "Range"))
                                        {
                                            // Only the number before the first '-' of the first
                                            // Range value is used, so 'bytes=1000-2000' gives
                                            // 1000. 'bytes=-500' leaves an empty string, TryParse
                                            // fails, and the whole file is sent.
                                            if (long.TryParse(headers.GetValues("Range")[0].Substring("bytes=".Length).Split('-')[0], out var rangeStart))
                                            {
                                                start = rangeStart;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        context.Response.Headers[HttpResponseHeader.ContentType] = "text/html";
                                    }

                                    //设置响应的过期时间
                                    context.Response.Headers[HttpResponseHeader.Expires] = ((DateTime.Now.AddHours(1).ToLocalTime()).ToUniversalTime()).ToString("r");

                                    //编辑返回的文件
                                    if (start != null)
                                    {//如果是多媒体
                                        // The file length is needed both to cap the chunk and to
                                        // report the total in Content-Range.
                                        FileInfo fileInfo = new FileInfo(filePath);

                                        // The chunk ends at most five buffers past start, capped
                                        // at the last byte. A start of 1000 in a 100 MB file gives
                                        // 1000 + 5,242,880 = 5,243,880, and in a 3,000,000-byte
                                        // file it gives 2,999,999.
                                        end = Math.Min((long)start + BufferSize * 5, fileInfo.Length - 1);

                                        // The range is inclusive at both ends, so bytes 1000
                                        // through 5,243,880 are 5,242,881 bytes.
                                        long contentLength = (long)end - (long)start + 1;

                                        // The 'bytes start-end/total' form tells the client where
                                        // this chunk sits and how large the whole file is.
                                        String contentRange = string.Format("bytes {0}-{1}/{2}", start, end, fileInfo.Length);

                                        // A single 1 MB buffer is reused for every read of this
                                        // chunk.
                                        byte[] rangeBuffer = new byte[BufferSize];

                                        using (FileStream fileStream = File.OpenRead(filePath))
                                        {
                                            // Status and headers are set before the first write,
                                            // because the listener sends headers as soon as body
                                            // output begins.
                                            context.Response.StatusCode = 206;
                                            context.Response.ContentLength64 = contentLength;
                                            context.Response.Headers[HttpResponseHeader.AcceptRanges] = "bytes";
                                            context.Response.Headers[HttpResponseHeader.ContentRange] = contentRange;

                                            var remaining = contentLength;
                                            fileStream.Position = (long)start;
                                            while (remaining > 0 && context.Response.OutputStream.CanWrite)
                                            {
                                                // Reads a full buffer or the bytes still owed,
                                                // whichever is less; the int cast is in range
                                                // because the value never exceeds BufferSize.
                                                int toRead = (int)Math.Min(remaining, BufferSize);
                                                int len = fileStream.Read(rangeBuffer, 0, toRead);
                                                context.Response.OutputStream.Write(rangeBuffer, 0, len);
                                                // Recomputing from the stream position means a short
                                                // read just leads to another read for the rest.
                                                remaining = ((long)end - fileStream.Position + 1);
                                            }
                                        }
                                    }
                                    else
                                    {//其他文件
                                        // Whole-file responses load the file into memory and
                                        // declare its exact length before writing.
                                        byte[] buffer = System.IO.File.ReadAllBytes(filePath);
                                        //设置返回的内容长度
                                        context.Response.ContentLength64 = buffer.Length;

                                        //返回文件
                                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                                    }
                                    //关闭输出流
                                    context.Response.OutputStream.Close();
                                    // With the reference cleared, the catch below has nothing to
                                    // abort for a response that was already completed.
                                    context = null;
                                }
                                else
                                {
                                    // With no file, an empty body goes out with the listener's
                                    // default status of 200.
                                    context.Response.ContentLength64 = 0;
                                    context.Response.OutputStream.Close();
                                }
                            }
                            catch (Exception ex1)
                            {
                                // Per-request errors are only logged, and the accept loop keeps
                                // running.
                                System.Console.WriteLine("Webserver Exception catch..." + ex1.Message);
                                // A response that failed part way is aborted, so the client is not left waiting.
                                context?.Response.Abort();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch (Exception ex2)
                {
                    // Reached when the pool setup or GetContext throws, for example after Stop has
                    // closed the listener; no further requests are accepted.
                    System.Console.WriteLine("Webserver catch2..." + ex2.Message);
                    // If Stop already ran, IsListening is false and the shutdown calls are
                    // skipped.
                    if (_listener.IsListening)
                    {
                        _listener.Stop();
                        _listener.Close();
                        _listener.Abort();
                    }
                }
            });
        }

        /// <summary> 
        /// Stop the web server. 
        /// </summary> 
        public void Stop()
        {
            // A second call finds IsListening false and does nothing.
            if (_listener.IsListening)
            {
                _listener.Stop();
                _listener.Close();
                _listener.Abort();
            }
        }
    }
}
