using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using MagicViewerCommon.Exceptions;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MagicViewerCommon
{
    /// <summary>
    /// 共通処理
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 既知フォルダ
        /// </summary>
        public enum KnownFolder
        {
            Downloads,
        }

        private static readonly Dictionary<KnownFolder, Guid> KnownFolderGuids = new Dictionary<KnownFolder, Guid>
        {
            { KnownFolder.Downloads, new Guid("374DE290-123F-4565-9164-39C4925E467B") },
        };

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        /// <summary>
        /// 既知フォルダのパスを返す（Windows 以外ではユーザーフォルダ直下の同名フォルダ）
        /// </summary>
        public static string GetKnownFolder(KnownFolder knownFolder)
        {
            if (IsWindows && SHGetKnownFolderPath(KnownFolderGuids[knownFolder], 0, IntPtr.Zero, out string path) == 0)
            {
                return path;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), knownFolder.ToString());
        }

        #region 有効期限

        /// <summary>
        /// 有効期限（年2桁、月、日）をDBに保存する形式（その日の終わりのUTCミリ秒）にする
        /// </summary>
        public static string EncodeExpireDatetime(string yy, string month, string day)
        {
            // 年は西暦の下2桁（20xx年）
            var year = 2000 + int.Parse(yy) % 100;
            var date = new DateTime(year, int.Parse(month), int.Parse(day), 23, 59, 59, DateTimeKind.Local);
            return new DateTimeOffset(date).ToUnixTimeMilliseconds().ToString();
        }

        /// <summary>
        /// 有効期限（月、日）を次に来るその日付でエンコードする
        /// </summary>
        public static string EncodeExpireDatetime(string month, string day)
        {
            var today = DateTime.Today;
            var year = today.Year;
            if (new DateTime(year, int.Parse(month), int.Parse(day)) < today)
            {
                year++;
            }
            return EncodeExpireDatetime((year % 100).ToString("00"), month, day);
        }

        /// <summary>
        /// エンコードされた有効期限を戻す。空や不正な値は null（無期限）
        /// </summary>
        public static DateTime? DecodeExpireDatetime(string exp)
        {
            if (!long.TryParse(exp, out long milliSeconds))
            {
                return null;
            }
            return DateTimeOffset.FromUnixTimeMilliseconds(milliSeconds).LocalDateTime;
        }

        /// <summary>
        /// 有効期限が最も長い順に商品を並べる（期限なしが最長）
        /// </summary>
        public static IEnumerable<JToken> GetLongestExpireProducts(JToken products)
        {
            return products.OrderByDescending(product =>
            {
                var expireAt = product.Value<string>("expire_at");
                if (string.IsNullOrEmpty(expireAt))
                {
                    return DateTime.MaxValue;
                }
                // expire_at は MM/dd/yyyy（Product.FromChapterProductJson と同じ）
                return DateTime.TryParseExact(expireAt, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue;
            });
        }

        public static string GetCurrentTimestamp()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        }

        #endregion

        #region JSON

        /// <summary>
        /// 文字列をJSONにする。JSONでなければ null
        /// </summary>
        public static JObject StringToJson(string text)
        {
            try
            {
                return JObject.Parse(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// JSONファイルを読み込む。空や不正な内容なら null
        /// </summary>
        public static JToken LoadJsonFile(string path)
        {
            try
            {
                return JToken.Parse(File.ReadAllText(path));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static T JTokenToOptionValue<T>(JToken json, string name, T defaultValue)
        {
            var token = json[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return token.ToObject<T>();
        }

        public static Dictionary<string, string> JTokensToDictionary(JToken json)
        {
            return Textbook.ToDictionary(json);
        }

        public static JObject DictionaryToJObject(Dictionary<string, string> dictionary)
        {
            var json = new JObject();
            if (dictionary != null)
            {
                foreach (var pair in dictionary)
                {
                    json[pair.Key] = pair.Value;
                }
            }
            return json;
        }

        public static JArray ListToJArray(List<string> list)
        {
            return list == null ? new JArray() : new JArray(list);
        }

        public static string ToVersionString(Version version)
        {
            return version?.ToString();
        }

        /// <summary>
        /// 既定のユーザー情報ファイルを作成する
        /// </summary>
        public static void CreateDefaultUserInfoJson()
        {
            var user = new User { Name = "ゲスト", DirName = Settings.Default.DEFAULT_USER };
            var version = Config.AppViewerVersion.ToString();
            var userInfoJson = new UserInfoJson
            {
                SelectedUser = user,
                Users = new List<User> { user },
                InstallVersion = version,
                LatestVersion = version,
                Products = new List<DBProduct>(),
            };
            Directory.CreateDirectory(Config.UserAppDBPath);
            userInfoJson.SaveToFile();
        }

        #endregion

        #region 埋め込みリソース

        public static string GetEmbeddedFileString(string name)
        {
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 呼び出し元アセンブリの埋め込みリソースを返す
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream GetEmbeddedFileStream(string name)
        {
            return Assembly.GetCallingAssembly().GetManifestResourceStream(name);
        }

        #endregion

        #region 暗号化

        public static string EncryptString(string text)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// 復号できない場合は空文字
        /// </summary>
        public static string DecryptString(string text)
        {
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return "";
            }
        }

        #endregion

        #region ファイル

        public static void SafeDeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        /// <summary>
        /// フォルダが存在すれば削除する（読み取り専用属性も外す）
        /// </summary>
        public static void SafeDeleteDirectory(string path, bool recursive)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            if (recursive)
            {
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
            Directory.Delete(path, recursive);
        }

        /// <summary>
        /// ファイルのあるフォルダを削除する
        /// </summary>
        public static void SafeDeleteDirectoryByFile(string filePath, bool recursive)
        {
            SafeDeleteDirectory(Path.GetDirectoryName(filePath), recursive);
        }

        public static string GetRandomDirPath(string basePath)
        {
            return Path.Combine(basePath, Path.GetRandomFileName());
        }

        /// <summary>
        /// 同名のファイルがあれば「名前 (n).拡張子」の空いている名前を返す
        /// </summary>
        public static string GetSequenceFilePath(string path)
        {
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var result = path;
            for (int i = 1; File.Exists(result) || Directory.Exists(result); i++)
            {
                result = Path.Combine(dir, name + " (" + i + ")" + ext);
            }
            return result;
        }

        public static bool IsDiskFullError(Exception ex)
        {
            const int ERROR_HANDLE_DISK_FULL = 0x27;
            const int ERROR_DISK_FULL = 0x70;
            var code = ex.HResult & 0xFFFF;
            return ex is IOException && (code == ERROR_HANDLE_DISK_FULL || code == ERROR_DISK_FULL);
        }

        /// <summary>
        /// iniファイルの指定セクションのキーと値を順に返す
        /// </summary>
        public static List<KeyValuePair<string, string>> GetIniFileSectionDataList(string iniPath, string section)
        {
            var list = new List<KeyValuePair<string, string>>();
            var inSection = false;
            foreach (var rawLine in File.ReadAllLines(iniPath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                var index = line.IndexOf('=');
                if (inSection && index > 0 && !line.StartsWith(";"))
                {
                    list.Add(new KeyValuePair<string, string>(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim()));
                }
            }
            return list;
        }

        #endregion

        #region プロセス

        /// <summary>
        /// ファイル・フォルダ・URLを既定のアプリで開く（Windows 以外ではデスクトップの xdg-open に渡す）
        /// </summary>
        public static void StartProcess(string fileOrUrl)
        {
            if (!IsWindows)
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + fileOrUrl.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
                return;
            }
            Process.Start(new ProcessStartInfo(fileOrUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// 管理者権限で実行しているか（Mono ではプロセスのユーザーIDが root か）
        /// </summary>
        public static bool IsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// ユーザーごとに一つだけ実行する（Global\ のない名前付きミューテックスと同じ）。実行中なら mutexErrorMessage を表示する
        /// （プロセス間で効くように、ユーザー名を付けたロックファイルの排他ロックを使う）
        /// </summary>
        public static void WithMutexLock(Action action, string mutexErrorMessage)
        {
            var lockPath = Path.Combine(Path.GetTempPath(), "MagicViewer." + Environment.UserName + ".lock");
            using (var lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    lockFile.Lock(0, 1);
                }
                catch (IOException)
                {
                    ShowErrorMessage(mutexErrorMessage, "エラー");
                    return;
                }
                try
                {
                    action();
                }
                finally
                {
                    lockFile.Unlock(0, 1);
                }
            }
        }

        #endregion

        #region メッセージ

        private static DialogResult ShowMessage(Form owner, MessageForm.DialogType type, string caption, string message, MessageForm.IconType iconType, string cancelText = "いいえ")
        {
            if (owner != null && owner.InvokeRequired)
            {
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => ShowMessage(owner, type, caption, message, iconType, cancelText)));
            }
            using (var form = new MessageForm(type, caption, message, iconType, cancelText))
            {
                form.Text = caption;
                return owner != null && !owner.IsDisposed ? form.ShowDialog(owner) : form.ShowDialog();
            }
        }

        public static DialogResult ShowErrorMessage(string message, string caption = "エラー")
        {
            return ShowMessage(null, MessageForm.DialogType.Alert, caption, message, MessageForm.IconType.Error);
        }

        public static DialogResult ShowErrorMessage(Form owner, string message, string caption)
        {
            return ShowMessage(owner, MessageForm.DialogType.Alert, caption, message, MessageForm.IconType.Error);
        }

        public static DialogResult ShowWarningMessage(string message, string caption = "警告")
        {
            return ShowMessage(null, MessageForm.DialogType.Alert, caption, message, MessageForm.IconType.Warning);
        }

        public static DialogResult ShowWarningMessage(Form owner, string message, string caption)
        {
            return ShowMessage(owner, MessageForm.DialogType.Alert, caption, message, MessageForm.IconType.Warning);
        }

        public static DialogResult ShowInfoMessage(string message, string caption = "確認")
        {
            return ShowMessage(null, MessageForm.DialogType.Alert, caption, message, MessageForm.IconType.Information);
        }

        public static DialogResult ShowInfoMessage(Form owner, string message)
        {
            return ShowMessage(owner, MessageForm.DialogType.Alert, "確認", message, MessageForm.IconType.Information);
        }

        public static DialogResult ShowConfirmMessage(string message, string caption, string cancelText)
        {
            return ShowMessage(null, MessageForm.DialogType.Confirm, caption, message, MessageForm.IconType.Question, cancelText);
        }

        /// <summary>
        /// メンテナンス中（503）のメッセージ。「はい」で対応予告情報のページを開く
        /// </summary>
        public static void ShowMaintenanceConfirmMessage(Form owner, string message)
        {
            var result = ShowMessage(owner, MessageForm.DialogType.Confirm, "メンテナンス", message + Environment.NewLine + "詳細を確認しますか？", MessageForm.IconType.Warning);
            if (result == DialogResult.Yes)
            {
                StartProcess(Config.MaintenanceURL);
            }
        }

        /// <summary>
        /// 例外の種類に合わせたメッセージを表示する
        /// </summary>
        public static void HandleException(Form owner, Exception ex, string defaultMessage)
        {
            string message;
            if (ex is ApiException apiException)
            {
                message = GetApiErrorMessage(apiException);
            }
            else if (ex is LoginSessionExpiredException)
            {
                message = "ログインの有効期限が切れました。" + Environment.NewLine + "再度ログインしてください。";
            }
            else if (ex is OperationCanceledException)
            {
                message = ex.Message;
            }
            else
            {
                message = string.IsNullOrEmpty(defaultMessage) ? ex.Message : defaultMessage;
            }
            ShowErrorMessage(owner, message, "エラー");
        }

        /// <summary>
        /// APIの応答状態からメッセージを作る
        /// </summary>
        public static string GetApiErrorMessage(ApiException e)
        {
            var status = e.Response.StatusCode;
            var prefix = string.IsNullOrEmpty(e.OptionMessage) ? "" : e.OptionMessage + Environment.NewLine;
            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    if (e.Endpoint == Enum.ApiEndpoint.AccountToken)
                    {
                        return "アカウントIDまたはパスワードが正しくありません。";
                    }
                    return prefix + "ログインの有効期限が切れました。" + Environment.NewLine + "再度ログインしてください。";
                case HttpStatusCode.Forbidden:
                    return prefix + "この教材を利用する権限がありません。";
                case HttpStatusCode.NotFound:
                    return prefix + "指定された教材が見つかりません。";
                case HttpStatusCode.ServiceUnavailable:
                    return prefix + "ただいまメンテナンス中です。" + Environment.NewLine + "しばらくしてから再度お試しください。";
                default:
                    return prefix + "サーバーとの通信でエラーが発生しました。（" + (int)status + "）";
            }
        }

        #endregion

        #region 画面

        /// <summary>
        /// DLLのアイコンを取り出す。取り出せない環境では同じ種類のシステムアイコン
        /// </summary>
        public static Icon GetIconImage(string dllPath, int index, bool large)
        {
            if (IsWindows && File.Exists(dllPath))
            {
                var handles = new IntPtr[1];
                if ((large ? ExtractIconEx(dllPath, index, handles, null, 1) : ExtractIconEx(dllPath, index, null, handles, 1)) > 0 && handles[0] != IntPtr.Zero)
                {
                    return Icon.FromHandle(handles[0]);
                }
            }
            switch ((MessageForm.IconType)index)
            {
                case MessageForm.IconType.Warning:
                    return SystemIcons.Warning;
                case MessageForm.IconType.Error:
                    return SystemIcons.Error;
                case MessageForm.IconType.Question:
                    return SystemIcons.Question;
                default:
                    return SystemIcons.Information;
            }
        }

        public static double GetScreenDpiByForm(Form form)
        {
            using (var graphics = form.CreateGraphics())
            {
                return graphics.DpiX;
            }
        }

        /// <summary>
        /// 全角を2、半角を1とした幅で切り詰め、切った場合は省略記号を付ける
        /// </summary>
        public static string TrimWidth(string text, int start, int maxWidth, string ellipsis)
        {
            if (string.IsNullOrEmpty(text) || start >= text.Length)
            {
                return "";
            }
            text = text.Substring(start);
            Func<char, int> charWidth = c => (c < 0x80 || (c >= 0xFF61 && c <= 0xFF9F)) ? 1 : 2;
            if (text.Sum(charWidth) <= maxWidth)
            {
                return text;
            }
            var limit = maxWidth - ellipsis.Sum(charWidth);
            var builder = new StringBuilder();
            var width = 0;
            foreach (var c in text)
            {
                if (width + charWidth(c) > limit)
                {
                    break;
                }
                width += charWidth(c);
                builder.Append(c);
            }
            return builder.Append(ellipsis).ToString();
        }

        #endregion
    }
}
