/*
 * Centralizes the viewer's fixed settings as static properties that are recomputed on every read:
 * folder paths, file names, local-server and remote URLs, version strings and file-extension sets.
 * InstallType is the only settable state. AppDataPath reads it through IsInstallTypeUser, and
 * every books, cache, DB, temp, textbook, contents, exercise, editbook and renkei path is built on
 * AppDataPath, so InstallType must be assigned before those paths are read or they resolve under
 * the user's roaming folder. The user-info files and session data always sit under the user's own
 * ApplicationData instead. Remote domains are chosen from the APP_ENV value returned by Env.Get,
 * and an unrecognized value throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Properties;

namespace MagicViewerCommon
{
    /// <summary>
    /// Holds no instance state and caches nothing, so a change to InstallType or to the application
    /// settings takes effect on the next read of any dependent property.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// インストール種別:ユーザー
        /// </summary>
        public const string InstallTypeUser = "0";
        /// <summary>
        /// インストール種別:共通
        /// </summary>
        public const string InstallTypeCommon = "1";

        /// <summary>
        /// インストール種別（"0": ユーザー、"1": 共通 のいずれか）
        /// </summary>
        public static string InstallType { get; set; }

        /// <summary>
        /// インストール種別のファイルのパス
        /// </summary>
        public static string InstallTypeFilePath {
            get
            {
                // Always under the machine-wide CommonApplicationData folder, whatever InstallType
                // says, so this file can be located before the install type is known.
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppBasePath), "InstallType.config");
            }
        }

        /// <summary>
        /// インストール種別がユーザーかどうか
        /// </summary>
        public static bool IsInstallTypeUser
        {
            get
            {
                // Anything other than InstallTypeCommon counts as a user install: InstallTypeUser,
                // an unset (null) value and any unexpected string all return true.
                return InstallType != InstallTypeCommon;
            }
        }

        /// <summary>
        /// 本番環境かどうか
        /// </summary>
        public static bool IsProduction
        {
            get
            {
                // APP_ENV is lowercased first, so "PRD" or "Prd" also count as production.
                return Env.Get("APP_ENV").ToLower() == "prd";
            }
        }

        /// <summary>
        /// 共通 Assembly
        /// </summary>
        public static string CommonAssemblyFilePath
        {
            get
            {
                // Resolved from the running executable's folder rather than from this assembly's
                // own location, so the path is right only when the DLL sits beside the exe.
                return Path.Combine(
                    Path.GetDirectoryName(Application.ExecutablePath),
                    "MagicViewerCommon.dll"
                );
            }
        }

        /// <summary>
        /// ビルドバージョン表示
        /// </summary>
        public static string BuildVersion
        {
            get
            {
                var ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return string.Format("{0}.{1}", ver.ProductMajorPart, ver.ProductMinorPart);
            }
        }

        /// <summary>
        /// プロダクトバージョン表示
        /// </summary>
        public static string ProductVersion
        {
            get
            {
                // Returns the product-version string of this common assembly unparsed, so any
                // non-numeric suffix in the resource passes through unchanged.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
        }

        /// <summary>
        /// ビューワのバージョン
        /// </summary>
        public static Version AppViewerVersion
        {
            get
            {
                var ver = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
                return new Version(ver);
            }
        }

        /// <summary>
        /// User-Agent
        /// 渡されたChromeのバージョンでユーザエージェントを上書きする。
        /// </summary>
        public static string UserAgent(string version)
        {
            var agent = Settings.Default.USER_AGENT + " wMagicviewer/" + BuildVersion;
            return agent.Replace("Chrome/VERSION", "Chrome/" + version);
        }

        /// <summary>
        /// ビューワアプリのパス
        /// </summary>
        public static string AppBasePath
        {
            get
            {
                // Relative two-level folder shared by AppDataPath, UserAppDBPath and
                // InstallTypeFilePath; Path.Combine inserts the platform separator between the
                // levels.
                return Path.Combine("Dorlania", "digital");
            }
        }

        /// <summary>
        /// アプリデータのパス
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                string appPath = null;
                // Chooses the per-user roaming folder for a user install and the machine-wide
                // CommonApplicationData folder for a common install.
                if (IsInstallTypeUser)   // ユーザー
                {
                    appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                else    // 共通
                {
                    appPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }
                // Only joins path strings; nothing here checks or creates the folder.
                return Path.Combine(appPath, AppBasePath);
            }
        }

        /// <summary>
        /// アプリデータのパス（デジタル教材）
        /// </summary>
        public static string AppBooksPath
        {
            get
            {
                // Root of all book data. The cache, DB, tmp, textbook, contents, exercise, renkei
                // and editbook folders hang from here, so they all follow the install type.
                return Path.Combine(AppDataPath, "books");
            }
        }

        /// <summary>
        /// アプリデータのパス（デジタル教材キャッシュ）
        /// </summary>
        public static string AppCachePath
        {
            get
            {
                // Cache, DB and tmp are sibling folders directly under AppBooksPath.
                return Path.Combine(AppBooksPath, "cache");
            }
        }

        /// <summary>
        /// アプリデータのパス（デジタル教材データベース）
        /// </summary>
        public static string AppDBPath
        {
            get
            {
                return Path.Combine(AppBooksPath, "DB");
            }
        }

        /// <summary>
        /// アプリデータのパス（デジタル教材データベース）
        /// UserInfoJson, UserInfoBkJson はユーザーのアプリデータにあるため
        /// </summary>
        public static string UserAppDBPath
        {
            get
            {
                // Hard-wired to the user's roaming ApplicationData even in a common install, so
                // the last-login user files stay per user while AppDBPath may be shared across the
                // machine.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppBasePath,
                    "books",
                    "DB");
            }
        }

        /// <summary>
        /// アプリデータのパス（WebView2のユーザーデータ格納場所）
        /// </summary>
        public static string WebView2LocalPath
        {
            get
            {
                // WebView2 user data shares the books folder.
                return AppBooksPath;
            }
        }

        /// <summary>
        /// アプリデータのパス（デジタル教材一時ファイル）
        /// </summary>
        public static string AppTempPath
        {
            get
            {
                // Temporary files sit inside the books folder, so they follow the install type
                // like the rest of the book data.
                return Path.Combine(AppBooksPath, "tmp");
            }
        }

        /// <summary>
        /// テキストの格納パス
        /// </summary>
        public static string TextbookPath
        {
            get
            {
                return Path.Combine(AppBooksPath, "textbook");
            }

        }

        /// <summary>
        /// コンテンツファイルの保存先
        /// </summary>
        public static string ContentsPath
        {
            get
            {
                return Path.Combine(AppBooksPath, "contents");
            }
        }
        /// <summary>
        /// Exercise data sits under AppBooksPath beside the textbook and contents folders.
        /// </summary>
        public static string ExercisePath
        {
            get
            {
                return Path.Combine(AppBooksPath, "exercise");
            }
        }

        /// <summary>
        /// Combines AppDBPath with DBTextbooksJsonFileName, so the downloaded-book list follows the
        /// install type, unlike the user-info files below.
        /// </summary>
        public static string DBTextbooksJsonFilePath
        {
            get
            {
                return Path.Combine(AppDBPath, DBTextbooksJsonFileName);
            }
        }

        /// <summary>
        /// Built on UserAppDBPath, so this file is per user even when the books are installed for
        /// the whole machine.
        /// </summary>
        public static string DBUserInfoJsonFilePath
        {
            get
            {
                return Path.Combine(UserAppDBPath, UserInfoJsonFileName);
            }
        }

        /// <summary>
        /// The backup of the user-info file lives in the same per-user DB folder as the main file.
        /// </summary>
        public static string DBUserInfoBkJsonFilePath
        {
            get
            {
                return Path.Combine(UserAppDBPath, UserInfoBkJsonFileName);
            }
        }

        /// <summary>
        /// Session data folder in the per-user DB folder, independent of the install type.
        /// </summary>
        public static string UserSessionDataPath
        {
            get
            {
                return Path.Combine(UserAppDBPath, "user_session");
            }
        }

        /// <summary>
        /// 編集ファイルの格納パス（文書作成）
        /// </summary>
        private static string EditBookPath
        {
            get
            {
                // Base path only; callers go through GetEditBookPath, which appends an id to the
                // final "tmp" segment.
                return Path.Combine(AppBooksPath, "editbook", "tmp");
            }
        }

        public static string GetEditBookPath(string id)
        {
            // Uses plain concatenation rather than Path.Combine, so the id becomes part of the
            // folder name: id "42" gives ...\editbook\tmp_42, and a null id gives
            // ...\editbook\tmp_.
            return EditBookPath + "_" + id;
        }

        /// <summary>
        /// ピクチャの格納パスを返す
        /// スクリーンショット
        /// </summary>
        public static string PicturePath
        {
            get
            {
                // SpecialFolder.Personal is the user's Documents folder, so screenshots go there
                // regardless of the install type.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "screenshot");
            }
        }

        /// <summary>
        /// ダウンロードフォルダのパスを返す
        /// </summary>
        public static string DownloadPath
        {
            get
            {
                // Delegates to Utils.GetKnownFolder for the Downloads known folder.
                return Utils.GetKnownFolder(Utils.KnownFolder.Downloads);
            }
        }

        // ローカルサーバのURL
        public static string LocalRootUrl
        {
            get
            {
                // The port comes from application settings, and no trailing slash is added, so the
                // page URLs below append paths that start with "/".
                var port = Settings.Default.LOCAL_SERVER_PORT;
                return "http://localhost:" + port;
            }
        }

        // 本棚ファイルのURL
        public static string BookShelfUrl
        {
            get
            {
                return LocalRootUrl + "/bookshelf.html";
            }
        }

        // 教科書URLのルート
        public static string TextbookUrl
        {
            get
            {
                return LocalRootUrl + "/textbook";
            }
        }

        // ビューワページのURL
        public static string OriginalViewerUrl
        {
            get
            {
                return LocalRootUrl + "/original_viewer.html";
            }
        }

        /// <summary>
        /// SDB利用時のパスワード
        /// </summary>
        public static string SdbPassword
        {
            get
            {
                return "SDB_PASSWORD_PLACEHOLDER";
            }
        }

        /// <summary>
        /// 文書ビューワの書類他のパスワード
        /// </summary>
        public static string EditBookPassword
        {
            get
            {
                return "EDIT_BOOK_PASSWORD_PLACEHOLDER";
            }
        }

        /// <summary>
        /// テキストのファイルの拡張子（ドット無し）
        /// </summary>
        public static string TextbookFileExtension
        {
            get
            {
                return "sdb";
            }
        }

        /// <summary>
        /// テキストのファイル名
        /// </summary>
        public static string TextbookFileName
        {
            get
            {
                // Built from TextbookFileExtension, giving "textbook.sdb"; changing the extension
                // changes this name too.
                return "textbook." + TextbookFileExtension;
            }
        }

        /// <summary>
        /// テキストのJSONファイル名
        /// </summary>
        public static string TextbookJsonFileName
        {
            get
            {
                return "textbook.json";
            }
        }

        /// <summary>
        /// Renkei バージョン Jsonフィル名
        /// </summary>
        public static string RenkeiVersionJsonFileName
        {
            get
            {
                return "bookCooperation.json";
            }
        }

        /// <summary>
        /// Renkei CSVフィル名
        /// </summary>
        public static string RenkeiCsvFileName
        {
            get
            {
                return "bookCooperation.csv";
            }
        }

        /// <summary>
        /// Renkei 問題連携CSVフィル名
        /// </summary>
        public static string RenkeiQuesCsvFileName
        {
            get
            {
                return "bookQuesCooperation.csv";
            }
        }

        /// <summary>
        /// Renkei JSON、CSVフォルダパス
        /// </summary>
        public static string RenkeiFolderPath
        {
            get
            {
               // Under AppBooksPath, so it also follows the install type.
               return Path.Combine(AppBooksPath, "renkei");
            }
        }

        /// <summary>
        /// 演習部共通データのJSONファイル名
        /// </summary>
        public static string ExerciseCommonJsonFileName
        {
            get
            {
                return "exercise_common.json";
            }
        }

        /// <summary>
        /// 削除ファイルリストのJSONファイル名
        /// </summary>
        public static string DeleteJsonFileName
        {
            get
            {
                return "deletefile.json";
            }
        }

        /// <summary>
        /// ダウンロード書籍一覧
        /// </summary>
        public static string DBTextbooksJsonFileName
        {
            get
            {
                return "textbooks.json";
            }
        }

        /// <summary>
        /// 最終ログインユーザー
        /// </summary>
        public static string UserInfoJsonFileName
        {
            get
            {
                return "user_info.json";
            }
        }

        /// <summary>
        /// 最終ログインユーザーのバックアップ情報
        /// </summary>
        public static string UserInfoBkJsonFileName
        {
            get
            {
                return "user_info_bk.json";
            }
        }

        /// <summary>
        /// 開発環境のビューワドメイン
        /// </summary>
        static string DevelopmentViewerDomain
        {
            get
            {
                return "dev.textreader.example";
            }
        }

        /// <summary>
        /// ステージング環境のビューワドメイン
        /// </summary>
        static string StagingViewerDomain
        {
            get
            {
                return "stg.textreader.example";
            }
        }

        /// <summary>
        /// データ環境のビューワドメイン
        /// </summary>
        static string DataViewerDomain
        {
            get
            {
                return "data.textreader.example";
            }
        }

        /// <summary>
        /// 本番環境のビューワドメイン
        /// </summary>
        static string ProductionViewerDomain
        {
            get
            {
                return "textreader.example";
            }
        }

        /// <summary>
        /// ビューワアプリケーションのドメイン
        /// </summary>
        public static string ViewerDomain
        {
            get
            {
                // After lowercasing, prd, dev, data and stg all map to ProductionViewerDomain in
                // this property; any other value throws with that value in the message.
                var env = Env.Get("APP_ENV").ToLower();
                switch (env)
                {
                    case "prd":
                        return ProductionViewerDomain;
                    case "dev":
                        return ProductionViewerDomain;
                    case "data":
                    case "stg":
                        return ProductionViewerDomain;
                    default:
                        throw new Exception("不明なAPP_ENV: " + env);
                }
            }
        }

        /// <summary>
        /// ビューワアプリケーションのドメイン
        /// アプリケーションのシンプル用
        /// </summary>
        public static string ViewerDomainSimple
        {
            get
            {
                // Here each known environment maps to its own domain, so dev, data and stg get
                // distinct hosts, unlike in ViewerDomain.
                var env = Env.Get("APP_ENV").ToLower();
                switch (env)
                {
                    case "prd":
                        return ProductionViewerDomain;
                    case "dev":
                        return DevelopmentViewerDomain;
                    case "data":
                        return DataViewerDomain;
                    case "stg":
                        return StagingViewerDomain;
                    default:
                        throw new Exception("不明なAPP_ENV: " + env);
                }
            }
        }

        /// <summary>
        /// ビューワアプリケーションのドメイン
        /// b0の時のみ使用
        /// </summary>
        public static string ViewerDomainStdb
        {
            get
            {
                // Maps prd and data to the production domain and dev and stg to the staging
                // domain; other values throw.
                var env = Env.Get("APP_ENV").ToLower();
                switch (env)
                {
                    case "prd":
                        return ProductionViewerDomain;
                    case "data":
                        return ProductionViewerDomain;
                    case "dev":
                        return StagingViewerDomain;
                    case "stg":
                        return StagingViewerDomain;
                    default:
                        throw new Exception("不明なAPP_ENV: " + env);
                }
            }
        }

        /// <summary>
        /// ログイン成功URL
        /// </summary>
        public static string SocialLoginSucceededUrl
        {
            get
            {
                // Built on ViewerDomain, so it throws for an unrecognized APP_ENV and uses the
                // production host for every recognized one.
                return "https://" + ViewerDomain + "/books/succeeded_login.html";
            }
        }

        /// <summary>
        /// ログイン失敗URL
        /// </summary>
        public static string SocialLoginFailedUrl
        {
            get
            {
                // Same host choice as SocialLoginSucceededUrl; only the page name differs.
                return "https://" + ViewerDomain + "/books/failed_login.html";
            }
        }

        /// <summary>
        /// SDB SNSログインリダイレクト先
        /// </summary>
        public static string StdbSocialLoginRedirectUrl
        {
            get
            {
                // Uses ViewerDomainStdb, so dev and stg redirect to the staging host while prd and
                // data redirect to the production host.
                return "https://" + ViewerDomainStdb + "/books/original_viewer.html";
            }
        }

        // SNSログイン失敗時に表示するHTMLのパス
        public static string AppSocialLoginFailedUrl
        {
            get
            {
                // Served by the local server rather than a remote viewer domain, so it does not
                // depend on APP_ENV.
                return LocalRootUrl + "/failed_login.html";
            }
        }
        /// <summary>
        /// アップデートファイル名
        /// </summary>
        public static string UpdateExeFileName
        {
            get
            {
                return "sviewer_setup.exe";
            }
        }

        /// <summary>
        /// アプリケーションの対応予告情報URL
        /// </summary>
        public static string MaintenanceURL
        {
            get
            {
                return "https://support.textreader.example/hc/ja/articles/40131386544153";
            }
        }

        /// <summary>
        /// 外部ファイル（アプリケーションで開く）拡張子
        /// </summary>
        public static HashSet<string> ExternalFileExtensions { get; } = new HashSet<string> { 
                ".xlsx", ".xls", ".docx", ".doc", ".pdf", ".pptx", ".ppt", 
                ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".wmv", 
                ".jtd", ".txt", ".spo", ".spr", ".spov"
        };

        /// <summary>
        /// Webリソースファイル（ローカルサーバで開く）拡張子
        /// </summary>
        public static HashSet<string> WebResourceFileExtensions { get; } = new HashSet<string> { 
                ".html", ".xhtml", ".php", ".js", ".css", ".scss", ".mp4", ".wmv", ".ogg", 
                ".webp", ".jpg", ".png", ".gif", ".svg"
        };
    }
}
