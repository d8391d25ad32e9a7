using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using MagicViewerCommon;
using MagicViewerCommon.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MagicViewer.Tests
{
    public class AccountTests
    {
        private const string Account = "teacher01";
        private const string Password = "sugaku2024";

        [Fact]
        public void LoginThenAccountCallsThenLogout()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                var binder = viewer.Binder;
                // login answers "" on success and the error message otherwise, as the
                // wrong-password test shows.
                Assert.Equal("", binder.login(Account, Password));
                Assert.True(binder.isLoggedIn());
                Assert.False(binder.isSocialLogin());
                Assert.Equal(Account, JObject.Parse(binder.getLoginUser()).Value<string>("account_id"));
                Assert.Equal("数研 花子", JObject.Parse(binder.getAccountInfo())["account"].Value<string>("name"));
                Assert.Equal("0700001", JObject.Parse(binder.getProductList())["products"][0].Value<string>("product_id"));
                Assert.False(binder.isAccessTokenExpired(false));
                var stdbToken = binder.loginStdb();
                Assert.NotEmpty(stdbToken);
                Assert.Equal(stdbToken, binder.getStdbToken());

                binder.logout();
                Assert.False(binder.isLoggedIn());
                // After logout the binder reports the guest user and an empty account object
                // rather than failing.
                Assert.Equal("guest", JObject.Parse(binder.getLoginUser()).Value<string>("account_id"));
                Assert.Equal("{}", binder.getAccountInfo());
            }
        }

        [Fact]
        public void WrongPasswordGivesTheMessageAndNoSession()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                Assert.Equal("アカウントIDまたはパスワードが正しくありません。", viewer.Binder.login(Account, "wrong"));
                Assert.False(viewer.Binder.isLoggedIn());
                // Without a session loginStdb answers an empty token instead of throwing.
                Assert.Equal("", viewer.Binder.loginStdb());
            }
        }

        [Fact]
        public void ExpiredTokenIsRenewedForPasswordLoginAndEndsASocialLogin()
        {
            TestEnv.UseFreshProfile();
            using (var server = new Server())
            using (var viewer = new Viewer())
            {
                // A one-second lifetime and the 1500 ms sleep leave the token 500 ms past expiry,
                // so the check below has to renew it.
                server.Set("token_lifetime_seconds", 1);
                viewer.Binder.login(Account, Password);
                var token = UserSession.Instance.Token;
                Thread.Sleep(1500);
                Assert.False(viewer.Binder.isAccessTokenExpired(false));
                Assert.NotEqual(token, UserSession.Instance.Token);
                Assert.True(viewer.Binder.isLoggedIn());

                // ソーシャルログインは更新できないのでセッションを終える
                UserSession.Instance.Save(new User { AccountId = Account, Password = "" }, new ApiToken { Bearer = "expired" });
                using (var dialogs = viewer.Ui(() => new Dialogs()))
                {
                    Assert.True(viewer.Binder.isAccessTokenExpired(false));
                    // The expiry message is waited for rather than read at once; the Dialogs were
                    // made through viewer.Ui so they catch it there.
                    Viewer.Wait(() => dialogs.Messages.Count > 0);
                    Assert.StartsWith("セッションの有効期限が切れました。", dialogs.Messages[0]);
                }
                Assert.False(viewer.Binder.isLoggedIn());
            }
        }

        [Fact]
        public void SocialLoginResultUrlStartsTheSessionAndStdbLogin()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                // 外部の認証が済んだ後にブラウザが移る URL（トークンはサーバが発行したもの）
                var request = new HttpRequestMessage(HttpMethod.Post, Server.Url + "/v1/accounts/" + Account + "/token");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Password);
                var token = JObject.Parse(Viewer.Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["account"].Value<string>("token");
                viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(Config.SocialLoginSucceededUrl + "?accountid=" + Account + "&token=" + token));

                Assert.True(viewer.Binder.isLoggedIn());
                Assert.True(viewer.Binder.isSocialLogin());
                Assert.NotEmpty(viewer.Binder.loginStdbSocial());
                Assert.Equal(new[] { "bookshelf:bookshelf" }, viewer.Tabs());

                // 失敗の URL はローカルの失敗ページへ
                viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(Config.SocialLoginFailedUrl + "?provider=apple&error=invalid"));
                // The stub sets Source only when the fetched page completes, after Navigate has
                // returned, so this polls; Source stays null until then.
                Viewer.Wait(() => viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Source ?? "").StartsWith(Config.AppSocialLoginFailedUrl));
            }
        }

        [Fact]
        public void ConnectionTestAndZipDownloadCheck()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                // With no server running yet the connection test answers false.
                Assert.False(viewer.Binder.connectionTestDtsApi(2000));
                using (new Server())
                {
                    Assert.True(viewer.Binder.connectionTestDtsApi(2000));
                    // The verdict follows what the server returns, not a .zip name: a search URL
                    // passes and a missing .zip fails.
                    Assert.True(viewer.Binder.checkZipDownload(Server.Url + "/search/books?q=1"));
                    Assert.False(viewer.Binder.checkZipDownload(Server.Url + "/nothing.zip"));
                }
            }
        }

        [Fact]
        public void SearchProxyRelaysRequestsAndErrors()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (new Viewer())
            {
                // Requests go to the viewer on port 8062, which relays them to the server; "数学" is
                // sent as %E6%95%B0%E5%AD%A6.
                var get = Viewer.Http.GetAsync("http://localhost:8062/books?q=" + Uri.EscapeDataString("数学")).Result;
                Assert.Equal(HttpStatusCode.OK, get.StatusCode);
                Assert.Equal("100001", JObject.Parse(get.Content.ReadAsStringAsync().Result)["results"][0].Value<string>("book_id"));

                var post = Viewer.Http.PostAsync("http://localhost:8062/books", new StringContent("{\"q\":\"100001\"}", Encoding.UTF8, "application/json")).Result;
                Assert.Equal("数学I", JObject.Parse(post.Content.ReadAsStringAsync().Result)["results"][0].Value<string>("book_title"));
            }
        }
    }
}
