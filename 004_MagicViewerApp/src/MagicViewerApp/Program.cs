/*
 * Starts the desktop viewer. It first installs handlers that end the process on any unhandled
 * error, then has CheckBooks repair user_info.json or extract books.zip, and stops if that fails.
 * Under a single-instance mutex it configures Rollbar and clears cache and edit folders, copying
 * old browser data into the WebView2 profile between those deletions. It then creates the default
 * user folder, updates the version fields in the user file, and runs MainForm. The local file
 * server and proxy start only after the form is constructed and are stopped in the finally block,
 * whether the form closed normally or startup threw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerApp.Forms;
using MagicViewerCommon;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Models;
using MagicViewerCommon.Properties;
using MagicViewerCommon.Services;
using Newtonsoft.Json.Linq;
using Rollbar;
using DrasaVo.Http;

namespace MagicViewerApp
{
    static class Program
    {
        /// <summary>
        /// Kept in a field so Main's finally can stop it. It stays null if startup failed before
        /// StartServer ran.
        /// </summary>
        private static WebServer _server;
        /// <summary>
        /// Also doubles as the guard that keeps StartProxy from creating a second proxy.
        /// </summary>
        private static ProxyService _proxy;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both handlers show a message and exit with code 1, and they are registered before
            // any other startup work.
            Application.ThreadException += HandleThreadException;
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

            // アプリのインストール種別を読み込む
            var installTypeService = new InstallTypeService();
            // The install type is read before anything checks or touches the app folders.
            installTypeService.LoadInstallType();

            // 先に正しくアプリケーションのファイルが配置されているかチェック
            if (!CheckBooks())
            {
                // Ends without a form; CheckBooks has already shown the reason.
                return;
            }

            // エスビューアは一台のパソコンで同時に複数起動することはできません。
            Utils.WithMutexLock(() =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    var rollbar = RollbarLocator.RollbarInstance;
                    // The access token comes from settings, and reports are tagged with the
                    // environment name "Debug".
                    var rollbarConfig = new RollbarLoggerConfig(Settings.Default.POST_SERVER_ITEM_ACCESS_TOKEN, "Debug");

                    rollbar.Configure(rollbarConfig);

                    // キャッシュフォルダを削除する
                    Utils.SafeDeleteDirectory(Path.Combine(Config.AppBooksPath, "cache", "Cache"), true);
                    Utils.SafeDeleteDirectory(Path.Combine(Config.AppBooksPath, "cache", "Code Cache"), true);
                    // Blocks on the async copy. It runs after the Cache and Code Cache subfolders
                    // are deleted, so they are not copied into the profile.
                    MigrateWebViewData().GetAwaiter().GetResult();
                    Utils.SafeDeleteDirectory(Config.AppCachePath, true);

                    // 教員用機能の編集用フォルダを削除
                    Utils.SafeDeleteDirectory(Path.Combine(Config.AppBooksPath, "editbook"), true);

                    // 会場で再起動された場合でもデフォルトユーザが選択されるようにデフォルトユーザのフォルダを作成する
                    // デフォルトユーザのユーザ情報などを保存する処理でフォルダ作るより前に、フォルダが作られている必要がある
                    CreateDefaultUserDirectoryUnlessExists();

                    // アプリ起動時にuser_info.jsonを編集する
                    InitializeUserInfoJson();

                    // The form is created before the server and proxy start. If its constructor
                    // throws, neither starts, and the null-conditional stops in finally do
                    // nothing.
                    using (var app = new MainForm())
                    {
                        StartServer();
                        StartProxy();
                        // Blocks until the main form closes, and only then does finally stop the
                        // proxy and server.
                        Application.Run(app);
                    }
                }
                catch (Exception e)
                {
                    // The checks use exact types, so a subclass of these exceptions gets the
                    // generic message. For a missing folder, the exception message is inserted as
                    // the folder name.
                    if (e.GetType() == typeof(DirectoryNotFoundException))
                    {
                        Utils.ShowErrorMessage("フォルダ(" + e.Message + ")が見つかりません", "エラー");
                    }
                    else if (e.GetType() == typeof(FileNotFoundException) &&
                             e.Message.Contains("WebView2Loader.dll"))
                    {
                        // A missing WebView2Loader.dll is reported as a need to install the
                        // WebView2 runtime.
                        Utils.ShowErrorMessage("エスビューアの起動に失敗しました。" + Environment.NewLine +
                                               "WebView2 ランタイムのインストールが必要です。" + Environment.NewLine + "詳しくはノースブリッジ社までお問い合わせください。", "エラー");
                    }
                    else
                    {
                        Utils.ShowErrorMessage(e.Message, "エラー");
                    }

                    // Every caught startup error is also sent to Rollbar as a warning.
                    RollbarLocator.RollbarInstance.Warning(e);
                }
                finally
                {
                    // The proxy stops before the server, and both calls do nothing for a component
                    // that never started.
                    StopProxy();
                    StopServer();
                }
            }, "エスビューアは一台のパソコンで同時に複数起動することはできません。");
        }

        /// <summary>
        /// Copies the old books/cache folder into the WebView2 'EBWebView\Default' profile only
        /// when the old one exists and the new one does not, so an existing profile is never
        /// overwritten.
        /// </summary>
        private static async Task MigrateWebViewData()
        {
            var directoryService = new DirectoryService();
            // This token source is local and is never cancelled, so the copy always runs to the
            // end or throws.
            var source = new CancellationTokenSource();

            var cacheDirectoryPath = Path.Combine(Config.AppBooksPath, "cache");
            var defaultDirectoryPath = Path.Combine(Config.WebView2LocalPath, "EBWebView", "Default");

            var cacheDirectoryInfo = new DirectoryInfo(cacheDirectoryPath);
            var defaultDirectoryInfo = new DirectoryInfo(defaultDirectoryPath);

            if (cacheDirectoryInfo.Exists && !defaultDirectoryInfo.Exists)
            {
                await directoryService.CopyDirectoryAsync(cacheDirectoryPath, defaultDirectoryPath, source.Token);
            }
        }

        /// <summary>
        /// The finally block ends the process even when showing the message itself throws.
        /// </summary>
        private static void HandleThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                Utils.ShowErrorMessage(
                    "エラーが発生しました、アプリを終了します。",
                    "エラー"
                );
            }
            catch
            {
                // 例外処理でも例外が出る可能性がある
            }
            finally
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Same as the UI-thread handler: any message failure is swallowed and the process exits
        /// with code 1.
        /// </summary>
        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Utils.ShowErrorMessage(
                    "エラーが発生しました、アプリを終了します。",
                    "エラー"
                );
            }
            catch
            {
                // 例外処理でも例外が出る可能性がある
            }
            finally
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        ///     デフォルトユーザのフォルダを作成する。
        /// </summary>
        private static void CreateDefaultUserDirectoryUnlessExists()
        {
            // The folder is named after the DEFAULT_USER setting under the user DB path.
            var defaultUserRelatedDirectory = Path.Combine(Config.UserAppDBPath, Settings.Default.DEFAULT_USER);
            if (!Directory.Exists(defaultUserRelatedDirectory))
            {
                Directory.CreateDirectory(defaultUserRelatedDirectory);
            }
        }

        /// <summary>
        ///     ユーザ情報jsonを初期化する
        /// </summary>
        private static void InitializeUserInfoJson()
        {
            // ユーザ情報JSONを読み込む
            var userInfoJson = new UserService().LoadUserInfoJson();

            // 最新バージョンが実行中のアプリバージョンを下回る場合は、それに上書きする
            var latestVersion = new Version(userInfoJson.LatestVersion);
            var appVersion = Config.AppViewerVersion;
            // With a stored 1.2.0 and an app version of 1.3.0, LatestVersion becomes 1.3.0, while
            // a stored 1.4.0 is kept as is.
            if (latestVersion < appVersion)
            {
                userInfoJson.LatestVersion = appVersion.ToAppVersionString();
            }

            // ユーザ情報JSONにインストール済みバージョンを保存する
            userInfoJson.InstallVersion = appVersion.ToAppVersionString();

            // ユーザ情報JSONをファイルに保存する
            userInfoJson.SaveToFile();
        }

        private static void StartServer()
        {
            // Serves the books folder at LocalRootUrl plus the trailing '/' that HttpListener
            // requires.
            _server = new WebServer(
                new[] { Config.LocalRootUrl + "/" },
                Config.AppBooksPath
            );

            // Returns at once, and requests are then handled on pool threads.
            _server.Run();
        }

        private static void StopServer()
        {
            _server?.Stop();
        }

        private static void StartProxy()
        {
            // A second call is ignored while a proxy object exists.
            if (_proxy != null)
            {
                return;
            }

            _proxy = new ProxyService();
            _proxy.Start();
        }

        private static void StopProxy()
        {
            _proxy?.Stop();
        }

        /// <summary>
        /// Returns false after showing a warning whenever startup cannot continue. books.zip is
        /// extracted when the books folder is missing, when user_info.json is missing, or when the
        /// recorded install_version is lower than this exe's product version.
        /// </summary>
        private static bool CheckBooks()
        {
            var isAppDataExists = Directory.Exists(Config.AppBooksPath);
            var isOverWrite = false;
            var appExePath = Assembly.GetExecutingAssembly().Location;

            if (isAppDataExists)
            {
                if (!File.Exists(Config.DBUserInfoJsonFilePath))
                {
                    // A missing user file forces a fresh extraction of the data.
                    isOverWrite = true;
                }
                else
                {
                    // user_info.json ファイルをチェック
                    // もしファイルが空の場合、user_info_bk.json をチェックし user_info_bk.json をコピーする
                    var userInfo = Utils.LoadJsonFile(Config.DBUserInfoJsonFilePath);
                    try
                    {
                        // An empty or unreadable user file is restored from user_info_bk.json if
                        // that backup has content. Otherwise it is rebuilt from defaults, and the
                        // backup is then refreshed from the new file.
                        if (userInfo == null || !userInfo.HasValues)
                        {
                            // user_info_bk.json ファイルをチェック
                            var hasUserInfoBackup = true;
                            JToken userInfoBk = null;
                            if (!File.Exists(Config.DBUserInfoBkJsonFilePath))
                            {
                                hasUserInfoBackup = false;
                            }
                            else
                            {
                                userInfoBk = Utils.LoadJsonFile(Config.DBUserInfoBkJsonFilePath);
                                if (userInfoBk == null || !userInfoBk.HasValues)
                                {
                                    hasUserInfoBackup = false;
                                }
                            }

                            // ユーザー情報ファイル初期化
                            if (!hasUserInfoBackup)
                            {
                                Utils.CreateDefaultUserInfoJson();
                                userInfo = Utils.LoadJsonFile(Config.DBUserInfoJsonFilePath);
                                // バックアップファイルを作成
                                File.Copy(Config.DBUserInfoJsonFilePath, Config.DBUserInfoBkJsonFilePath, true);
                            }
                            else
                            {
                                // バックアップファイルから user_info.json ファイルを復元
                                File.Copy(Config.DBUserInfoBkJsonFilePath, Config.DBUserInfoJsonFilePath, true);
                                userInfo = userInfoBk;
                            }
                        }
                    }
                    catch
                    {
                        // Any failure during the restore counts as unreadable and stops startup
                        // just below.
                        userInfo = null;
                    }

                    if (userInfo == null)
                    {
                        Utils.ShowWarningMessage("エスビューアを起動できません。" + Environment.NewLine +
                                                 "user_info.jsonを読み込めませんでした。", "警告");
                        return false;
                    }

                    try
                    {
                        // A missing system_version entry or a malformed version throws and stops
                        // startup with a warning. An install_version of 1.2.0 against a product
                        // version of 1.3.0 compares below zero and forces re-extraction.
                        var installVersion = new Version(userInfo["system_version"].Value<string>("install_version"));
                        var fileVersion =
                            new Version(FileVersionInfo.GetVersionInfo(appExePath).ProductVersion);

                        if (installVersion.CompareTo(fileVersion) < 0)
                        {
                            isOverWrite = true;
                        }
                    }
                    catch
                    {
                        Utils.ShowWarningMessage("エスビューアを起動できません。" + Environment.NewLine +
                                                 "設定情報を読み込めませんでした。", "警告");
                        return false;
                    }
                }
            }

            if (!isAppDataExists || isOverWrite)
            {
                try
                {
                    // books.zip is looked up in the folder that holds the running executable.
                    var zipPath = Path.Combine(Path.GetDirectoryName(appExePath), "books.zip");
                    //zipの存在チェック
                    if (!File.Exists(zipPath))
                    {
                        Utils.ShowWarningMessage("エスビューアを起動できません。" + Environment.NewLine +
                                                 "起動に必要なファイルが見つかりませんでした。", "警告");
                        return false;
                    }

                    // CreateDirectory does nothing for an existing folder, so extraction over an
                    // existing install goes ahead.
                    Directory.CreateDirectory(Config.AppDataPath);
                    //展開
                    using (var zip = new ZipFile(zipPath))
                    {
                        zip.ExtractAll(Config.AppDataPath);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while extracting shows its message and stops startup.
                    Utils.ShowWarningMessage("エスビューアを起動できません。" + Environment.NewLine +
                                             "起動に必要なファイルの設定に失敗しました。" + Environment.NewLine + ex.Message, "警告");
                    return false;
                }
            }

            return true;
        }
    }
}
