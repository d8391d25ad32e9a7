using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using MagicViewerCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MagicViewer.Tests
{
    public class ViewerStartTests
    {
        [Fact]
        public void FirstStartExtractsBooksAndOpensTheBookshelf()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                Assert.True(File.Exists(Path.Combine(Config.AppBooksPath, "bookshelf.html")));
                Assert.Equal(new[] { "bookshelf:bookshelf" }, viewer.Tabs());
                // Tab text is padded with full-width spaces, which are trimmed.
                Assert.Equal("本棚", viewer.Ui(() => viewer.Form.SelectedTab.Text.Trim('　')));
                var userInfo = JObject.Parse(File.ReadAllText(Config.DBUserInfoJsonFilePath));
                Assert.Equal(Config.AppViewerVersion.ToString(3), userInfo["system_version"].Value<string>("install_version"));
                Assert.True(Directory.Exists(Path.Combine(Config.UserAppDBPath, "default")));
                Assert.Contains("本棚", Viewer.Http.GetStringAsync(Config.BookShelfUrl).Result);
            }
            // 閉じたらサーバも止まる
            Assert.ThrowsAny<Exception>(() => Viewer.Http.GetStringAsync(Config.BookShelfUrl).Result);
        }

        [Fact]
        public void SecondStartIsRefusedWithItsMessage()
        {
            var home = TestEnv.UseFreshProfile();
            using (new Viewer())
            using (var second = TestEnv.StartExe("MagicViewerApp.exe", "", home))
            {
                try
                {
                    // The second start must show its "エラー" window and keep running. That is why it
                    // is killed in finally.
                    Viewer.Wait(() => TestEnv.WindowNames().Contains("エラー"), 30000);
                    Assert.False(second.HasExited);
                }
                finally
                {
                    second.Kill();
                }
            }
        }

        [Fact]
        public void AnotherUsersRunningViewerDoesNotStopThisUsersStart()
        {
            var home = TestEnv.UseFreshProfile();
            using (var other = TestEnv.StartExe("MagicViewerApp.exe", "", home, "mvtest_other"))
            {
                try
                {
                    // 別のユーザーのビューアが起動し（ローカルWebサーバが答える）、ロックを持っている
                    Viewer.Wait(() => Viewer.Http.GetAsync(Config.BookShelfUrl).ContinueWith(task => task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion).Result, 30000);
                    var ran = UiThread.Run(() =>
                    {
                        using (var dialogs = new Dialogs())
                        {
                            var started = false;
                            // A lock held by another user's viewer must not stop this user's
                            // start.
                            Utils.WithMutexLock(() => started = true, "起動中");
                            return started;
                        }
                    });
                    Assert.True(ran);
                }
                finally
                {
                    other.Kill();
                }
            }
        }

        [Fact]
        public void EmptyUserInfoIsRestoredFromItsBackup()
        {
            TestEnv.UseFreshProfile();
            using (new Viewer())
            {
            }
            // The backup is taken from a good file before the main file is emptied.
            File.Copy(Config.DBUserInfoJsonFilePath, Config.DBUserInfoBkJsonFilePath, true);
            File.WriteAllText(Config.DBUserInfoJsonFilePath, "");
            using (new Viewer())
            {
                Assert.Equal("default", JObject.Parse(File.ReadAllText(Config.DBUserInfoJsonFilePath))["select"].Value<string>("dir_name"));
            }
        }

        [Fact]
        public void LocalServerAnswersFilesRangesAndMissingPaths()
        {
            TestEnv.UseFreshProfile();
            using (new Viewer())
            {
                // Each byte is its index mod 256, so a wrong offset in the range response shows up
                // as different bytes.
                var media = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(Config.AppBooksPath, "movie.mp4"), media);

                var page = Viewer.Http.GetAsync(Config.LocalRootUrl + "/common/tab_m.png").Result;
                Assert.Equal("image/png", page.Content.Headers.ContentType.MediaType);

                var request = new HttpRequestMessage(HttpMethod.Get, Config.LocalRootUrl + "/movie.mp4");
                // An open-ended range from 1000 over 5000 bytes should return 1000–4999, 4000
                // bytes.
                request.Headers.Range = new RangeHeaderValue(1000, null);
                var partial = Viewer.Http.SendAsync(request).Result;
                Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
                Assert.Equal("bytes 1000-4999/5000", partial.Content.Headers.ContentRange.ToString());
                Assert.Equal(media.Skip(1000).ToArray(), partial.Content.ReadAsByteArrayAsync().Result);

                var missing = Viewer.Http.GetAsync(Config.LocalRootUrl + "/nothing.html").Result;
                // A missing path is answered with an empty body. The status code is not checked.
                Assert.Empty(missing.Content.ReadAsByteArrayAsync().Result);

                // 公開するフォルダの外のファイルは答えない
                File.WriteAllText(Path.Combine(Config.AppDataPath, "outside.txt"), "x");
                // %2e%2e%2f is a percent-encoded "../". It must not reach a file next to the
                // served folder.
                var outside = Viewer.Http.GetAsync(Config.LocalRootUrl + "/%2e%2e%2foutside.txt").Result;
                Assert.Empty(outside.Content.ReadAsByteArrayAsync().Result);
            }
        }
    }
}
