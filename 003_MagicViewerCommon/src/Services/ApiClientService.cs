/*
 * Wraps the viewer's HTTP calls to its back-end services in one lazily created shared instance.
 * That instance holds a single HttpClient, the endpoint set chosen from APP_ENV, and two bearer
 * tokens. Account-scoped calls go through CallAccountApi, which takes the session token from
 * UserSession, retries once with a fresh account token after a 401, and deletes the session when
 * that renewal fails with an API or session-expired error. Book-scoped calls go through
 * CallBookApi, which caches a book token obtained with the environment's secret key. The two
 * download methods post a request, poll a status URL while the server answers 202, then stream the
 * archive into a random folder under the common application data tmp path and return the file's
 * path, with cancellation driven by the ProgressForm's token and flag.
 */
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerCommon.Exceptions;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;


namespace MagicViewerCommon.Services
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to obtain the object, and every
    /// caller shares ApiClient and both token fields.
    /// </summary>
    public class ApiClientService
    {
        /// <summary>
        /// Chunk size, in bytes, for copying response streams to disk in the three download loops.
        /// </summary>
        private static readonly int BufferSize = 4096;
        private readonly ApiEnv ApiEnv;
        /// <summary>
        /// Rebuilt from UserSession.Instance.Token each time CallAccountApi or IsAccessTokenExpired
        /// runs, and replaced by GetAccountToken's result after a 401.
        /// </summary>
        private ApiToken AccountToken;
        /// <summary>
        /// Kept across calls and null until the first book call; CallBookApi replaces it only when
        /// HasValidToken rejects it.
        /// </summary>
        private ApiToken BookToken;
        /// <summary>
        /// One client serves every request except ConnectionTestDts, so the settings made in the
        /// constructor apply to all of them.
        /// </summary>
        private readonly HttpClient ApiClient = new HttpClient();
        private static ApiClientService _service = null;
        /// <summary>
        /// The first read runs the constructor, which resolves APP_ENV, so an unrecognised value
        /// makes this first access throw.
        /// </summary>
        public static ApiClientService Instance {
            get {
                if (_service == null)
                {
                    _service = new ApiClientService();
                }
                return _service;
            }
        }
        private ApiClientService()
        {
            // The environment is chosen once, so later changes to APP_ENV are not seen by this
            // instance.
            ApiEnv = GetApiEnv();
            // Gives the system default proxy the current user's default credentials, so requests
            // routed through an authenticating proxy carry them.
            if (System.Net.WebRequest.DefaultWebProxy != null)
            {
                System.Net.WebRequest.DefaultWebProxy.Credentials =
                    System.Net.CredentialCache.DefaultCredentials;
            }
            // Lets calls that use ResponseContentRead buffer bodies up to int.MaxValue bytes
            // (about 2 GB).
            ApiClient.MaxResponseContentBufferSize = int.MaxValue;
            // This 60-second limit applies to every send on ApiClient, including the polling and
            // download requests.
            ApiClient.Timeout = TimeSpan.FromSeconds(60);
        }
        private ApiEnv GetApiEnv()
        {
            // Lower-casing makes the match case-insensitive, so "STG" and "stg" both select the
            // staging endpoints.
            var appEnv = Env.Get("APP_ENV").ToLower();
            switch (appEnv)
            {
                case "data":
                    return new ApiDataEnv();
                case "stg":
                    return new ApiStagingEnv();
                case "dev":
                    return new ApiDevelopmentEnv();
                case "prd":
                    return new ApiProductionEnv();
                // Any other value, including an empty one, throws here and so makes the first
                // Instance access fail.
                default:
                    throw new Exception("不明なAPP_ENV: " + appEnv);
            }
        }

        public string GetStdbSearchBaseUrl()
        {
            return ApiEnv.StdbSearchBaseUrl;
        }

        /// <summary>
        /// Only CallAccountApi, CallBookApi and IsAccessTokenExpired use this; the token, account
        /// info and product list calls set their own headers or none.
        /// </summary>
        private void AddCommonHeaders(HttpRequestMessage request, ApiToken token)
        {
            request.Headers.Add("APP-VIEWER-VERSION", Config.AppViewerVersion.ToString());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Bearer);
        }

        /// <summary>
        /// Sends the user's stored password as the bearer value, reads account.token from the JSON
        /// reply, and passes the user and new token to UserSession.Instance.Save, so the method
        /// both persists and returns the token. CallAccountApi calls it to renew after a 401.
        /// </summary>
        public ApiToken GetAccountToken(User user)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(ApiEnv.GetAccountTokenEndPoint(user.AccountId));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", user.Password);
            var response = ApiClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // An HTTP failure is tagged AccountToken, and CallAccountApi catches this
                // ApiException to delete the session.
                throw new ApiException(Enum.ApiEndpoint.AccountToken, response, "");
            }
            var responseStr = response.Content.ReadAsString();
            var json = Utils.StringToJson(responseStr);
            if (json == null)
            {
                throw new Exception("エラーが発生しました。");
            }
            var authResult = json["account"];
            var token = new ApiToken()
            {
                Bearer = authResult.Value<string>("token"),
            };
            UserSession.Instance.Save(user, token, "");
            return token;
        }

        /// <summary>
        /// Unlike the account calls, the token goes into the URL that ApiEnv builds, not into a
        /// header. Success needs both an HTTP 2xx and a body status of exactly "200", and the raw
        /// text is returned for the caller to parse.
        /// </summary>
        public string GetAccountInfo(User user, string token)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetAccountInfoEndPoint(user.AccountId, token));

            var response = ApiClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.AccountInfo, response, "");
            }

            var responseStr = response.Content.ReadAsString();
            var json = Utils.StringToJson(responseStr);
            if (json == null)
            {
                throw new Exception("エラーが発生しました。");
            }
            // The status is compared as a string. When it differs, for example "403", the
            // response's StatusCode is overwritten with 403, so the ApiException reports the
            // body's code rather than the HTTP 200 that actually arrived.
            var status = json.Value<string>("status");
            if (status != "200")
            {
                response.StatusCode = (HttpStatusCode)int.Parse(status);
                throw new ApiException(Enum.ApiEndpoint.AccountInfo, response, "");
            }
            return responseStr;
        }

        /// <summary>
        /// Uses the same two-level check as GetAccountInfo: an HTTP 2xx and then a body status of
        /// "200", with the body's code copied into StatusCode on failure.
        /// </summary>
        public string GetProductList(User user, string token)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetProductListEndPoint(user.AccountId, token));

            var response = ApiClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.ProductList, response, "");
            }

            var responseStr = response.Content.ReadAsString();
            var json = Utils.StringToJson(responseStr);
            if (json == null)
            {
                throw new Exception("エラーが発生しました。");
            }
            var status = json.Value<string>("status");
            if (status != "200")
            {
                response.StatusCode = (HttpStatusCode)int.Parse(status);
                throw new ApiException(Enum.ApiEndpoint.ProductList, response, "");
            }
            return responseStr;
        }

        /// <summary>
        /// Authenticates with ApiEnv.SecretKey rather than any user credential and reads the auth
        /// object of the reply. It stamps the token with the local creation time and stores
        /// valid_until as a long, so that field must be an integer string or long.Parse throws.
        /// </summary>
        private ApiToken GetBookToken()
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(ApiEnv.GetBookTokenEndPoint());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiEnv.SecretKey);
            var response = ApiClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.BookToken, response, "");
            }
            var responseStr = response.Content.ReadAsString();
            var json = Utils.StringToJson(responseStr);
            // Unlike the account token call, an unparsable body raises ApiException carrying the
            // successful response.
            if(json == null)
            {
                throw new ApiException(Enum.ApiEndpoint.BookToken, response, "");
            }
            var authResult = json["auth"];
            return new ApiToken()
            {
                Bearer = authResult.Value<string>("token"),
                CreatedDateTime = DateTime.Now,
                RemainingTime = long.Parse(authResult.Value<string>("valid_until")),
            };
        }

        /// <summary>
        /// Requires an available network and a logged-in session. It sends once and returns any 2xx
        /// response as is, including a 202. On a 401 it renews the account token and resends
        /// exactly once, while any other failure, or a failed resend, raises ApiException with
        /// optionMessage. The user argument is used only for that renewal.
        /// </summary>
        private HttpResponseMessage CallAccountApi(User user, Enum.ApiEndpoint endpoint, HttpRequestMessage request, CancellationToken cancellationToken, string body, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead, string optionMessage = "")
        {
            if(!NetworkInterface.GetIsNetworkAvailable())
            {
                throw new Exception("ネットワークに接続されていません。");
            }
            if (!UserSession.Instance.IsLoggedIn)
            {
                throw new Exception("ログインしていません。");
            }
            // The token is read afresh from the session on every call, so a token saved by
            // GetAccountToken or GetStdbToken is picked up by the next request.
            AccountToken = new ApiToken()
            {
                Bearer = UserSession.Instance.Token,
            };
            AddCommonHeaders(request, AccountToken);
            // A null or empty body sends no content; otherwise the text goes as StringContent.
            if (!string.IsNullOrEmpty(body))
            {
                request.Content = new StringContent(body);
            }
            var response = ApiClient.SendAsync(request, option, cancellationToken).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // アクセストークン有効期限切れの場合
                try
                {
                    // Social logins have no password to exchange, so a 401 for them goes straight
                    // to the session-expired path.
                    if (UserSession.Instance.IsSocialLogin)
                    {
                        throw new LoginSessionExpiredException();
                    }
                    AccountToken = GetAccountToken(user);
                }
                catch (Exception e) when (
                    e is LoginSessionExpiredException
                    || e is ApiException)
                {
                    UserSession.Instance.Delete();
                    throw e;
                }
            }
            else
            {
                throw new ApiException(endpoint, response, optionMessage);
            }
            // A fresh message is built because an HttpRequestMessage cannot be sent twice. Only
            // Method and RequestUri are copied, so the headers are added again and the body is
            // re-created from the body string.
            request = new HttpRequestMessage()
            {
                Method = request.Method,
                RequestUri = request.RequestUri,
            };
            AddCommonHeaders(request, AccountToken);
            if (!string.IsNullOrEmpty(body))
            {
                request.Content = new StringContent(body);
            }
            response = ApiClient.SendAsync(request, option, cancellationToken).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // 再送でも成功しない場合
                throw new ApiException(endpoint, response, optionMessage);
            }
            return response;
        }

        /// <summary>
        /// Null means no token yet. Otherwise the token counts as valid until ten minutes before
        /// its ExpireDateTime: with expiry at 12:00, a check at 11:45 returns true and one at 11:51
        /// returns false.
        /// </summary>
        private bool HasValidToken(ApiToken token)
        {
            if(token == null)
            {
                return false;
            }
            if (token.ExpireDateTime.AddMinutes(-10) < DateTime.Now)
            {
                // 有効期限まで10分を切っている場合は再取得する
                return false;
            }
            return true;
        }
        /// <summary>
        /// Renews the book token before sending when needed. There is no network or login check and
        /// no retry, so a 401 or any other non-2xx status raises ApiException with an empty
        /// message.
        /// </summary>
        private HttpResponseMessage CallBookApi(Enum.ApiEndpoint endpoint, HttpRequestMessage request, CancellationToken cancellationToken, string body, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
        {
            if (!HasValidToken(BookToken))
            {
                BookToken = GetBookToken();
            }
            AddCommonHeaders(request, BookToken);
            if (!string.IsNullOrEmpty(body))
            {
                request.Content = new StringContent(body);
            }
            var response = ApiClient.SendAsync(request, option, cancellationToken).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(endpoint, response, "");
            }
            return response;
        }

        /// <summary>
        /// Probes the account info endpoint with the session token. It returns true for an HTTP
        /// 401, or for an HTTP 200 whose body status is 400 to 499: an HTTP 200 carrying body
        /// status 401 gives true, while an HTTP 500 leaves status at 200 and gives false.
        /// </summary>
        public bool IsAccessTokenExpired(User user)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetAccountInfoEndPoint(user.AccountId, UserSession.Instance.Token));
            AccountToken = new ApiToken()
            {
                Bearer = UserSession.Instance.Token,
            };
            AddCommonHeaders(request, AccountToken);
            var response = ApiClient.SendAsync(request, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
            // The default of 200 means any response without a readable numeric status counts as
            // not expired unless the HTTP code itself is 401. Exceptions from SendAsync are not
            // caught.
            int status = 200;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    // レスポンスのstatusも取得
                    var responseStr = response.Content.ReadAsString();
                    var json = Utils.StringToJson(responseStr);
                    if (json != null)
                    {
                        // The int cast on the JToken throws when the key is missing or not
                        // numeric, and the empty catch then keeps the default of 200.
                        status = (int)json["status"];
                    }
                } catch
                {
                }
            }
            return response.StatusCode == HttpStatusCode.Unauthorized ||
                (status >= 400 && status < 500);
        }

        /// <summary>
        /// Refuses the request unless the session's login user has the same AccountId as the
        /// argument. The result is always wrapped as OK because CallAccountApi throws on every
        /// failure, but the parsed JSON may still be null.
        /// </summary>
        public ApiResult GetBookChapters(User user, ProgressForm progressForm = null)
        {
            User loginUser = UserSession.Instance.LoginUser;
            if(loginUser == null || loginUser.AccountId != user.AccountId)
            {
                throw new Exception("ログインしてください。\nログインボタンは、本棚画面右上の「ゲスト」を押すと出てきます。");
            }
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetAccountBookChaptersEndPoint(user.AccountId));
            // Without a progress form the default token is used, which never cancels.
            var response = this.CallAccountApi(user, Enum.ApiEndpoint.BookChapters, request, progressForm == null ? default(CancellationToken) : progressForm.CancelToken, null);
            var responseStr = response.Content.ReadAsString();
            return new ApiResult(HttpStatusCode.OK, Utils.StringToJson(responseStr));
        }

        /// <summary>
        /// CancelPendingRequests acts on the shared ApiClient, so it also cancels requests that
        /// other methods have in flight on it. The OperationCanceledException then unwinds to the
        /// caller, and inside the download try blocks it also triggers deletion of the temp folder.
        /// </summary>
        private void ThrowExceptionIfCancelled(ProgressForm form)
        {
            if (form.IsCancelled)
            {
                this.ApiClient.CancelPendingRequests();
                throw new OperationCanceledException("ダウンロードをキャンセルしました。");
            }
        }

        /// <summary>
        /// When both counts are positive, Message2 shows the batch position: totalCount 5 and
        /// textbookCount 2 fill the format with 5 then 2. The book title is passed as
        /// optionMessage, so ApiExceptions from the account calls carry it.
        /// </summary>
        public async Task<ApiResult> DownloadInstallFile(User user, string productId, string bookId, string bookTitle, string body,  ProgressForm progressForm, int textbookCount=0, int totalCount=0)
        {
            string message2 = null;
            if (textbookCount > 0 && totalCount > 0)
            {
                message2 = string.Format("（全{0}教材中{1}教材目）", totalCount, textbookCount);
            }

            var progressInfo = new ProgressInfo()
            {
                Title = "教材インストール",
                Message = bookTitle,
                Message2 = message2,
                Details = "教材追加準備中",
            };
            progressForm.Report(progressInfo);
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(ApiEnv.GetAccountBookDownloadEndPoint(user.AccountId, productId, bookId));
            //入ってきた内容をそのままAPIのパラメータに渡したいので「\r」置換する
            var response = this.CallAccountApi(user, Enum.ApiEndpoint.Download, request, progressForm.CancelToken, body.Replace("\r", ""), HttpCompletionOption.ResponseHeadersRead, bookTitle);
            ThrowExceptionIfCancelled(progressForm);
            var responseStr = response.Content.ReadAsString();
            // Parses the first response, whether it is a 200 or a 202, and expects it to contain a
            // book object. JObject.Parse throws on text that is not JSON.
            var json = JObject.Parse(responseStr);
            // ダウンロードしようとしている教材が有効期限切れの場合、要素book.expire_atの中身に
            // 日付が入ってレスポンスが返ってくる。その場合、エラー
            string expireAt = json["book"].Value<string>("expire_at");
            // An empty expire_at means no expiry. A date-only value parses to midnight, so the
            // book is still allowed on that day, since Now.Date equals it, and is rejected from
            // the next day; an unparsable value throws.
            if (!String.IsNullOrEmpty(expireAt))
            {
                DateTime expireDt;
                if (!DateTime.TryParse(expireAt, out expireDt))
                {
                    throw new Exception("教材の有効期限が不正です。");
                }
                if (DateTime.Now.Date > expireDt)
                {
                    throw new Exception("有効期限切れの教材です。");
                }
            }

            // ダウンロード準備中
            Uri statusUri = null;
            // The Location of the first 202 is kept for every later poll. Each 202 must carry a
            // Retry-After delta, because the loop reads Delta.Value directly.
            while (response.StatusCode == HttpStatusCode.Accepted)
            {
                if (statusUri == null)
                {
                    statusUri = response.Headers.Location;
                }
                // Waits in one-second steps so cancellation is checked each second: a 3.5-second
                // delta gives 3500, 2500, 1500 and 500 ms, so four sleeps of 1000 ms.
                for(int waitTime = (int)response.Headers.RetryAfter.Delta.Value.TotalMilliseconds; waitTime > 0; waitTime -= 1000)
                {
                    ThrowExceptionIfCancelled(progressForm);
                    progressInfo.Details = "教材追加準備中";
                    progressInfo.Value = 0;
                    progressForm.Report(progressInfo);
                    System.Threading.Thread.Sleep(1000);
                }
                request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = statusUri;
                // Polls go through CallAccountApi, so a 401 in the middle of polling renews the
                // token and retries like any other account call.
                response = this.CallAccountApi(user, Enum.ApiEndpoint.DownloadStatus, request, progressForm.CancelToken, null, HttpCompletionOption.ResponseHeadersRead, bookTitle);
                ThrowExceptionIfCancelled(progressForm);
            }
            progressInfo.Details = "";
            progressInfo.Value = 0;
            progressForm.Report(progressInfo);
            // When the status response is 302, its Location is fetched with a further GET before
            // the body is read.
            if (response.StatusCode == HttpStatusCode.Found)
            {
                // 302 Found
                var location = response.Headers.Location;
                request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = location;
                response = this.CallAccountApi(user, Enum.ApiEndpoint.DownloadStatus, request, progressForm.CancelToken, null, HttpCompletionOption.ResponseHeadersRead, bookTitle);
                ThrowExceptionIfCancelled(progressForm);
            }
            // Raises ApiException for any non-2xx response after the optional redirect, tagged
            // DownloadStatus.
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.DownloadStatus, response, "");
            }
            progressInfo.Details = "ダウンロード中...";
            progressInfo.Value = 0;
            progressForm.Report(progressInfo);
            // The temp folder sits under the machine-wide application data folder, not under the
            // user's profile.
            var tmpPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Config.AppBasePath,
                "tmp");
            // The folder itself is created only after the response stream opens, so an earlier
            // failure leaves nothing on disk.
            var tmpdir = Utils.GetRandomDirPath(tmpPath);
            var tmpFile = Path.Combine(tmpdir, "books.zip");
            // ContentLength is null when the server sends no length, which leaves progPart at 0 in
            // the loop below.
            var total = response.Content.Headers.ContentLength;
            try
            {
                // The requests used ResponseHeadersRead, so the body has not been buffered and is
                // streamed here chunk by chunk.
                using (Stream source = await response.Content.ReadAsStreamAsync())
                {
                    Directory.CreateDirectory(tmpdir);
                    using (FileStream dest = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[BufferSize];
                        // Progress is split into 60 steps of total/60 bytes; for a 6,000,000-byte
                        // file each step is 100,000 bytes. When the length is under 60 bytes or not
                        // sent, progPart is 0 and Value rises by one per read.
                        long progPart = (total ?? 0) / 60;
                        long done = 0;
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dest.Write(buffer, 0, read);
                            done += read;
                            if (done >= progPart * (progressInfo.Value + 1))
                            {
                                progressInfo.Value += 1;
                                progressForm.Report(progressInfo);
                            }
                            // Cancellation is checked after every chunk, so a cancel stops the
                            // copy within one buffer of the last check.
                            ThrowExceptionIfCancelled(progressForm);
                        }
                        dest.Flush();
                        dest.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure, including cancellation, the whole random folder is deleted and
                // the exception is rethrown. On success the caller owns tmpFile and its folder.
                Utils.SafeDeleteDirectory(tmpdir, true);
                throw e;
            }
            return new ApiResult(HttpStatusCode.OK, tmpFile);
        }

        /// <summary>
        /// Uses the cached book token. The returned status is always a 2xx because CallBookApi
        /// throws otherwise, but the parsed body may be null.
        /// </summary>
        public ApiResult GetBookInfo(string bookId, ProgressForm progressForm=null)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetBookInfoEndPoint(bookId));
            var response = this.CallBookApi(Enum.ApiEndpoint.BookInfo, request, progressForm == null ? default(CancellationToken) : progressForm.CancelToken, null, HttpCompletionOption.ResponseContentRead);
            var responseStr = response.Content.ReadAsString();
            return new ApiResult(response.StatusCode, Utils.StringToJson(responseStr));
        }

        /// <summary>
        /// ApiEnv folds all the ids into a single request URL, and the call is tagged BookInfo like
        /// the single-book lookup.
        /// </summary>
        public ApiResult GetBookInfos(string[] bookIds, ProgressForm progressForm = null)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetBooksInfoEndPoint(bookIds));
            var response = this.CallBookApi(Enum.ApiEndpoint.BookInfo, request, progressForm == null ? default(CancellationToken) : progressForm.CancelToken, null, HttpCompletionOption.ResponseContentRead);
            var responseStr = response.Content.ReadAsString();
            return new ApiResult(response.StatusCode, Utils.StringToJson(responseStr));
        }

        /// <summary>
        /// Sends without any authorization or version header. A 404 means the link data is not
        /// registered yet and yields null, while other statuses, errors included, come back in the
        /// ApiResult with their own code.
        /// </summary>
        public ApiResult GetRenkeiInfo(string renkeiId, ProgressForm progressForm = null)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetRenkeiJsonEndPoint(renkeiId));
            var response = this.ApiClient.SendAsync(request).GetAwaiter().GetResult();
            var responseStr = response.Content.ReadAsString();
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // まだ連係情報が登録されていない場合は404になるので、その場合nullを返す
                return null;
            }
            return new ApiResult(response.StatusCode, Utils.StringToJson(responseStr));
        }

        /// <summary>
        /// Returns the file's raw text, or null for any non-2xx status. No authorization header is
        /// sent.
        /// </summary>
        public string GetRenkeiFile(string renkeiId, string fileName)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetRenkeiFileEndPoint(renkeiId, fileName));
            var response = this.ApiClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return response.Content.ReadAsString();
        }

        /// <summary>
        /// Like GetRenkeiInfo, this sends no auth headers, maps 404 to null, and returns other
        /// statuses with their parsed body.
        /// </summary>
        public ApiResult GetExerciseCommonFile(string exerciseId)
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(ApiEnv.GetExerciseCommonEndPoint(exerciseId));
            var response = this.ApiClient.SendAsync(request).GetAwaiter().GetResult();
            var responseStr = response.Content.ReadAsString();
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // 404の場合はnullを返す
                return null;
            }
            return new ApiResult(response.StatusCode, Utils.StringToJson(responseStr));
        }
        /// <summary>
        /// Follows the DownloadInstallFile flow but authenticates with the book token, checks no
        /// expiry date, sets no Message2 and writes books_diff.zip. It also checks no cancellation
        /// after the redirect fetch and does not reset Value before that fetch.
        /// </summary>
        public async Task<ApiResult> DownloadUpdateFile(string bookId, string bookTitle, string body, ProgressForm progressForm)
        {
            var progressInfo = new ProgressInfo()
            {
                Title = "教材インストール",
                Message = bookTitle,
                Details = "教材追加準備中",
            };
            progressForm.Report(progressInfo);
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(ApiEnv.GetBookUpdateEndPoint(bookId));
            //入ってきた内容をそのままAPIのパラメータに渡したいので「\r」置換する
            var response = this.CallBookApi(Enum.ApiEndpoint.Update, request, progressForm.CancelToken, body.Replace("\r", ""), HttpCompletionOption.ResponseHeadersRead);
            ThrowExceptionIfCancelled(progressForm);
            // ダウンロード準備中
            Uri statusUri = null;
            while (response.StatusCode == HttpStatusCode.Accepted)
            {
                if (statusUri == null)
                {
                    statusUri = response.Headers.Location;
                }
                for (int waitTime = (int)response.Headers.RetryAfter.Delta.Value.TotalMilliseconds; waitTime > 0; waitTime -= 1000)
                {
                    ThrowExceptionIfCancelled(progressForm);
                    progressInfo.Details = "教材追加準備中";
                    progressInfo.Value = 0;
                    progressForm.Report(progressInfo);
                    System.Threading.Thread.Sleep(1000);
                }
                request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = statusUri;
                // Polls go through CallBookApi, so a book token nearing expiry during a long wait
                // is renewed before the next poll.
                response = this.CallBookApi(Enum.ApiEndpoint.UpdateStatus, request, progressForm.CancelToken, null, HttpCompletionOption.ResponseHeadersRead);
                ThrowExceptionIfCancelled(progressForm);
            }
            progressInfo.Details = "";
            progressForm.Report(progressInfo);
            if (response.StatusCode == HttpStatusCode.Found)
            {
                // 302 Found
                var location = response.Headers.Location;
                request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = location;
                response = this.CallBookApi(Enum.ApiEndpoint.UpdateStatus, request, progressForm.CancelToken, null, HttpCompletionOption.ResponseHeadersRead);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.UpdateStatus, response, "");
            }
            progressInfo.Details = "ダウンロード中...";
            progressInfo.Value = 0;
            progressForm.Report(progressInfo);
            var tmpPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Config.AppBasePath,
                "tmp");
            var tmpdir = Utils.GetRandomDirPath(tmpPath);
            var tmpFile = Path.Combine(tmpdir, "books_diff.zip");
            var total = response.Content.Headers.ContentLength;
            try
            {
                using (Stream source = await response.Content.ReadAsStreamAsync())
                {
                    Directory.CreateDirectory(tmpdir);
                    using (FileStream dest = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[BufferSize];
                        // Value rises at most once per read. With 4096-byte reads and 100,000-byte
                        // steps it advances roughly every 25 reads and stops at 60 once the full
                        // length has arrived.
                        long progPart = (total ?? 0) / 60;
                        long done = 0;
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dest.Write(buffer, 0, read);
                            done += read;
                            if(done >= progPart * (progressInfo.Value + 1))
                            {
                                progressInfo.Value += 1;
                                progressForm.Report(progressInfo);
                            }
                            ThrowExceptionIfCancelled(progressForm);
                        }
                        dest.Flush();
                        dest.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure deletes the random folder with its partial archive before
                // rethrowing, as in the install download.
                Utils.SafeDeleteDirectory(tmpdir, true);
                throw e;
            }
            return new ApiResult(HttpStatusCode.OK, tmpFile);
        }

        /// <summary>
        /// For social login the provider token and a status of "200" replace the password field;
        /// the other fields match the password login.
        /// </summary>
        public string GetStdbTokenSocial(User user, string socialToken)
        {
            var formData = new Dictionary<string, string>
            {
                { "userId", user.AccountId },
                { "status", "200" },
                { "token", socialToken },
                { "autoLogin", "false" },
                { "forceLogin", "true" },
            };
            return GetStdbToken(user, formData);
        }
        /// <summary>
        /// Sends the account id and stored password as form fields, with autoLogin off and
        /// forceLogin on.
        /// </summary>
        public string GetStdbToken(User user)
        {
            var formData = new Dictionary<string, string>
            {
                { "userId", user.AccountId },
                { "password", user.Password },
                { "autoLogin", "false" },
                { "forceLogin", "true" },
            };
            return GetStdbToken(user, formData);
        }

        /// <summary>
        /// Posts the fields form-encoded and requires both an HTTP 2xx and a resultCode of exactly
        /// "00000". It then saves the session's current LoginUser and current Bearer together with
        /// the new apiToken, so the account token is left unchanged.
        /// </summary>
        private string GetStdbToken(User user, Dictionary<string, string> formData)
        {
            var content = new FormUrlEncodedContent(formData);
            var postURL = ApiEnv.GetStdbTokenEndPoint();
            var response = this.ApiClient.PostAsync(postURL, content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(Enum.ApiEndpoint.AccountToken, response, "");
            }
            var responseStr = response.Content.ReadAsString();
            var json = Utils.StringToJson(responseStr);
            if (json == null)
            {
                throw new Exception("エラーが発生しました。");
            }
            if(json.Value<string>("resultCode") != "00000")
            {
                throw new Exception("エラーが発生しました。");
            }
            var apiToken = json.Value<string>("apiToken");
            // トークン情報を保持する
            var userSession = UserSession.Instance;
            var token = new ApiToken()
            {
                Bearer = userSession.Token,
            };
            userSession.Save(userSession.LoginUser, token, apiToken);
            return apiToken;
        }

        /// <summary>
        /// Returns true only when the server replies with JSON that contains an error key. A reply
        /// without that key, a reply that is not JSON, a timeout or any exception all give false.
        /// </summary>
        public bool ConnectionTestDts(int timeoutMs)
        {
            var request = new HttpRequestMessage();
            // アカウントトークンのパスを利用して接続確認を行い、エラー応答が戻れば接続できていると判断する
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(ApiEnv.GetAccountTokenEndPoint("test"));
            try
            {
                // A separate client is used so the caller's timeout applies instead of the shared
                // 60 seconds; the using declaration disposes it when the try block ends.
                using var testClient = new HttpClient()
                {
                    Timeout = TimeSpan.FromMilliseconds(timeoutMs)
                };
                var response = testClient.SendAsync(request).GetAwaiter().GetResult();
                var responseStr = response.Content.ReadAsString();
                var json = Utils.StringToJson(responseStr);
                if (json == null)
                {
                    return false;
                }
                if(json["error"] == null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the whole file at the URL into a random temp folder and deletes the folder on
        /// every path. It returns true only when the GET succeeds and the body is fully written to
        /// disk, and false on a non-2xx status or any exception.
        /// </summary>
        public async Task<bool> CheckZipDownload(string url)
        {
            var tmpPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Config.AppBasePath,
                "tmp");
            var tmpdir = Utils.GetRandomDirPath(tmpPath);
            var tmpFile = Path.Combine(tmpdir, "check.zip");
            try
            {
                Directory.CreateDirectory(tmpdir);
                var request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = new Uri(url);
                // Uses the shared client, so the 60-second timeout applies, and no authorization
                // header is added.
                var response = this.ApiClient.SendAsync(request).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    Utils.SafeDeleteDirectory(tmpdir, true);
                    return false;
                }
                using (Stream source = await response.Content.ReadAsStreamAsync())
                {
                    using (FileStream dest = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dest.Write(buffer, 0, read);
                        }
                        dest.Flush();
                        dest.Close();
                    }
                }
                Utils.SafeDeleteDirectory(tmpdir, true);
                return true;
            }
            catch
            {
                Utils.SafeDeleteDirectory(tmpdir, true);
                return false;
            }
        }
    }
}
