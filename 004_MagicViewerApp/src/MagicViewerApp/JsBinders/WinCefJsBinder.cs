/*
 * Bridges script in the viewer's web pages to the desktop side. Each public lowerCamelCase method
 * is an entry point that takes strings, numbers or booleans and returns strings (often JSON text)
 * or booleans. Calls that touch the form go through _form.InvokeIfRequired, and results made
 * inside those delegates come back out through captured locals. Storage calls map slash-separated
 * keys to .json files under either the shared or the per-user database folder, and
 * IsInsideBasePath confines each resolved path. Textbook install, update and delete work goes to
 * TextbookService, login state comes from the UserSession singleton, and speech keeps one
 * SpeechSynthesizer plus the chosen voice so it can be rebuilt after a stop.
 */
using MagicViewerApp.Extensions;
using MagicViewerApp.Forms;
using MagicViewerApp.Services;
using MagicViewerCommon;
using MagicViewerCommon.Exceptions;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Rollbar;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MagicViewerApp.JsBinders
{
    /// <summary>
    /// Marked COM-visible so a host can reach the public methods. All state below belongs to the
    /// instance, so each binder holds its own synthesizer, speaker and update-check flag.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class WinCefJsBinder
    {
        /// <summary>
        /// _form is the only route to tabs, browsers and dialogs. The two services are created once
        /// in the constructor and reused by every call.
        /// </summary>
        MainForm _form;
        TextbookService _textbookService;
        UserService _userService;

        /// <summary>
        /// Stays null until selectSpeechVoice finds a matching voice. Every speech method tests it
        /// first and shows a message instead of speaking while it is null.
        /// </summary>
        SpeechSynthesizer _synthesizer = null;
        /// <summary>
        /// Holds the language and voice name last requested, so CreateSpeechSynthesizer can build
        /// an equivalent synthesizer after a stop or when the current one is not Ready.
        /// </summary>
        class Speaker
        {
            public string Lang { get; set; }
            public string Name { get; set; }
        }
        /// <summary>
        /// Assigned only after a successful selectSpeechVoice, so it always describes a voice that
        /// was found at selection time.
        /// </summary>
        Speaker _speaker = null;

        public WinCefJsBinder(MainForm form)
        {
            this._form = form;
            this._textbookService = new TextbookService();
            this._userService = new UserService();
        }
        /// <summary>
        /// The navigation and screenshot entry points below forward straight to the form and return
        /// nothing, so the page gets no signal of success or failure.
        /// </summary>
        public void reload()
        {
            _form.InvokeIfRequired(() =>
            {
                _form.ReloadBrowser();
            });
        }
        public void goBack()
        {
            _form.InvokeIfRequired(() =>
            {
                _form.GoBackBrowser();
            });
        }
        public void goForward()
        {
            _form.InvokeIfRequired(() =>
            {
                _form.GoForwardBrowser();
            });
        }
        public void takeScreenShot()
        {
            _form.InvokeIfRequired(() =>
            {
                _form.TakeScreenShot();
            });
        }
        public void openScreenShot()
        {
            _form.InvokeIfRequired(() =>
            {
                _form.OpenScreenShot();
            });
        }
        /// <summary>
        /// Unlike the other plain form forwards, a failure to open the bookshelf is caught here and
        /// shown as an error dialog with the exception's message.
        /// </summary>
        public void openBookshelf()
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    _form.OpenBookShelf();
                }
                catch (Exception e)
                {
                    Utils.ShowErrorMessage(e.Message, "エラー");
                }
            });
        }
        /// <summary>
        /// The installed check is skipped when tabName contains 'original' or 'export', so those
        /// tabs open even when no textbook of that name is installed. Any other tab must resolve
        /// through GetInstalledTextbook; otherwise an error dialog is shown and nothing opens.
        /// </summary>
        public void openMainTab(string tabName, string bookName, string url, string iconPath, string option)
        {
            _form.InvokeIfRequired(() =>
            {
                if (!tabName.Contains("original") && !tabName.Contains("export") && this._textbookService.GetInstalledTextbook(bookName) == null)
                {
                    Utils.ShowErrorMessage("リンク先の教材がインストールされていないか、利用権限がないため開けません。", "エラー");
                    return;
                }
                this._form.OpenTextbook(new TabControl.TabInfo()
                {
                    TabName = tabName,
                    BookName = bookName,
                    Url = url,
                    IconPath = iconPath,
                    Option = option
                });
            });
        }
        /// <summary>
        /// Has the same shape as openMainTab, but every sub tab must match an installed contents
        /// book, with no exemption by tab name.
        /// </summary>
        public void openSubTab(string tabName, string bookName, string url, string iconPath, string option)
        {
            _form.InvokeIfRequired(() =>
            {
                if (this._textbookService.GetInstalledContentsBook(bookName) == null)
                {
                    Utils.ShowErrorMessage("リンク先の教材がインストールされていないか、利用権限がないため開けません。", "エラー");
                    return;
                }
                this._form.OpenContents(new TabControl.TabInfo()
                {
                    TabName = tabName,
                    BookName = bookName,
                    Url = url,
                    IconPath = iconPath,
                    Option = option
                });
            });
        }
        /// <summary>
        /// Not marshalled to the form. A missing file only shows a warning, and an existing path is
        /// passed to Utils.StartProcess exactly as given.
        /// </summary>
        public void openLocalFile(string path)
        {
            if (!File.Exists(path))
            {
                Utils.ShowWarningMessage("ファイルは存在しません");
                return;
            }
            Utils.StartProcess(path);
        }
        /// <summary>
        /// Unlike most form calls here, this one is not wrapped in InvokeIfRequired. It returns
        /// whatever the form's dialog method returns.
        /// </summary>
        public string getLocalFilePath()
        {
            return this._form.OpenLocalFileDialog();
        }
        public void selectTab(int tabIndex)
        {
            _form.InvokeIfRequired(() =>
            {
                this._form.SelectTab(tabIndex);
            });
        }
        /// <summary>
        /// jsonString is filled inside the delegate and read afterwards. This relies on
        /// InvokeIfRequired having run the delegate to completion before it returns; if it has not,
        /// the empty default comes back.
        /// </summary>
        public string getTabInfo()
        {
            string jsonString = string.Empty;
            _form.InvokeIfRequired(() =>
            {
                var tab = this._form.SelectedTab;
                jsonString = GetTabInfoJson(tab).ToString();
            });
            return jsonString;
        }
        /// <summary>
        /// Produces {mainTab:[...], subTab:[...]} with one GetTabInfoJson object per tab. Tabs of
        /// any other type are left out, and a group with no tabs becomes an empty array.
        /// </summary>
        public string getTabList()
        {
            string jsonString = string.Empty;
            _form.InvokeIfRequired(() =>
            {
                JObject json = new JObject();
                var mainTabs = this._form.TabPages.Where(tab => tab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK);
                var subTabs = this._form.TabPages.Where(tab => tab.TabType == PrivoroViewerTabType.TAB_SUBTAB);
                json["mainTab"] = new JArray(mainTabs.Select(tab => GetTabInfoJson(tab)).ToList<JObject>());
                json["subTab"] = new JArray(subTabs.Select(tab => GetTabInfoJson(tab)).ToList<JObject>());
                jsonString = json.ToString();
            });
            return jsonString;
        }
        /// <summary>
        /// option is embedded as a nested object when it parses as a JSON object. Anything else
        /// falls into the catch and is stored as the raw string, including plain text, a JSON array
        /// or null. Example: {"page":3} becomes an object, while page3 stays a string.
        /// </summary>
        private JObject GetTabInfoJson(TabPageEx tab)
        {
            JObject json = new JObject();
            var optionString = tab.TabInfo.Option;
            try
            {
                json["option"] = JObject.Parse(optionString);
            }
            catch (Exception)
            {
                json["option"] = optionString;
            }
            json["type"] = tab.TabType.GetName();
            json["tabName"] = tab.TabInfo.TabName;
            json["bookName"] = tab.TabInfo.BookName;
            json["url"] = tab.TabInfo.Url;
            return json;
        }
        /// <summary>
        /// The result is false unless the selected tab is a textbook tab. The value leaves the
        /// delegate through ret.
        /// </summary>
        public bool isMainTabSelected()
        {
            var ret = false;
            _form.InvokeIfRequired(() =>
            {
                ret = this._form.SelectedTab.TabType == PrivoroViewerTabType.TAB_TEXTBOOK;
            });
            return ret;
        }
        /// <summary>
        /// Same pattern as isMainTabSelected, testing for the sub tab type instead.
        /// </summary>
        public bool isSubTabSelected()
        {
            var ret = false;
            _form.InvokeIfRequired(() =>
            {
                ret = this._form.SelectedTab.TabType == PrivoroViewerTabType.TAB_SUBTAB;
            });
            return ret;
        }
        /// <summary>
        /// path is a slash-separated key with no extension and must contain at least one '/';
        /// otherwise LastIndexOf returns -1 and Substring(0, -1) throws. Example:
        /// 'alice/contents_ab' gives directory 'alice' and filename 'contents_ab' and is written as
        /// alice\contents_ab.json under Config.AppDBPath.
        /// </summary>
        public void writeStorage(string path, string contents)
        {

            string directory = path.Substring(0, path.LastIndexOf("/"));
            string filename = path.Substring(path.LastIndexOf("/")).Trim('/');
            // These keys go to the shared Config.AppDBPath: a last segment that is exactly
            // 'textbooks', 'contents_' plus exactly two characters, or anything starting with
            // 'viewer_original', and any key containing 'editbook' anywhere. All others go to the
            // per-user Config.UserAppDBPath. Both sides are lowered, so matching is
            // case-insensitive.
            string absolutePath;
            string basePath;
            // 該当のパスに保存する
            if (filename.ToLower() == "textbooks" || Regex.IsMatch(filename.ToLower(), "^contents_..$") || Regex.IsMatch(filename.ToLower(), "^viewer_original") || path.ToLower().IndexOf("editbook") >= 0)
            {
                basePath = Config.AppDBPath;
                absolutePath = Path.Combine(Config.AppDBPath, directory);

            }
            else
            {
                basePath = Config.UserAppDBPath;
                absolutePath = Path.Combine(Config.UserAppDBPath, directory);
            }

            // Checked before any directory is created. A key that resolves outside the chosen
            // base, for example through '..' segments, throws ArgumentException and writes
            // nothing.
            if (!IsInsideBasePath(basePath, Path.Combine(absolutePath, filename + ".json")))
            {
                throw new ArgumentException("不正なパスです。", "path");
            }

            // CreateDirectory makes every missing level, so a nested key such as 'a/b/c/note'
            // works on its first write.
            if (!Directory.Exists(absolutePath))
            {
                Directory.CreateDirectory(absolutePath);
            }
            // Overwrites any existing file. The contents are written as given, without JSON
            // validation.
            File.WriteAllText(Path.Combine(absolutePath, filename + ".json"), contents);
            // Only a last segment of exactly 'user_info' triggers this step; the test is
            // case-sensitive, unlike the routing test above. It copies
            // Config.DBUserInfoJsonFilePath over its backup path. A failed copy is ignored, so the
            // write still counts as done.
            if (filename == "user_info")
            {
                //ユーザ情報の更新時
                try
                {
                    File.Copy(Config.DBUserInfoJsonFilePath, Config.DBUserInfoBkJsonFilePath, true);
                }
                catch (Exception)
                {
                    // バックアップ失敗でも処理継続.
                }
            }
        }
        /// <summary>
        /// Uses the same routing as writeStorage but appends '.json' to the whole key instead of
        /// splitting it. A key outside its base and a missing file both return an empty string, so
        /// the caller cannot tell them apart. A key with no '/' makes Substring(-1) throw.
        /// </summary>
        public string loadStorage(string path)
        {
            string filename = path.Substring(path.LastIndexOf("/")).Trim('/');
            string absolutePath;
            string basePath;
            // 該当のパスから読み込む
            if (filename.ToLower() == "textbooks" || Regex.IsMatch(filename.ToLower(), "^contents_..$") || Regex.IsMatch(filename.ToLower(), "^viewer_original") || path.ToLower().IndexOf("editbook") >= 0)
            {
                basePath = Config.AppDBPath;
                absolutePath = Path.Combine(Config.AppDBPath, path + ".json");
            }
            else
            {
                basePath = Config.UserAppDBPath;
                absolutePath = Path.Combine(Config.UserAppDBPath, path + ".json");
            }

            string res = string.Empty;
            if (!IsInsideBasePath(basePath, absolutePath))
            {
                return res;
            }
            if (File.Exists(absolutePath))
            {
                res = File.ReadAllText(absolutePath);
            }
            return res;
        }
        /// <summary>
        /// Resolves both paths with Path.GetFullPath, which collapses '.' and '..', then makes a
        /// case-insensitive prefix test. The base gets exactly one trailing separator, so C:\db2
        /// does not pass for base C:\db, and a target equal to the base itself is rejected.
        /// Example: C:\db\..\x.json resolves to C:\x.json and fails. A null or empty base means the
        /// current directory.
        /// </summary>
        private static bool IsInsideBasePath(string basePath, string targetPath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetFull = Path.GetFullPath(targetPath);
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns an empty string in two cases: no user is logged in (after a warning), or
        /// GetBookChapters throws and HandleException has run. In both cases chapters keeps its
        /// default.
        /// </summary>
        public string getBookChapters()
        {
            string chapters = "";
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    if (!UserSession.Instance.IsLoggedIn)
                    {
                        Utils.ShowWarningMessage("教材をダウンロードする場合は、ログインしてください。\nログインボタンは、本棚画面右上の「ゲスト」を押すと出てきます。", "警告");
                        return;
                    }
                    var user = UserSession.Instance.LoginUser;
                    chapters = this._textbookService.GetBookChapters(user).ToString();
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            });
            return chapters;

        }
        /// <summary>
        /// Reloads only when UpdateExpAll returns true; a false result shows nothing. Any
        /// exception, including session expiry, becomes one generic failure dialog instead of going
        /// through HandleException.
        /// </summary>
        public void updateExpAll()
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    if (!UserSession.Instance.IsLoggedIn)
                    {
                        Utils.ShowWarningMessage("ライセンス情報を更新する場合は、ログインしてください。\nログインボタンは、本棚画面右上の「ゲスト」を押すと出てきます。", "警告");
                        return;
                    }
                    var user = UserSession.Instance.LoginUser;
                    if (this._textbookService.UpdateExpAll(user))
                    {
                        Utils.ShowInfoMessage("ライセンス情報を更新しました。");
                        this.reload();
                    }
                }
                catch (Exception)
                {
                    Utils.ShowErrorMessage("ライセンス情報の更新に失敗しました。", "エラー");
                }
            });
        }
        /// <summary>
        /// Unlike updateExpAll, this does not check the login state and shows no success message.
        /// Only a true result triggers a reload.
        /// </summary>
        public void updateExpWithSerialNumber()
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    if (this._textbookService.UpdateExpWithSerialNumber())
                    {
                        this.reload();
                    }
                }
                catch (Exception)
                {
                    Utils.ShowErrorMessage("ライセンス情報の更新に失敗しました。", "エラー");
                }
            });
        }
        /// <summary>
        /// A 400 response from the API is also sent to Rollbar as a warning before the normal error
        /// handling. All other failures go only through HandleException.
        /// </summary>
        public void installWebTextbook()
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    if (!UserSession.Instance.IsLoggedIn)
                    {
                        Utils.ShowWarningMessage("教材をダウンロードする場合は、ログインしてください。\nログインボタンは、本棚画面右上の「ゲスト」を押すと出てきます。", "警告");
                        return;
                    }
                    var user = UserSession.Instance.LoginUser;
                    this._textbookService.InstallWebTextbook(user);
                }
                catch (Exception e)
                {
                    if (e is ApiException && (e as ApiException).Response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        RollbarLocator.RollbarInstance.Warning(e);
                    }
                    HandleException(e);
                }
            });
        }
        /// <summary>
        /// Validates an install index in order: the ini must exist; its Install section must be
        /// non-empty; and for each key, key + '.' + Config.TextbookFileExtension must exist beside
        /// the ini with a product.json in the same folder. Example: key 'books/abc' in E:\books.ini
        /// needs E:\books\abc.&lt;ext&gt; and E:\books\product.json. The first failing rule returns
        /// false, with a dialog only when showMessage is true.
        /// </summary>
        bool CheckBooksIni(string bookIniFilePath, bool showMessage = true)
        {
            if (!File.Exists(bookIniFilePath))
            {
                if (showMessage)
                {
                    Utils.ShowErrorMessage("books.ini ファイルが正しくありません。", "エラー");
                }
                return false;
            }

            // DVDから読み取る場合の設定
            var books = Utils.GetIniFileSectionDataList(bookIniFilePath, "Install");
            if (books.Count == 0)
            {
                if (showMessage)
                {
                    Utils.ShowErrorMessage("books.ini ファイルが正しくありません。", "エラー");
                }
                return false;
            }

            // Records product.json paths already confirmed, so books that share a folder cause
            // only one File.Exists check.
            List<string> productList = new List<string>();
            foreach (var book in books)
            {
                string bookSDBFilePath = Path.Combine(new FileInfo(bookIniFilePath).Directory.FullName, book.Key + "." + Config.TextbookFileExtension);
                // The folder is checked before the file, so a missing books folder gets its own
                // message.
                if (!new FileInfo(bookSDBFilePath).Directory.Exists)
                {
                    if (showMessage)
                    {
                        Utils.ShowErrorMessage("booksフォルダが存在しません。");
                    }
                    return false;
                }
                if (!File.Exists(bookSDBFilePath))
                {
                    if (showMessage)
                    {
                        Utils.ShowErrorMessage("booksフォルダが正しくありません。");
                    }
                    return false;
                }

                string productJson = Path.Combine(Path.GetDirectoryName(bookSDBFilePath), "product.json");
                if (!productList.Contains(productJson))
                {
                    if (!File.Exists(productJson))
                    {
                        if (showMessage)
                        {
                            Utils.ShowErrorMessage("product.jsonが存在しません。");
                        }
                        return false;
                    }
                    productList.Add(productJson);
                }
            }
            return true;
        }
        /// <summary>
        /// Scans the root of each ready CD-ROM or removable drive for a file named exactly
        /// 'books.ini' and keeps it only if a silent CheckBooksIni passes. Any exception ends the
        /// scan and returns the paths found so far, so the caller falls back to asking the user.
        /// </summary>
        List<string> GetBookIniFromDVDDrive(Form form)
        {
            List<String> iniFiles = new List<string>();

            form.InvokeIfRequired(() =>
            {
                try
                {
                    var dvdDrives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Removable);
                    foreach (var drive in dvdDrives)
                    {
                        if (drive.IsReady)
                        {
                            var files = drive.RootDirectory.GetFiles().Where(file => file.Name == "books.ini");
                            if (files != null && files.Any())
                            {
                                var path = files.First().FullName;
                                if (CheckBooksIni(path, false))
                                {
                                    iniFiles.Add(path);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //ここでは捨てて通常の「インストール用」メッセージを表示する.
                }
            });
            return iniFiles;
        }
        /// <summary>
        /// The flow runs in this order. First pick books.ini: automatically when exactly one valid
        /// disc ini is found, otherwise through a file dialog followed by CheckBooksIni with
        /// messages. Then stop if every listed book is already installed, make sure the user may
        /// install the disc's product, let the user choose books, and install them one by one.
        /// </summary>
        public void installLocalTextbook()
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    string bookIniFilePath = null;

                    var dvdBookIniFiles = GetBookIniFromDVDDrive(_form);
                    // Zero candidates and several candidates both leave bookIniFilePath null; only
                    // the message text differs.
                    if (dvdBookIniFiles.Count == 1)
                    {
                        bookIniFilePath = dvdBookIniFiles[0];
                    }

                    if (bookIniFilePath == null)
                    {
                        if (dvdBookIniFiles.Count > 1)
                        {
                            Utils.ShowInfoMessage("複数のインストール用ディスクが見つかりました。\n追加したい教材のディスク内の教材管理ファイル（books.ini）を選択してください。");
                        }
                        else
                        {
                            Utils.ShowInfoMessage("インストール用ディスクが見つかりません。\n次に表示される画面で挿入したディスク内の教材管理ファイル（books.ini）を選択してください。");
                        }

                        var filter = "教材管理ファイル|books.ini";

                        // An empty result, as when the dialog is cancelled, ends the flow without
                        // a message.
                        bookIniFilePath = _form.OpenTextbookFileDialog(filter, false);
                        if (String.IsNullOrEmpty(bookIniFilePath))
                        {
                            return;
                        }

                        if (!CheckBooksIni(bookIniFilePath))
                        {
                            return;
                        }
                    }


                    this._textbookService.isHiddenInstall = true;
                    // The Install section is kept in the static IniFile.InstallSectionDataList,
                    // which SelectDvdTextbookForm also receives. Keys are compared by their last
                    // '/' segment, so 'books/abc' is checked as 'abc'.
                    IniFile.InstallSectionDataList = MagicViewerCommon.Utils.GetIniFileSectionDataList(bookIniFilePath, "Install");
                    if (IniFile.InstallSectionDataList.FindAll(match => !_textbookService.IsTextbookInstalled(match.Key.Split('/').Last())).Count == 0)
                    {
                        Utils.ShowInfoMessage("すべての教材がインストールされています。");
                        return;
                    }

                    var folderPath = Path.GetDirectoryName(bookIniFilePath);
                    // product.json is read from the books subfolder beside the ini. CheckBooksIni
                    // confirmed a product.json next to each book file, which is the same folder
                    // when the keys start with 'books/'.
                    string productJsonPath = Path.Combine(folderPath, "books", "product.json");
                    ProductJson productJson = this._textbookService.LoadProductJson(productJsonPath);
                    UserInfoJson userInfoJson = new UserService().LoadUserInfoJson();
                    // Without an existing privilege, the serial number dialog must succeed;
                    // cancelling it ends the install. On success, its EncodedExpireDate, GroupNo
                    // and Nendo are passed to AddInstallPriviledge with the product id.
                    if (!userInfoJson.HasInstallPriviledge(productJson))
                    {
                        using (var serialNumberInputForm = new SerialNumberInputForm(productJson))
                        {
                            if (serialNumberInputForm.ShowDialog() == DialogResult.Cancel)
                            {
                                return;
                            }

                            userInfoJson.AddInstallPriviledge(productJson.Product.Id, serialNumberInputForm.EncodedExpireDate, serialNumberInputForm.GroupNo, serialNumberInputForm.Nendo);

                        }

                    }
                    List<KeyValuePair<string, string>> installBookList = new List<KeyValuePair<string, string>>();
                    using (var form = new SelectDvdTextbookForm(IniFile.InstallSectionDataList))
                    {
                        if (form.ShowDialog() == DialogResult.Cancel)
                        {
                            return;
                        }
                        installBookList = form.InstallBookList;
                    }

                    // The chosen list is reversed, so books install in the opposite order to
                    // InstallBookList. index counts 1..N over the reversed order and is passed
                    // with the total for progress.
                    installBookList.Reverse();
                    //////////////////////インストール処理
                    int index = 0;
                    this._textbookService.isHiddenInstall = true;
                    foreach (var section in installBookList)
                    {
                        index++;
                        var bookPath = Path.Combine(folderPath, section.Key + "." + Config.TextbookFileExtension);
                        var user = _userService.GetSelectedUser();
                        var result = this._textbookService.InstallLocalTextbook(user, bookPath, index, installBookList.Count);
                        // Cancel or Error stops the remaining installs. No completion message
                        // appears then, because it is shown only after the final list entry is
                        // processed.
                        if (result == MagicViewerCommon.Enum.InstallResult.Cancel || result == MagicViewerCommon.Enum.InstallResult.Error)
                        {
                            break;
                        }

                        // Uses KeyValuePair equality with the last entry, so the message appears
                        // once, right after the final book's install; with one selected book it
                        // follows that single install.
                        if (installBookList.LastOrDefault().Equals(section))
                        {
                            Utils.ShowInfoMessage("インストールが完了しました。");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e is ApiException && (e as ApiException).Response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        RollbarLocator.RollbarInstance.Warning(e);
                    }
                    this.HandleException(e);
                }
            });
        }
        /// <summary>
        /// Runs the check synchronously on the calling thread, then reads ActiveBrowser through a
        /// blocking Invoke and stores today's date under the 'viewer_updateCheck_date' local
        /// storage key. If the check throws, HandleException runs and the date is not written.
        /// </summary>
        public void updateCheck()
        {
            try
            {
                this._textbookService.UpdateCheck();
                WebView2 browser = null;
                this._form.Invoke(new Action(() =>
                {
                    browser = this._form.ActiveBrowser;
                }));
                _form.InvokeIfRequired(() =>
                {
                    if (browser != null)
                    {
                        string value = DateTime.Now.ToString("yyyy/MM/dd");
                        browser.SetLocalStorageItem("viewer_updateCheck_date", value);
                    }
                });
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }
        }
        /// <summary>
        /// 0 when idle and 1 while a silent check runs. It is changed only with
        /// Interlocked.Exchange, so of two simultaneous callers only one starts a check.
        /// </summary>
        private int isUpdateCheckRunning;
        /// <summary>
        /// Returns at once. A call made while a check is running is skipped; otherwise the check
        /// runs on a thread-pool task. The finally block clears the flag even when the check
        /// throws. Errors go only to the console and are never shown to the user.
        /// </summary>
        public void updateCheckSilent()
        {
            if (Interlocked.Exchange(ref isUpdateCheckRunning, 1) == 1)
            {
                System.Console.WriteLine("UpdateCheckAsync is runnning skip");
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    this._textbookService.UpdateCheckSilent();
                    WebView2 browser = null;
                    // Invoke blocks the worker until the UI thread has read ActiveBrowser, so
                    // browser is set before the null test below.
                    this._form.Invoke(new System.Action(() =>
                    {
                        browser = this._form.ActiveBrowser;
                    }));
                    _form.InvokeIfRequired(() =>
                    {
                        if (browser != null)
                        {
                            string value = DateTime.Now.ToString("yyyy/MM/dd");
                            browser.SetLocalStorageItem("viewer_updateCheck_date", value);
                        }
                    });
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine("UpdateCheckAsync Exception catch..." + e.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref isUpdateCheckRunning, 0);
                }
            });
        }
        /// <summary>
        /// Applies the same Rollbar rule for 400 responses as installWebTextbook and passes a fixed
        /// update-error text as the default message to HandleException.
        /// </summary>
        public void updateBook(string bookId)
        {
            _form.InvokeIfRequired(() =>
            {
                try
                {
                    this._textbookService.UpdateWebTextbook(bookId);
                }
                catch (Exception e)
                {
                    if (e is ApiException && (e as ApiException).Response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        RollbarLocator.RollbarInstance.Warning(e);
                    }
                    HandleException(e, "更新エラーが発生しました。");
                }
            });
        }
        /// <summary>
        /// type selects the service call: 'textbook' and 'other' delete a textbook, 'contentsbook'
        /// deletes content, and 'set' and 'otherset' delete a textbook and content set. Any other
        /// value throws and is reported like a failed deletion. Elements of argPartList that are
        /// not strings become null. True and the info dialog come only when no exception occurred.
        /// </summary>
        public bool deleteBook(string bookId, string type, bool isAll, Object[] argPartList)
        {
            try
            {
                var partList = argPartList.Select(part => part as string).ToList<string>();
                switch (type)
                {
                    case "textbook":
                    case "other":
                        _textbookService.DeleteTextbook(bookId, isAll, partList);
                        break;
                    case "contentsbook":
                        _textbookService.DeleteContent(bookId, isAll, partList);
                        break;
                    case "set":
                    case "otherset":
                        _textbookService.DeleteTextbookContentSet(bookId, isAll, partList);
                        break;
                    default:
                        throw new Exception("不明なtype: " + type);
                }
            }
            catch (Exception e)
            {
                Utils.ShowErrorMessage(e.Message, "エラー");
                return false;
            }

            Utils.ShowInfoMessage("削除しました");
            return true;
        }
        /// <summary>
        /// Returns an empty string on success and a message otherwise, so the page tests for
        /// emptiness. ApiException text comes from Utils.GetApiErrorMessage; every other failure
        /// gets one generic message.
        /// </summary>
        public string login(string accountId, string password)
        {
            try
            {
                this._userService.Login(accountId, password);
            }
            catch (Exception e)
            {
                if (e is ApiException)
                {
                    return Utils.GetApiErrorMessage((e as ApiException));
                }

                return "エラーが発生しました。";
            }

            return "";
        }
        /// <summary>
        /// Not being logged in and any non-API failure both return an empty string. On success it
        /// returns whatever LoginStdb returns.
        /// </summary>
        public string loginStdb()
        {
            try
            {
                var instance = UserSession.Instance;
                if (!instance.IsLoggedIn)
                {
                    return "";
                }
                return this._userService.LoginStdb(instance.LoginUser.AccountId, instance.LoginUser.Password);
            }
            catch (Exception e)
            {
                if (e is ApiException)
                {
                    return Utils.GetApiErrorMessage((e as ApiException));
                }
                return "";
            }
        }
        /// <summary>
        /// There is no login check, so LoginUser is read as it stands. A non-API exception from
        /// that read or from the call gives an empty string.
        /// </summary>
        public string loginStdbSocial()
        {
            try
            {
                var instance = UserSession.Instance;
                return this._userService.LoginStdbSocial(instance.LoginUser.AccountId, instance.Token);
            }
            catch (Exception e)
            {
                if (e is ApiException)
                {
                    return Utils.GetApiErrorMessage((e as ApiException));
                }
                return "";
            }
        }
        public string getStdbToken()
        {
            var instance = UserSession.Instance;
            return instance.StdbToken;
        }
        public bool isLoggedIn()
        {
            var instance = UserSession.Instance;
            return instance.IsLoggedIn;
        }
        public bool isSocialLogin()
        {
            var instance = UserSession.Instance;
            return instance.IsSocialLogin;
        }
        // ログアウト
        public void logout()
        {
            // The session is deleted synchronously. Cookie removal in the active browser is queued
            // with InvokeIfRequiredAsync and not awaited, so it can finish after logout returns.
            var instance = UserSession.Instance;
            instance.Delete();
            _form.InvokeIfRequiredAsync(() =>
            {
                _form.ActiveBrowser.CoreWebView2.CookieManager.DeleteAllCookies();
            });
        }
        /// <summary>
        /// Both keys are always present. A guest gets account_id 'guest' and an empty token, so the
        /// page never sees a missing field.
        /// </summary>
        public string getLoginUser()
        {
            JObject json = new JObject();
            var instance = UserSession.Instance;
            if (instance.IsLoggedIn)
            {
                json["account_id"] = instance.LoginUser.AccountId;
                json["token"] = instance.Token;
            }
            else
            {
                json["account_id"] = "guest";
                json["token"] = "";
            }
            return json.ToString();
        }
        /// <summary>
        /// Returns the API's text for a logged-in user. Not being logged in and any exception both
        /// yield '{}', an empty JSON object.
        /// </summary>
        public string getAccountInfo()
        {
            var service = ApiClientService.Instance;
            var instance = UserSession.Instance;
            if (instance.IsLoggedIn)
            {
                try
                {
                    return service.GetAccountInfo(instance.LoginUser, instance.Token);
                }
                catch (Exception)
                {

                }
            }
            return "{}";
        }
        /// <summary>
        /// Uses the same '{}' fallback as getAccountInfo for guests and failures.
        /// </summary>
        public string getProductList()
        {
            var service = ApiClientService.Instance;
            var instance = UserSession.Instance;
            if (instance.IsLoggedIn)
            {
                try
                {
                    return service.GetProductList(instance.LoginUser, instance.Token);
                }
                catch (Exception)
                {

                }
            }
            return "{}";
        }
        /// <summary>
        /// Returns true when there is no token or the session has expired. Returns false when the
        /// token is still valid, was refreshed, or any other error occurred. An expired token is
        /// refreshed with GetAccountToken for normal logins; a social login cannot be refreshed and
        /// is treated as an expired session. With isTeacher, loginStdb runs again and its result is
        /// ignored.
        /// </summary>
        public bool isAccessTokenExpired(bool isTeacher)
        {
            var service = ApiClientService.Instance;
            var instance = UserSession.Instance;
            var user = instance.LoginUser;
            if (string.IsNullOrEmpty(instance.Token))
            {
                return true;
            }
            try
            {
                if (service.IsAccessTokenExpired(user))
                {
                    // AccessTokenチェック
                    if (instance.IsSocialLogin) // ソーシャルログインでは認証エラー
                    {
                        throw new LoginSessionExpiredException();
                    }
                    service.GetAccountToken(user);
                    if (isTeacher)
                    {
                        loginStdb();
                    }
                }
            }
            catch (LoginSessionExpiredException)
            {
                // On expiry the user is logged out and told that open tabs will close. Only after
                // that dialog does every tab close and the bookshelf reopen at '#login'.
                string message = "セッションの有効期限が切れました。" + System.Environment.NewLine +
                            "開かれているタブはすべて閉じられます。" + System.Environment.NewLine +
                            "再度ログインしてください。";
                this.logout();
                Utils.ShowInfoMessage(this._form, message);
                _form.InvokeIfRequired(() =>
                {
                    //タブが開かれていたら、すべて閉じる
                    _form.CloseAllTabs();
                    _form.OpenBookShelf("#login");
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Creates a folder named after the user under Config.UserAppDBPath. An existing folder is
        /// left as it is, and true is still returned.
        /// </summary>
        public bool addUser(string name)
        {
            Directory.CreateDirectory(Path.Combine(Config.UserAppDBPath, name));
            return true;
        }
        /// <summary>
        /// Deletes the user's folder recursively, then removes the entry from the loaded user info
        /// and returns that removal's result. A name that resolves outside the base returns false
        /// before anything is touched.
        /// </summary>
        public bool removeUser(string name)
        {
            string target = Path.Combine(Config.UserAppDBPath, name);
            if (!IsInsideBasePath(Config.UserAppDBPath, target))
            {
                return false;
            }
            Utils.SafeDeleteDirectory(target, true);
            var userInfo = this._userService.LoadUserInfoJson();
            return userInfo.RemoveUser(name);
        }
        /// <summary>
        /// path is resolved against Config.AppDataPath and refused if it leaves that folder.
        /// </summary>
        public bool removeDir(string path)
        {
            string target = Path.Combine(Config.AppDataPath, path);
            if (!IsInsideBasePath(Config.AppDataPath, target))
            {
                return false;
            }
            Utils.SafeDeleteDirectory(target, true);
            return true;
        }
        /// <summary>
        /// Applies the same containment test against the roaming application data folder combined
        /// with Config.AppBasePath.
        /// </summary>
        public bool removeDirUser(string path)
        {
            string userBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.AppBasePath);
            string target = Path.Combine(userBase, path);
            if (!IsInsideBasePath(userBase, target))
            {
                return false;
            }
            Utils.SafeDeleteDirectory(target, true);
            return true;
        }
        /// <summary>
        /// Routes on writeStorage's last-segment rules, without the 'editbook' test, but against
        /// Config.AppDataPath and the roaming base instead of the database folders. path is used as
        /// given, so it must include its extension and at least one '/'. Returns false only when
        /// the target leaves its base.
        /// </summary>
        public bool removeFile(string path)
        {
            string filename = path.Substring(path.LastIndexOf("/")).Trim('/');
            if (filename.ToLower() == "textbooks" || Regex.IsMatch(filename.ToLower(), "^contents_..$") || Regex.IsMatch(filename.ToLower(), "^viewer_original"))
            {
                string target = Path.Combine(Config.AppDataPath, path);
                if (!IsInsideBasePath(Config.AppDataPath, target))
                {
                    return false;
                }
                Utils.SafeDeleteFile(target);

            }
            else
            {
                string userBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.AppBasePath);
                string target = Path.Combine(userBase, path);
                if (!IsInsideBasePath(userBase, target))
                {
                    return false;
                }
                Utils.SafeDeleteFile(target);
            }
            return true;
        }
        /// <summary>
        /// Images are stored loose and exported as 'oet' with no password; archive types are
        /// password-protected zips. Neither list holds 'oet', which both export and import handle
        /// separately as a zip without a password.
        /// </summary>
        private string[] OriginalFileImageExtensions = new string[] { "pdf", "jpg", "jpeg", "png" };
        private string[] OriginalFileArchiveExtensions = new string[] { "spo", "spr", "sch", "spov" };
        /// <summary>
        /// Zips the edit folder of the selected tab, whose Tag holds the id set by
        /// importOriginalBook, into a file the user picks. Example: extension 'PNG' with
        /// originalFileName 'map.png' suggests 'map.oet' with no password. 'sch' uses the
        /// lowercased Config.EditBookPassword, 'spo' uses it as is, and any other extension shows
        /// an error and returns false.
        /// </summary>
        public bool exportOriginalBook(string extension, string originalFileName)
        {
            string folder = Config.GetEditBookPath(_form.SelectedTab.Tag as string);

            string saveExtension = extension.ToLower();
            string password = "";
            if (saveExtension != "oet")
            {
                if (OriginalFileImageExtensions.Contains(saveExtension))
                {
                    saveExtension = "oet";
                }
                else if (OriginalFileArchiveExtensions.Contains(saveExtension))
                {
                    if (saveExtension == "sch")
                    {
                        password = Config.EditBookPassword.ToLower();
                    }
                    else
                    {
                        password = Config.EditBookPassword;
                    }
                }
                else
                {
                    Utils.ShowErrorMessage("保存できない拡張子です。[" + extension + "]", "エラー");
                    return false;
                }
            }
            string saveFilename = Path.GetFileNameWithoutExtension(originalFileName) + "." + saveExtension;
            string path = this._form.OpenEditBookSaveFileDialog(saveFilename, saveExtension);
            // A cancelled save dialog counts as a failure and asks the user to set a file name.
            if (string.IsNullOrEmpty(path))
            {
                Utils.ShowErrorMessage("ファイル名を設定してください");
                return false;
            }
            ZipService service = new ZipService();
            service.CreateCompatibleZip(path, folder, password);
            return true;
        }
        /// <summary>
        /// Sets the selected tab's Tag to tabId first, so a later export or base64 import targets
        /// the same edit folder. With b64data the dialog is skipped. Otherwise the result is JSON,
        /// with error true and file_size when the file exceeds 157286400 bytes (150 × 1024 × 1024),
        /// or an empty string when the dialog is cancelled.
        /// </summary>
        public string importOriginalBook(string tabId, string b64data = null)
        {
            _form.SelectedTab.Tag = tabId;
            string folder = Config.GetEditBookPath(tabId);
            if (!string.IsNullOrEmpty(b64data))
            {
                return this.ImportOriginalBookStdbSearch(b64data);
            }
            JObject obj = new JObject();
            obj["error"] = false;
            string path = this._form.OpenEditBookLoadFileDialog();
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            FileInfo fileinfo = new FileInfo(path);
            int maxFileSize = 157286400; // ファイルサイズの上限を150MBとする
            if (fileinfo.Length > maxFileSize)
            {
                obj["error"] = true;
                obj["file_size"] = fileinfo.Length;
                return obj.ToString();
            }
            Directory.CreateDirectory(folder);

            string ext = Path.GetExtension(path).Replace(".", "").ToLower();
            // Image files are copied into the Data subfolder, replacing a file of the same name,
            // and the method returns at once with ext and select_file.
            if (OriginalFileImageExtensions.Contains(ext))
            {
                // オリジナルの場合
                string fileName = Path.GetFileName(path);
                string copyPath = Path.Combine(folder, "Data", fileName);
                Directory.CreateDirectory(Path.Combine(folder, "Data"));
                File.Copy(path, copyPath, true);
                obj["ext"] = ext;
                obj["select_file"] = fileName;
                return obj.ToString();
            }
            else if (ext == "oet" || OriginalFileArchiveExtensions.Contains(ext))
            {
                // zipファイルの場合解凍する
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(path))
                {
                    // パスワードを事前に設定する
                    if (OriginalFileArchiveExtensions.Contains(ext))
                    {
                        //パスワードをschファイルのみ小文字に
                        if (ext == "sch")
                        {
                            // Uses the same password rule as export: lowercased for 'sch', as is
                            // for the other archive types, and none for 'oet'.
                            zip.Password = Config.EditBookPassword.ToLower();
                        }
                        else
                        {
                            zip.Password = Config.EditBookPassword;
                        }
                    }
                    // The edit folder is not emptied first, so extracted entries are added to
                    // whatever an earlier import for the same tabId left there.
                    zip.ExtractAll(folder);
                }
            }
            else
            {
                // 対象外ファイル
                obj["error"] = true;
            }

            if (ext == "oet")
            {
                obj["ext"] = ext;
                obj["select_file"] = Path.GetFileName(path);
                // For 'oet' the original file is the first entry of Data after extraction. The
                // archive must put at least one file there, or First throws.
                obj["original_file"] = Path.GetFileName((Directory.GetFiles(Path.Combine(folder, "Data")).First()));
            }
            else
            {
                // Archive types report has_document for a Document subfolder and list every file
                // under the edit folder through DirectoryService.GetFilePathList.
                if (ext == "sch") {
                    // しらべー検索窓
                    var documentDir = Path.Combine(folder, "Document");
                    obj["ext"] = ext;
                    obj["select_file"] = Path.GetFileName(path);
                    obj["has_document"] = Directory.Exists(documentDir);
                    obj["files"] = new JArray(DirectoryService.GetFilePathList(folder).ToArray());
                } else {
                    // 画像や動画
                    var documentDir = Path.Combine(folder, "Document");
                    obj["ext"] = ext;
                    obj["select_file"] = Path.GetFileName(path);
                    obj["has_document"] = Directory.Exists(documentDir);
                    obj["files"] = new JArray(DirectoryService.GetFilePathList(folder).ToArray());
                }
            }

            return obj.ToString();
        }
        /// <summary>
        /// Handles base64 input for the folder of the tab whose Tag importOriginalBook just set. A
        /// decoding failure throws to the caller, the size limit applies to the decoded bytes, and
        /// the zip is opened from memory with the lowercased password. The result is always
        /// labelled 'sch' with select_file 'stdbsearch.sch'.
        /// </summary>
        string ImportOriginalBookStdbSearch(string b64data)
        {
            string folder = Config.GetEditBookPath(_form.SelectedTab.Tag as string);
            JObject obj = new JObject();
            obj["error"] = false;

            byte[] bytes = Convert.FromBase64String(b64data);
            int maxFileSize = 157286400; // ファイルサイズの上限を150MBとする
            if (bytes.Length > maxFileSize)
            {
                obj["error"] = true;
                obj["file_size"] = bytes.Length;
                return obj.ToString();
            }
            Directory.CreateDirectory(folder);

            using (MemoryStream encryptedStream = new MemoryStream(bytes))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(encryptedStream))
                {
                    zip.Password = Config.EditBookPassword.ToLower();  //パスワードをschファイルのみ小文字に
                    zip.ExtractAll(folder);
                }
            }

            // しらべー検索窓
            var documentDir = Path.Combine(folder, "Document");
            obj["ext"] = "sch";
            obj["select_file"] = "stdbsearch.sch";
            obj["has_document"] = Directory.Exists(documentDir);
            obj["files"] = new JArray(DirectoryService.GetFilePathList(folder).ToArray());

            return obj.ToString();
        }
        /// <summary>
        /// Each installed voice becomes {lang, name} from its culture name and voice name. The text
        /// uses single quotes and unquoted keys, which the Json.NET parser accepts. The temporary
        /// synthesizer is disposed after listing.
        /// </summary>
        public string getInstalledVoices()
        {
            JArray array = new JArray();
            using (var synthesizer = new SpeechSynthesizer())
            {
                foreach (var voice in synthesizer.GetInstalledVoices())
                {
                    var json = @"{ lang: '" + voice.VoiceInfo.Culture.Name + @"', name: '" + voice.VoiceInfo.Name + @"' }";
                    array.Add(JObject.Parse(json));
                }
            }
            return array.ToString();
        }
        // getSpeechState
        //  state     : speaking / paused / ready / not ready
        public string getSpeechState()
        {
            if (_synthesizer == null)
            {
                return "not ready";
            }

            switch (_synthesizer.State)
            {
                case SynthesizerState.Ready:
                    {
                        return "ready";
                    }
                case SynthesizerState.Speaking:
                    {
                        return "speaking";
                    }
                case SynthesizerState.Paused:
                    {
                        return "paused";
                    }
                default:
                    {
                        return "unknown";
                    }
            }
        }
        /// <summary>
        /// Builds a new synthesizer for the requested voice. On failure the field becomes null,
        /// which disables speech until another selection succeeds, while _speaker keeps the earlier
        /// choice.
        /// </summary>
        public bool selectSpeechVoice(string language, string name)
        {
            Speaker speaker = new Speaker()
            {
                Lang = language,
                Name = name,
            };
            _synthesizer = CreateSpeechSynthesizer(speaker);
            if (_synthesizer == null)
            {
                return false;
            }
            _speaker = speaker;
            return true;
        }
        // speech
        public void speech(String text, int rate)
        {
            // Speaking first stops the running utterance, then rebuilds a synthesizer that is not
            // Ready from _speaker, and only then checks rate. So an out-of-range rate shows its
            // error after any stop has already happened. SpeakAsync returns at once, and
            // completion is reported through OnSpeakCompleted.
            if (_synthesizer == null)
            {
                Utils.ShowErrorMessage("ボイスが選択されていません");
                return;
            }

            if (_synthesizer.State == SynthesizerState.Speaking)
            {
                this.stopSpeech();
            }

            if (_synthesizer.State != SynthesizerState.Ready)
            {
                _synthesizer = CreateSpeechSynthesizer(_speaker);
            }

            // -10 to 10 is the range SpeechSynthesizer.Rate accepts. For example, 11 is refused
            // here with a message instead of being set.
            if (rate < -10 || 10 < rate)
            {
                Utils.ShowErrorMessage("-10～10の範囲で指定してください");
                return;
            }

            _synthesizer.SetOutputToDefaultAudioDevice();
            _synthesizer.Rate = rate;
            _synthesizer.SpeakAsync(text);
        }
        /// <summary>
        /// Only validates and stores the rate on the current synthesizer; it does not start or
        /// restart speech.
        /// </summary>
        public void changeSpeechRate(int rate)
        {
            if (_synthesizer == null)
            {
                Utils.ShowErrorMessage("ボイスが選択されていません");
                return;
            }

            if (rate < -10 || 10 < rate)
            {
                Utils.ShowErrorMessage("-10～10の範囲で指定してください");
                return;
            }

            _synthesizer.Rate = rate;
        }
        public void pauseSpeech()
        {
            if (_synthesizer == null)
            {
                Utils.ShowErrorMessage("ボイスが選択されていません");
                return;
            }

            // Acts only while speaking, so a pause requested in Ready or Paused state changes
            // nothing.
            if (_synthesizer.State == SynthesizerState.Speaking)
            {
                _synthesizer.Pause();
            }
        }
        public void resumeSpeech()
        {
            if (_synthesizer == null)
            {
                Utils.ShowErrorMessage("ボイスが選択されていません");
                return;
            }

            // Acts only from Paused, so resuming while speaking or ready changes nothing.
            if (_synthesizer.State == SynthesizerState.Paused)
            {
                _synthesizer.Resume();
            }
        }
        public void stopSpeech()
        {
            if (_synthesizer == null)
            {
                Utils.ShowErrorMessage("ボイスが選択されていません");
                return;
            }

            // After cancelling, the instance is replaced instead of reused. The old one keeps its
            // SpeakCompleted handler, so its completion can still reach the page.
            if (_synthesizer.State != SynthesizerState.Ready)
            {
                _synthesizer.SpeakAsyncCancelAll();
                // nstopで止めるとデストラクタで例外が発生するようだ・・・
                _synthesizer = CreateSpeechSynthesizer(_speaker);
            }
        }
        /// <summary>
        /// new CultureInfo throws for an unknown culture name. With an empty Name the first
        /// installed voice for that culture is chosen; otherwise only a voice with exactly that
        /// name matches. No match disposes the new synthesizer and returns null. Example: Lang
        /// 'ja-JP' with an empty Name takes the first Japanese voice.
        /// </summary>
        private SpeechSynthesizer CreateSpeechSynthesizer(Speaker speaker)
        {
            var synthesizer = new SpeechSynthesizer();
            var voice = synthesizer.GetInstalledVoices(new CultureInfo(speaker.Lang)).FirstOrDefault(voice =>
                string.IsNullOrEmpty(speaker.Name)
                || voice.VoiceInfo.Name == speaker.Name
            );
            if (voice == null)
            {
                synthesizer.Dispose();
                return null;
            }
            synthesizer.SelectVoice(voice.VoiceInfo.Name);
            synthesizer.SpeakCompleted += OnSpeakCompleted;
            return synthesizer;
        }
        // 読み上げ終了時に呼び出される
        private async void OnSpeakCompleted(object sender, SpeakCompletedEventArgs args)
        {
            // Cancelled is tested last, so a cancelled utterance reports 'cancelled' even when
            // Error is also set. The page's global onSpeakCompleted is called only if it exists,
            // with completed, error or cancelled.
            var status = "completed";
            if (args.Error != null)
            {
                status = "error";
            }
            if (args.Cancelled)
            {
                status = "cancelled";
            }
            await _form.InvokeIfRequiredAsync(async () =>
            {
                // Runs in whichever browser is active when speech ends, which need not be the tab
                // that started it.
                await _form.ActiveBrowser.CoreWebView2.ExecuteScriptAsync($@"if (typeof onSpeakCompleted === 'function') onSpeakCompleted('{status}')");
            });
        }
        /// <summary>
        /// A LoginSessionExpiredException shows a dialog, closes all tabs and reopens the bookshelf
        /// at '#login'. Every other exception is passed with defaultErrorMessage to
        /// Utils.HandleException.
        /// </summary>
        void HandleException(Exception ex, string defaultErrorMessage = "")
        {
            if (ex is LoginSessionExpiredException)
            {
                string message = "セッションの有効期限が切れました。" + System.Environment.NewLine + "ログインした後、再度お試しください。";
                Utils.ShowInfoMessage(this._form, message);
                _form.InvokeIfRequired(() =>
                {
                    //タブが開かれていたら、すべて閉じる
                    _form.CloseAllTabs();
                    _form.OpenBookShelf("#login");
                });
                return;
            }

            Utils.HandleException(this._form, ex, defaultErrorMessage);
        }
        /// <summary>
        /// Windows 10 and 11 both report major version 10, so build 22000 or later is labelled 11.
        /// Example: 10.0.22631.0 gives 'OS：Windows 11（10.0.22631.0）'. Other major versions fall
        /// back to VersionString.
        /// </summary>
        public string getSystemInfo()
        {
            Version osVersion = Environment.OSVersion.Version;
            if (osVersion.Major == 10)
            {
                string os = "Windows ";
                if (osVersion.Build >= 22000)
                {
                    //11
                    os += "11";
                }
                else
                {
                    os += "10";
                }
                return "OS：" + os + "（" + osVersion.ToString() + "）";
            }
            return "OS：" + Environment.OSVersion.VersionString;
        }
        /// <summary>
        /// Writes the common exercise JSON for id under Config.ExercisePath when the folder is new,
        /// no earlier file exists, or the fetched 'ver' is greater than the stored one. Example:
        /// stored ver 3 with fetched 5 rewrites the file, while equal versions keep the old one. A
        /// missing 'ver' counts as 0. A null response, non-object data or any exception ends the
        /// call silently.
        /// </summary>
        public void setExerciseCommon(string id)
        {
            try
            {
                var exerciseDir = Path.Combine(Config.ExercisePath, id);
                var exerciseCommonPath = Path.Combine(exerciseDir, Config.ExerciseCommonJsonFileName);
                var commonUpdated = false;
                if (!Directory.Exists(exerciseDir))
                {
                    Directory.CreateDirectory(exerciseDir);
                    commonUpdated = true;
                }
                var res = ApiClientService.Instance.GetExerciseCommonFile(id);
                if(res == null)
                {
                    return;
                }
                var data = res.Data as JObject;
                if(data == null)
                {
                    return ;
                }

                // Combines to the same file as exerciseCommonPath.
                string[] paths = new string[] { Config.ExercisePath, id, Config.ExerciseCommonJsonFileName };

                var oldDataPath = Path.Combine(paths);
                if (File.Exists(oldDataPath))
                {
                    var oldData = JObject.Parse(File.ReadAllText(oldDataPath));
                    long newVer = data["ver"]?.Value<long>() ?? 0;
                    long oldVer = oldData["ver"]?.Value<long>() ?? 0;
                    if (newVer > oldVer)
                    {
                        commonUpdated = true;
                    }
                }
                else
                {
                    /* 訓練共通データの新規作成時、通らないルートだが念のため */
                    Directory.CreateDirectory(Path.Combine(paths[0], paths[1]));
                    commonUpdated = true;
                }

                if (commonUpdated)
                {
                    File.WriteAllText(exerciseCommonPath, data.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds one JSON text with two maps keyed by store name: dbsinfo holds each store's
        /// description (stores, compoundindex, ver) and dbsdata its records. Per user it can add a
        /// 'viewer_&lt;name&gt;_wsinfo' entry, a my-bookshelf store from mb_list and cb_list, and a
        /// 30-store index from nested JSON files. Users whose folder is missing are skipped. Two
        /// users with the same Name make Dictionary.Add throw.
        /// </summary>
        public string getExportData()
        {
            var dbsinfos = new Dictionary<string, Object>();
            var dbsdatas = new Dictionary<string, Object>();

            var userInfo = _userService.LoadUserInfoJson();

            foreach (var user in userInfo.Users)
            {
                var userPath = user.DirectoryPath;
                if (!Directory.Exists(userPath))
                {
                    continue;
                }

                var wsInfoJsonPath = Path.Combine(userPath, "ws_info.json");
                if (File.Exists(wsInfoJsonPath))
                {
                    // ws_info.json is stored only under dbsdata; it gets no dbsinfo entry.
                    var wsInfoJson = JToken.Parse(File.ReadAllText(wsInfoJsonPath));
                    {
                        var storeName = "viewer_" + user.Name + "_wsinfo";
                        dbsdatas.Add(storeName, wsInfoJson);
                    }
                }

                // ユーザごとの書棚登録教材を取得
                var mb_path = Path.Combine(userPath, "mb_list.json");
                var cb_path = Path.Combine(userPath, "cb_list.json");
                bool isExistMB = File.Exists(mb_path);
                bool isExistCB = File.Exists(cb_path);

                // store情報
                if (isExistMB || isExistCB) {
                    var DBSData_mylist = new JObject();
                    var stores_mylist = new JArray();
                    // ver is 2 when cb_list.json exists (with mb_list added if present) and 1 when
                    // only mb_list.json exists. Each file's top-level 'mb_list' or 'cb_list'
                    // property is copied into the store data.
                    int viewerversion = 2;
                    if (isExistCB)
                    {
                        stores_mylist.Add(JObject.Parse("{\"name\":\"cb_list\",\"src\":\"id\"}"));
                        // When cb_list is present, the mb_list store description is listed even if
                        // mb_list.json is missing.
                        stores_mylist.Add(JObject.Parse("{\"name\":\"mb_list\",\"src\":\"++id\"}"));

                        if (isExistMB) {
                            var mb_data = JObject.Parse(File.ReadAllText(mb_path))["mb_list"];
                            DBSData_mylist["mb_list"] = mb_data;
                        }
                        var cb_data = JObject.Parse(File.ReadAllText(cb_path))["cb_list"];
                        DBSData_mylist["cb_list"] = cb_data;
                    }
                    else if (isExistMB)
                    {
                        stores_mylist.Add(JObject.Parse("{\"name\":\"mb_list\",\"src\":\"++id\"}"));

                        var mb_data = JObject.Parse(File.ReadAllText(mb_path))["mb_list"];
                        DBSData_mylist["mb_list"] = mb_data;

                        viewerversion = 1;
                    }
                    // mybookshelf_userのデータ
                    var DBSInfo_mylist = new JObject()
                    {
                        ["stores"] = stores_mylist,
                        ["compoundindex"] = new JArray(),
                        ["ver"] = viewerversion
                    };
                    var storeName_list = "viewer_myBookshelf_" + user.Name;
                    dbsinfos.Add(storeName_list, DBSInfo_mylist);
                    dbsdatas.Add(storeName_list, DBSData_mylist);
                }

                // ユーザごとの索引データ取得
                var storeName_index = "viewer_" + user.Name;

                // データ部
                var storeData = new Dictionary<string, Object>();

                // store情報
                var storeinfo = new StringBuilder();
                storeinfo.Append("{\"stores\":[");
                // Pre-creates stores 0001 to 0030 with empty lists in the data and matching
                // 'path'-keyed entries in the description; "D4" turns 7 into '0007'. The
                // description ends with ver 1.
                for (var i = 1; i <= 30; i++)
                {
                    var indexName = i.ToString("D4", CultureInfo.InvariantCulture);
                    storeData.Add(indexName, new List<Object>());
                    storeinfo.Append("{\"name\":\"" + indexName + "\",\"src\":\"path\"}");
                    if (i < 30) storeinfo.Append(",");
                }
                dbsdatas.Add(storeName_index, storeData);
                storeinfo.Append("],\"compoundindex\":[],\"ver\":1}");
                var dbsinfo = JToken.Parse(storeinfo.ToString());
                dbsinfos.Add(storeName_index, dbsinfo);

                // データ取得処理
                var basePathDepth = userPath.Split(Path.DirectorySeparatorChar).Length;

                foreach (var fileFullPath in Directory.EnumerateFiles(userPath, "*.json", SearchOption.AllDirectories))
                {
                    // index取得するディレクトリ（2層下以下）を対象とする
                    if ((fileFullPath.Split(Path.DirectorySeparatorChar).Length - basePathDepth) >= 2)
                    {
                        // indexName is the first folder under the user folder. The record's value
                        // is user.DirName + '/' + the relative path with '/' separators and
                        // '.json' removed, and its path is the bare file name. For the example
                        // above that is DirName + '/0001/x' with path 'x'.
                        var indexName = fileFullPath.Substring(userPath.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)[0];
                        var idName = Path.GetFileNameWithoutExtension(fileFullPath);
                        var jsonData = File.ReadAllText(fileFullPath);

                        if (jsonData != null && jsonData.Length >= 2 && jsonData[0] == '"' && jsonData[jsonData.Length - 1] == '"')
                        {
                            jsonData = jsonData.Substring(1, jsonData.Length - 2);
                        }

                        var relativePath = fileFullPath.Substring(userPath.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                        //.jsonという拡張子部分の文字列を削除
                        if (relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) 
                        {
                            relativePath = relativePath.Substring(0, relativePath.Length - 5); // ".json".Length == 5
                        }
                        var value = user.DirName + "/" + relativePath;

                        var data = new Dictionary<string, Object>(){
                            { "path", idName },
                            { "value", value }
                        };

                        /*
                        * 同一パスが存在するときは配列に格納する
                        * Pathは、 _source/userName/index？？？？/id.jsonなので、一致することはない
                        */
                        var storeItem = (Dictionary<string, Object>)dbsdatas[storeName_index];
                        // Folders 0001 to 0030 already hold a list, so their records always append
                        // and form an array even with one entry. Any other folder name stores its
                        // first record as a plain object and becomes a two-element list on the
                        // second.
                        if (storeItem.ContainsKey(indexName))
                        {
                            if (storeItem[indexName] is List<object> list)
                            {
                                list.Add(data);    // 3 件目以降
                            }
                            else
                            {
                                list = new List<object> { storeItem[indexName], data };  // 2件目

                                storeItem[indexName] = list;  // ← これが無いと変更が反映されない
                            }
                        }
                        else
                        {
                            storeItem.Add(indexName, data);  // 1件目
                        }
                    }
                }
            }

            var exportData = new Dictionary<string, Object>();
            exportData.Add("dbsinfo", dbsinfos);
            exportData.Add("dbsdata", dbsdatas);

            // Serialized on one line without indentation.
            return Newtonsoft.Json.JsonConvert.SerializeObject(exportData, Newtonsoft.Json.Formatting.None);
        }
        public string getUserInfo()
        {
            return new UserService().LoadUserInfoJson().ToString();
        }
        /// <summary>
        /// Deletes each user's folder recursively. A failure is written to debug output and the
        /// loop continues. The user info itself is not changed here.
        /// </summary>
        public void deleteAllUserData()
        {
            var userInfo = _userService.LoadUserInfoJson();
            foreach (var user in userInfo.Users)
            {
                try
                {
                    Utils.SafeDeleteDirectory(user.DirectoryPath, true);
                }
                catch (Exception)
                {
                    System.Diagnostics.Debug.WriteLine("削除できないファイル有り(安全剤として処理は中断しません)。→" + user.DirectoryPath);
                }
            }
        }
        public string importData(string dbsdata)
        {
            return "[]";
        }
        /// <summary>
        /// Toggles whether the active browser accepts files dropped from outside. It is set
        /// directly on ActiveBrowser without form marshalling.
        /// </summary>
        public void setDropEnabled(bool enabled)
        {
            this._form.ActiveBrowser.AllowExternalDrop = enabled;
        }
        /// <summary>
        /// Runs the same close-all and '#login' sequence used after a session expiry, but calls the
        /// form directly.
        /// </summary>
        public void closeAllTabs()
        {
            _form.CloseAllTabs();
            this._form.OpenBookShelf("#login");
        }
        /// <summary>
        /// Returns ConnectionTestDts's result for the given timeout in milliseconds.
        /// </summary>
        public bool connectionTestDtsApi(int timeoutMs)
        {
            return ApiClientService.Instance.ConnectionTestDts(timeoutMs);
        }
        /// <summary>
        /// Blocks the calling thread until the asynchronous check finishes.
        /// GetAwaiter().GetResult() rethrows its exception directly instead of wrapping it in an
        /// AggregateException.
        /// </summary>
        public bool checkZipDownload(string url)
        {
            return ApiClientService.Instance.CheckZipDownload(url).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Errors from TextbookService.GetRenkeiData are discarded, so the page gets no signal of
        /// whether the update happened.
        /// </summary>
        public void updateBookCooperation(string renkeiId)
        {
            try
            {
                TextbookService.GetRenkeiData(renkeiId);
            }
            catch (Exception)
            {
            }
        }
    }
}
