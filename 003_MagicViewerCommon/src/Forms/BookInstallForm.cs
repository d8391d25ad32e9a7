/*
 * Installs one textbook's parts from the context's archive (SdbFile), then records the result in
 * the database. On load, each listed textbook part and content part is fetched as a zip into a
 * random temp directory and unzipped there, after a check that every entry stays inside the output
 * folder. Its textbook and content folders are then copied into TextbookPath and ContentsPath, and
 * the completed parts and versions are written through TextbookService. State tracks the current
 * phase so the button can cancel the right operation: the fetch through InstallService, or
 * extraction and copying through a token source that each unzip recreates. Failures set InstallRet
 * and show a message, and Load always ends in ProgressFinished, which deletes the temp directory
 * and closes the form.
 */
using MagicViewerCommon.Enum;
using MagicViewerCommon.Events;
using MagicViewerCommon.Exceptions;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static MagicViewerCommon.Config;
using ICSharpCode.SharpZipLib.Zip;
using ProgressBarExtensions = MagicViewerCommon.Extensions.ProgressBarExtensions;

namespace MagicViewerCommon.Forms
{
    public partial class BookInstallForm : BaseForm
    {
        /// <summary>
        /// Load, UnzipFileAsync and InstallFilesAsync set this phase, and QuitButton_Click switches
        /// on it to choose how to cancel. Stopped is the default value before Load runs.
        /// </summary>
        public enum ProgressState
        {
            Stopped,       // 停止中
            Fetching,      // 配布ファイルの転送中
            Extracting,    // zipファイルの解凍中
            Applying,      // すでにインストールされた教材のファイルを置換中
            Completed,     // 終了
            Cancelled      // ユーザによって中断された
        }

        public enum Mode
        {
            Install,
            Update
        }
        public ProgressState State { get; private set; }
        /// <summary>
        /// Stays at its default unless a step fails: it is set to Error, or to Cancel when the
        /// failure came from a cancellation.
        /// </summary>
        public InstallResult InstallRet { get; private set; }
        private InstallContext _context;
        private Textbook _textbook;
        /// <summary>
        /// Part identifiers such as "000", used in zip names of the form BookId_part.zip.
        /// </summary>
        List<string> _textbookPartList;
        List<string> _contentPartList;
        /// <summary>
        /// Zero gives a 0–100 progress bar. Any other value starts the bar at 60 and also fetches
        /// the common exercise file after the textbook parts.
        /// </summary>
        private int _installType;
        private InstallService _installService = new InstallService();
        private DirectoryService _directoryService = new DirectoryService();
        private TextbookService _textbookService = new TextbookService();
        /// <summary>
        /// Each UnzipFileAsync call replaces this, and InstallFilesAsync and
        /// ApplyingProgressChanged read its token, so a copy must always follow an unzip.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        /// <summary>
        /// A random folder under the common application data tmp folder, holding downloaded zips
        /// and their extracted folders until ProgressFinished deletes it.
        /// </summary>
        private string _tmpdir = string.Empty;

        // インストール対象教材数/全教材数
        public BookInstallForm(InstallContext context, int textbookCount = 0, int totalCount = 0, int installType = 0)
        {
            // This must run first because it creates the labels that the following lines fill in.
            InitializeComponent();

            _context = context;
            _textbook = context.TextbookJson.GetTextbook(context.BookId);
            // A null part list becomes empty, so the matching loop in Load simply does nothing.
            _textbookPartList = context.TextbookPartList ?? new List<string>();
            _contentPartList = context.ContentPartList ?? new List<string>();
            _installType = installType;

            // タイトル
            TitleLabel.Text = "教材インストール";
            BookNameLabel.Text = _textbook.BookTitle;
            BookNameLabel2.Text = "";
            // The counter text only appears when both counts are positive, for example
            // textbookCount 2 and totalCount 5 show the second of five textbooks.
            if (textbookCount > 0 && totalCount > 0) BookNameLabel2.Text = $"（全{totalCount}教材中{textbookCount}教材目）";
            ProgressLabel.Text = "";

            // Clears the shared delete list so entries from an earlier install do not carry over;
            // Load adds the delete JSON of each unzipped part to it.
            DeleteFile.JsonList.Clear();
        }

        /// <summary>
        /// Runs on the UI thread when the form is first shown, so the whole install happens while
        /// the dialog is open.
        /// </summary>
        private async void BookInstallForm_Load(object sender, EventArgs e)
        {
            QuitButton.Text = "キャンセル";
            State = ProgressState.Fetching;
            // Load attaches these handlers and FormClosed detaches them.
            _installService.FetchFileCompleted += FetchFileCompleted;  // ファイル転送イベント登録
            _directoryService.CopyProgressChanged += ApplyingProgressChanged;

            List<string> unzippedPartList = new List<string>();  // 展開された教材パートのリスト
            List<string> updatedTextbookPartList = new List<string>();  // インストールが完了したテキストブックパートのリスト(データベース更新用)
            List<KeyValuePair<string, CurriculumContent>> updatedContentsPartList = new List<KeyValuePair<string, CurriculumContent>>();  // インストールが完了したコンテンツブックパートのリスト(データベース更新用)

            string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppBasePath, "tmp");
            _tmpdir = Utils.GetRandomDirPath(cachePath);

            // A helper that has already shown its own message returns false, and the caller then
            // throws InstallAbortException; the catch below only shows a message for other
            // exceptions, so the user never sees two dialogs.
            try
            {
                // 差分zipのみインストールするか判定フラグ
                bool isDiff = _context.SdbFile.EntriesAny(entry => entry.Name.EndsWith("diff.zip"));

                // partCount goes up once per textbook part and once per content part that has a
                // non-empty ContentsPart entry.
                int totalCount = _textbookPartList.Count + _contentPartList.Count;
                int partCount = 0;
                DisplayInstallPartStart();

                foreach (var part in _textbookPartList)
                {
                    string partFileName = _textbook.BookId + "_" + part + ".zip";
                    string destFileName = partFileName;
                    if (isDiff)
                    {
                        // In diff mode only the archive entry name gets the _diff suffix, while
                        // destFileName keeps the plain name. For example, part 001 of book B
                        // fetches B_001_diff.zip into tmp/B/B_001.zip, which extracts to
                        // tmp/B/B_001 in both modes.
                        partFileName = _textbook.BookId + "_" + part + "_diff.zip";
                    }
                    // A part whose zip is not in the archive is skipped for files but still added
                    // to the list of parts to record.
                    if (_context.SdbFile.ContainsEntry(partFileName))
                    {
                        var dest = Path.Combine(_tmpdir, _textbook.BookId, destFileName);
                        State = ProgressState.Fetching;
                        if (!await _installService.FetchFileAsync(_context.SdbFile, partFileName, dest)) throw new InstallAbortException();
                        if (!await UnzipFileAsync(dest)) throw new InstallAbortException();

                        // UnzipFileAsync extracts into a folder named after the zip without its
                        // extension, so this is where the part's files now are.
                        dest = Path.Combine(_tmpdir, _textbook.BookId, Path.GetFileNameWithoutExtension(destFileName));
                        var path = Path.Combine(dest, DeleteJsonFileName);
                        if (File.Exists(path)) DeleteFile.JsonList.Add(Utils.LoadJsonFile(path)); // 削除リストに追加
                        // Recording the part here lets the content loop reuse the extracted folder
                        // instead of fetching the same zip again.
                        unzippedPartList.Add(part);
                        var source = Path.Combine(_tmpdir, _textbook.BookId, Path.GetFileNameWithoutExtension(destFileName), "textbook");
                        if (Directory.Exists(source))
                        {
                            // InstallFilesAsync deletes the textbook subfolder after copying, so
                            // only the other folders of the extracted part stay in temp.
                            if (!await InstallFilesAsync(source, TextbookPath)) throw new InstallAbortException();
                        }
                    }
                    // データベース更新用にインストールが完了したテキストブックパートリストに追加
                    updatedTextbookPartList.Add(part);

                    partCount++;
                    DisplayInstallPartProgress(partCount, totalCount);
                }

                // This runs after the textbook loop because GetWebExerciseCommon reads part 000's
                // config from TextbookPath, which that loop has just filled.
                if (_installType != 0)
                {
                    // 共通エクササイズファイル取得
                    GetWebExerciseCommon();
                }

                foreach (var part in _contentPartList)
                {
                    // A part that is missing from ContentsPart is skipped without moving the
                    // progress bar.
                    if (_textbook.ContentsPart.ContainsKey(part))
                    {
                        if (string.IsNullOrEmpty(_textbook.ContentsPart[part]))
                        {
                            // パートがない場合 教材のインストールが完了したリストに追加または更新。(例:P8にコンテンツを全て書き換える場合にImportしたデータがのこらないように)
                            _textbookService.UpdateDBContentsPart(_textbook, null, part);
                        }
                        else
                        {
                            // パート内のコンテンツのリスト
                            foreach (var number in _textbook.ContentsPart[part].Split(','))
                            {
                                // Numbers that the textbook does not know are skipped and not
                                // recorded.
                                if (_textbook.ContainsContent(number))
                                {
                                    // The content title is the key for the installed-content
                                    // lookup, the textbook JSON, and the content folder name.
                                    var key = _textbook.GetContentTitleByNumber(number);
                                    var installedContent = _textbookService.GetInstalledCurriculumContent(_textbook.Curriculum, key);
                                    var content = _context.TextbookJson.GetContent(key);
                                    // An equal version counts as up to date. installedContent and
                                    // content are used again below to decide whether the content
                                    // folder is copied.
                                    if (installedContent != null && installedContent.InstallVersion >= content.LatestVersion)
                                    {
                                        // インストール済みの場合はパート情報更新してスキップ
                                        _textbookService.UpdateDBContentsPart(_textbook, content, part);
                                        // P0は常にインストールする
                                        if (part != "000") continue;
                                    }

                                    var partFileName = _textbook.BookId + "_" + part + ".zip";
                                    var destFileName = partFileName;
                                    if (isDiff)
                                    {
                                        partFileName = _textbook.BookId + "_" + part + "_diff.zip";
                                    }


                                    if (_context.SdbFile.ContainsEntry(partFileName))
                                    {
                                        var dest = Path.Combine(_tmpdir, _textbook.BookId, destFileName);
                                        // Skips the fetch when the textbook loop has already
                                        // extracted this part; only the textbook loop adds to
                                        // unzippedPartList.
                                        if (!unzippedPartList.Contains(part))
                                        {
                                            // 教材パート(P0-P8)がまだダウンロードされていない場合はダウンロード
                                            State = ProgressState.Fetching;
                                            if (!await _installService.FetchFileAsync(_context.SdbFile, partFileName, dest)) throw new InstallAbortException();
                                            if (!await UnzipFileAsync(dest)) throw new InstallAbortException();

                                            dest = Path.Combine(_tmpdir, _textbook.BookId, Path.GetFileNameWithoutExtension(destFileName));
                                            var path = Path.Combine(dest, DeleteJsonFileName);
                                            if (File.Exists(path)) DeleteFile.JsonList.Add(Utils.LoadJsonFile(path)); // 削除リストに追加
                                        }

                                        // ダウンロードされてたら展開を、初回インストール時は教科書データも
                                        var destDir = "";
                                        // On a first install, part 000 also supplies the textbook
                                        // folder when the textbook loop did not install it.
                                        if (part == "000" && !_textbookService.IsTextbookInstalled(_textbook.BookId))
                                        {
                                            destDir = Path.Combine(_tmpdir, _textbook.BookId, Path.GetFileNameWithoutExtension(destFileName), "textbook");
                                            if (Directory.Exists(destDir))
                                            {
                                                if (!await InstallFilesAsync(destDir, TextbookPath)) throw new InstallAbortException();
                                            }
                                        }

                                        // インストール済みでない、またはバージョンが上がった場合のみインストール。
                                        if (installedContent == null || installedContent.InstallVersion < content.LatestVersion)
                                        {
                                            // For example, curriculum C and key K copy
                                            // tmp/BookId/BookId_000/contents/C/K to
                                            // ContentsPath/C/K.
                                            destDir = Path.Combine(_tmpdir, _textbook.BookId, Path.GetFileNameWithoutExtension(destFileName), "contents", _textbook.Curriculum, key);
                                            if (Directory.Exists(destDir))
                                            {
                                                var toPath = Path.Combine(ContentsPath, _textbook.Curriculum, key);
                                                if (!await InstallFilesAsync(destDir, toPath)) throw new InstallAbortException();
                                            }
                                        }
                                    }
                                    // データベース更新用にインストールが完了した教材パートリストに追加
                                    updatedContentsPartList.Add(new KeyValuePair<string, CurriculumContent>(part, content));
                                }
                            }
                            // Counted once per content part, after all its content numbers are
                            // done.
                            partCount++;
                            DisplayInstallPartProgress(partCount, totalCount);
                        }
                    }
                }

                // データベースの書き込み、 更新
                foreach (var updatedPart in updatedTextbookPartList)
                {
                    // Textbook part rows are only written after every part's files were copied; an
                    // earlier abort jumps to the catch and skips all of them.
                    _textbookService.UpdateDBTextbookPart(_textbook, updatedPart);
                }
                // データベースの書込が完了したら
                if (_textbookService.IsTextbookInstalled(_textbook.BookId))
                {
                    // Versions and info are only updated when TextbookService reports the textbook
                    // as installed after the part rows were written.
                    _textbookService.UpdateDBTextbookInstallVersion(_textbook, _context.Products);
                    _textbookService.UpdateDBTextbookLatestVersion(_textbook);
                    _textbookService.UpdateDBTextbookInfo(_textbook);
                }

                foreach (var updatedPart in updatedContentsPartList)
                {
                    // Content part rows written during the loop above are written again here with
                    // the content that was just installed.
                    _textbookService.UpdateDBContentsPart(_textbook, updatedPart.Value, updatedPart.Key);
                }
                // データベースの書込が完了したら
                if (_textbookService.IsContentsBookInstalled(_textbook.BookId))
                {
                    _textbookService.UpdateDBContentsBookInstallVersion(_textbook, _context.Products);
                    _textbookService.UpdateDBCurriculumContentsLatestVersion(_context.TextbookJson, _textbook);
                    _textbookService.UpdateDBContentsBookInfo(_textbook);
                }
            }
            catch (Exception ex)
            {
                InstallRet = InstallResult.Error;
                if (!(ex is InstallAbortException)) Utils.ShowErrorMessage(ex.Message, "エラー");
            }
            // Runs after success and after any failure, so the temp folder is always removed and
            // the dialog closes.
            ProgressFinished();
        }

        /// <summary>
        /// Detaches the handlers that Load attached to this form's service instances.
        /// </summary>
        private void BookInstallForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            _installService.FetchFileCompleted -= FetchFileCompleted;
            _directoryService.CopyProgressChanged -= ApplyingProgressChanged;
        }

        /// <summary>
        /// Fetching closes the form and then cancels the fetch. Extracting and Applying only cancel
        /// the token, and the running step then reports the cancellation itself. Cancelled does
        /// nothing, so repeated clicks are ignored.
        /// </summary>
        private void QuitButton_Click(object sender, EventArgs e)
        {
            switch (State)
            {
                case ProgressState.Fetching:
                    ProgressFinished();
                    _installService.CancelAsync();
                    break;
                case ProgressState.Extracting:
                case ProgressState.Applying:
                    _cancelSource.Cancel();
                    State = ProgressState.Cancelled;
                    break;
                case ProgressState.Stopped:
                case ProgressState.Completed:
                    ProgressFinished();
                    break;
            }
        }

        /// <summary>
        /// The service may raise this off the UI thread, so the dialogs and Close are marshalled. A
        /// successful fetch does nothing here.
        /// </summary>
        private void FetchFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.InvokeIfRequired(() =>
            {
                if (e.Cancelled)
                {
                    InstallRet = InstallResult.Cancel;
                    Utils.ShowWarningMessage("キャンセルしました", "キャンセル");
                    ProgressFinished();
                }
                else if (e.Error != null)
                {
                    InstallRet = InstallResult.Error;
                    if (Utils.IsDiskFullError(e.Error))
                    {
                        // Asks for twice the archive's uncompressed size, shown with one decimal;
                        // for example 1.3 GB becomes "2.6".
                        var size = (_context.SdbFile.GetUncompressedFileSizeInGigaByte() * 2).ToString("F1");
                        Utils.ShowWarningMessage("端末の空き容量が不足しているため教材のインストールが完了しませんでした。" + Environment.NewLine + "不要なファイルやアプリケーションを削除して" + size + "GB以上の空き容量を確保したのち、再度教材のインストールを行ってください。", "警告");
                    }
                    else
                    {
                        Utils.ShowErrorMessage(e.Error.Message, "エラー");
                    }
                    ProgressFinished();
                }
            });
        }

        /// <summary>
        /// A new token source for each zip means a cancel requested during an earlier part never
        /// affects a later one.
        /// </summary>
        private async Task<bool> UnzipFileAsync(string path)
        {
            _cancelSource = new CancellationTokenSource();
            State = ProgressState.Extracting;
            ZipFile zip;
            try
            {
                // An open failure escapes this method, because it is outside the try below, and
                // reaches Load's catch, which shows its message.
                zip = new ZipFile(path);
            }
            catch
            {
                throw new Exception("教材ファイルではありません。");
            }
            try
            {
                if (zip.Count == 0) throw new Exception("教材ファイルではありません。");
                // For example, tmp/B/B_001.zip extracts to tmp/B/B_001.
                var outPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                // The password is only set when the zip's extension equals TextbookFileExtension.
                if (Path.GetExtension(path) == TextbookFileExtension) zip.Password = SdbPassword;
                // Every entry is checked before anything is written, so a name with .. segments or
                // a rooted path rejects the whole zip.
                foreach (ZipEntry entry in zip)
                {
                    if (!IsWithinDirectory(outPath, Path.Combine(outPath, entry.Name))) throw new Exception("教材ファイルではありません。");
                }

                // With ConfigureAwait(false) the rest may run off the UI thread, which is why the
                // catch marshals its dialogs.
                await zip.ExtractAllAsync(outPath, TaskScheduler.Current).ConfigureAwait(false);
                // The token is only checked after extraction finishes, so a cancel during
                // Extracting takes effect once ExtractAllAsync returns.
                _cancelSource.Token.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                // Set first as the default, then changed to Cancel if the failure was a
                // cancellation.
                InstallRet = InstallResult.Error;
                this.InvokeIfRequired(() =>
                {
                    if (ex is OperationCanceledException)
                    {
                        InstallRet = InstallResult.Cancel;
                        Utils.ShowWarningMessage("キャンセルしました", "キャンセル");
                    }
                    else if (ex is ZipException)
                    {
                        // Any ZipException is reported as a wrong password.
                        Utils.ShowErrorMessage("パスワードが異なります", "エラー");
                    }
                    else if (Utils.IsDiskFullError(ex))
                    {
                        var size = (_context.SdbFile.GetUncompressedFileSizeInGigaByte() * 2).ToString("F1");
                        Utils.ShowWarningMessage("端末の空き容量が不足しているため教材のインストールが完了しませんでした。" + Environment.NewLine + "不要なファイルやアプリケーションを削除して" + size + "GB以上の空き容量を確保したのち、再度教材のインストールを行ってください。", "警告");
                    }
                    else
                    {
                        Utils.ShowErrorMessage(ex.Message, "エラー");
                    }
                    ProgressFinished();
                });
                return false;
            }
            finally
            {
                if (zip != null)
                {
                    // Closes the archive on both success and failure; only after a successful
                    // extraction is the zip file then deleted.
                    zip.Close();
                }
            }
            Utils.SafeDeleteFile(path);
            return true;
        }

        private async Task<bool> InstallFilesAsync(string source, string dest)
        {
            // This relies on _cancelSource from the latest UnzipFileAsync, so calling it before
            // any unzip would fail on a null field.
            State = ProgressState.Applying;
            try
            {
                // Every "_diff" in the target path is removed, so diff content installs into the
                // same folder as a full install. The source is deleted after the copy to free temp
                // space.
                await _directoryService.CopyDirectoryAsync(source, dest.Replace("_diff", ""), _cancelSource.Token).ConfigureAwait(false);
                Utils.SafeDeleteDirectory(source, true);
            }
            catch (Exception ex)
            {
                InstallRet = InstallResult.Error;
                this.InvokeIfRequired(() =>
                {
                    if (ex is OperationCanceledException)
                    {
                        InstallRet = InstallResult.Cancel;
                        Utils.ShowWarningMessage("キャンセルしました", "キャンセル");
                    }
                    else if (Utils.IsDiskFullError(ex))
                    {
                        var size = (_context.SdbFile.GetUncompressedFileSizeInGigaByte() * 2).ToString("F1");
                        Utils.ShowWarningMessage("端末の空き容量が不足しているため教材のインストールが完了しませんでした。" + Environment.NewLine + "不要なファイルやアプリケーションを削除して" + size + "GB以上の空き容量を確保したのち、再度教材のインストールを行ってください。", "警告");
                    }
                    else
                    {
                        Utils.ShowErrorMessage(ex.Message, "エラー");
                    }
                    ProgressFinished();
                });
                return false;
            }
            return true;
        }


        private void ApplyingProgressChanged(object sender, CopyProgressChangedEventArgs e)
        {
            // Once Cancel has been requested, this raises OperationCanceledException from the
            // copy's progress callback.
            _cancelSource.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// May be called from worker threads; the directory is deleted on the calling thread, and
        /// Close runs on the UI thread.
        /// </summary>
        private void ProgressFinished()
        {
            Utils.SafeDeleteDirectory(_tmpdir, true);
            this.InvokeIfRequired(() =>
            {
                Close();
            });
        }

        // 教材インストールの開始
        private void DisplayInstallPartStart()
        {
            this.InvokeIfRequired(() =>
            {
                this.Text = ProgressLabel.Text = "教材インストール中";
                // For a nonzero install type the bar starts at 60, so this install fills only the
                // 60–100 band.
                if (_installType != 0)
                {
                    ProgressBarExtensions.SetValue(ProgressBar, 60);
                }
                else
                {
                    ProgressBarExtensions.SetValue(ProgressBar, 0);
                }
            });
        }

        // 教材インストールが何％進んだか
        private void DisplayInstallPartProgress(int partCount, int totalCount)
        {
            this.InvokeIfRequired(() =>
            {
                int progressPercentage;
                // This is only called from inside the part loops, so totalCount is at least 1.
                // Integer division comes first: 1 of 3 parts gives 33, then 60 + 0.4 × 33 = 73.2,
                // which becomes 73; for install type zero the result is 33.
                if (_installType != 0)
                {
                    // 教材のインストールが60% - 100%の時の％表示
                    progressPercentage = (int)(60 + 0.4 * (partCount * 100 / totalCount));
                }
                else
                {
                    // 教材のインストールが0% - 100%の時の％表示
                    progressPercentage = partCount * 100 / totalCount;
                }

                this.Text = ProgressLabel.Text = "教材インストール中";
                ProgressBarExtensions.SetValue(ProgressBar, progressPercentage);
            });
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            // The trailing separator stops a sibling such as C:\tmp\ab from matching C:\tmp\a. An
            // empty base means the current directory, and the comparison ignores case.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void BookInstallForm_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            AdjustFormSize();
        }

        /// <summary>
        /// Recomputes the size from the scaled controls: width is the bar width plus twice its left
        /// margin, height is the button's bottom plus the same margin. At 96 DPI this gives 402 +
        /// 30 = 432 by 137 + 30 + 15 = 182.
        /// </summary>
        private void AdjustFormSize()
        {
            int x = ProgressBar.Location.X;
            ClientSize = new Size(ProgressBar.Width + x * 2, QuitButton.Location.Y + QuitButton.Height + x);
        }


        // 教科書専！共通エクササイズファイル取得
        private void GetWebExerciseCommon()
        {
            // テキストブックのlearningjsonのle_ques_config.json
            var path = Path.Combine(new string[] { TextbookPath, _textbook.Curriculum, _textbook.BookId, "000", "learningjson", "le_ques_config.json" });
            // Becomes true when no local file exists or the web copy has a higher version; only
            // then is the file written.
            var newVersion = false;
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                var json = JObject.Parse(text);

                if (json != null && json["exerciseId"] != null)
                {
                    var exerciseId = json["exerciseId"];
                    // A null response or non-object data leaves the local file as it is.
                    var result = ApiClientService.Instance.GetExerciseCommonFile((string)exerciseId);
                    if (result == null) return;

                    var resultData = result.Data as JObject;
                    if (resultData == null) return;

                    var folder = new string[] { ExercisePath, (string)exerciseId, ExerciseCommonJsonFileName };
                    var localFilePath = Path.Combine(folder);
                    // exerciseId comes from a JSON file and forms part of the path, so the result
                    // must stay under ExercisePath.
                    if (!IsWithinDirectory(folder[0], localFilePath)) return;
                    if (!File.Exists(localFilePath))
                    {
                        Directory.CreateDirectory(Path.Combine(folder[0], folder[1]));
                        newVersion = true;
                    }
                    else
                    {
                        // webから落としてきたファイルのverが高い場合はファイル書き換え
                        var localFileText = File.ReadAllText(localFilePath);
                        var localFileJson = JObject.Parse(localFileText);

                        // A missing "ver" counts as 0. For example, web 3 over local 2 rewrites
                        // the file, while equal versions keep the local copy.
                        var webVersion = resultData["ver"]?.Value<long>() ?? 0;
                        var localFileVersion = localFileJson["ver"]?.Value<long>() ?? 0;
                        if (webVersion > localFileVersion)
                        {
                            newVersion = true;
                        }
                    }
                    if (newVersion) File.WriteAllText(localFilePath, resultData.ToString());
                }
            }
        }
    }
}
