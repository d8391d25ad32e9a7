/*
 * Hosts a tabbed viewer in which every tab page carries one WebView2, classed as the bookshelf, a
 * textbook or a subtab that belongs to a textbook. The public open methods build a URL and tab
 * type and all end in OpenNewTabAsync, which applies the reuse and tab-limit rules, builds the
 * page through CreateTabPageAsync and CreateWebView2Async, and selects it. When a browser finishes
 * initializing, CoreWebView2_CoreWebView2InitializationCompleted attaches the navigation, title,
 * popup, download and message handlers, and CloseTab detaches the same set. The fields
 * InternalTabSelecting and isCloseButtonClick are shared between the tab-selection and tab-closing
 * handlers and decide whether a page's onTabSelecting script gets control. Load turns on DPI
 * handling and then resets to a single bookshelf tab.
 */
using MagicViewerApp.Extensions;
using MagicViewerApp.JsBinders;
using MagicViewerCommon;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace MagicViewerApp.Forms
{
    /// <summary>
    /// メインフォーム。
    /// </summary>
    public partial class MainForm : BaseForm
    {
        /// <summary>
        /// Set only inside SelectTab while it assigns SelectedIndex, so TabBrowser_Deselecting
        /// returns at once and does not pass that switch to the page's onTabSelecting; the finally
        /// there clears it even if the assignment throws.
        /// </summary>
        private bool InternalTabSelecting = false;
        /// <summary>
        /// Set at the start of TabBrowser_TabClosing and cleared at its end, which comes after the
        /// awaited script call when there is one. While it is set, TabBrowser_Deselecting does not
        /// defer to onTabSelecting and instead cancels any selection other than
        /// TabBrowser.ActiveIndex.
        /// </summary>
        private bool isCloseButtonClick = false; // 閉じるボタンを押されたかどうか


        /// <summary>
        /// 現在選択されているWebView2コントロール。
        /// </summary>
        public WebView2 ActiveBrowser => TabBrowser.SelectedTab?.Controls.Cast<Control>().Where(c => c is WebView2).FirstOrDefault() as WebView2;

        /// <summary>
        /// 現在選択されているタブ。
        /// </summary>
        public TabPageEx SelectedTab => TabBrowser.SelectedTab as TabPageEx;

        /// <summary>
        /// MainFormのタブひとつを教科書タブとする前提で教科書タブが採用されているかどうかを返す。
        /// </summary>
        public bool ExistsMainTab => TabPages.Where(tab => tab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK).Any();

        /// <summary>
        /// 指定された教科書に指定されていたタブ名が存在しているかを返す。
        /// </summary>
        /// <param name="tabName"></param>
        /// <param name="bookName"></param>
        /// <returns></returns>
        public bool ExistsSubTab(string tabName, string bookName)
        {
            // Only subtabs count, and both the tab name and the book name must match; a textbook
            // tab with the same names is not found here.
            return TabPages
                .Where(tab => tab.TabType == PrivoroViewerTabType.TAB_SUBTAB && 
                tab.TabInfo.TabName == tabName &&
                tab.TabInfo.BookName == bookName).Any();
        }

        /// <summary>
        /// 教科書の親タブ。
        /// </summary>
        private TabPageEx MainParentTab => TabPages.Where(tab => tab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK && tab.IsParent).FirstOrDefault();

        /// <summary>
        /// タブページ一覧。
        /// </summary>
        public IEnumerable<TabPageEx> TabPages => TabBrowser.TabPages.Cast<TabPageEx>();

        /// <summary>
        /// 本棚タブ。
        /// </summary>
        private TabPageEx BookShelfTab => TabPages.Where(tab => tab.TabType == PrivoroViewerTabType.TAB_BOOKSHELF).FirstOrDefault();

        /// <summary>
        /// 次回の宿題タブ。
        /// </summary>
        private TabPageEx HomeworkTab => TabPages.Where(tab => tab.TabInfo.TabName == "originalhomework").FirstOrDefault();

        /// <summary>
        /// 練習問題タブ。
        /// </summary>
        private TabPageEx ExerciseTab => TabPages.Where(tab => tab.TabInfo.TabName == "originalexercises").FirstOrDefault();

        /// <summary>
        /// JavaScriptとバインドするオブジェクト (旧winCefView).
        /// </summary>
        private WinCefJsBinder WinCefBindObject { get; }




        // ダイアログ操作中などに Load イベントが DpiChanged より先に起きても被害が出ないようにするためのフラグ
        private bool SuppressDpiChangedEvent { get; set; } = true;

        /// <summary>
        /// constructor.
        /// </summary>
        public MainForm()
        {
            // Must run first: it creates TabBrowser, TabImageList and the toolbar items that every
            // property and handler below reads.
            InitializeComponent();

            // One binder instance for the whole form; the same object is registered as
            // "sviewer_browser" in every tab's CoreWebView2 when that browser finishes
            // initializing.
            WinCefBindObject = new WinCefJsBinder(this);
        }

        /// <summary>
        /// ブラウザの Popup イベント.
        /// </summary>
        /// <param name="uri">Url of a link.</param>
        public async void HandleBrowserBeforePopup(Uri uri)
        {
            // The extension includes its dot, e.g. LocalPath "/book1/data/sheet.pdf" gives ".pdf".
            // A match in Config.ExternalFileExtensions sends the file to the OS whatever the
            // scheme is, and no tab is opened.
            string ext = Path.GetExtension(uri.LocalPath);

            // input to Window OS file path.
            if (Config.ExternalFileExtensions.Contains(ext))
            {
                // NOTE: DBに保存されているパスは "/" 区切りになっているので "\" に置換する
                string bookFilePath = Path.Combine(Config.AppBooksPath, uri.LocalPath.TrimStart('/').Replace("/", "\\"));
                // The URL path is joined under Config.AppBooksPath, and the file is started only
                // if its full path still lies under that folder; the method returns in both cases,
                // so a rejected path just does nothing.
                if (IsPathUnderFolder(Config.AppBooksPath, bookFilePath))
                {
                    Utils.StartProcess(bookFilePath);
                }
                return;
            }

            // Popups from the bookshelf get no parent. From a parent tab the parent is that tab,
            // and from a subtab it is the subtab's own parent, so nested popups attach to the
            // top-level textbook.
            var parentTab = (SelectedTab.TabType == PrivoroViewerTabType.TAB_BOOKSHELF)
                ? null
                : SelectedTab.IsParent
                    ? SelectedTab
                    : SelectedTab.TabParent;

            // 親がnullの場合は、MainFormのタブ一個だと教科書とみなしてそうでは無い場合は、サブタブとみなす
            var tabType = parentTab?.TabType ?? (ExistsMainTab ? PrivoroViewerTabType.TAB_SUBTAB : PrivoroViewerTabType.TAB_TEXTBOOK);

            // "fileopen" is a custom scheme handled only for screenshots. http and https either
            // stay in the viewer or go to the OS. Every other scheme is dropped.
            switch (uri.Scheme)
            {
                case "fileopen":
                    if (uri.Host == "screenshot")
                    {
                        string screenshotPath = Path.Combine(Config.PicturePath, uri.LocalPath.Replace("/", ""));
                        if (IsPathUnderFolder(Config.PicturePath, screenshotPath))
                        {
                            Utils.StartProcess(screenshotPath);
                        }
                    }
                    break;

                case "http":
                case "https":
                    if (uri.OriginalString.StartsWith(Config.LocalRootUrl))
                    {
                        // 自身のタブと同じ教科書
                        var newTabInfo = new TabControl.TabInfo()
                        {
                            TabName = "newTab",
                            Url = uri.AbsolutePath.TrimStart('/'),
                            BookName = parentTab?.TabInfo?.BookName ?? ""
                        };

                        // Any exception raised while building the tab is caught and shown inside
                        // OpenNewTabAsync, so nothing propagates back to this async void method.
                        await OpenNewTabAsync(uri.OriginalString, tabType, newTabInfo);

                    }
                    else
                    {
                        // URLs outside the local root are not loaded in a tab; they are handed to
                        // the OS through Utils.StartProcess.
                        Utils.StartProcess(uri.OriginalString);
                    }
                    break;

                default: break;
            }
        }

        /// <summary>
        /// 指定されたパスが基準フォルダ配下にあるかを返す。
        /// </summary>
        private static bool IsPathUnderFolder(string baseFolder, string path)
        {
            try
            {
                // An empty base folder falls back to the current directory. Trailing separators
                // are trimmed and exactly one is appended, so "C:\Books" and "C:\Books\" both
                // become "C:\Books\". A sibling such as "C:\BooksOld\a.pdf" therefore fails the
                // prefix test, and so does the base folder itself.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, matching Windows paths, so "c:\books\A.PDF" counts
                // as under "C:\Books\".
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // GetFullPath throws on null, empty or malformed paths; any such failure counts as
                // outside the folder, so nothing is opened.
                return false;
            }
        }

        /// <summary>
        /// 全タブを閉じる。
        /// </summary>
        public void CloseAllTabs()
        {
            // Removes every page in one call without going through CloseTab, so handlers are not
            // detached and browsers are not disposed here; MainForm_FormClosing disposes the
            // browsers itself before calling this.
            TabBrowser.TabPages.Clear();
        }

        /// <summary>
        /// ブラウザをリセットする。
        /// 全タブを閉じて本棚タブのみで初期化する。
        /// </summary>
        public void ResetBrowser()
        {
            // The tabs are cleared first so that BookShelfTab is null. OpenBookShelf then creates
            // a fresh bookshelf tab at index 0 instead of just reselecting an existing one.
            CloseAllTabs();
            OpenBookShelf();
        }

        /// <summary>
        /// 本棚タブを開く。
        /// </summary>
        public async void OpenBookShelf(string parameter = "")
        {
            // The parameter is added to both the navigated URL and the stored Url, e.g. "?x=1"
            // gives Url "bookshelf.html?x=1". As an async void method, callers such as
            // ResetBrowser and HandleTabClosed return before the tab exists.
            string url = Config.BookShelfUrl + parameter;
            await OpenNewTabAsync(url, PrivoroViewerTabType.TAB_BOOKSHELF, new TabControl.TabInfo()
            {
                TabName = "bookshelf",
                BookName = "",
                Url = "bookshelf.html" + parameter,
                IconPath = "",
                Option = ""
            });
        }

        /// <summary>
        /// 選択されているタブを本棚タブに差し替える。
        /// </summary>
        public void RedirectToBookShelf()
        {
            // Turns the current tab into a bookshelf tab in place and keeps its WebView2. Clearing
            // TabParent stops it from counting as a subtab. The "Loading..." text stays until
            // NavigationCompleted or DocumentTitleChanged rewrites it.
            SelectedTab.TabType = PrivoroViewerTabType.TAB_BOOKSHELF;
            SelectedTab.TabInfo = new TabControl.TabInfo()
            {
                TabName = "bookshelf",
                BookName = "",
                Url = "bookshelf.html",
                IconPath = "",
                Option = ""
            };
            SelectedTab.TabParent = null;
            SelectedTab.Text = "　Loading...　";
            ActiveBrowser.CoreWebView2.Navigate(Config.BookShelfUrl);
        }

        /// <summary>
        /// 本棚タブが開いていたら閉じる。
        /// </summary>
        public void CloseBookShelf()
        {
            // CloseTab alone does not run HandleTabClosing or HandleTabClosed, so the TabControl
            // picks the next selection, and an emptied control is not refilled with a bookshelf
            // here.
            if (BookShelfTab != null)
            {
                CloseTab(BookShelfTab);
            }
        }

        /// <summary>
        /// 新しく教科書タブを開く。
        /// </summary>
        public async void OpenTextbook(TabControl.TabInfo tabInfo)
        {
            string url = Config.LocalRootUrl + "/" + tabInfo.Url;
            await OpenNewTabAsync(url, PrivoroViewerTabType.TAB_TEXTBOOK, tabInfo);
        }

        /// <summary>
        /// 新しくサブタブを開く。
        /// </summary>
        public async void OpenContents(TabControl.TabInfo tabInfo)
        {
            // Built the same way as a textbook URL; OpenNewTabAsync opens it as a textbook instead
            // when no textbook tab with the same TabName exists.
            string url = Config.LocalRootUrl + "/" + tabInfo.Url;
            await OpenNewTabAsync(url, PrivoroViewerTabType.TAB_SUBTAB, tabInfo);
        }

        /// <summary>
        /// 選択されているタブを閉じる。
        /// </summary>
        public void CloseSelectedTab()
        {
            if (SelectedTab != null)
            {
                HandleTabClosing(SelectedTab); // 先に幅計算しておいてからタブを削除して選択タブを指定しなおす必要がある
                CloseTab(SelectedTab);
                // Reopens the bookshelf if the tab just closed was the last one.
                HandleTabClosed();
            }
        }

        /// <summary>
        /// 指定された名前のタブにいる教科書タブを閉じる。
        /// </summary>
        /// <param name="tabName"></param>
        public void CloseTextbook(string tabName)
        {
            // A textbook and its subtabs share a TabName, because the subtab branch of
            // OpenNewTabAsync finds its parent by that name, so a name match here covers the whole
            // group whatever the tab type.
            foreach (var tab in TabPages.Where(tab => tab.TabInfo.TabName == tabName))
            {
                CloseTab(tab);
            }
        }

        /// <summary>
        /// ブラウザの更新ボタン押下時イベント。
        /// </summary>
        public void ReloadBrowser()
        {
            // Does nothing when no tab is selected or its browser has not finished initializing.
            if (ActiveBrowser != null && ActiveBrowser.CoreWebView2 != null)
            {
                ActiveBrowser.CoreWebView2.Reload();
            }
        }

        /// <summary>
        /// ブラウザの「戻る」ボタン押下時イベント。
        /// </summary>
        public void GoBackBrowser()
        {
            // CanGoBack is checked first, so a tab with no history is left unchanged.
            if (ActiveBrowser != null && ActiveBrowser.CoreWebView2 != null && ActiveBrowser.CoreWebView2.CanGoBack)
            {
                ActiveBrowser.CoreWebView2.GoBack();
            }
        }

        /// <summary>
        /// ブラウザの「進む」ボタン押下時イベント。
        /// </summary>
        public void GoForwardBrowser()
        {
            // Mirrors GoBackBrowser using CanGoForward.
            if (ActiveBrowser != null && ActiveBrowser.CoreWebView2 != null && ActiveBrowser.CoreWebView2.CanGoForward)
            {
                ActiveBrowser.CoreWebView2.GoForward();
            }
        }

        /// <summary>
        /// ブラウザスクリーンショットボタン押下時イベント。
        /// </summary>
        public async void TakeScreenShot()
        {
            // The picture folder is created on first use, so a missing folder never makes the save
            // fail.
            string saveto = Config.PicturePath;
            if (!Directory.Exists(saveto))
            {
                Directory.CreateDirectory(saveto);
            }
            DateTime dt = DateTime.Now;
            string dtStr = dt.ToShortDateString() + "_" + dt.ToLongTimeString();
            // The name comes from the current culture's short date and long time with '/' and ':'
            // removed; the .jpg path then goes through Utils.GetSequenceFilePath before it is
            // used.
            string newFileName = @"FILE_" + dtStr.Replace("/", "").Replace(":", "");
            string filePath = Utils.GetSequenceFilePath(Path.Combine(saveto, newFileName + ".jpg"));

            using (MemoryStream stream = new MemoryStream())
            {
                // Execute async method to capture the preview image and save it to the stream asynchronously
                await ActiveBrowser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, stream);
                // CapturePreviewAsync leaves the position at the end of the written data; without
                // this reset CopyToAsync would write an empty file.
                stream.Position = 0;  // Reset the position to the beginning of the stream

                // Save the modified image from the stream to a file
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    await stream.CopyToAsync(fileStream);
                }
            }
            // The message names the folder, not the generated file name.
            Utils.ShowInfoMessage($"{Config.PicturePath} に保存しました。", "確認");
        }

        /// <summary>
        /// 保存したスクリーンショットのフォルダパスを開く。
        /// </summary>
        public void OpenScreenShot()
        {
            Utils.StartProcess(Config.PicturePath);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // #1: エスビューアの仕様上、アプリケーションの開始は本棚のURLで開始する必要がある。その設定
            UrlTextBox.Text = Config.BookShelfUrl;

            // OnDpiChanged を実行可能にする(DPI の初期値は Form の Dpi プロパティを信用する)
            SuppressDpiChangedEvent = false;
            // DPI is applied before any tab exists, and ResetBrowser then builds the first tab at
            // that scale.
            OnDpiChanged(Utils.GetScreenDpiByForm(this));

            // Whatever the designer left in TabBrowser is cleared, and startup always shows
            // exactly one bookshelf tab once OpenBookShelf finishes.
            ResetBrowser();
        }

        /// <summary>
        /// DPIスケールが変化しているか外部から通知された時に呼ばれる
        /// </summary>
        protected override void OnDpiChanged(double dpi)
        {
            // Until Load clears SuppressDpiChangedEvent, calls are dropped completely, the base
            // handler included, so a DPI notice that arrives early cannot rescale a half-built
            // form.
            if (!SuppressDpiChangedEvent)
            {
                base.OnDpiChanged(dpi);

                // DPI設定に合わせて View を拡大縮小
                TabBrowser.ScaleWithDpi(dpi);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel keeps the window open with all tabs untouched; any other result disposes the
            // browsers and closes the tabs.
            DialogResult dr = Utils.ShowConfirmMessage("エスビューアを終了しますか？", "確認", "いいえ");
            if (dr == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else
            {
                // 全 WebView2 を Dispose して CoreWebView2 の終了を待つ
                // WebView2 可能プロセスが残存して exe が起動できなくなる事象の対策
                foreach (TabPageEx tabPage in TabBrowser.TabPages)
                {
                    // A page without a WebView2 yields null and is skipped by the ?. call. The
                    // exception filters ignore browsers that are already disposed or whose
                    // CoreWebView2 cannot be torn down.
                    var webView = tabPage.GetBrowser();
                    try
                    {
                        webView?.Dispose();
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("CoreWebView2")) { }
                }
                // Pages are removed only after every browser in them has been disposed.
                CloseAllTabs();
            }
        }

        private void TabBrowser_SelectedIndexChanged(object sender, EventArgs e)
        {
            // #11291 メインフォーム初期化時点では-1なのでダメ
            if (TabBrowser.SelectedIndex >= 0)
            {
                // タブの直下に WebView を配置しているため WebView に Focus を当てる(Tab キーでページ内要素を移動できるようにする)
                SelectedTab.GetBrowser()?.Focus();
            }
        }

        private void UrlTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // '\r' is what KeyPress reports for Enter. The raw text is navigated in the selected
            // tab; this box is only usable while the debug toolbar is visible.
            if (e.KeyChar == '\r')
            {
                // 改行で飛ぶ
                this.InvokeIfRequired(() =>
                {
                    ActiveBrowser.CoreWebView2.Navigate(UrlTextBox.Text);
                });
            }
        }

        private void DebugButton_Click(object sender, EventArgs e)
        {
            // Opens DevTools for the selected tab's browser only; the button is reachable only
            // while the debug toolbar is shown.
            ActiveBrowser.CoreWebView2.OpenDevToolsWindow();
        }

        /// <summary>
        /// Handles the NavigationStarting event of the CoreWebView2 control.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The whole body runs through InvokeIfRequired, and e.Cancel only takes effect if that
            // delegate has run before this handler returns.
            this.InvokeIfRequired(() =>
            {
                // Parsed for every navigation. The three prefix tests run in order with ordinal
                // comparison, and the first match cancels the original navigation and takes over.
                var uri = new Uri(e.Uri);
                // Database app の SocialLogin の処理 #471 #470 #487
                if (e.Uri.StartsWith(Config.SocialLoginSucceededUrl, StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    HandleSocialLoginSuccess(uri);
                }
                else if (e.Uri.StartsWith(Config.SocialLoginFailedUrl, StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    HandleSocialLoginFailure(uri);
                }
                else if (e.Uri.StartsWith(Config.StdbSocialLoginRedirectUrl, StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    this.InvokeIfRequired(() =>
                    {
                        // The provider's query string is carried over unchanged, e.g.
                        // "...?code=abc" becomes Config.OriginalViewerUrl + "?code=abc", and it is
                        // loaded in the selected tab's browser.
                        string url = Config.OriginalViewerUrl + uri.Query;
                        ActiveBrowser.CoreWebView2.Navigate(url);
                    });
                }

                // While the debug toolbar is shown, the URL box follows every navigation,
                // cancelled ones included.
                if (DebugToolMenu.Visible) UrlTextBox.Text = e.Uri;

            });
        }

        /// <summary>
        /// Handles the NavigationCompleted event of the CoreWebView2 control.
        /// </summary>
        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The sender is the CoreWebView2 object rather than the WebView2 control, which is why
            // tabs are matched below through browser.CoreWebView2.
            var webView = sender as CoreWebView2;
            string result = null;

            if (e.IsSuccess && webView != null)
            {
                if (webView != null)
                {
                    try
                    {
                        // WebページからJavaScript側で location.href 経由で戻ってきたときにここの処理を呼ぶ
                        string script = File.ReadAllText(@"Js\OnBrowserLoadingStateChanged.js");
                        // The script is read from a path relative to the working directory on each
                        // completed navigation. ExecuteScriptAsync returns the script's value as
                        // JSON text, and "null" when it produced nothing.
                        result = await webView.ExecuteScriptAsync(script);

                        TabPageEx tab = null;
                        // Linear search for the tab that owns this browser; if the tab has been
                        // closed in the meantime, tab stays null and nothing is updated.
                        foreach (TabPageEx tabPage in TabBrowser.TabPages)
                        {
                            WebView2 browser = tabPage.GetBrowser();
                            if (browser != null && webView == browser.CoreWebView2)
                            {
                                tab = tabPage;
                                break;
                            }
                        }

                        // When the script returns a string holding JSON, result is a quoted
                        // literal such as "{\"title\":\"A\"}"; JToken.Parse(...).ToString()
                        // unwraps it to {"title":"A"}, which JObject.Parse reads. An object result
                        // becomes indented JSON and parses the same way.
                        if (!string.IsNullOrEmpty(result) && result != "null")
                        {
                            // ページが見つかった場合、タブタイトルを書き換える
                            JObject resultJson = JObject.Parse(JToken.Parse(result).ToString()); // 1)エスケープ文字を削除して、2)JSON形式の文字列に変換
                            this.InvokeIfRequired(() =>
                            {
                                if (tab != null)
                                {
                                    // Titles are padded with full-width spaces like the
                                    // "Loading..." text. HasTabSelectingEvent is kept per tab and
                                    // read later by TabBrowser_Deselecting and
                                    // TabBrowser_TabClosing to decide whether to hand control to
                                    // the page.
                                    tab.Text = "　" + resultJson?.Value<string>("title") + "　";
                                    tab.TabInfo.HasTabSelectingEvent = resultJson?.Value<bool>("has_tab_selecting_event") ?? false; // onTabSelecting を定義しているページかどうか

                                    // Focus() #11291 これを各タブで実施しないと、URLで別タブを開き続けた時にそのタブが見切れるバグが生じた
                                    try
                                    {
                                        tab.Focus();
                                        tab.GetBrowser().Focus();
                                    }
                                    catch (ObjectDisposedException)
                                    {
                                        // do nothing
                                    }
                                }
                            });
                        }
                        else
                        {
                            // ページが見つからない場合、透過IMG（アプリ内リソース）を書き換えページタイトルに読み込んでいる時は　Loading...　を表示
                            this.InvokeIfRequired(() =>
                            {
                                if (tab != null)
                                {
                                    // Falls back to the page's own title, and shows "Loading..."
                                    // only when that is null.
                                    tab.Text = "　" + (webView.DocumentTitle ?? "Loading...") + "　";
                                    // Focus() #11291 これを各タブで実施しないと、URLで別タブを開き続けた時にそのタブが見切れるバグが生じた
                                    tab.Focus();
                                    tab.GetBrowser().Focus();
                                }
                            });
                        }
                    }
                    catch (JsonReaderException)
                    {
                        /* for ignore. */
                    }
                    catch (Exception)
                    {
                        /* for ignore. */
                    }
                }
            }
        }

        /// <summary>
        /// ブックシェルフで選択された教科書タブを開く。
        /// また、教科書タブからサブタブを開く際の処理も行う。
        /// </summary>
        /// <param name="url"></param>
        /// <param name="tabType"></param>
        /// <param name="tabInfo"></param>
        private async Task OpenNewTabAsync(string url, PrivoroViewerTabType tabType, TabControl.TabInfo tabInfo)
        {
            // MainFormは常に本棚タブを持っている前提
            var bookShelfTab = BookShelfTab;
            // Each of these properties scans every page, so they are read once here and reused for
            // the checks below.
            var homeworkTab = HomeworkTab;
            var exerciseTab = ExerciseTab;

            // The bookshelf is never duplicated and is exempt from the tab limit: an existing one
            // is just selected.
            if (tabType == PrivoroViewerTabType.TAB_BOOKSHELF)
            {
                if (bookShelfTab != null)
                {
                    TabBrowser.SelectedTab = bookShelfTab; // 本棚がすでにある時は選択状態にするだけ
                    return;
                }
            }
            else
            {
                // 宿題タブ・練習問題タブがすでにある時は選択状態にするだけ
                if (tabInfo.TabName == "originalhomework" && homeworkTab != null)
                {
                    TabBrowser.SelectedTab = homeworkTab;
                    return;
                }
                if (tabInfo.TabName == "originalexercises" && exerciseTab != null)
                {
                    TabBrowser.SelectedTab = exerciseTab;
                    return;
                }

                // 本棚タブを含め最大まで(本棚タブが無い場合はひとつ少なくする)
                var maxTabCount = MagicViewerCommon.Properties.Settings.Default.MAX_TAB_COUNT;
                // One slot is held back for the bookshelf when it is missing. With MAX_TAB_COUNT
                // 10, a new tab is refused at 10 open tabs if the bookshelf is present and at 9 if
                // it is not, so the bookshelf can still be reopened.
                if (TabBrowser.TabCount == maxTabCount - (bookShelfTab != null ? 0 : 1))
                {
                    Utils.ShowWarningMessage("これ以上タブを開けません。", "警告");
                    return;
                }

            }

            try
            {
                // Stays false unless an existing homework or exercises textbook tab is reused,
                // since that branch selects the tab itself.
                bool isAlreadySelected = false;

                TabPageEx pageResult;
                if (tabType == PrivoroViewerTabType.TAB_BOOKSHELF)
                {
                    pageResult = await CreateTabPageAsync(url, null, tabType, tabInfo);
                    // 先頭に本棚タブを追加する
                    TabBrowser.TabPages.Insert(0, pageResult);
                }
                else if (tabType == PrivoroViewerTabType.TAB_TEXTBOOK)
                {
                    // PCで同じ教科書を開けないように、HWTab,ExTab はタブを戻すように
                    var alreadyExistsMainTab = TabPages.FirstOrDefault(tab =>
                        tab.TabInfo.TabName == tabInfo.TabName &&
                        tab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK);
                    if (alreadyExistsMainTab != null && (tabInfo.TabName == "originalexercises" || (tabInfo.TabName == "originalhomework")))
                    {
                        pageResult = alreadyExistsMainTab;
                        pageResult.TabInfo = tabInfo;
                        TabBrowser.SelectedTab = pageResult;
                        isAlreadySelected = true;
                    }
                    else
                    {
                        pageResult = await CreateTabPageAsync(url, null, tabType, tabInfo);
                        TabBrowser.TabPages.Add(pageResult);
                    }
                    // TabStop = false を外部ブラウザのスクロールキーを無効にする、フォーカス操作を改善する、Focus関係の不具合を避ける
                    if(pageResult != null && pageResult.Controls != null)
                    {
                        foreach(Control ctrl in pageResult.Controls)
                        {
                            if (ctrl.TabStop)
                            {
                                ctrl.TabStop = false;
                            }
                        }
                    }
                }
                else if (tabType == PrivoroViewerTabType.TAB_SUBTAB)
                {
                    // A subtab's parent is the textbook tab that has the same TabName.
                    var mainTab = TabPages.FirstOrDefault(tab =>
                        tab.TabInfo.TabName == tabInfo.TabName && tab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK);

                    if (mainTab == null)
                    {
                        // 基本的に親タブが無い場合は、教科書タブ扱いで開く(親タブは必ず教科書タブであるべき)
                        await OpenNewTabAsync(url, PrivoroViewerTabType.TAB_TEXTBOOK, tabInfo);
                        return;
                    }

                    var tabs = TabPages.Where(tab => tab.TabInfo.TabName == tabInfo.TabName);

                    pageResult = await CreateTabPageAsync(url, mainTab, tabType, tabInfo);

                    // tabs is a deferred query, evaluated here after the await, so it sees the
                    // current pages. The new subtab goes right after the last page of its group,
                    // e.g. with [bookshelf, A, A-sub1, B] a new subtab of A lands at index 3,
                    // before B.
                    TabBrowser.TabPages.Insert(
                        TabBrowser.TabPages.IndexOf(tabs.Last()) + 1, pageResult);

                    // TabStop = false を外部ブラウザのスクロールキーを無効にする、フォーカス操作を改善する、Focus関係の不具合を避ける
                    if (pageResult != null && pageResult.Controls != null)
                    {
                        foreach (Control ctrl in pageResult.Controls)
                        {
                            if (ctrl.TabStop)
                            {
                                ctrl.TabStop = false;
                            }
                        }
                    }
                }
                else
                {
                    // An unknown type ends in the catch below, so the user sees the message and no
                    // tab is added.
                    throw new Exception("不明なタブ種類: " + tabType.GetName());
                }

                if (!isAlreadySelected)
                {
                    // A newly created page is selected here; a reused page was already selected
                    // above.
                    TabBrowser.SelectedTab = pageResult;
                }

                foreach (var t in TabPages)
                {
                    Console.WriteLine($"TabType = {t.TabType}, Parent = {t.TabParent}, ");
                }
            }
            catch (Exception ex)
            {
                // Failures in page or WebView2 creation end here as a message box; callers are
                // async void and never observe them.
                Utils.ShowErrorMessage(ex.Message, "エラー");
            }
        }

        private void CloseTab(TabPageEx tab)
        {
            // イベント解除
            var browser = tab.GetBrowser();
            // These are exactly the handlers attached in
            // CoreWebView2_CoreWebView2InitializationCompleted, plus that initialization handler
            // itself, which CreateWebView2Async attached, so the closed browser sends no more
            // events to the form.
            browser.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
            browser.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            browser.CoreWebView2.DocumentTitleChanged -= CoreWebView2_DocumentTitleChanged;
            browser.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
            browser.CoreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;
            browser.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            browser.CoreWebView2InitializationCompleted -= CoreWebView2_CoreWebView2InitializationCompleted;

            // すべての子コントロールを削除
            tab.Controls.Clear();

            // The child controls were cleared first, so disposing the page later does not dispose
            // the browser a second time; the browser is disposed separately just below.
            TabBrowser.TabPages.Remove(tab);

            if (browser != null)
            {
                // Disposal runs on the UI thread, skips objects already disposed and ignores the
                // disposal errors listed, so closing a tab twice does not throw.
                this.InvokeIfRequired(() =>
                {
                    try
                    {
                        if (!browser.IsDisposed)
                        {
                            browser.Dispose();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // do nothing
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("CoreWebView2"))
                    {
                        // do nothing
                    }
                });
            }
            this.InvokeIfRequired(() =>
            {
                try
                {
                    if (!tab.IsDisposed)
                    {
                        tab.Dispose();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // do nothing
                }
            });
        }

        private void CoreWebView2_DocumentTitleChanged(object sender, object e)
        {
            // コマ組み替えでタブタイトルが変更されたし、タイトル更新
            var webView = sender as CoreWebView2;
            TabPageEx tab = null;
            // そのWebView上のタブ検索
            foreach (TabPageEx tabPage in TabBrowser.TabPages)
            {
                WebView2 browser = tabPage.GetBrowser();
                if (browser != null && webView == browser.CoreWebView2)
                {
                    tab = tabPage;
                    break;
                }
            }

            this.InvokeIfRequired(() =>
            {
                if (tab != null)
                {
                    tab.Text = "　" + webView.DocumentTitle + "　";
                }
            });
        }

        /// <summary>
        /// バインドされているスクリプトからタブを切り替える場合に用いる
        /// </summary>
        /// <param name="tabIndex"></param>
        public void SelectTab(int tabIndex)
        {
            try
            {
                // With the flag set, TabBrowser_Deselecting returns at once, so a switch the page
                // itself asked for is not sent back to its onTabSelecting.
                InternalTabSelecting = true;
                TabBrowser.SelectedIndex = tabIndex;

            }
            finally
            {
                InternalTabSelecting = false;
            }
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Set before anything else, so WebView2 never opens its own window, even when the URL
            // is malformed and the request is dropped.
            e.Handled = true;

            try
            {
                // 新しいウィンドウは action に新しいブラウザを渡すのではなく、自分の Popup イベント (フォーム独自のイベント) として呼ばれる
                // uri：Popup の URL
                HandleBrowserBeforePopup(new Uri(e.Uri));
            }
            catch (UriFormatException)
            {
                return;
            }
        }

        private void CoreWebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                var browser = sender as WebView2;
                if (browser != null && browser.CoreWebView2 != null)
                {
                    // The user agent is built from the installed runtime's version string, and it
                    // is set before any handler is attached.
                    string userAgent = Config.UserAgent(browser.CoreWebView2.Environment.BrowserVersionString);
                    browser.CoreWebView2.Settings.UserAgent = userAgent;
                    browser.CoreWebView2.Settings.IsStatusBarEnabled = false; // ステータスバーを非表示，以前の仕様と同じ様

                    // JavaScriptのイベントバインド
                    try
                    {
                        // Each browser exposes the same binder under "sviewer_browser". A failed
                        // registration is ignored so the event handlers below are still attached.
                        browser.CoreWebView2.AddHostObjectToScript("sviewer_browser", WinCefBindObject);
                    }
                    catch (ArgumentException)
                    {
                        // do nothing
                    }
                    catch (InvalidOperationException)
                    {
                        // do nothing
                    }

                    // タブのイベント追加
                    browser.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                    browser.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                    browser.CoreWebView2.DocumentTitleChanged += CoreWebView2_DocumentTitleChanged;
                    browser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                    browser.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
                    browser.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                }
            }
            else
            {
                // The error message points the user at the WebView2 runtime installation.
                this.InvokeIfRequired(() =>
                {
                    Utils.ShowErrorMessage(this, $"WebView2の初期化に失敗しました。\n{e.InitializationException.Message}\n\nWebView2ランタイムが正しくインストールされているか確認してください。", "エラー");
                });
            }
        }

        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var downloadOperation = e.DownloadOperation;

            //WebResourceはWebView2に任せる
            var extension = Path.GetExtension(downloadOperation.ResultFilePath);
            // The extension of WebView2's proposed path is lowercased before the lookup, so ".CSS"
            // matches ".css" in the list.
            if (Config.WebResourceFileExtensions.Contains(extension?.ToLower()))
            {
                e.Handled = true; // WebView2に任せる場合、Trueを設定しておく
                e.Cancel = true;  // StartDownload を実行しないのでキャンセルしておく
                return;
            }

            //ファイル名取得
            var fileName = Path.GetFileName(downloadOperation.ResultFilePath);
            //強制で名前を指定している場合に取得できるため
            var match = Regex.Match(downloadOperation.ContentDisposition, @"attachment; filename=""([^""]+)""");
            if (match.Success)
            {
                fileName = Path.GetFileName(match.Groups[1].Value);
                Console.WriteLine(fileName);
            }

            //ダウンロード動作
            var form = new ProgressForm("ファイル保存中 ...");

            //EventHandler実践
            downloadOperation.BytesReceivedChanged += (downloadSender, args) =>
                DownloadOperation_BytesReceivedChanged(downloadSender, fileName, form);
            // Every state change goes to ProcessDownloaded, which treats anything other than
            // cancellation or Interrupted as completion. BytesReceivedChanged can also end there,
            // so completion may be handled more than once.
            downloadOperation.StateChanged += (downloadSender, args) =>
            {
                var op = downloadSender as CoreWebView2DownloadOperation;
                ProcessDownloaded(form, op, fileName);
            };
            // Whatever this delegate sets on e applies only if it runs before the handler returns.
            this.InvokeIfRequired(() =>
            {
                string savePath;
                // The updater name is compared ignoring case and saved directly under
                // Config.DownloadPath. ".svdata" files (case-sensitive check) ask the user for a
                // path, and every other file gets a path from Utils.GetSequenceFilePath.
                if (string.Compare(Config.UpdateExeFileName, fileName, true) == 0)
                {
                    savePath = Path.Combine(Config.DownloadPath, fileName);
                }
                else
                {
                    if (Path.GetExtension(fileName).Equals(".svdata"))
                    {
                        //SaveFileDialog
                        using (SaveFileDialog sfd = new SaveFileDialog())
                        {
                            sfd.InitialDirectory = Config.DownloadPath;
                            sfd.FileName = fileName;
                            sfd.Filter = "すべてのファイル (*.*)|*.*";
                            //ダイアログを表示する
                            if (sfd.ShowDialog(this) == DialogResult.OK)
                            {
                                savePath = sfd.FileName;
                            }
                            else
                            {
                                // A cancelled dialog cancels the whole download, and the form that
                                // was never shown is disposed.
                                e.Handled = true;
                                e.Cancel = true;
                                form.Dispose();
                                return;
                            }
                        }
                    }
                    else
                    {
                        savePath = Utils.GetSequenceFilePath(Path.Combine(Config.DownloadPath, fileName));
                    }
                }

                //ダウンロード先のContentTypeを指定してEventHandlerに渡す
                e.ResultFilePath = savePath;
                // Handled = true keeps WebView2's own download UI hidden, and the progress form
                // takes its place, owned by this form.
                e.Handled = true;
                form.Show(this);
            });
        }

        private void DownloadOperation_BytesReceivedChanged(object sender, string fileName, ProgressForm progressForm)
        {
            var op = sender as CoreWebView2DownloadOperation;
            if (progressForm != null && !progressForm.IsDisposed)
            {
                // Value is a whole percentage, e.g. 512 of 2048 bytes gives (float)0.25*100 = 25.
                // A null or zero total fails the > 0 test and gives 0.
                ProgressInfo progressInfo = new ProgressInfo()
                {
                    State = ProgressInfo.ProgressState.Working,
                    Message = "ダウンロード中 ... ",
                    Details = $"{fileName} {op.BytesReceived} / {op.TotalBytesToReceive}",
                    Value = (op.TotalBytesToReceive > 0) ? (int)((float)op.BytesReceived / op.TotalBytesToReceive * 100) : 0
                };

                try
                {
                    progressForm.InvokeIfRequired(() =>
                    {
                        if (!progressForm.IsDisposed)
                        {
                            progressForm.Report(progressInfo);
                        }
                    });

                    // A cancel from the progress form also goes through ProcessDownloaded, which
                    // stops the download. When the server sent no size, TotalBytesToReceive is
                    // null and .Value throws InvalidOperationException, which is caught below, so
                    // completion then comes only through StateChanged.
                    if (progressForm.IsCancelled)
                    {
                        // #10438 ファイルダウンロード中止 --> ProcessDownloaded を通すように修正 ダウンロードを中止した場合 ResultFilePath を取得できないのでここで行う
                        ProcessDownloaded(progressForm, op, fileName);
                    }
                    else if (op.BytesReceived >= (long)op.TotalBytesToReceive.Value)
                    {
                        // #10438 ダウンロード(ネット経由 --> PC への)が終了した時の処理
                        ProcessDownloaded(progressForm, op, fileName);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // do nothing
                }
                catch (InvalidOperationException)
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// #10438 ダウンロードイベントのダウンロードプログレス(ネット経由 --> PC への )終了時の処理(BytesReceivedChanged イベントから呼ばれる )
        /// </summary>
        private void ProcessDownloaded(ProgressForm progressForm, CoreWebView2DownloadOperation downloadSender, string fileName)
        {
            try
            {
                // Rebuilt from the operation's current counters so the final report shows the true
                // byte count, even when this is called from StateChanged.
                ProgressInfo progressInfo = new ProgressInfo()
                {
                    State = ProgressInfo.ProgressState.Working,
                    Message = "ダウンロード中 ... ",
                    Details = $"{fileName} {downloadSender.BytesReceived} / {downloadSender.TotalBytesToReceive}",
                    Value = (downloadSender.TotalBytesToReceive > 0) ? (int)((float)downloadSender.BytesReceived / downloadSender.TotalBytesToReceive * 100) : 0
                };

                bool closeDialog = false;
                bool showExplorer = false;

                // A cancel from the form and an interruption by WebView2 share one path.
                if (progressForm.IsCancelled || downloadSender.State == CoreWebView2DownloadState.Interrupted)
                {
                    // The cancel message includes InterruptReason so the user sees why the save
                    // stopped (a network failure is reported the same way).
                    downloadSender.Cancel();
                    progressInfo.State = ProgressInfo.ProgressState.Cancelled;
                    progressInfo.Message = $"ファイル保存が中断されました。({downloadSender.InterruptReason})\n失敗が続く場合は、時間をあけるか端末を再起動してお試しください。";
                    closeDialog = true;
                }
                else
                {
                    progressInfo.State = ProgressInfo.ProgressState.Completed;
                    string msg = "ファイル保存が完了しました。";
                    // The installer notice is added only when the saved file name equals
                    // Config.UpdateExeFileName, ignoring case.
                    if (string.Compare(Config.UpdateExeFileName, Path.GetFileName(downloadSender.ResultFilePath), true) == 0)
                    {
                        msg += "\n起動中のエスビューアを終了してから、インストーラーを実行してください。";
                    }
                    progressInfo.Message = msg;
                    progressInfo.Value = 100;
                    closeDialog = true;
                    showExplorer = true;
                }

                if (closeDialog || showExplorer)
                {
                    // After the first completion closes and disposes the form, the IsDisposed
                    // check turns any later call into a no-op. Explorer's "/select,path" argument
                    // opens the containing folder with the saved file highlighted.
                    progressForm.InvokeIfRequired(() => {
                        if (!progressForm.IsDisposed)
                        {
                            progressForm.Report(progressInfo);
                            if (closeDialog)
                            {
                                progressForm.Close();
                                progressForm.Dispose();
                                if (showExplorer)
                                {
                                    try
                                    {
                                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + downloadSender.ResultFilePath + "\"");
                                    }
                                    catch (Exception)
                                    {
                                        // do nothing
                                    }
                                }
                            }
                        }
                    });
                }
            }
            catch (ObjectDisposedException)
            {
                // do nothing
            }
            catch (InvalidOperationException)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Database app SocialLogin processing #471 #470
        /// </summary>
        private void HandleSocialLoginSuccess(Uri uri)
        {
            try
            {
                // callback from Social Login success after logon  #470
                NameValueCollection parameters = HttpUtility.ParseQueryString(uri.Query);
                // accountid and token come from the callback query, e.g. "?accountid=u1&token=t"
                // gives AccountId "u1" and Bearer "t"; a missing parameter leaves null.
                var user = new User()
                {
                    AccountId = parameters.Get("accountid"),
                    Password = "" // Social login have no password.
                };
                var apiToken = new ApiToken
                {
                    Bearer = parameters.Get("token")
                };
                UserSession.Instance.Save(user, apiToken, "");

                // After the session is saved, the current tab is turned into the bookshelf in
                // place instead of opening a new tab.
                this.InvokeIfRequired(() => {
                    RedirectToBookShelf();
                });
            }
            catch (Exception ex)
            {
                // Any failure in parsing or saving the session goes to Utils.HandleException, and
                // the tab is not redirected.
                Utils.HandleException(this, ex, "");
            }
        }
        /// Social Login Failed
        private void HandleSocialLoginFailure(Uri uri) {
            this.InvokeIfRequired(() =>
            {
                // Cookies are cleared so the failed provider login is not reused, and the error
                // query string is passed on to the app's failure page.
                ActiveBrowser.CoreWebView2.CookieManager.DeleteAllCookies();
                if (ActiveBrowser != null && ActiveBrowser.CoreWebView2 != null)
                {
                    // "http://localhost/index.html?provider=apple&error=invalid_"
                    ActiveBrowser.CoreWebView2.Navigate(Config.AppSocialLoginFailedUrl + uri.Query);
                }

            });
        }

        private async void TabBrowser_Deselecting(object sender, TabControlCancelEventArgs e)
        {
            // A switch requested through SelectTab has already been decided by the page, so it is
            // let through untouched.
            if (InternalTabSelecting)
            {
                return;
            }

            // タブが選択されようとしている場合に send_message で sviewer から制御する部分
            // onTabSelecting 関数があるページのみ
            if (e.Action == TabControlAction.Deselecting && SelectedTab != null && SelectedTab.TabInfo.HasTabSelectingEvent)
            {
                var browser = SelectedTab.GetBrowser();
                // Defaults to the tab count, meaning no tab was found under the mouse; otherwise
                // it is the index of the tab whose rectangle contains MousePosition.
                int tabIndex = TabBrowser.TabPages.Count;
                for (int i = 0; i < TabBrowser.TabPages.Count; i++)
                {
                    if (TabBrowser.GetTabRect(i).Contains(TabBrowser.MousePosition))
                    {
                        tabIndex = i;
                        break;
                    }
                }
                // e.Cancel is set before the await so the TabControl sees it. The page's
                // onTabSelecting(index) then decides, and it can switch through SelectTab; its
                // return value is not used.
                if (!isCloseButtonClick)
                {
                    e.Cancel = true;
                    await browser.CoreWebView2.ExecuteScriptAsync($"onTabSelecting({tabIndex})");
                }
            }

            // DesignModeがtrueだとデフォルトタブで作成しており "Control 'MainForm' cannot be casted to a 'TabPageEx'" とエラーが出る為防止
            if (!DesignMode && SelectedTab != null && SelectedTab.ShowTabCloser)
            {
                // While a close is in progress, any selection other than ActiveIndex is cancelled;
                // an ActiveIndex of -1 disables this check.
                var activeIndex = TabBrowser.ActiveIndex;
                // アクティブな末尾のタブでない場合、タブの選択を禁止する
                if (-1 < activeIndex)
                {
                    if (TabBrowser.SelectedIndex != activeIndex && isCloseButtonClick)
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the tab.（教科書で、本棚からの初めての起動の時に コンタクツページ（サブタブ）も開く）
        /// </summary>
        /// <param name="url">The URL that you want to open initially.</param>
        private async Task<TabPageEx> CreateTabPageAsync(string url, TabPageEx parent, PrivoroViewerTabType tabType, TabControl.TabInfo tabInfo)
        {
            // Only textbook tabs and subtabs get a default icon; a bookshelf with an empty
            // IconPath keeps no icon. The caller's tabInfo is changed in place.
            if (string.IsNullOrEmpty(tabInfo.IconPath))
            {
                // タブにICONの定義がされて無ければ、タブの種類でデフォルトを当てる
                if (tabType == PrivoroViewerTabType.TAB_TEXTBOOK)
                {
                    tabInfo.IconPath = "./common/tab_m.png";
                }
                if (tabType == PrivoroViewerTabType.TAB_SUBTAB)
                {
                    tabInfo.IconPath = "./common/tab_s.png";
                }
            }

            string imageKey = tabInfo.IconPath;
            // Icons are cached in TabImageList under their IconPath and loaded from
            // Config.AppBooksPath once per key. When the file is missing nothing is added,
            // IndexOfKey returns -1 and the tab shows no image.
            if (!TabImageList.Images.ContainsKey(imageKey))
            {
                // 画像読込み
                var logoPath = Path.Combine(Config.AppBooksPath, tabInfo.IconPath);
                if (File.Exists(logoPath))
                {
                    using (Image image = Image.FromFile(logoPath))
                    {
                        TabImageList.Images.Add(imageKey, image);
                    }
                }
            }

            // The browser is created and initialized before the page, and it becomes the page's
            // only child control.
            var webView = await CreateWebView2Async(url);

            return new TabPageEx()
            {
                TabType = tabType,
                TabInfo = tabInfo,
                TabParent = parent,
                Text = "　Loading...　",
                ImageIndex = TabImageList.Images.IndexOfKey(imageKey),
                Controls = { webView }
            };
        }

        /// <summary>
        /// Creates the WebView2 asynchronously.
        /// </summary>
        /// <returns></returns>
        private async Task<WebView2> CreateWebView2Async(string url)
        {
            WebView2 webView = new WebView2();
            webView.Dock = DockStyle.Fill; // ウィンドウサイズに追従するように
            webView.AllowExternalDrop = false; // ファイルのドラッグアンドドロップ操作を禁止
            // Attached before EnsureCoreWebView2Async so the initialization event raised by that
            // call reaches the form.
            webView.CoreWebView2InitializationCompleted += CoreWebView2_CoreWebView2InitializationCompleted;
            string userDataFolder = Config.WebView2LocalPath;
            // A new environment is created for every browser, all sharing the user data folder
            // Config.WebView2LocalPath; passing null as the first argument uses the installed
            // runtime.
            var webView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await webView.EnsureCoreWebView2Async(webView2Environment);


            try
            {
                // Relative URLs are resolved against the local root: "/book/a.html" and
                // "book/a.html" both give Config.LocalRootUrl + "/book/a.html". Absolute URLs are
                // used as given.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) {
                    if (url.StartsWith("/")) {
                        url = Config.LocalRootUrl + url;
                    } else {
                        url = Config.LocalRootUrl + "/" + url;                        
                    }
                }
                webView.Source = new Uri(url);
            } catch (UriFormatException) {
                // If the URL is still not a valid URI, the tab opens the bookshelf instead.
                webView.Source = new Uri(Config.BookShelfUrl);
            }

            return webView;
        }

        /// <summary>
        /// The attribute removes calls to this method from builds without DEBUG. With the
        /// designer's 25 px toolbar the shift is 25+15 = 40, so TabBrowser goes from 1024×726 at
        /// (0,2) to 1024×686 at (0,42).
        /// </summary>
        [Conditional("DEBUG")]
        private void ShowDebugToolMenu()
        {
            //タブコントロールの画面を小さくして空いたスペースにツールバーを表示する
            TabBrowser.Size = new Size(TabBrowser.Size.Width, TabBrowser.Size.Height - (DebugToolMenu.Size.Height + 15));
            TabBrowser.Location = new Point(TabBrowser.Location.X, TabBrowser.Location.Y + (DebugToolMenu.Size.Height + 15));
            DebugToolMenu.Visible = true;
        }

        /// <summary>
        /// The designer wires this to KeyUp, so F11 toggles on key release, and KeyPreview lets the
        /// form see the key before focused child controls. Pages can ask for the same toggle by
        /// posting a keyEvent message with key "F11".
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                ToggleMaximize();
            }
        }

        private async void TabBrowser_TabClosing(object sender, TabControlCancelEventArgs e)
        {
            // Setting the flag first lets TabBrowser_Deselecting see that a close is in progress
            // while this handler moves the selection.
            isCloseButtonClick = true;
            if (SelectedTab.TabInfo.HasTabSelectingEvent)
            {
                // onTabSelecting を定義しているページにはタブ閉じを通知する
                e.Cancel = true;
                // e.Cancel is set before the await so the TabControl keeps the page;
                // onTabSelecting() is called with no index to tell the page the tab is being
                // closed.
                await SelectedTab.GetBrowser().CoreWebView2.ExecuteScriptAsync("onTabSelecting()");
            }
            HandleTabClosing(e.TabPage as TabPageEx);
            // When the close was cancelled above for a page with onTabSelecting, the tab is still
            // closed here by hand, its browser released like any other closed tab.
            if(e.Cancel)
            {
                // e.Cancel で抑止
                CloseTab(e.TabPage as TabPageEx);
            }
            isCloseButtonClick = false;
        }

        /// <summary>
        /// タブ削除前に呼ばれ、適切に選択しなおす。
        /// </summary>
        /// <param name="closingTab"></param>
        private void HandleTabClosing(TabPageEx closingTab)
        {
            // Linear scan for the closing tab's index; if it is not found, the index equals the
            // tab count, never matches SelectedIndex, and the selection stays as it is.
            int tabIndex = 0;
            foreach (var tab in TabPages)
            {
                if (tab == closingTab)
                {
                    break;
                }
                tabIndex++;
            }

            if (TabBrowser.SelectedIndex == tabIndex)
            {
                // 閉じるタブを指しているなら、事前に選択タブを修正しておく
                if (TabBrowser.TabPages.Count == tabIndex + 1)
                {
                    TabBrowser.SelectedIndex = tabIndex - 1;
                }
                else
                {
                    TabBrowser.SelectedIndex = tabIndex + 1;
                }
            }
        }

        private void TabBrowser_TabClosed(object sender, EventArgs e)
        {
            HandleTabClosed();
        }

        /// <summary>
        /// タブが削除された後に呼ばれる。
        /// </summary>
        private void HandleTabClosed()
        {
            // Only an empty control triggers this, so after this path the window always gets its
            // bookshelf back.
            if (TabBrowser.TabPages.Count == 0)
            {
                // 全てのタブが閉じられた時には本棚タブを開く(バグ的対応)
                OpenBookShelf();
            }
        }

        /// <summary>
        /// WebView2のメッセージを受信
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The message must be a JSON object such as {"type":"keyEvent","key":"F11"}. A plain
            // string message is a JSON string literal, so JObject.Parse throws, and the catch
            // below ignores it.
            string message = e.WebMessageAsJson;

            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    JObject json = JObject.Parse(message);
                    if (json.Value<string>("type") == "keyEvent")
                    {
                        string key = json.Value<string>("key");
                        switch (key)
                        {
                            // A plain F5 from the page is ignored on purpose; only Ctrl+Shift+F5
                            // reloads, and it reloads the selected tab.
                            case "F5":
                                break;
                            case "Ctrl+Shift+F5":
                                ActiveBrowser.CoreWebView2.Reload();
                                break;
                            case "F11":
                                ToggleMaximize();
                                break;
                        }
                    }
                }
                catch (JsonReaderException)
                {
                    // do nothing
                }
                catch (Exception)
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// Form全体でF5キーを無効化（メッセージループの前段階で処理）
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5キーの無効化（WebView2にキーが届く前に処理）
            if (msg.Msg == 0x100 || msg.Msg == 0x104) // WM_KEYDOWN or WM_SYSKEYDOWN
            {
                // F5キー単体の場合
                if (keyData == Keys.F5)
                {
                    // Returning true marks the key as handled, so neither the form nor any child
                    // control, WebView2 included, receives a bare F5.
                    return true; // F5キーを完全に無効化
                }
                // Ctrl+F5の場合はリロード実行
                else if ((keyData & Keys.Control) == Keys.Control && (keyData & Keys.KeyCode) == Keys.F5)
                {
                    // The Control test also matches Ctrl+Shift+F5 and Ctrl+Alt+F5, which reload
                    // too. Shift+F5 alone matches neither branch and is passed on.
                    if (ActiveBrowser?.CoreWebView2 != null)
                    {
                        ActiveBrowser.CoreWebView2.Reload();
                    }
                    return true;
                }
            }

            // Every other key, and every message other than key-down, gets the normal processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
