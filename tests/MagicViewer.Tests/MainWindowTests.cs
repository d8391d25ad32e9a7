using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using MagicViewerCommon;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MagicViewer.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Book 200001, part 000, in the layout Packages.WriteSdb writes inside the part archive.
        /// </summary>
        private const string Page = "textbook/curri_a/200001/000/index.html";

        private static void InstallBook(Viewer viewer)
        {
            var dir = TestEnv.NewTempDir();
            var sdb = Packages.WriteSdb(dir, "200001");
            Packages.WriteProductJson(dir, "200001");
            Packages.GrantInstallRight();
            // Execute is clicked only once it is enabled. Until then the handler returns false and
            // is asked again on each tick.
            using (viewer.Answer(form => form is SelectTextbookPartForm select && Dialogs.Get<Button>(select, "ExecuteButton").Enabled && Dialogs.Click(select, "ExecuteButton")))
            {
                viewer.Ui(() => new TextbookService { isDoubleClickInstall = true }.InstallLocalTextbook(new User(), sdb));
            }
        }

        /// <summary>
        /// 一度だけ answer で答える HTTP サーバを立て、その URL を返す
        /// </summary>
        private static string ServeOnce(Action<HttpListenerResponse> answer)
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so
            // HttpListener can take that port.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers exactly one request and then closes, so each URL serves a single download.
            listener.BeginGetContext(result =>
            {
                answer(listener.EndGetContext(result).Response);
                listener.Close();
            }, null);
            return url + "file";
        }

        private static void WaitLoaded(Viewer viewer)
        {
            // A tab's text contains "Loading" while its page is still loading.
            Viewer.Wait(() => viewer.Ui(() => !viewer.Form.TabPages.Any(tab => tab.Text.Contains("Loading"))));
        }

        [Fact]
        public void TabsOpenSwitchAndCloseAsThePageAsks()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var binder = viewer.Binder;
                using (var dialogs = viewer.Answer())
                {
                    // Without an installed book and install right, the tab cannot open. Only the
                    // bookshelf tab remains.
                    viewer.Ui(() => binder.openMainTab("book1", "200001", Page, "", "{\"page\":3}"));
                    Assert.Equal(new[] { "リンク先の教材がインストールされていないか、利用権限がないため開けません。" }, dialogs.Messages);
                }
                Assert.Equal(new[] { "bookshelf:bookshelf" }, viewer.Tabs());

                InstallBook(viewer);
                viewer.Ui(() => binder.openMainTab("book1", "200001", Page, "", "{\"page\":3}"));
                WaitLoaded(viewer);
                Assert.Equal(new[] { "bookshelf:bookshelf", "main:book1" }, viewer.Tabs());
                Assert.True(viewer.Ui(() => binder.isMainTabSelected()));
                var info = JObject.Parse(viewer.Ui(() => binder.getTabInfo()));
                Assert.Equal("main", info.Value<string>("type"));
                Assert.Equal(3, info["option"].Value<int>("page"));
                // Tab captions are padded with full-width spaces.
                Assert.Equal("200001", viewer.Ui(() => viewer.Form.SelectedTab.Text).Trim('　'));
                Assert.Single(JObject.Parse(viewer.Ui(() => binder.getTabList()))["mainTab"]);

                // 教材のないサブタブは開かない
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => binder.openSubTab("book1", "200001", Page, "", ""));
                    Assert.Single(dialogs.Messages);
                }

                // 別ウィンドウのリンク: ローカルのページは同じ教材の新しいタブ
                viewer.Ui(() => viewer.Form.HandleBrowserBeforePopup(new Uri(Config.LocalRootUrl + "/" + Page)));
                WaitLoaded(viewer);
                Assert.Equal(new[] { "bookshelf:bookshelf", "main:book1", "main:newTab" }, viewer.Tabs());

                viewer.Ui(() => binder.selectTab(0));
                Assert.False(viewer.Ui(() => binder.isMainTabSelected()));
                Assert.False(viewer.Ui(() => binder.isSubTabSelected()));

                // 戻る・進む
                viewer.Ui(() => binder.selectTab(1));
                // Navigating away first gives goBack and goForward a history entry to move
                // between.
                viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(Config.BookShelfUrl));
                Viewer.Wait(() => viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Source) == Config.BookShelfUrl);
                viewer.Ui(() => binder.goBack());
                Viewer.Wait(() => viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Source).EndsWith(Page));
                viewer.Ui(() => binder.goForward());
                Viewer.Wait(() => viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Source) == Config.BookShelfUrl);

                // タブの閉じるボタン（本棚タブにはない）
                Action<int> clickCloser = index => viewer.Ui(() =>
                {
                    var tabs = viewer.Form.Controls.Find("TabBrowser", true).OfType<CustomTabControl>().Single();
                    var rect = tabs.GetTabRect(index);
                    typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(tabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, rect.Right - 8, rect.Top + rect.Height / 2, 0) });
                });
                // Clicking tab 0 closes nothing because the bookshelf has no close button.
                // Clicking tab 2 closes "newTab".
                clickCloser(0);
                clickCloser(2);
                Assert.Equal(new[] { "bookshelf:bookshelf", "main:book1" }, viewer.Tabs());

                // onTabSelecting を定義しているページのタブは、通知してからブラウザごと閉じる
                viewer.Ui(() => binder.selectTab(1));
                var browser = viewer.Ui(() =>
                {
                    // With the event flag set, closing first notifies the page. The browser is
                    // disposed later, so the test waits for it.
                    viewer.Form.SelectedTab.TabInfo.HasTabSelectingEvent = true;
                    return viewer.Form.ActiveBrowser;
                });
                clickCloser(1);
                Viewer.Wait(() => viewer.Ui(() => browser.IsDisposed));
                Assert.Equal(new[] { "bookshelf:bookshelf" }, viewer.Tabs());

                viewer.Ui(() => binder.openMainTab("book1", "200001", Page, "", ""));
                WaitLoaded(viewer);
                viewer.Ui(() => binder.closeAllTabs());
                WaitLoaded(viewer);
                Assert.Equal(new[] { "bookshelf:bookshelf" }, viewer.Tabs());
                // closeAllTabs leaves only the bookshelf, and that tab is selected.
                Assert.Equal("本棚", viewer.Ui(() => viewer.Form.SelectedTab.Text.Trim('　')));
            }
        }

        [Fact]
        public void TabLimitKeepsTheBookshelfSlot()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                InstallBook(viewer);
                var max = MagicViewerCommon.Properties.Settings.Default.MAX_TAB_COUNT;
                // Starting at 1 keeps the bookshelf's slot. With max = 10, nine book tabs plus the
                // bookshelf make ten.
                for (int i = 1; i < max; i++)
                {
                    viewer.Ui(() => viewer.Binder.openMainTab("book" + i, "200001", Page, "", ""));
                    WaitLoaded(viewer);
                }
                Assert.Equal(max, viewer.Tabs().Length);
                Assert.Equal("bookshelf:bookshelf", viewer.Tabs()[0]);
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.openMainTab("one-more", "200001", Page, "", ""));
                    // The limit message appears asynchronously, so the test waits for it before
                    // comparing.
                    Viewer.Wait(() => dialogs.Messages.Count > 0);
                    Assert.Equal(new[] { "これ以上タブを開けません。" }, dialogs.Messages);
                }
                Assert.Equal(max, viewer.Tabs().Length);
            }
        }

        [Fact]
        public void ScreenShotIsSavedAsJpegInThePicturesFolder()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                // Existing pictures are recorded so the new screenshot is the single extra file.
                var before = Directory.Exists(Config.PicturePath) ? Directory.GetFiles(Config.PicturePath) : new string[0];
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.takeScreenShot());
                    Viewer.Wait(() => dialogs.Messages.Count > 0);
                    Assert.Equal(Config.PicturePath + " に保存しました。", dialogs.Messages.Single());
                }
                var shot = Directory.GetFiles(Config.PicturePath).Except(before).Single();
                try
                {
                    Assert.Equal(".jpg", Path.GetExtension(shot));
                    var bytes = File.ReadAllBytes(shot);
                    // Every JPEG file starts with the bytes FF D8.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2).ToArray());
                }
                finally
                {
                    File.Delete(shot);
                }
            }
        }

        [Fact]
        public void PageDownloadIsSavedUnderAFreeNameInTheDownloadsFolder()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                // 添付ファイルとして答えるURL（教材サーバの更新パッケージ）
                var tokenRequest = new HttpRequestMessage(HttpMethod.Post, Server.Url + "/v1/books/token");
                tokenRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "dev-secret-key");
                // The token from this endpoint authorises the update request. Its Location header
                // plus "/file" is the download URL.
                var token = JObject.Parse(Viewer.Http.SendAsync(tokenRequest).Result.Content.ReadAsStringAsync().Result)["auth"].Value<string>("token");
                var update = new HttpRequestMessage(HttpMethod.Post, Server.Url + "/v1/books/100001/update") { Content = new StringContent("{\"parts\":[\"000\"]}") };
                update.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var url = Viewer.Http.SendAsync(update).Result.Headers.Location + "/file";

                // 新しいユーザーにはまだダウンロードフォルダがない（空なら消しておく）
                if (Directory.Exists(Config.DownloadPath) && !Directory.EnumerateFileSystemEntries(Config.DownloadPath).Any())
                {
                    Directory.Delete(Config.DownloadPath);
                }
                var saved = new[] { Path.Combine(Config.DownloadPath, "books_diff.zip"), null };
                // 保存の完了は BytesReceivedChanged と StateChanged の両方から伝えられるので、最後まで答え続ける
                var dialogs = viewer.Answer();
                try
                {
                    // 二度目は同じ名前を上書きせず、連番の名前で保存する
                    for (int i = 0; i < 2; i++)
                    {
                        // Computed only after the first download exists, so the second name is a
                        // sequence name beside it, not the same one.
                        saved[i] = saved[i] ?? Utils.GetSequenceFilePath(saved[0]);
                        var count = dialogs.Messages.Count;
                        viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(url));
                        // A save is complete when a new message has appeared, the file exists and
                        // no progress window is left open.
                        Viewer.Wait(() => dialogs.Messages.Count > count && File.Exists(saved[i]) && !viewer.Ui(() => Application.OpenForms.OfType<ProgressForm>().Any()));
                        System.Threading.Thread.Sleep(500);
                        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(saved[i]))
                        {
                            Assert.NotNull(zip.GetEntry("textbook.json"));
                        }
                    }
                    Assert.All(dialogs.Messages, message => Assert.StartsWith("ファイル保存が完了しました。", message));
                    Assert.NotEqual(saved[0], saved[1]);
                }
                finally
                {
                    // A slot still null falls back to the first path. File.Delete does not throw
                    // for a file that does not exist.
                    Array.ForEach(saved, path => File.Delete(path ?? saved[0]));
                    dialogs.Dispose();
                }
            }
        }

        [Fact]
        public void PageDownloadStaysInTheDownloadsFolderAndACutTransferIsNotReportedAsSaved()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            using (var dialogs = viewer.Answer())
            {
                // サーバが付けた名前のフォルダ部分は使わない
                var named = ServeOnce(response =>
                {
                    // The name carries "../". Only the file name may be used, so the file must
                    // land in the downloads folder, not its parent.
                    response.AddHeader("Content-Disposition", "attachment; filename=\"../mv_named.txt\"");
                    var body = Packages.Text("abc");
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                });
                var saved = Path.Combine(Config.DownloadPath, "mv_named.txt");
                var outside = Path.Combine(Path.GetDirectoryName(Config.DownloadPath), "mv_named.txt");
                try
                {
                    viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(named));
                    // Waiting for either location turns a wrong location into an assertion failure
                    // instead of a timeout.
                    Viewer.Wait(() => dialogs.Messages.Count > 0 && (File.Exists(saved) || File.Exists(outside)));
                    Assert.True(File.Exists(saved));
                }
                finally
                {
                    File.Delete(saved);
                    File.Delete(outside);
                }

                // 途中で切れた転送は完了と伝えない
                var cut = ServeOnce(response =>
                {
                    response.AddHeader("Content-Disposition", "attachment; filename=\"mv_cut.txt\"");
                    // Declares 100000 bytes, sends 10, then aborts, so the transfer ends short.
                    response.ContentLength64 = 100000;
                    response.OutputStream.Write(new byte[10], 0, 10);
                    response.OutputStream.Flush();
                    response.Abort();
                });
                var count = dialogs.Messages.Count;
                try
                {
                    viewer.Ui(() => viewer.Form.ActiveBrowser.CoreWebView2.Navigate(cut));
                    Viewer.Wait(() => dialogs.Messages.Count > count);
                    Assert.StartsWith("ファイル保存が中断されました。", dialogs.Messages.Last());
                }
                finally
                {
                    File.Delete(Path.Combine(Config.DownloadPath, "mv_cut.txt"));
                }
            }
        }
    }
}
