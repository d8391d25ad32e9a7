/*
 * Keeps the local shelf records of installed textbooks and contents books in step with the server
 * and with archives on disk. It renews license expiry values, installs books from the web or from
 * a local sdb zip, checks for and downloads updates, and deletes books or parts. The records sit
 * in a textbooks JSON file and in one contents JSON file per curriculum. Most methods reload these
 * files, edit the loaded objects and save them back, so no record state lives on the instance.
 * Long steps run inside ProgressForm dialogs, and the error each dialog stores is rethrown or
 * reported after it closes.
 */
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerCommon.Enum;
using MagicViewerCommon.Exceptions;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MagicViewerCommon.Services
{
    /// <summary>
    /// 教材関連のサービスクラス
    /// </summary>
    public class TextbookService
    {
        /// <summary>
        /// Delegate type whose signature matches AddChaptersByTextbookJson: it takes the part
        /// selection form and the book data to add to it.
        /// </summary>
        private delegate void DelegateProcess(SelectTextbookPartForm form, TextbookJson textbookJson);

        /// <summary>
        /// When true, InstallLocalTextbook runs the part selection form invisibly, with zero
        /// opacity and SilentExecute, instead of showing it modally. The caller sets it before the
        /// call.
        /// </summary>
        public bool isHiddenInstall = false;
        /// <summary>
        /// When true, InstallLocalTextbook treats a Cancel result from the part selection form as
        /// cancelling the whole local install, rather than moving on to the next book.
        /// </summary>
        public bool isDoubleClickInstall = false;
        /// <summary>
        /// 教材一覧データ取得
        /// </summary>
        /// <returns></returns>
        public JObject GetBookChapters(User user)
        {
            // No progress form is passed, so the call runs without progress reporting. The result
            // is returned only when its Data is a JSON object; otherwise the caller gets null.
            ApiResult apiRet = ApiClientService.Instance.GetBookChapters(user, null);
            if (apiRet.Data is JObject)
            {
                return apiRet.Data as JObject;
            }
            return null;
        }
        
        /// <summary>
        /// 商品IDに対応した教材のライセンス情報を更新する
        /// </summary>
        public bool UpdateExpWithSerialNumber()
        {
            // Becomes true once any serial number pass has saved. It stays true even if a later
            // pass is cancelled or hits the not-found warning.
            var ret = false;
            var userService = new UserService();
            // The user info is loaded once and shared by every loop pass, so privileges added in
            // earlier passes stay in memory for later ones.
            var userInfoJson = userService.LoadUserInfoJson();
            //続けて更新する用にループ
            do
            {
                // Each pass asks for one serial number. The loop ends on Cancel in the entry
                // dialog, on the not-found warning, or on Close in the completion dialog. The
                // completion dialog's continue button starts another pass.
                string lastMsg;
                using (var form = new SerialNumberUpdateForm())
                {
                    form.ShowDialog();
                    if (form.DialogResult == DialogResult.Cancel)
                    {
                        // This break leaves the do loop, not only the using block, so the method
                        // returns the current ret.
                        break;
                    }

                    // The shelf file is reloaded on each pass. Before matching, the empty expiry
                    // values of the special math books are filled from the user's product records,
                    // which also writes the file once.
                    var dbTextbookJson = LoadDBTextbooksJson();
                    UpdateSpecificMathTextbookExpireAt(dbTextbookJson);
                    // Only products already present on some installed record are accepted. A
                    // missing product ID shows the warning and ends the whole loop without saving
                    // anything from this pass.
                    if (String.IsNullOrEmpty(form.ProductId) || !dbTextbookJson.IsProductInstalled(form.ProductId))
                    {
                        Utils.ShowWarningMessage("入力されたシリアルナンバーの商品が見つからないか、" + Environment.NewLine +
                            "対象の教材がダウンロードでインストールされています。" + Environment.NewLine +
                            "ダウンロードでインストールした教材についてはご利用の数研アカウントのマイページにて" + Environment.NewLine +
                            "シリアルナンバーをご登録の上、エスビューアで「オンライン更新」を実行してください。", "警告");
                        break;
                    }

                    // When the entered date decodes to null, every matching record gets an empty
                    // expiry. The update check methods never test an empty expiry against the
                    // current date.
                    var newExp = Utils.DecodeExpireDatetime(form.EncodedExpireDate);

                    foreach (DBTextbook dbTextbook in dbTextbookJson.DBTextbooks)
                    {
                        // A record matches when any of its product IDs equals the entered one, so
                        // a record bound to several products is updated by any of them.
                        if (dbTextbook.ProductIds.Any(productId => productId == form.ProductId))
                        {
                            if (newExp != null)
                            {
                                //万が一空の有効期限のデータが入っていた場合は何もしない
                                if (dbTextbook.Exp == "")
                                {
                                    continue;
                                }
                                var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                                // The stored expiry is replaced only when it decodes and is
                                // strictly earlier than the new one. An undecodable, later or
                                // equal stored value keeps the record as it is. The continue also
                                // skips the timestamp and privilege steps for that record.
                                if ((exp != null && exp < newExp) == false)
                                {
                                    //注）未来なので更新しない
                                    continue;
                                }
                                dbTextbook.Exp = form.EncodedExpireDate;
                            }
                            else
                            {
                                dbTextbook.Exp = "";
                            } 
                            dbTextbook.UpdatedAt = Utils.GetCurrentTimestamp();
                            // The privilege is added once per matching record. A product linked to
                            // both a textbook and a contents book is therefore passed to
                            // AddInstallPriviledge twice in one pass.
                            userInfoJson.AddInstallPriviledge(form.ProductId, form.EncodedExpireDate, form.GroupNo, form.Nendo);
                        }
                    }

                    // Applies the same rules as the textbook loop to the contents book records.
                    foreach (DBContentsBook dbContentsBook in dbTextbookJson.DBContentsBooks)
                    {
                        if (dbContentsBook.ProductIds.Any(productId => productId == form.ProductId))
                        {
                            if (newExp != null)
                            {
                                //万が一空の有効期限のデータが入っていた場合は何もしない
                                if (dbContentsBook.Exp == "")
                                {
                                    continue;
                                }
                                var exp = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                                if ((exp != null && exp < newExp) == false)
                                {
                                    //注）未来なので更新しない
                                    continue;
                                }
                                dbContentsBook.Exp = form.EncodedExpireDate;
                            }
                            else
                            {
                                dbContentsBook.Exp = "";
                            } 
                            dbContentsBook.UpdatedAt = Utils.GetCurrentTimestamp();
                            userInfoJson.AddInstallPriviledge(form.ProductId, form.EncodedExpireDate, form.GroupNo, form.Nendo);
                        }
                    }

                    // All record edits of this pass reach disk in this single save.
                    dbTextbookJson.SaveToFile();
                }

                lastMsg = "ライセンス情報を更新しました。";
                ret = true;

                // Confirm dialog. Its OK button, relabelled to continue, starts another pass. Its
                // Cancel button, labelled close, ends the loop with ret already true.
                using (var form = new MessageForm(MessageForm.DialogType.Confirm, "更新完了", lastMsg, MessageForm.IconType.Question, "閉じる", "はい"))
                {
                    form.OkButtonLabel = "続けて更新";
                    if (form.ShowDialog() == DialogResult.Cancel)
                    {
                        break;
                    }
                }
            } while (true);
            return ret;
        }


        /// <summary>
        /// ライセンス情報を更新する
        /// </summary>
        public bool UpdateExpAll(User user)
        {
            // Set from the background task and read after the modal dialog returns. The dialog
            // call returns only once the form has closed, and the catch below forces that on
            // failure.
            Boolean hasError = false;
            var api = ApiClientService.Instance;
            using (ProgressForm progressForm = new ProgressForm("ライセンス更新処理"))
            {
                // The work runs on a thread pool task while ShowDialog below blocks the UI thread.
                // The task reaches the form only through Report, IsCancelled and InvokeIfRequired.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var progressInfo = new ProgressInfo();
                        progressInfo.Details = "ライセンス更新中...";
                        progressInfo.Value = 0;
                        progressForm.Report(progressInfo);

                        // Order matters. The special math records are filled first, so the chapter
                        // based refresh compares against filled values. Both steps save the shelf
                        // file.
                        var dbTextbookJson = LoadDBTextbooksJson();
                        JObject chapters = api.GetBookChapters(user, progressForm).Data as JObject;
                        UpdateSpecificMathTextbookExpireAt(dbTextbookJson);

                        UpdateDBTextbooksExpireAtByChapters(dbTextbookJson, chapters);

                        // Cancellation is only checked after the server data has been applied and
                        // saved. A cancel first noticed here still leaves the refreshed expiry
                        // values written.
                        if (progressForm.IsCancelled)
                        {
                            throw new OperationCanceledException("キャンセルしました。");
                        }
                        progressInfo.State = ProgressInfo.ProgressState.Completed;
                        progressInfo.Value = 100;
                        progressForm.Report(progressInfo);
                    }
                    catch (Exception e)
                    {
                        // Any failure, cancellation included, makes the method return false.
                        // TaskCanceledException derives from OperationCanceledException, and both
                        // cancel kinds get the warning text.
                        hasError = true;
                        if (e is TaskCanceledException || e is OperationCanceledException)
                        {
                            Utils.ShowWarningMessage(progressForm, "ライセンス情報の更新をキャンセルしました。", "警告");
                        }
                        else
                        {
                            Utils.ShowErrorMessage(progressForm, "ライセンス情報の更新に失敗しました。", "エラー");
                        }
                        // The task thread does not close the form directly. The close is
                        // marshalled to the UI thread, which ends the ShowDialog call below.
                        progressForm.InvokeIfRequired(() =>
                        {
                            progressForm.Close();
                        });
                    }
                });
                progressForm.AutoClose = true;
                progressForm.ShowDialog();
            }
            // Returns true only when the task finished without throwing.
            return !hasError;
        }

        /// <summary>
        /// 数Ⅰ(B)教科書の商品IDを取得する
        /// </summary>
        private string[] GetSpecificMathTextbookProductIds()
        {
            // Returns three product IDs. Their positions 0, 1 and 2 line up with the three book
            // IDs in each list used below. Which set is returned depends on Config.IsProduction.
            if (!Config.IsProduction)
            {
                return new string[] { "1001", "1002", "1003" };
            }
            return new string[] { "152", "153", "154" };
        }

        /// <summary>
        /// 数Ⅰ(B)教科書の商品IDを取得する
        /// </summary>
        private string GetSpecificProductIdByMathTextbookId(string bookId)
        {
            // Looks the book ID up first among the plain IDs, then among the B IDs, and returns
            // the product ID at the same index; both lists share the same product IDs. For
            // example, the second entry of either list yields productIds[1]. The shown callers
            // pass only book IDs that one of the two IsSpecific checks accepted, so the second
            // lookup finds the ID.
            string[] productIds = GetSpecificMathTextbookProductIds();
            List<string> mathBookIds = new string[] { "S21MJK1_tc", "S21MJK2_tc", "S21MJK3_tc" }.ToList();
            int index = mathBookIds.IndexOf(bookId);
            if (index >= 0)
            {
                return productIds[index];
            }
            List<string> mathBBookIds = new string[] { "S21MJK1B_tc", "S21MJK2B_tc", "S21MJK3B_tc" }.ToList();
            index = mathBBookIds.IndexOf(bookId);
            return productIds[index];
        }

        /// <summary>
        /// 数Ⅰ、数Ⅱ、数Ⅲ教科書のbookIDと商品IDを確認する(教科書)数１、（教科書）数２、（教科書）数３
        /// </summary>
        private bool IsSpecificMathTextbookInstalled(DBTextbook dbTextbook)
        {
            string[] productIds = GetSpecificMathTextbookProductIds();
            // A record counts only when it has exactly one product ID and that ID is the one
            // paired with its book ID by position. A record with several products, or with the
            // right book but another product, returns false.
            if (dbTextbook.ProductIds.Count == 1)
            {
                var productId = dbTextbook.ProductIds.First();
                if (dbTextbook.BookId == "S21MJK1_tc" && productId == productIds[0])    // 数Ⅰ教科書
                {
                    return true;
                }
                else if (dbTextbook.BookId == "S21MJK2_tc" && productId == productIds[1])    // 数Ⅱ教科書
                {
                    return true;
                }
                else if (dbTextbook.BookId == "S21MJK3_tc" && productId == productIds[2])    // 数Ⅲ教科書
                {
                    return true;
                }
                else if (dbTextbook.BookId == "S21MJK1B_tc" && productId == productIds[0])    // 数Ⅰ(B)教科書
                {
                    return true;
                }
                else if (dbTextbook.BookId == "S21MJK2B_tc" && productId == productIds[1])    // 数Ⅱ(B)教科書
                {
                    return true;
                }
                else if (dbTextbook.BookId == "S21MJK3B_tc" && productId == productIds[2])    // 数Ⅲ(B)教科書
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the same check as IsSpecificMathTextbookInstalled to a contents book record:
        /// exactly one product ID, paired by position with one of the six book IDs.
        /// </summary>
        private bool IsSpecificMathContentsBookInstalled(DBContentsBook dbContentsBook)
        {
            string[] productIds = GetSpecificMathTextbookProductIds();
            if (dbContentsBook.ProductIds.Count == 1)
            {
                var productId = dbContentsBook.ProductIds.First();
                if (dbContentsBook.BookId == "S21MJK1_tc" && productId == productIds[0])    // 数Ⅰ教科書
                {
                    return true;
                }
                else if (dbContentsBook.BookId == "S21MJK2_tc" && productId == productIds[1])    // 数Ⅱ教科書
                {
                    return true;
                }
                else if (dbContentsBook.BookId == "S21MJK3_tc" && productId == productIds[2])    // 数Ⅲ教科書
                {
                    return true;
                }
                else if (dbContentsBook.BookId == "S21MJK1B_tc" && productId == productIds[0])    // 数Ⅰ(B)教科書
                {
                    return true;
                }
                else if (dbContentsBook.BookId == "S21MJK2B_tc" && productId == productIds[1])    // 数Ⅱ(B)教科書
                {
                    return true;
                }
                else if (dbContentsBook.BookId == "S21MJK3B_tc" && productId == productIds[2])    // 数Ⅲ(B)教科書
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 特定の数学教科書の空の有効期限を、購入済み商品の有効期限で補完する
        /// </summary>
        public void UpdateSpecificMathTextbookExpireAt(DBTextbooksJson dbTextbooksJson)
        {
            // Fills an empty Exp on each special math record with the Exp of the user's installed
            // product for the paired ID. Records that already carry a value, and products missing
            // from user info, are left alone. The caller's loaded object carries the same edits.
            var userService = new UserService();
            var userInfoJson = userService.LoadUserInfoJson();

            foreach (DBTextbook dbTextbook in dbTextbooksJson.DBTextbooks)
            {
                if (IsSpecificMathTextbookInstalled(dbTextbook))
                {
                    var productId = GetSpecificProductIdByMathTextbookId(dbTextbook.BookId);
                    DBProduct dbProduct = userInfoJson.GetDBProduct(productId);
                    if (dbProduct != null && dbTextbook != null)
                    {
                        //空だったら上書き
                        if (dbTextbook.Exp == "")
                        {
                            dbTextbook.Exp = dbProduct.Exp;
                        }
                    }
                }
            }

            foreach (DBContentsBook dbContentsBook in dbTextbooksJson.DBContentsBooks)
            {
                if (IsSpecificMathContentsBookInstalled(dbContentsBook))
                {
                    var productId = GetSpecificProductIdByMathTextbookId(dbContentsBook.BookId);
                    DBProduct dbProduct = userInfoJson.GetDBProduct(productId);
                    if (dbProduct != null && dbContentsBook != null)
                    {
                        //空だったら上書き
                        if (dbContentsBook.Exp == "")
                        {
                            dbContentsBook.Exp = dbProduct.Exp;
                        }
                    }
                }
            }
            // Saved even when nothing changed. Any later save by the caller on the same object
            // also writes these filled values.
            dbTextbooksJson.SaveToFile();
        }

        /// <summary>
        /// Walks the server's books object, whose entries are properties keyed by book ID (the
        /// value is reached through First). It refreshes the expiry on the installed textbook and
        /// contents book records of each ID. Books the user has not installed are ignored.
        /// </summary>
        private void UpdateDBTextbooksExpireAtByChapters(DBTextbooksJson dbTextbooksJson, JToken chapters)
        {
            foreach (var chapter in chapters["books"])
            {
                var bookId = chapter.First.Value<string>("book_id");

                var dbTextbook = dbTextbooksJson.GetInstalledDBTextbook(bookId);
                var dbContentsBook = dbTextbooksJson.GetInstalledDBContentsBook(bookId);

                // If any product's expire_at is an empty string, the local expiry is cleared.
                // Otherwise, with products whose dates parse to A and B and A is earlier, B is
                // chosen. An entry that fails to parse counts as DateTime.MinValue, so it never
                // wins over a parseable one.
                var products = chapter.First["products"];
                //有効期限が空文字の商品があるか判定
                var isExpEmpty = products.Any(product => product.Value<string>("expire_at") == "");
                //有効期限空文字がない場合は降順でソートをかけて、先頭のデータを有効期限とする
                var expireDate = DateTime.MinValue;
                // With no products, or none parseable, expireDate stays MinValue and the branches
                // below leave the records untouched.
                if (isExpEmpty == false)
                {
                    expireDate = products.Select(product =>
                      {
                          DateTime date;
                          return (DateTime.TryParse(product.Value<string>("expire_at"), out date) ? date : DateTime.MinValue);
                      }).OrderByDescending(value => value).FirstOrDefault();
                }


                if (dbTextbook != null)
                {
                    if (isExpEmpty)
                    {
                        dbTextbook.Exp = "";
                        dbTextbook.UpdatedAt = Utils.GetCurrentTimestamp();
                    }
                    else if (expireDate != DateTime.MinValue && dbTextbook.Exp != "")
                    {
                        // A local empty expiry is not replaced by a dated one here. exp is
                        // nullable, and a failed decode makes the comparison false, so nothing is
                        // written.
                        var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                        //有効期限が新しいなら、値をエンコードして設定
                        if (expireDate > exp)
                        {
                            // The date is formatted as yyyyMMdd and cut into a two-digit year
                            // (characters 2-3), month (4-5) and day (6-7) for
                            // EncodeExpireDatetime. The century digits are dropped.
                            var expDateString = expireDate.ToString("yyyyMMdd");
                            dbTextbook.Exp = Utils.EncodeExpireDatetime(expDateString.Substring(2, 2), expDateString.Substring(4, 2), expDateString.Substring(6, 2));
                            dbTextbook.UpdatedAt = Utils.GetCurrentTimestamp();
                        }
                    }
                }

                // Applies the same rules to the contents book record with this book ID. A set can
                // have both records, and both are updated.
                if (dbContentsBook != null)
                {
                    if (isExpEmpty)
                    {
                        dbContentsBook.Exp = "";
                        dbContentsBook.UpdatedAt = Utils.GetCurrentTimestamp();
                    }
                    else if (expireDate != DateTime.MinValue && dbContentsBook.Exp != "")
                    {
                        var exp = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                        //有効期限が新しいなら、値をエンコードして設定
                        if (expireDate > exp)
                        {
                            var expDateString = expireDate.ToString("yyyyMMdd");
                            dbContentsBook.Exp = Utils.EncodeExpireDatetime(expDateString.Substring(2, 2), expDateString.Substring(4, 2), expDateString.Substring(6, 2));
                            dbContentsBook.UpdatedAt = Utils.GetCurrentTimestamp();
                        }
                    }
                }
            }

            // There is one save after all books, so an exception midway leaves this method's edits
            // unsaved.
            dbTextbooksJson.SaveToFile();
        }

        /// <summary>
        /// Web教材インストール処理
        /// </summary>
        public void InstallWebTextbook(User user)
        {
            // Installs books the user holds but has not fully installed. A first ProgressForm
            // fetches the chapter list, refreshes expiry values and builds the candidate list.
            // SelectTextbookPartForm then calls the lambda below once per chosen book to download
            // and install its parts.
            var viewerVersion = Config.AppViewerVersion;

            var userService = new UserService();
            var userInfoJson = userService.LoadUserInfoJson();
            var api = ApiClientService.Instance;

            // Holds only books that still have something to install. The selection form reads this
            // list through the shared context.
            List<TextbookJson> textbookJsonList = new List<TextbookJson>();

            //プログレスフォームで教材リスト取得
            JObject bookChapters = null;
            // Both are assigned inside the progress action and used after the dialog. If the
            // action throws before reaching them they stay null, and the WasErrorOccurred rethrow
            // below ends the method first.
            InstallContext context = null;

            using (ProgressForm progressForm = new ProgressForm("データ取得処理"))
            {
                // Action is set before ShowDialog. Exceptions thrown from it are kept on the form
                // and read back through WasErrorOccurred and Exception once the dialog ends.
                progressForm.Action = (progressInfo) =>
                {
                    //データの取得
                    try
                    {
                        progressInfo.Title = "教材インストール";
                        progressInfo.Details = "教材情報取得中...";
                        progressInfo.Value = 0;
                        progressForm.Report(progressInfo);

                        var ret = api.GetBookChapters(user, progressForm);
                        bookChapters = ret.Data as JObject;
                        if (progressForm.IsCancelled)
                        {
                            throw new OperationCanceledException("キャンセルしました。");
                        }

                        var dbTextbookJson = LoadDBTextbooksJson();
                        UpdateSpecificMathTextbookExpireAt(dbTextbookJson);

                        // An empty books object throws TextbookJsonFormatException. The catch
                        // rethrows it unchanged, so the caller sees the no-books message.
                        var booksCount = bookChapters["books"].Count();
                        //教材リストがなかったらキャンセル
                        if (booksCount == 0)
                        {
                            throw new TextbookJsonFormatException("ダウンロードできる教材がありません。");
                        }

                        // The expiry refresh runs before the candidate filter, so the filter and
                        // the later installs see current values. The same shelf object is stored
                        // on the context.
                        UpdateDBTextbooksExpireAtByChapters(dbTextbookJson, bookChapters);

                        context = new InstallContext();
                        context.InstallUser = user;
                        context.DBTextbooksJson = dbTextbookJson;

                        //教材リストループ
                        var totalStepValue = (100 - progressInfo.Value) / booksCount;
                        // Each chapter becomes a one-book TextbookJson. The book is kept when
                        // GetInstallTargets reports anything left to install for it. Cancel is
                        // checked between books.
                        foreach (var chapter in bookChapters["books"])
                        {
                            if (progressForm.IsCancelled)
                            {
                                throw new OperationCanceledException("キャンセルしました。");
                            }
                            var textbookJson = LoadTextbookJsonFromChapter(chapter.First);
                            var existsCount = dbTextbookJson.GetInstallTargets(textbookJson).Count();
                            if (existsCount > 0)
                            {
                                textbookJsonList.Add(textbookJson);
                            }
                        }
                        progressInfo.State = ProgressInfo.ProgressState.Completed;
                        progressForm.Report(progressInfo);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are narrowed for the caller. TaskCanceledException gets a
                        // download cancelled message, the listed types pass through unchanged, and
                        // anything else is replaced by a generic fetch failure message.
                        if (ex is TaskCanceledException)
                        {
                            throw new TaskCanceledException("ダウンロードをキャンセルしました。");
                        }
                        else if (ex is OperationCanceledException || ex is TextbookJsonFormatException
                          || ex is ApiException || ex is LoginSessionExpiredException)
                        {
                            throw ex;
                        }
                        throw new Exception("教材情報の取得に失敗しました。");
                    }
                };
                progressForm.AutoClose = true;
                progressForm.ShowDialog();
                // The error stored from the action is rethrown here on the UI thread, ending the
                // install before any selection dialog appears.
                if (progressForm.WasErrorOccurred)
                {
                    throw progressForm.Exception;
                }
            }

            // No candidates at this point means every listed book is already installed, which is
            // reported through AlreadyInstalledException.
            if (textbookJsonList.Count() == 0)
            {
                //インストール済み状態なら、エラーメッセージを表示して終了
                throw new AlreadyInstalledException("すべての教材がインストールされています。");
            }

            // Titles of books skipped for viewer version or compatibility. The lambda collects
            // them, and they are reported together after the selection dialog closes.
            List<string> skippedList = new List<string>();

            context.TextbookJsonList = textbookJsonList;
            // The selection form calls this lambda for each chosen book with the picked parts and
            // returns an InstallResult per book. target.BookId is also the key into the chapter
            // list's books object.
            using (SelectTextbookPartForm form = new SelectTextbookPartForm(context, (SelectTextbookPartForm parentForm, Textbook target, List<string> partList, int textbookCount, int totalCount) =>
            {
                var chapterBooks = bookChapters["books"][target.BookId];
                var bookTitle = chapterBooks.Value<string>("book_title");
                
                //教材情報取得API呼び出し
                var ret = api.GetBookInfo(target.BookId, null);
                // Fresh book info from the server is used for the update check and the install,
                // instead of the chapter based summary.
                var textbookJson = LoadTextbookJson(ret.Data as JObject);

                // If installed parts of this book are out of date, the user must accept updating
                // them too. Declining cancels this book. Accepting appends the outdated parts to
                // partList, which the request below then carries along with the chosen parts.
                if (context.DBTextbooksJson.ShouldUpdate(textbookJson, target))
                {
                    if(Utils.ShowConfirmMessage("同時にインストール済みの単元の更新も行います。" + Environment.NewLine + "ダウンロードを実行しますか？",
                        "確認","いいえ") != DialogResult.Yes)
                    {
                        return InstallResult.Cancel;
                    }
                    //更新が必要な単元をインストール対象に追加する
                    var updateParts = context.DBTextbooksJson.GetPartUpdateList(textbookJson, target);
                    partList.AddRange(updateParts);
                }

                //教材のバージョンがビューアのバージョンより新しい場合は処理しない(対象をスキップ リストに追加する)
                if (viewerVersion.Major < target.LatestVersion.Major || (viewerVersion.Major == target.LatestVersion.Major && viewerVersion.Minor < target.LatestVersion.Minor))
                {
                    // Only major and minor are compared. With viewer version 2.3, a book at 2.4 or
                    // 3.0 is skipped, while a book at 2.3 with any build number is installed.
                    skippedList.Add(bookTitle);
                    return InstallResult.Skip;
                }
                // A false is_compatible flag in the chapter entry also skips the book and records
                // its title.
                if (chapterBooks.Value<bool>("is_compatible") == false)
                {
                    skippedList.Add(bookTitle);
                    return InstallResult.Skip;
                }

                //有効期限が最も長い商品を使用する
                var longestExpProduct = Utils.GetLongestExpireProducts(chapterBooks["products"]).First();

                //リクエストボディ構築
                var productId = longestExpProduct.Value<string>("product_id");

                // Request body: parts is sent empty and whole carries every part to install. With
                // partList ["010","020"] the body is {"parts":[],"whole":["010","020"]}.
                JObject body = new JObject();
                body["parts"] = new JArray();

                body["whole"] = new JArray(partList.ToArray());

                // Starts as Success. Only the inner install form or the error handling after the
                // download dialog changes it.
                var retState = InstallResult.Success;
                using (ProgressForm progressForm = new ProgressForm(""))
                {
                    // Declared outside the action so the downloaded file's folder can be deleted
                    // after the dialog, whatever the outcome.
                    string dlFilePath = string.Empty;
                    progressForm.Action = (progressInfo) =>
                    {
                        try
                        {
                            //更新ファイル取得API呼び出し
                            var task = api.DownloadInstallFile(user, productId, target.BookId, target.BookTitle, body.ToString(),
                              progressForm, textbookCount, totalCount);
                            // Blocks the action until the download finishes. The task's Data is
                            // the path of the downloaded zip that is opened next.
                            task.Wait();
                            dlFilePath = task.Result.Data as string;
                            using (ZipFile sdbFile = new ZipFile(dlFilePath))
                            {
                                // One context is shared by all books in this selection, so each
                                // call overwrites the archive, book ID, products and part lists
                                // left by the previous call.
                                context.SdbFile = sdbFile;
                                context.TextbookJson = textbookJson;
                                context.BookId = target.BookId;
                                context.Products = new List<Product>();

                                // Products come from the chapter list rather than from the API
                                // book info, so the install sees every product the server listed
                                // for this book.
                                foreach (var product in bookChapters["books"][target.BookId]["products"])
                                {
                                    context.Products.Add(Product.FromChapterProductJson(product));
                                }

                                context.ProcessType = InstallContext.ProcessTypeEnum.Install;
                                // Textbook types fill only the textbook part list and contentsbook
                                // only the contents list; set types use the same partList for
                                // both. An unknown type leaves the previous book's settings on the
                                // context.
                                switch (target.Type)
                                {
                                    case "textbook":
                                    case "other":
                                        context.BookType = InstallContext.BookTypeEnum.Textbook;
                                        context.TextbookPartList = partList;
                                        context.ContentPartList = null;
                                        break;
                                    case "contentsbook":
                                        context.BookType = InstallContext.BookTypeEnum.Contents;
                                        context.TextbookPartList = null;
                                        context.ContentPartList = partList;
                                        break;
                                    case "set":
                                    case "otherset":
                                        context.BookType = InstallContext.BookTypeEnum.Set;
                                        context.TextbookPartList = partList;
                                        context.ContentPartList = partList;
                                        break;
                                    default:
                                        break;

                                }

                                //教材と連携するデータがあればインストールする
                                if (target.RenkeiId != null && target.RenkeiId.Length > 0)
                                {
                                    // When the book links to shared data, the archive's linked
                                    // files are applied if they are newer than the local copy.
                                    // GetRenkeiData then checks the server's published version for
                                    // that ID.
                                    var renkeiJson = sdbFile.ExtractRenkeiJson();
                                    if (renkeiJson != null && IsNeedUpdateRenkei(renkeiJson))
                                    {
                                        //連携ファイルが最新ではなかったら、DLからダウンロード
                                        sdbFile.DownloadRenkeiFiles();
                                    }

                                    GetRenkeiData(target.RenkeiId);
                                }

                                // The install form is owned by the progress form and shown through
                                // InvokeIfRequired so it runs on the UI thread. Its InstallRet
                                // becomes this book's result.
                                using (BookInstallForm innerForm = new BookInstallForm(context, textbookCount, totalCount, 1))
                                {
                                    progressForm.InvokeIfRequired(() =>
                                    {
                                        innerForm.ShowDialog(progressForm);
                                        retState = innerForm.InstallRet;
                                    });
                                    progressInfo.State = ProgressInfo.ProgressState.Completed;
                                    progressInfo.Value = 100;
                                    progressForm.Report(progressInfo);
                                }
                                
                            }
                        }
                        catch (Exception e)
                        {
                            // Both cancel kinds become TaskCanceledException. The code after the
                            // dialog maps it to InstallResult.Cancel.
                            if (e is TaskCanceledException || e is OperationCanceledException)
                            {
                                throw new TaskCanceledException("ダウンロードをキャンセルしました。");
                            }
                            throw e;
                        }
                    };

                    progressForm.AutoClose = true;
                    progressForm.ShowDialog();
                    // Removes the downloaded archive's folder after the dialog, whether the
                    // install succeeded, failed or was cancelled.
                    Utils.SafeDeleteDirectoryByFile(dlFilePath, true);
                    if (progressForm.WasErrorOccurred)
                    {
                        // A LoginSessionExpiredException leaves the selection form entirely.
                        // Cancels become Cancel and other errors Error. Every error except
                        // InstallAbortException is shown to the user before the next book.
                        retState = InstallResult.Error;
                        //例外がLoginSessionExpiredExceptionだったら画面に戻る
                        var exception = progressForm.Exception;
                        if (exception is LoginSessionExpiredException)
                        {
                            throw exception;
                        }
                        else if (exception is OperationCanceledException)
                        {
                            retState = InstallResult.Cancel;
                        }
                        if(!(exception is InstallAbortException))
                        {
                            Utils.HandleException(parentForm, exception, "ダウンロードエラーが発生しました。");
                        }
                    }
                }
                return retState;
            }, false))
            {
                // After the selection form closes, its own stored error is rethrown. Skipped
                // titles are listed in one warning below the viewer version text. The success
                // message appears only when nothing was skipped and the form ended with OK.
                form.DisplayNotice = true;
                form.ShowDialog();
                if (form.WasErrorOccurred)
                {
                    throw form.Exception;
                }

                if (skippedList.Count() > 0)
                {
                    string skippedErrorMessage = string.Join(Environment.NewLine, skippedList.Select(skipped => "・" + skipped));
                    Utils.ShowWarningMessage(string.Join(Environment.NewLine, ViewerVersionErrorMsgs) + Environment.NewLine
                        + Environment.NewLine + skippedErrorMessage, "警告");
                }
                else if (form.DialogResult == DialogResult.OK)
                {
                    Utils.ShowInfoMessage("インストールが完了しました。", "確認");
                }
            }
        }

        /// <summary>
        /// 教材情報から単元を画面に追加する
        /// </summary>
        private void AddChaptersByTextbookJson(SelectTextbookPartForm form, TextbookJson textbookJson)
        {
            // Forwards to the form's own method, matching the DelegateProcess signature.
            form.AddChaptersByTextbookJson(textbookJson);
        }
        /// <summary>
        /// 更新チェック
        /// </summary>
        public void UpdateCheck()
        {
            // Refreshes the published-version fields of every installed record from the server
            // without downloading content. It runs in a ProgressForm that cannot be cancelled.
            var api = ApiClientService.Instance;

            var errorBookIdList = new List<string>();

            var textbookJsonUpdateList = new List<TextbookJson>();
            var dbTextbookJson = LoadDBTextbooksJson();

            // Textbooks and contents books are counted separately, so a set with both records
            // counts twice. Zero records throws before the division below.
            var totalCount = dbTextbookJson.DBTextbooks.Count() + dbTextbookJson.DBContentsBooks.Count();

            //0件なら処理しない
            if (totalCount == 0)
            {
                throw new Exception("教材がインストールされていません。");
            }

            //更新バーが進む処理
            var stepValue = 100 / totalCount;

            // The step uses integer division. With 3 records each finished record adds 33,
            // reaching 99, and the final Completed report sets 100. With more than 100 records the
            // step is 0.
            using (ProgressForm progressForm = new ProgressForm("更新チェック処理"))
            {
                progressForm.Action = (progressInfo) =>
                {
                    progressInfo.Message = "更新チェック処理";

                    // For each textbook record: skip an ID that already failed, skip an expired
                    // record, fetch book info once per book ID, and raise the versions when the
                    // server is newer. Skipped records take the continue, so they do not advance
                    // the progress bar.
                    foreach (var dbTextbook in dbTextbookJson.DBTextbooks)
                    {
                        try
                        {
                            //エラーが発生した教材は飛ばす
                            if (errorBookIdList.Contains(dbTextbook.BookId))
                            {
                                continue;
                            }
                            //有効期限切れなら飛ばす
                            if (dbTextbook.Exp.Length > 0)
                            {
                                // Only a non-empty Exp is tested; an empty Exp is never treated as
                                // expired here.
                                var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                                var now = DateTime.Now;
                                if (exp < now)
                                {
                                    continue;
                                }
                            }
                            //update jsonがキャッシュに存在するか判定
                            var textbookJson = textbookJsonUpdateList.FirstOrDefault(json => json.Textbooks.First().BookId == dbTextbook.BookId);
                            // The cache is keyed by the first book's ID in each fetched
                            // TextbookJson. A set whose textbook and contents records share an ID
                            // is therefore fetched once for both loops.
                            if (textbookJson == null)
                            {
                                //教材情報取得API呼び出し
                                var ret = api.GetBookInfo(dbTextbook.BookId, progressForm);
                                textbookJson = LoadTextbookJson(ret.Data as JObject);
                                textbookJsonUpdateList.Add(textbookJson);
                            }
                            var textbook = textbookJson.Textbooks.First();

                            // Only LatestVersion and the per-part published versions change;
                            // InstallVersion is left alone.
                            if (dbTextbook.LatestVersion < textbook.LatestVersion)
                            {
                                //公開済みの内容に更新
                                dbTextbook.LatestVersion = textbook.LatestVersion;

                                //公開済みのパーツを更新
                                //エラーの設定が出るのでToListくっつける
                                foreach (var part in dbTextbook.DividedLatestVer.Keys.ToList())
                                {
                                    // Only parts already in the local published-version map are
                                    // refreshed; new parts in the server's map are not added. The
                                    // keys are copied first because a Dictionary's key view throws
                                    // if the dictionary changes during enumeration.
                                    dbTextbook.UpdateDividedLatestVer(textbook.DividedLatestVer, part);
                                }
                            }
                        }
                        catch (ApiException e)
                        {
                            // API errors are handled per book. The ID is recorded so its contents
                            // record is skipped later, a 503 shows the maintenance prompt, other
                            // codes show an error box, and the loop continues. Other exception
                            // types escape the action and end the check.
                            errorBookIdList.Add(dbTextbook.BookId);
                            var message = Utils.GetApiErrorMessage(e);

                            if (e.Response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                Utils.ShowMaintenanceConfirmMessage(progressForm, message);
                            }
                            else
                            {
                                Utils.ShowErrorMessage(progressForm, message, "エラー");
                            }
                        }

                        progressInfo.Value += stepValue;
                        progressForm.Report(progressInfo);
                    }

                    // Same pattern for contents books. A newer published version also raises each
                    // listed content's LatestVersion in the curriculum's contents file, which is
                    // saved per book.
                    foreach (var dbContentsBook in dbTextbookJson.DBContentsBooks)
                    {
                        try
                        {
                            //エラーが発生した教材は飛ばす
                            if (errorBookIdList.Contains(dbContentsBook.BookId))
                            {
                                continue;
                            }
                            //有効期限切れなら飛ばす
                            if (dbContentsBook.Exp.Length > 0)
                            {
                                var exp = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                                var now = DateTime.Now;
                                if (exp < now)
                                {
                                    continue;
                                }
                            }
                            //update jsonがキャッシュに存在するか判定
                            var textbookJson = textbookJsonUpdateList.FirstOrDefault(json => json.Textbooks.First().BookId == dbContentsBook.BookId);
                            if (textbookJson == null)
                            {
                                //教材情報取得API呼び出し
                                var ret = api.GetBookInfo(dbContentsBook.BookId, progressForm);
                                textbookJson = LoadTextbookJson(ret.Data as JObject);
                                textbookJsonUpdateList.Add(textbookJson);
                            }
                            var textbook = textbookJson.Textbooks.First();

                            if (dbContentsBook.LatestVersion < textbook.LatestVersion)
                            {
                                //公開済みの内容に更新
                                dbContentsBook.LatestVersion = textbook.LatestVersion;

                                // Loaded per book from its curriculum's contents file, so books
                                // sharing a curriculum each reload and save it in turn.
                                var dbContentsJson = LoadDBContentsJson(dbContentsBook.Curriculum);
                                //各コンテンツを取得して、新しかったら、ローカルのコンテンツの公開バージョンを更新する
                                foreach (var contentsEntry in dbContentsBook.ContentsList)
                                {
                                    // ContentsList values are content titles. A content missing on
                                    // either side is left unchanged.
                                    var newContent = textbookJson.GetContent(contentsEntry.Value);
                                    //コンテンツ名からコンテンツ情報を取得する
                                    DBCurriculumContent dbContent = dbContentsJson.GetDBCurriculumContent(contentsEntry.Value);
                                    if (dbContent != null && newContent != null)
                                    {
                                        if (dbContent.LatestVersion < newContent.LatestVersion)
                                        {
                                            //公開済みの内容に更新
                                            dbContent.LatestVersion = newContent.LatestVersion;
                                        }
                                    }
                                }
                                dbContentsJson.SaveToFile();
                            }
                        }
                        catch (ApiException e)
                        {
                            errorBookIdList.Add(dbContentsBook.BookId);
                            var message = Utils.GetApiErrorMessage(e);

                            if (e.Response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                Utils.ShowMaintenanceConfirmMessage(progressForm, message);
                            }
                            else
                            {
                                Utils.ShowErrorMessage(progressForm, message, "エラー");
                            }
                        }

                        progressInfo.Value += stepValue;
                        progressForm.Report(progressInfo);
                    }

                    // The shelf file is saved once after both loops. An exception that escapes the
                    // action leaves the textbooks file untouched, while contents files already
                    // saved stay written.
                    dbTextbookJson.SaveToFile();

                    progressForm.Report(new ProgressInfo()
                    {
                        State = ProgressInfo.ProgressState.Completed,
                        Value = 100
                    });

                    // Shown from inside the action, before the progress dialog closes.
                    Utils.ShowInfoMessage("教材の更新チェックを行いました。" + Environment.NewLine +
                        "表紙に「更新あり」が表示されている教材をクリックして更新を行ってください。", "確認");
                };
                progressForm.AutoClose = true;
                progressForm.Cancellable = false;
                progressForm.ShowDialog();
                // Error mapping after the dialog: a session expiry passes through unchanged, a
                // TaskCanceledException gets a cancel message, and anything else becomes a generic
                // failure.
                if (progressForm.WasErrorOccurred)
                {
                    //例外がLoginSessionExpiredExceptionだったら画面に戻る
                    var exception = progressForm.Exception;
                    if (exception is LoginSessionExpiredException)
                    {
                        throw exception;
                    }
                    else if(exception is TaskCanceledException)
                    {
                        throw new TaskCanceledException("更新チェックをキャンセルしました");
                    }
                    else
                    {
                        throw new Exception("更新チェックに失敗しました。");
                    }
                }

            }
        }

        /// <summary>
        /// 画面表示なしで更新チェックを行う
        /// </summary>
        public void UpdateCheckSilent()
        {
            // Same refresh as UpdateCheck without dialogs or progress. Here any exception, not
            // only ApiException, records the ID and is rethrown as a plain Exception carrying only
            // its message, which stops the whole check.
            var api = ApiClientService.Instance;

            var errorBookIdList = new List<string>();

            var textbookJsonUpdateList = new List<TextbookJson>();
            var dbTextbookJson = LoadDBTextbooksJson();

            //0件なら処理しない
            if ((dbTextbookJson.DBTextbooks.Count() + dbTextbookJson.DBContentsBooks.Count()) == 0)
            {
                throw new Exception("教材がインストールされていません。");
            }

            foreach (var dbTextbook in dbTextbookJson.DBTextbooks)
            {
                try
                {
                    //エラーが発生した教材は飛ばす
                    if (errorBookIdList.Contains(dbTextbook.BookId))
                    {
                        continue;
                    }
                    //有効期限切れなら飛ばす
                    if (dbTextbook.Exp.Length > 0)
                    {
                        var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                        var now = DateTime.Now;
                        if (exp < now)
                        {
                            continue;
                        }
                    }
                    //update jsonがキャッシュに存在するか判定
                    var textbookJson = textbookJsonUpdateList.FirstOrDefault(json => json.Textbooks.First().BookId == dbTextbook.BookId);
                    if (textbookJson == null)
                    {
                        //教材情報取得API呼び出し
                        var ret = api.GetBookInfo(dbTextbook.BookId, null);
                        textbookJson = LoadTextbookJson(ret.Data as JObject);
                        textbookJsonUpdateList.Add(textbookJson);
                    }
                    var textbook = textbookJson.Textbooks.First();

                    if (dbTextbook.LatestVersion < textbook.LatestVersion)
                    {
                        //公開済みの内容に更新
                        dbTextbook.LatestVersion = textbook.LatestVersion;

                        //公開済みのパーツを更新
                        //エラーの設定が出るのでToListくっつける
                        foreach (var part in dbTextbook.DividedLatestVer.Keys.ToList())
                        {
                            dbTextbook.UpdateDividedLatestVer(textbook.DividedLatestVer, part);
                        }
                    }
                }
                catch (Exception e)
                {
                    errorBookIdList.Add(dbTextbook.BookId);
                    // Rethrowing ends the method before the shelf file save, so version changes
                    // made in memory for earlier books are not written.
                    throw new Exception(e.Message);
                }
            }

            foreach (var dbContentsBook in dbTextbookJson.DBContentsBooks)
            {
                try
                {
                    //エラーが発生した教材は飛ばす
                    if (errorBookIdList.Contains(dbContentsBook.BookId))
                    {
                        continue;
                    }
                    //有効期限切れなら飛ばす
                    if (dbContentsBook.Exp.Length > 0)
                    {
                        var exp = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                        var now = DateTime.Now;
                        if (exp < now)
                        {
                            continue;
                        }
                    }
                    //update jsonがキャッシュに存在するか判定
                    var textbookJson = textbookJsonUpdateList.FirstOrDefault(json => json.Textbooks.First().BookId == dbContentsBook.BookId);
                    if (textbookJson == null)
                    {
                        //教材情報取得API呼び出し
                        var ret = api.GetBookInfo(dbContentsBook.BookId, null);
                        textbookJson = LoadTextbookJson(ret.Data as JObject);
                        textbookJsonUpdateList.Add(textbookJson);
                    }
                    var textbook = textbookJson.Textbooks.First();

                    if (dbContentsBook.LatestVersion < textbook.LatestVersion)
                    {
                        //公開済みの内容に更新
                        dbContentsBook.LatestVersion = textbook.LatestVersion;

                        var dbContentsJson = LoadDBContentsJson(dbContentsBook.Curriculum);
                        //各コンテンツを取得して、新しかったら、ローカルのコンテンツの公開バージョンを更新する
                        foreach (var contentsEntry in dbContentsBook.ContentsList)
                        {
                            var newContent = textbookJson.GetContent(contentsEntry.Value);
                            //コンテンツ名からコンテンツ情報を取得する
                            DBCurriculumContent dbContent = dbContentsJson.GetDBCurriculumContent(contentsEntry.Value);
                            if (dbContent != null && newContent != null)
                            {
                                if (dbContent.LatestVersion < newContent.LatestVersion)
                                {
                                    //公開済みの内容に更新
                                    dbContent.LatestVersion = newContent.LatestVersion;
                                }
                            }
                        }
                        dbContentsJson.SaveToFile();
                    }
                }
                catch (Exception e)
                {
                    errorBookIdList.Add(dbContentsBook.BookId);
                    // Contents files already saved for earlier contents books stay written when
                    // this throw stops the loop.
                    throw new Exception(e.Message);
                }

            }
            // Written only when both loops finish without an exception.
            dbTextbookJson.SaveToFile();
        }

        /// <summary>
        /// ローカルのsdbファイルから教材をインストールする
        /// </summary>
        public InstallResult InstallLocalTextbook(User user, string sdbFilePath,int installBookCount=0, int totalInstallCount=0)
        {
            // Installs from a local sdb archive. It checks the product.json beside it and makes
            // sure the user holds the install privilege, asking for a serial number if not. It
            // runs pending updates of installed books from the same archive, then installs each
            // remaining book through the part selection and install forms. Last it copies shared
            // linked and exercise files.
            var viewerVersion = Config.AppViewerVersion;
            var dbTextbookJson = LoadDBTextbooksJson();

            //sdbファイルと同じフォルダにあるproduct.jsonのファイルパス
            string productJsonPath = Path.Combine(Path.GetDirectoryName(sdbFilePath), "product.json");
            // product.json must sit in the archive's folder; without it the archive is never
            // opened.
            if (!File.Exists(productJsonPath))
            {
                throw new Exception("product.jsonが存在しません。");
            }

            var productJson = LoadProductJson(productJsonPath);

            using (ZipFile sdbFile = new ZipFile(sdbFilePath))
            {
                // The password comes from configuration and must be set before any entry is
                // extracted.
                sdbFile.Password = Config.SdbPassword;
                var textbookJsonData = sdbFile.ExtractTextbookJson();
                if (textbookJsonData is null)
                {
                    throw new Exception("textbook.jsonが不正です。");
                }

                var textbookJson = LoadTextbookJson(textbookJsonData);
                // Every book in the archive's textbook.json must be listed in product.json's books
                // array. One unlisted book rejects the whole archive.
                if (textbookJson.Textbooks.All((textbook) =>
                {
                    return productJson.Books.Contains(textbook.BookId);
                }) == false)
                {

                    throw new Exception("product.jsonが不正です。");
                }

                var userService = new UserService();
                var userInfoJson = userService.LoadUserInfoJson();
                // Without the privilege the serial number form is shown. Cancelling it ends the
                // install with Cancel; confirming it adds the privilege before the expiry lookup
                // below.
                if (userInfoJson.HasInstallPriviledge(productJson) == false)
                {
                    //シリアルナンバー入力フォームを開く
                    using (SerialNumberInputForm form = new SerialNumberInputForm(productJson))
                    {
                        if (form.ShowDialog() == DialogResult.Cancel)
                        {
                            return InstallResult.Cancel;
                        }
                        // The privilege is recorded with the serial's encoded expiry, group number
                        // and year value, so the lookup below can read it back.
                        userInfoJson.AddInstallPriviledge(productJson.Product.Id, form.EncodedExpireDate, form.GroupNo, form.Nendo);
                    }
                }
                //ローカルインストールの場合は、installedProductsのexpの値でproduct.jsonのexpを上書きする
                var dbProduct = userInfoJson.GetDBProduct(productJson.Product.Id);
                // The archive's own expiry is replaced by the one recorded for this product in
                // user info, so the records written by the install get the registered value.
                productJson.Product.Exp = dbProduct.Exp;

                // If any book in the archive needs a newer viewer, by the same major/minor rule as
                // web installs, the whole archive is skipped after one warning.
                if (textbookJson.Textbooks.Any((textbook) =>
                {
                    return viewerVersion.Major < textbook.LatestVersion.Major || (viewerVersion.Major == textbook.LatestVersion.Major && viewerVersion.Minor < textbook.LatestVersion.Minor);
                }))
                {
                    Utils.ShowWarningMessage(string.Join(Environment.NewLine, LocalViewerVersionErrorMsgs), "警告");
                    return InstallResult.Skip;
                }
                // needUpdate is true when ShouldUpdate reports any book of the archive. Those
                // updates run first, each after asking the user.
                var needUpdate = textbookJson.Textbooks.Any((textbook) =>
                {
                    return dbTextbookJson.ShouldUpdate(textbookJson, textbook);
                });

                if (needUpdate)
                {
                    foreach (Textbook textbook in textbookJson.Textbooks)
                    {
                        switch (textbook.Type)
                        {
                            case "textbook":
                            case "other":
                                // A Cancel or Error update result stops the install at once. Skip,
                                // for a book that needs nothing, moves on to the next book.
                                InstallResult textbookUpdateResult = UpdateTextbook(sdbFile,
                                  textbookJson, textbook);
                                if (textbookUpdateResult == InstallResult.Cancel || textbookUpdateResult == InstallResult.Error)
                                {
                                    return textbookUpdateResult;
                                }
                                break;
                            case "contentsbook":
                                InstallResult contentUpdateResult = UpdateContent(sdbFile,
                                  textbookJson, textbook);
                                if (contentUpdateResult == InstallResult.Cancel || contentUpdateResult == InstallResult.Error)
                                {
                                    return contentUpdateResult;
                                }
                                break;
                            case "set":
                            case "otherset":
                                InstallResult setUpdateResult = UpdateTextbookContentSet(sdbFile,
                                  textbookJson, textbook);
                                if (setUpdateResult == InstallResult.Cancel || setUpdateResult == InstallResult.Error)
                                {
                                    return setUpdateResult;
                                }
                                break;
                        }
                    }
                }

                // Reloaded because the update methods load, edit and save their own copies of the
                // shelf file, so the copy read at the top no longer matches the file.
                dbTextbookJson = LoadDBTextbooksJson();
                var installTargets = dbTextbookJson.GetInstallTargets(textbookJson);
                // The already-installed warning appears only when nothing was updated and nothing
                // is left to install. Both that case and an update-only archive then return Skip.
                if (needUpdate == false && installTargets.Count() == 0)
                {
                    Utils.ShowWarningMessage(
                      String.Join("、", textbookJson.Textbooks.Select(book => book.BookTitle))
                      + "はすでにインストールされています。", "警告");
                }
                if (installTargets.Count() == 0)
                {
                    return InstallResult.Skip;
                }

                // Set by the selection callback after each book's install. Every book overwrites
                // it, so the final warning reflects the last book handled.
                bool isOlderPartInstalled = false;
                var context = new InstallContext()
                {
                    InstallUser = user,
                    SdbFile = sdbFile,
                    DBTextbooksJson = dbTextbookJson,
                    TextbookJson = textbookJson
                };
                // Only the product from product.json is attached, carrying the expiry taken from
                // user info above.
                context.Products.Add(productJson.Product);
                context.ProcessType = InstallContext.ProcessTypeEnum.Install;

                // Each target gets its own selection form, but all share one context whose BookId
                // is switched per book. The callback ignores its Textbook argument and uses the
                // loop variable.
                foreach (Textbook textbook in installTargets)
                {
                    context.BookId = textbook.BookId;

                    using (SelectTextbookPartForm form = new SelectTextbookPartForm(context, (SelectTextbookPartForm parentForm, Textbook _, List<string> partList, int textbookCount, int totalCount) =>
                    {
                        //単元データ、コンテンツ集データを展開
                        switch (textbook.Type)
                        {
                            case "textbook":
                            case "other":
                                context.BookType = InstallContext.BookTypeEnum.Textbook;
                                context.TextbookPartList = partList;
                                context.ContentPartList = null;
                                break;
                            case "contentsbook":
                                context.BookType = InstallContext.BookTypeEnum.Contents;
                                context.TextbookPartList = null;
                                context.ContentPartList = partList;
                                break;
                            case "set":
                            case "otherset":
                                context.BookType = InstallContext.BookTypeEnum.Set;
                                context.TextbookPartList = partList;
                                context.ContentPartList = partList;
                                break;
                        }
                        //インストール画面
                        using (BookInstallForm innerForm = new BookInstallForm(context, installBookCount, totalInstallCount, 0))
                        {
                            innerForm.ShowDialog();
                            // The shelf is reloaded after the install form so that
                            // IsOlderPartInstalled sees what the install just recorded.
                            dbTextbookJson = LoadDBTextbooksJson();
                            isOlderPartInstalled = dbTextbookJson.IsOlderPartInstalled(textbook, partList);
                            return innerForm.InstallRet;
                        }
                    }, true))
                    {
                        // Hidden mode shows the form fully transparent and runs its silent path
                        // instead of waiting for input. Normal mode shows it modally.
                        if (isHiddenInstall)
                        {
                            form.IsHiddenInstall = true;
                            form.Opacity = 0;
                            form.StartPosition = FormStartPosition.CenterScreen;
                            form.Show();
                            form.SilentExecute();
                            form.Close();
                        }
                        else
                        {
                            form.ShowDialog();
                        }

                        // In double-click mode a Cancel result aborts the remaining books;
                        // otherwise a cancelled book is passed over. An Error from any book aborts
                        // with Error.
                        if (isDoubleClickInstall && form.DialogResult == DialogResult.Cancel)
                        {
                            //単元取得画面の一部取得で戻るボタンを押したらキャンセル選択なっているので、その場合はインストール処理全体をキャンセル扱いにする
                            return InstallResult.Cancel;
                        }
                        if (form.InstallRet == InstallResult.Error)
                        {
                            //エラーだったらインストール処理全体をエラー処理
                            return InstallResult.Error;
                        }
                    }
                }
                // 連携ファイルをコピー
                var renkeiId = textbookJson.Textbooks[0].RenkeiId;
                // Only the first book's link ID decides whether the archive's linked files are
                // checked. Unlike the web path, the server is not asked for its version here.
                if (renkeiId != null && renkeiId.Length > 0)
                {
                    var renkeiJson = sdbFile.ExtractRenkeiJson();
                    if (renkeiJson != null && IsNeedUpdateRenkei(renkeiJson))
                    {
                        //連携ファイルが最新ではなかったら、SDB教材の中からコピー
                        sdbFile.DownloadRenkeiFiles();
                    }
                }

                // The exercise common JSON maps an ID to its data. Only the first entry is used,
                // and its files are copied from the archive when the local copy is missing or
                // older.
                var exerciseCommonJson = sdbFile.ExtractExerciseCommonJson();
                if (exerciseCommonJson != null)
                {
                    var id = exerciseCommonJson.First().Key;
                    var json = exerciseCommonJson.First().Value;
                    if (IsNeedUpdateExercise(id, json))
                    {
                        // SDB教材の中からコピー
                        sdbFile.DownloadExerciseCommonFiles(id);
                    }
                }

                // Reached only after every target finished without an Error or a double-click
                // Cancel.
                if (isOlderPartInstalled)
                {
                    Utils.ShowWarningMessage("追加した教材は最新ではありません。" + Environment.NewLine +
                        "インストール後、ネットワークに接続して教材をアップデートしてください。", "警告");
                }
            }
            // Success is returned even when some books were cancelled outside double-click mode.
            return InstallResult.Success;
        }

        /// <summary>
        /// ローカルの連携用ファイルが存在しないか、古い場合はtrue
        /// </summary>
        private bool IsNeedUpdateRenkei(JToken renkeiJson)
        {
            // Returns true when the base folder has to be created, when the version file is
            // missing, or when it has no ver. Otherwise the result comes from comparing the local
            // ver with the archive's ver.
            var id = renkeiJson["ID"]?.ToString();
            var version = renkeiJson["ver"]?.ToString();

            string renkeiFolder = Config.RenkeiFolderPath;
            if (!Directory.Exists(renkeiFolder))
            {
                Directory.CreateDirectory(renkeiFolder);
                return true;
            }
            string renkeiIdFolder = Path.Combine(renkeiFolder, id);

            if (!Directory.Exists(renkeiFolder)) return true;

            string versionJsonPath = Path.Combine(renkeiIdFolder, Config.RenkeiVersionJsonFileName);
            if (!File.Exists(versionJsonPath)) return true;

            string localVersion = GetRenkeiVersion(versionJsonPath);
            if (localVersion == null) return true;

            return CompareVersion(localVersion, version);
        }
        /// <summary>
        /// JsonからRenkeiVersionを抽出
        /// </summary>
        private static string GetRenkeiVersion(string jsonPath)
        {
            // Reads the whole file and returns its top-level ver as a string, or null when the key
            // is absent. A file that is not valid JSON throws from JObject.Parse.
            var contentJson = JObject.Parse(File.ReadAllText(jsonPath));
            var version = contentJson["ver"];
            return version?.Value<string>();
        }

        /// <summary>
        /// JsonからExerciseVersionを抽出
        /// </summary>
        private static string GetExerciseVersion(string jsonPath)
        {
            // Reads the exercise common file the same way GetRenkeiVersion reads the version file.
            var contentJson = JObject.Parse(File.ReadAllText(jsonPath));
            var version = contentJson["ver"];
            return version?.Value<string>();
        }

        /// <summary>
        /// バージョンを比較
        /// </summary>
        private static bool CompareVersion(string localVersion, string dvdVersion)
        {
            // Versions are compared as text with the current culture, not as numbers. "1.2"
            // against "1.3" gives true, and equal strings give false. A null local version sorts
            // before any non-null string, so it also gives true.
            if (StringComparer.CurrentCulture.Compare(localVersion, dvdVersion) < 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 連携コンテンツ集データをダウンロードして処理
        /// </summary>
        public static void GetRenkeiData(string renkeiId)
        {
            // Checks the server's published version of linked data for this ID and downloads it
            // when the local copy is missing or older. Creating the base folder or the ID folder
            // also forces a download.
            bool downloadData = false;
            string localRenkeiVer = null;

            string renkeiFolder = Config.RenkeiFolderPath;
            if (!Directory.Exists(renkeiFolder))
            {
                Directory.CreateDirectory(renkeiFolder);
                downloadData = true;
            }
            string renkeiIdFolder = Path.Combine(renkeiFolder, renkeiId);
            if (!Directory.Exists(renkeiIdFolder))
            {
                Directory.CreateDirectory(renkeiIdFolder);
                downloadData = true;
            }
            else
            {
                // フォルダがあったらローカルデータのバージョン取得
                string versionJsonPath = Path.Combine(renkeiIdFolder, Config.RenkeiVersionJsonFileName);
                if (File.Exists(versionJsonPath))
                {
                    localRenkeiVer = GetRenkeiVersion(versionJsonPath);
                }
            }

            // 公開中ファイルのバージョン取得
            ApiResult ret = ApiClientService.Instance.GetRenkeiInfo(renkeiId, null);
            // With no API result or no JSON data the method returns without downloading, even if
            // it just created empty folders.
            if (ret == null)
            {
                return;
            }
            var contentJson = ret.Data as JObject;
            if (contentJson == null)
            {
                return;
            }
            string openContentRenkeiVer = contentJson["ver"].Value<string>();

            // When no local version was read, the download happens whatever version the server
            // reports.
            if (localRenkeiVer == null || CompareVersion(localRenkeiVer, openContentRenkeiVer))
            {
                downloadData = true;
            }

            if (downloadData)
            {
                //連携ファイルダウンロード実行
                InstallRenkeiFiles(renkeiId);
            }
        }

        /// <summary>
        /// 連携コンテンツファイルのダウンロード
        /// </summary>
        private static void InstallRenkeiFiles(string renkeiId)
        {
            // Fetches the version file and two CSV files for the ID and writes each non-null
            // response into the ID's folder, overwriting existing files. The folder exists because
            // GetRenkeiData, the only caller here, creates it first.
            var api = ApiClientService.Instance;

            string[] files = { Config.RenkeiVersionJsonFileName,
                               Config.RenkeiCsvFileName,
                               Config.RenkeiQuesCsvFileName};

            foreach (var fileName in files)
            {
                string content = api.GetRenkeiFile(renkeiId, fileName);
                if (content != null)
                {
                    File.WriteAllText(Path.Combine(Config.RenkeiFolderPath, renkeiId, fileName), content);
                }
            }
        }

        /// <summary>
        /// 演習共通ファイルの更新が必要か判定する
        /// </summary>
        private bool IsNeedUpdateExercise(string exerciseId, JToken exerciseJson)
        {
            // Returns true when the exercise folder or the ID's subfolder had to be created, or
            // when the local common JSON is missing. Otherwise the result comes from comparing its
            // ver with the archive's ver through CompareVersion.
            string localExerciseVer = null;
            string jsonVer = exerciseJson["ver"]?.ToString();

            string exerciseFolder = Config.ExercisePath;
            if (!Directory.Exists(exerciseFolder))
            {
                Directory.CreateDirectory(exerciseFolder);
                return true;
            }

            // 演習共通ファイルのフォルダを作成
            string exerciseIdFolder = Path.Combine(exerciseFolder, exerciseId);
            if (!Directory.Exists(exerciseIdFolder))
            {
                Directory.CreateDirectory(exerciseIdFolder);
                return true;
            }

            // フォルダがあったらローカルデータのバージョン取得
            string localJsonPath = Path.Combine(exerciseIdFolder, Config.ExerciseCommonJsonFileName);
            if (!File.Exists(localJsonPath))
            {
                return true;
            }

            localExerciseVer = GetExerciseVersion(localJsonPath);
            return CompareVersion(localExerciseVer, jsonVer);
        }

        /// <summary>
        /// 既にインストール済みの教材のものがアップデートされているか確認する
        /// </summary>
        private InstallResult UpdateTextbook(ZipFile sdb, TextbookJson textbookJson, Textbook textbook)
        {
            // Loads its own copy of the shelf file and asks before updating. It then runs
            // BookInstallForm in Update mode with only the changed parts. Skip means the book is
            // not installed or needs nothing.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);
            if (dbTextbook != null && dbTextbookJson.ShouldUpdate(textbookJson, textbook))
            {
                //アップデートしますか？
                if (Utils.ShowConfirmMessage(dbTextbook.BookTitle + "を更新しますか？", "確認","いいえ") != DialogResult.Yes)
                {
                    return InstallResult.Cancel;
                }

                // The part list comes from the installed record compared with the archive's book.
                var partList = dbTextbook.GetPartUpdateList(textbook);
                using (var form = new BookInstallForm(new InstallContext()
                {
                    BookType = InstallContext.BookTypeEnum.Textbook,
                    BookId = textbook.BookId,
                    SdbFile = sdb,
                    DBTextbooksJson = dbTextbookJson,
                    TextbookJson = textbookJson,
                    TextbookPartList = partList,
                    ProcessType = InstallContext.ProcessTypeEnum.Update
                }, 0, 0, 0))
                {
                    form.ShowDialog();
                    return form.InstallRet;
                }
            }
            return InstallResult.Skip;
        }

        /// <summary>
        /// 既にインストール済みの連携コンテンツ集のものがアップデートされているか確認する
        /// </summary>
        private InstallResult UpdateContent(ZipFile sdb, TextbookJson textbookJson, Textbook textbook)
        {
            var dbTextbookJson = LoadDBTextbooksJson();

            // Contents variant: looks up the contents book record and builds the contents part
            // list from the shelf object.
            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(textbook.BookId);
            if (dbContentsBook != null && dbTextbookJson.ShouldUpdate(textbookJson, textbook))
            {
                //アップデートしますか？
                var result = Utils.ShowConfirmMessage(dbContentsBook.BookTitle + "を更新しますか？", "確認","いいえ");
                if (result != DialogResult.Yes)
                {
                    return InstallResult.Cancel;
                }
                var partList = dbTextbookJson.GetContentsUpdatePartList(textbookJson, textbook);
                using (var form = new BookInstallForm(new InstallContext()
                {
                    BookType = InstallContext.BookTypeEnum.Contents,
                    BookId = textbook.BookId,
                    SdbFile = sdb,
                    DBTextbooksJson = dbTextbookJson,
                    TextbookJson = textbookJson,
                    ContentPartList = partList,
                    ProcessType = InstallContext.ProcessTypeEnum.Update
                }, 0, 0, 0))
                {
                    form.ShowDialog();
                    return form.InstallRet;
                }
            }
            return InstallResult.Skip;
        }

        /// <summary>
        /// 既にインストール済みの教科書・コンテンツ集セットのものがアップデートされているか確認する
        /// </summary>
        private InstallResult UpdateTextbookContentSet(ZipFile sdb, TextbookJson textbookJson, Textbook textbook)
        {
            var dbTextbookJson = LoadDBTextbooksJson();

            // Set variant: the textbook record gates the update, and the context carries both a
            // textbook part list and a contents part list.
            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);
            if (dbTextbook != null && dbTextbookJson.ShouldUpdate(textbookJson, textbook))
            {
                //アップデートしますか？
                var result = Utils.ShowConfirmMessage(dbTextbook.BookTitle + "を更新しますか？", "確認","いいえ");
                if (result != DialogResult.Yes)
                {
                    return InstallResult.Cancel;
                }

                var textbookPartList = dbTextbook.GetPartUpdateList(textbook);
                var contentPartList = dbTextbookJson.GetContentsUpdatePartList(textbookJson, textbook);
                using (var form = new BookInstallForm(new InstallContext()
                {
                    BookType = InstallContext.BookTypeEnum.Set,
                    BookId = textbook.BookId,
                    SdbFile = sdb,
                    DBTextbooksJson = dbTextbookJson,
                    TextbookJson = textbookJson,
                    TextbookPartList = textbookPartList,
                    ContentPartList = contentPartList,
                    ProcessType = InstallContext.ProcessTypeEnum.Update
                }, 0, 0, 0))
                {
                    form.ShowDialog();
                    return form.InstallRet;
                }
            }
            return InstallResult.Skip;
        }

        /// <summary>
        /// Web教材を更新する
        /// </summary>
        public void UpdateWebTextbook(string bookId)
        {
            // Updates one installed book from the server. It fetches current info, refuses books
            // that need a newer viewer, and builds the list of changed parts for the book's type.
            // It downloads only those parts and runs BookInstallForm in Update mode inside a
            // ProgressForm. Files listed for removal are deleted at the end.
            var viewerVersion = Config.AppViewerVersion;

            var api = ApiClientService.Instance;

            //教材情報取得API呼び出し
            var ret = api.GetBookInfo(bookId, null);
            var textbookJson = LoadTextbookJson(ret.Data as JObject);
            var textbook = textbookJson.Textbooks.First();
            var dbTextbookJson = LoadDBTextbooksJson();

            //インストールしようとしている教材のバージョン(主バージョン)がアプリのビューアバージョンの主バージョンより高かったら取得しない
            if (viewerVersion.Major < textbook.LatestVersion.Major || (viewerVersion.Major == textbook.LatestVersion.Major && viewerVersion.Minor < textbook.LatestVersion.Minor))
            {
                Utils.ShowWarningMessage(string.Join(Environment.NewLine, ViewerVersionErrorMsgs), "警告");
                return;
            }

            //有効期限切れの場合は更新しない
            switch (textbook.Type)
            {
                // Each branch first checks the record's expiry, and the record must exist. An
                // expired record shows a warning and breaks out of the switch, and the deletion
                // step after the switch still runs.
                case "textbook":
                case "other":
                    var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(bookId);
                    var now = DateTime.Now;
                    var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                    if (exp < now)
                    {
                        Utils.ShowWarningMessage("有効期限切れです。", "警告");
                        break;
                    }

                    JObject body = new JObject();
                    //更新が必要なパーツのみ取得
                    var parts = new JArray();
                    //本体が更新されている場合
                    if (dbTextbook.InstallVersion < dbTextbook.LatestVersion)
                    {
                        // "000" is the body part code, requested when the installed version is
                        // behind the published one.
                        parts.Add("000");
                    }
                    // A part is requested only when it is installed locally and its version is
                    // older by System.Version. "1.9" against "1.10" counts as older because 9 <
                    // 10. Parts not installed are never added.
                    foreach (KeyValuePair<string, string> entry in textbook.DividedLatestVer)
                    {
                        //　ローカル・JSONバージョン比較
                        if (dbTextbook.DividedVer.ContainsKey(entry.Key) &&
                            new Version(dbTextbook.DividedVer[entry.Key]) < new Version(entry.Value))
                        {
                            parts.Add(entry.Key);
                        }
                    }
                    body["parts"] = parts;

                    string dlFilePath = string.Empty;
                    using (ProgressForm progressForm = new ProgressForm("更新処理"))
                    {
                        progressForm.Action = (progressInfo) =>
                        {
                            progressInfo.Message = "更新処理";
                            //更新ファイル取得API呼び出し
                            var task = api.DownloadUpdateFile(textbook.BookId, textbook.BookTitle, body.ToString(),
                                progressForm);
                            task.Wait();
                            // An empty path means nothing was downloaded. The install is skipped,
                            // but progress is still reported as complete.
                            dlFilePath = task.Result.Data as string;
                            if (!string.IsNullOrEmpty(dlFilePath))
                            {
                                using (ZipFile sdbFile = new ZipFile(dlFilePath))
                                {
                                    var installContext = new InstallContext()
                                    {
                                        BookType = InstallContext.BookTypeEnum.Textbook,
                                        BookId = textbook.BookId,
                                        SdbFile = sdbFile,
                                        DBTextbooksJson = dbTextbookJson,
                                        TextbookJson = textbookJson
                                    };
                                    // The install's part list comes from GetPartUpdateList, not
                                    // from the parts array sent to the server.
                                    installContext.TextbookPartList = dbTextbook.GetPartUpdateList(textbook);
                                    installContext.ProcessType = InstallContext.ProcessTypeEnum.Update;
                                    using (var form = new BookInstallForm(installContext, 0, 0, 1))
                                    {
                                        // Shown on the UI thread and owned by the progress form.
                                        // The form's result is not read here.
                                        progressForm.InvokeIfRequired(() =>
                                        {
                                            form.ShowDialog(progressForm);
                                        });
                                    }
                                }
                            }

                            progressInfo.State = ProgressInfo.ProgressState.Completed;
                            progressInfo.Value = 100;
                            progressForm.Report(progressInfo);
                        };

                        progressForm.AutoClose = true;
                        progressForm.ShowDialog();
                        // Removes the download's folder after the dialog, whatever the outcome.
                        Utils.SafeDeleteDirectoryByFile(dlFilePath, true);
                        if (progressForm.WasErrorOccurred)
                        {
                            // Cancels get a fixed message; other errors pass through unchanged.
                            if (progressForm.Exception is TaskCanceledException)
                            {
                                throw new TaskCanceledException("更新をキャンセルしました。");
                            }
                            throw progressForm.Exception;
                        }
                    }
                    break;
                case "contentsbook":
                    var curriculum = textbook.Curriculum;
                    var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(bookId);
                    var nowContents = DateTime.Now;
                    var expContents = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                    if (expContents < nowContents)
                    {
                        Utils.ShowWarningMessage("有効期限切れです。", "警告");
                        break;
                    }

                    // The curriculum contents file is read once to compare the installed published
                    // version of each content.
                    var dbContentsJson = LoadDBContentsJson(curriculum);
                    JObject contentsBody = new JObject();

                    //更新が必要なパーツのみ取得
                    JArray contentsParts = new JArray();

                    //本体が更新されている場合
                    if (dbContentsBook.InstallVersion < dbContentsBook.LatestVersion)
                    {
                        contentsParts.Add("000");
                    }

                    //単元ごとに連携コンテンツのバージョンを比較する
                    foreach (var contentPart in textbook.ContentsPart)
                    {
                        // Each ContentsPart entry maps a part code to a comma list of content
                        // numbers. If any of those contents is newer on the server, the part code
                        // is added once. Example: an entry "010" -> "1,2" where content 2 is newer
                        // adds "010".
                        var partCodes = contentPart.Value.Split(',');

                        foreach (var partCode in partCodes)
                        {
                            // 連携コンテンツ集バージョンアップ判定処理
                            var contentTitle = textbook.GetContentTitleByNumber(partCode);

                            DBCurriculumContent dbContent = dbContentsJson.GetDBCurriculumContent(contentTitle);
                            CurriculumContent jsonContent = textbookJson.GetContent(contentTitle);

                            if (dbContent != null && jsonContent != null)
                            {
                                if (dbContent.LatestVersion < jsonContent.LatestVersion)
                                {
                                    // 更新対象のパーツコード（key）を取得
                                    var newPartCode = contentPart.Key;
                                    if (!contentsParts.Contains(newPartCode))
                                        contentsParts.Add(newPartCode);
                                }
                            }
                        }
                    }
                    contentsBody["parts"] = contentsParts;

                    string dlContentsFilePath = string.Empty;
                    using (ProgressForm progressForm = new ProgressForm("更新処理"))
                    {
                        progressForm.Action = (progressInfo) =>
                        {
                            progressInfo.Message = "更新処理";
                            //更新ファイル取得API呼び出し
                            var task = api.DownloadUpdateFile(textbook.BookId, textbook.BookTitle, contentsBody.ToString(),
                                progressForm);
                            task.Wait();
                            dlContentsFilePath = task.Result.Data as string;
                            if (!string.IsNullOrEmpty(dlContentsFilePath))
                            {
                                using (ZipFile sdbFile = new ZipFile(dlContentsFilePath))
                                {
                                    var installContext = new InstallContext()
                                    {
                                        BookType = InstallContext.BookTypeEnum.Contents,
                                        BookId = textbook.BookId,
                                        SdbFile = sdbFile,
                                        DBTextbooksJson = dbTextbookJson,
                                        TextbookJson = textbookJson
                                    };
                                    // The contents part list is exactly the codes sent to the
                                    // server, including "000" when present.
                                    installContext.ContentPartList = contentsParts.Values<string>().ToList();
                                    installContext.ProcessType = InstallContext.ProcessTypeEnum.Update;
                                    using (var form = new BookInstallForm(installContext, 0, 0, 1))
                                    {
                                        progressForm.InvokeIfRequired(() =>
                                        {
                                            form.ShowDialog(progressForm);
                                        });
                                    }
                                }
                            }

                            progressInfo.State = ProgressInfo.ProgressState.Completed;
                            progressInfo.Value = 100;
                            progressForm.Report(progressInfo);
                        };

                        progressForm.AutoClose = true;
                        progressForm.ShowDialog();
                        Utils.SafeDeleteDirectoryByFile(dlContentsFilePath, true);
                        if (progressForm.WasErrorOccurred)
                        {
                            if (progressForm.Exception is TaskCanceledException)
                            {
                                throw new TaskCanceledException("更新をキャンセルしました。");
                            }
                            throw progressForm.Exception;
                        }
                    }
                    break;
                case "set":
                case "otherset":
                    // Set branch: textbook parts are compared as for a textbook, and the contents
                    // side comes from GetContentsUpdatePartList. The request body carries only the
                    // textbook part codes.
                    var dbSetTextbook = dbTextbookJson.GetInstalledDBTextbook(bookId);
                    var nowSet = DateTime.Now;
                    var expSet = Utils.DecodeExpireDatetime(dbSetTextbook.Exp);
                    if (expSet < nowSet)
                    {
                        Utils.ShowWarningMessage("有効期限切れです。", "警告");
                        break;
                    }

                    JObject setBody = new JObject();
                    //更新が必要なパーツのみ取得
                    JArray setTextbookParts = new JArray();
                    //本体が更新されている場合
                    if (dbSetTextbook.InstallVersion < dbSetTextbook.LatestVersion)
                    {
                        setTextbookParts.Add("000");
                    }
                    foreach (KeyValuePair<string, string> entry in textbook.DividedLatestVer)
                    {
                        //　ローカル・JSONバージョン比較
                        if (dbSetTextbook.DividedVer.ContainsKey(entry.Key) &&
                            new Version(dbSetTextbook.DividedVer[entry.Key]) < new Version(entry.Value))
                        {
                            setTextbookParts.Add(entry.Key);
                        }
                    }

                    setBody["parts"] = setTextbookParts;

                    string dlSetTextbookFilePath = string.Empty;
                    using (ProgressForm progressForm = new ProgressForm("更新処理"))
                    {
                        progressForm.Action = (progressInfo) =>
                        {
                            progressInfo.Message = "更新処理";
                            //更新ファイル取得API呼び出し
                            var task = api.DownloadUpdateFile(textbook.BookId, textbook.BookTitle, setBody.ToString(),
                                progressForm);
                            task.Wait();
                            dlSetTextbookFilePath = task.Result.Data as string;
                            if (!string.IsNullOrEmpty(dlSetTextbookFilePath))
                            {
                                using (ZipFile sdbFile = new ZipFile(dlSetTextbookFilePath))
                                {
                                    var installContext = new InstallContext()
                                    {
                                        BookType = InstallContext.BookTypeEnum.Set,
                                        BookId = textbook.BookId,
                                        SdbFile = sdbFile,
                                        DBTextbooksJson = dbTextbookJson,
                                        TextbookJson = textbookJson
                                    };

                                    installContext.TextbookPartList = dbSetTextbook.GetPartUpdateList(textbook);
                                    installContext.ContentPartList = dbTextbookJson.GetContentsUpdatePartList(textbookJson, textbook);
                                    installContext.ProcessType = InstallContext.ProcessTypeEnum.Update;
                                    using (var form = new BookInstallForm(installContext, 0, 0, 1))
                                    {
                                        progressForm.InvokeIfRequired(() =>
                                        {
                                            form.ShowDialog(progressForm);
                                        });
                                    }
                                    //教材と連携するデータがあればインストールする
                                    var renkeiId = textbookJson.Textbooks[0].RenkeiId;
                                    // After the install, the first book's link ID decides whether
                                    // the archive's linked files are copied when newer.
                                    if (renkeiId != null && renkeiId.Length > 0)
                                    {
                                        var renkeiJson = sdbFile.ExtractRenkeiJson();
                                        if (renkeiJson != null && IsNeedUpdateRenkei(renkeiJson))
                                        {
                                            //連携ファイルが最新ではなかったら、DLからダウンロード
                                            sdbFile.DownloadRenkeiFiles();
                                        }
                                    }
                                }
                            }

                            progressInfo.State = ProgressInfo.ProgressState.Completed;
                            progressInfo.Value = 100;
                            progressForm.Report(progressInfo);
                        };

                        progressForm.AutoClose = true;
                        progressForm.ShowDialog();
                        Utils.SafeDeleteDirectoryByFile(dlSetTextbookFilePath, true);
                        if (progressForm.WasErrorOccurred)
                        {
                            if (progressForm.Exception is TaskCanceledException)
                            {
                                throw new TaskCanceledException("更新をキャンセルしました。");
                            }
                            throw progressForm.Exception;
                        }
                    }
                    break;
            }

            // Each list in DeleteFile.JsonList names paths to remove and is handled by
            // DeleteFilesByJson, whose false result is ignored.
            List<JToken> deleteList = DeleteFile.JsonList;
            if (deleteList.Count > 0)
            {
                foreach (var json in deleteList)
                {
                    DeleteFilesByJson(json);
                }
            }
        }
        /// <summary>
        /// 本棚に登録する教材のパーツバージョンの情報を更新あるいは追加する（インストールした時に追加するもの）
        /// </summary>
        public void UpdateDBTextbookPart(Textbook textbook, string part)
        {
            // Records one installed part of a textbook. A missing record is created from the book
            // data. InstalledAt is set once and UpdatedAt on every call, and the part joins
            // HavePart without duplicates. Parts other than body "000" also get their installed
            // and published versions copied from the book data.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);
            if (dbTextbook == null)
            {
                //追加処理
                dbTextbook = DBTextbook.CreateFromTextbook(textbook); 
                dbTextbookJson.AddDBTextbook(dbTextbook);
            }

            var currentDate = Utils.GetCurrentTimestamp();

            //インストール日時
            if (dbTextbook.InstalledAt == null)
            {
                dbTextbook.InstalledAt = currentDate;
            }

            //更新日時
            dbTextbook.UpdatedAt = currentDate;

            //持つパーツを追加
            if (!dbTextbook.HavePart.Contains(part))
            {
                dbTextbook.HavePart.Add(part);
            }

            //本体(000)以外の場合はパーツのバージョンを更新する
            if (part != "000")
            {
                //インストール済み(最新版がインストールされた)のパーツのバージョンを更新
                dbTextbook.UpdateDividedVer(textbook.DividedLatestVer, part);
                //公開済みのパーツを更新
                dbTextbook.UpdateDividedLatestVer(textbook.DividedLatestVer, part);
            }

            dbTextbookJson.SaveToFile();
        }
        /// <summary>
        /// 本棚に登録するパーツの情報を登録または更新する（教科書に紐づけられた連携コンテンツ集をインストールした時に追加するもの）
        /// </summary>
        public void UpdateDBContentsPart(Textbook textbook, CurriculumContent content, string part)
        {
            // Records one installed part of a contents book, creating the record when missing.
            // With a content, its curriculum entry is added with this book as the only parent, or
            // gets its versions and parent list updated. With a null content only the shelf file
            // is saved.
            var dbTextbookJson = LoadDBTextbooksJson();
            var dbContentsJson = LoadDBContentsJson(textbook.Curriculum);

            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(textbook.BookId);
            if (dbContentsBook == null)
            {
                dbContentsBook = DBContentsBook.CreateFromTextbook(textbook);
                dbTextbookJson.AddDBContentsBook(dbContentsBook);
            }

            var currentDate = Utils.GetCurrentTimestamp();

            //インストール日時
            if (dbContentsBook.InstalledAt == null)
            {
                dbContentsBook.InstalledAt = currentDate;
            }

            //更新日時
            dbContentsBook.UpdatedAt = currentDate;

            //持つパーツを追加
            if (!dbContentsBook.HavePart.Contains(part))
            {
                dbContentsBook.HavePart.Add(part);
            }

            if (content == null)
            {
                dbTextbookJson.SaveToFile();
                return;
            }

            var dbCurriculumContent = dbContentsJson.GetDBCurriculumContent(content.Title);
            //なかったら追加する
            if (dbCurriculumContent == null)
            {
                dbContentsJson.DBCurriculumContents.Add(new DBCurriculumContent()
                {
                    Title = content.Title,
                    InstallVersion = content.LatestVersion,
                    LatestVersion = content.LatestVersion,
                    ParentBooks = new List<string>() { textbook.BookId }
                });
            }
            else
            {
                dbCurriculumContent.UpdateInstallVersion(content.LatestVersion);
                dbCurriculumContent.UpdateLatestVersion(content.LatestVersion);
                dbCurriculumContent.AddParentBook(textbook.BookId);
            }

            dbTextbookJson.SaveToFile();
            dbContentsJson.SaveToFile();
        }
        /// <summary>
        /// 本棚に登録されている教材の情報を更新する
        /// </summary>
        public void UpdateDBTextbookInfo(Textbook textbook)
        {
            var dbTextbookJson = LoadDBTextbooksJson();

            // Copies display and link fields from the book data; the record must already exist.
            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);

            dbTextbook.BookTitle = textbook.BookTitle;
            dbTextbook.DisplayTitle = textbook.DisplayTitle;
            dbTextbook.DividedPart = textbook.DividedPart;
            dbTextbook.DividedName = textbook.DividedName;
            dbTextbook.NavimenuVisible = textbook.NavimenuVisible;
            dbTextbook.RenkeiId = textbook.RenkeiId;
            dbTextbook.ImgExtension = textbook.ImgExtension;
            dbTextbook.AdditionalOptionID = textbook.AdditionalOptionID;

            dbTextbookJson.SaveToFile();
        }


        /// <summary>
        /// 本棚に登録されている教材のインストールバージョンを更新する
        /// </summary>
        public void UpdateDBTextbookInstallVersion(Textbook textbook, List<Product> products)
        {
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);
            // Sets the installed version, then merges expiry and product IDs from the given
            // products in order.
            dbTextbook.UpdateInstallVersion(textbook.LatestVersion);

            //有効期限の更新
            foreach (Product product in products)
            {
                //教科書の有効期限は空でも上書きする
                if (string.IsNullOrEmpty(product.Exp))
                {
                    //空文字の場合は上書く
                    dbTextbook.Exp = "";
                }
                else
                {
                    // Reached for a dated product expiry (an empty one clears Exp above). It
                    // applies when the record has no expiry, or when both dates decode and the
                    // product's is later; otherwise goto skips the assignment. Example: products
                    // [empty, dated D] first clear Exp, then the second finds it empty and sets D,
                    // so product order changes the result.
                    if (!string.IsNullOrEmpty(dbTextbook.Exp))
                    {
                        var newExp = Utils.DecodeExpireDatetime(product.Exp);
                        var exp = Utils.DecodeExpireDatetime(dbTextbook.Exp);
                        //有効期限が新しい場合のみ設定
                        if ((exp != null && newExp != null && exp < newExp) == false)
                        {
                            goto AddProductId;
                        }
                    }
                    dbTextbook.Exp = product.Exp;
                }

                // Each product ID is added once, whether or not its expiry was used.
                AddProductId:
                if (!dbTextbook.ProductIds.Contains(product.Id))
                {
                    dbTextbook.ProductIds.Add(product.Id);
                }
            }

            dbTextbookJson.SaveToFile();
        }

        /// <summary>
        /// 公開済みのバージョンにして保存, データ更新する
        /// </summary>
        public void UpdateDBTextbookLatestVersion(Textbook textbook)
        {
            // Raises the published version and refreshes each part already in the published map
            // from the book data. The record must exist.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(textbook.BookId);

            dbTextbook.UpdateLatestVersion(textbook.LatestVersion);

            //公開済みの教材のパーツを更新
            foreach (string part in dbTextbook.DividedLatestVer.Keys.ToList())
            {
                dbTextbook.UpdateDividedLatestVer(textbook.DividedLatestVer, part);
            }

            dbTextbookJson.SaveToFile();
        }

        /// <summary>
        /// 本棚に登録されているコンテンツ集の情報を更新する
        /// </summary>
        public void UpdateDBContentsBookInfo(Textbook textbook)
        {
            // Copies title fields only; the record must exist.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(textbook.BookId);

            dbContentsBook.BookTitle = textbook.BookTitle;
            dbContentsBook.DisplayTitle = textbook.DisplayTitle;
            dbContentsBook.DividedName = textbook.DividedName;

            dbTextbookJson.SaveToFile();
        }


        /// <summary>
        /// 本棚に登録されているコンテンツ集のインストールバージョンを更新する
        /// </summary>
        public void UpdateDBContentsBookInstallVersion(Textbook textbook, List<Product> products)
        {
            // Applies the same expiry and product merge as UpdateDBTextbookInstallVersion to the
            // contents book record.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(textbook.BookId);
            dbContentsBook.UpdateInstallVersion(textbook.LatestVersion);

            //有効期限の更新
            foreach (Product product in products)
            {
                if (string.IsNullOrEmpty(product.Exp))
                {
                    //空文字の場合は上書く
                    dbContentsBook.Exp = "";
                }
                else
                {
                    if (!string.IsNullOrEmpty(dbContentsBook.Exp))
                    {
                        var newExp = Utils.DecodeExpireDatetime(product.Exp);
                        var exp = Utils.DecodeExpireDatetime(dbContentsBook.Exp);
                        //有効期限が新しい場合のみ設定
                        if ((exp != null && newExp != null && exp < newExp) == false)
                        {
                            goto AddProductId;
                        }
                    }
                    dbContentsBook.Exp = product.Exp;
                }

                AddProductId:
                if (!dbContentsBook.ProductIds.Contains(product.Id))
                {
                    dbContentsBook.ProductIds.Add(product.Id);
                }
            }

            dbTextbookJson.SaveToFile();
        }

        /// <summary>
        /// 公開済みのバージョンにして保存
        /// </summary>
        public void UpdateDBCurriculumContentsLatestVersion(TextbookJson textbookJson, Textbook textbook)
        {
            // Raises the contents book's published version, and each listed content's version when
            // the new book data has that content. Returns early, without saving, when the contents
            // book is not installed.
            var dbTextbookJson = LoadDBTextbooksJson();
            var dbContentsJson = LoadDBContentsJson(textbook.Curriculum);

            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(textbook.BookId);

            //コンテンツ集がインストールされていない場合スキップ
            if (dbContentsBook == null)
            {
                return;
            }

            dbContentsBook.UpdateLatestVersion(textbook.LatestVersion);
            foreach (var contentTitle in dbContentsBook.ContentsList.Values.ToList())
            {
                CurriculumContent newContent = textbookJson.GetContent(contentTitle);
                //ローカルDBContentsからコンテンツを取得する（新しい教材データにないコンテンツはそのまま）
                DBCurriculumContent dbContent = dbContentsJson.GetDBCurriculumContent(contentTitle);
                if (dbContent != null && newContent != null)
                {
                    dbContent.UpdateLatestVersion(newContent.LatestVersion);
                }
            }
            dbTextbookJson.SaveToFile();
            dbContentsJson.SaveToFile();
        }

        /// <summary>
        /// 教材削除
        /// </summary>
        /// <returns></returns>
        public bool DeleteTextbook(string bookId, bool isAll, List<string> partList)
        {
            // Removes a textbook's files and record entries. With isAll the whole book folder and
            // record go. Otherwise each listed part's folder is deleted and the part leaves
            // DividedVer and HavePart, keeping the record, its published-version map and the other
            // parts. A missing record throws.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbTextbook = dbTextbookJson.GetInstalledDBTextbook(bookId);
            if (dbTextbook == null)
            {
                throw new Exception("指定した教材は存在しません。 [" + bookId + "]");
            }

            if (isAll)  //教材全体
            {
                //教材本体の削除
                Utils.SafeDeleteDirectory(Path.Combine(Config.TextbookPath, dbTextbook.Curriculum, bookId), true);
                //テキストブックJsonからtextbooks削除
                dbTextbookJson.RemoveDBTextbook(dbTextbook);
                //TextbooksJsonへ保存
                dbTextbookJson.SaveToFile();
            }
            else  //教材（単元）単位
            {
                foreach (string part in partList)
                {
                    //教材本体の削除
                    Utils.SafeDeleteDirectory(Path.Combine(Config.TextbookPath, dbTextbook.Curriculum, bookId, part), true);                
                    //テキストブックJsonからdivided_verとhave_part削除
                    dbTextbook.DividedVer.Remove(part);
                    dbTextbook.HavePart.Remove(part);
                }
                dbTextbookJson.SaveToFile();
            }
            return true;
        }

        /// <summary>
        /// 単元付き連携コンテンツ集削除
        /// </summary>
        /// <returns></returns>
        public bool DeleteContent(string bookId, bool isAll, List<string> partList)
        {
            // Removes parts of a contents book and throws unless at least one listed part is held.
            // For each held part, this book is removed as parent from every content in it. A
            // content left with no parents has its folder and curriculum entry deleted, while
            // contents shared with another book stay.
            var dbTextbookJson = LoadDBTextbooksJson();

            var dbContentsBook = dbTextbookJson.GetInstalledDBContentsBook(bookId);
            if (dbContentsBook == null)
            {
                throw new Exception("指定したコンテンツ集は存在しません。 [" + bookId + "]");
            }
            if (!dbContentsBook.HavePart.Any(part => partList.Contains(part)))
            {
                throw new Exception("指定したコンテンツ集の単元データは存在しません。 [" + bookId + "]");
            }

            var dbContentsJson = LoadDBContentsJson(dbContentsBook.Curriculum);

            foreach (var part in partList)
            {
                if (dbContentsBook.HavePart.Contains(part))
                {
                    //コンテンツ情報の削除
                    dbContentsBook.HavePart.Remove(part);

                    //親情報を各コンテンツから削除
                    var partCodes = dbContentsBook.ContentsPart[part].Split(',');
                    // Example: part "010" mapped to "1,2" visits the contents titled by numbers 1
                    // and 2.
                    foreach (var partCode in partCodes)
                    {
                        var contentTitle = dbContentsBook.GetTitleByNumber(partCode);
                        var dbContent = dbContentsJson.GetDBCurriculumContent(contentTitle);

                        if (dbContent != null && dbContent.ParentBooks.Contains(bookId))
                        {
                            dbContent.ParentBooks.Remove(bookId);

                            //親情報が0になったら削除する
                            if (dbContent.ParentBooks.Count == 0)
                            {
                                //連携コンテンツ集本体の削除
                                Utils.SafeDeleteDirectory(Path.Combine(Config.ContentsPath, dbContentsBook.Curriculum, contentTitle), true);
                                dbContentsJson.RemoveDBCurriculumContent(dbContent);
                            }
                        }
                    }
                }
            }
            // Without isAll the record stays even when HavePart is now empty.
            if (isAll)
            {
                dbTextbookJson.RemoveDBContentsBook(dbContentsBook);
            }
            dbTextbookJson.SaveToFile();
            dbContentsJson.SaveToFile();
            return true;
        }
        /// <summary>
        /// 単元付き教科書、連携コンテンツ集の削除
        /// </summary>
        /// <returns></returns>
        public bool DeleteTextbookContentSet(string bookId, bool isAll, List<string> partList)
        {
            //コンテンツ削除
            DeleteContent(bookId, isAll, partList);

            //教科書削除
            DeleteTextbook(bookId, isAll, partList);

            // Contents are removed before the textbook. If DeleteContent throws (no record, or
            // none of the parts held), the textbook side is left untouched and the exception
            // propagates.
            return true;
        }

        /// <summary>
        /// 更新した教材で削除が必要なファイル及びフォルダをJSONの一覧から削除する処理
        /// </summary>
        /// <returns></returns>
        public bool DeleteFilesByJson(JToken json)
        {
            // Entries are paths relative to the app data folder, and a trailing slash marks a
            // directory. Example: "textbook/a/" deletes folder textbook\a and "textbook/a/b.json"
            // deletes file textbook\a\b.json. Any exception stops the loop and returns false, so
            // later entries are not deleted.
            try
            {
                var lines = json["list"].Values<String>();
                foreach (var line in lines)
                {
                    //前後のスラッシュを除去してバックスラッシュに置き換え
                    var isDirectory = line.EndsWith("/");
                    var formatLine = line.Trim('/').Replace("/", "\\");
                    var target = Path.Combine(Config.AppDataPath, formatLine);
                    // Entries that resolve outside the app data folder, for example through ".."
                    // segments, are skipped.
                    if (!IsPathUnderBaseFolder(Config.AppDataPath, target))
                    {
                        continue;
                    }
                    if (isDirectory)
                    {
                        Utils.SafeDeleteDirectory(target, true);
                    }
                    else
                    {
                        Utils.SafeDeleteFile(target);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 対象パスが基準フォルダの配下にあるか判定する
        /// </summary>
        private static bool IsPathUnderBaseFolder(string basePath, string targetPath)
        {
            // Both paths are made absolute, and the base gets exactly one trailing separator. A
            // sibling folder sharing the base name as a prefix, such as base2 next to base,
            // therefore does not count as inside. The match ignores case, and an empty base falls
            // back to the current directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var targetFull = Path.GetFullPath(targetPath);
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 教材がインストール済みかどうか判定する
        /// </summary>
        /// <param name="bookId"></param>
        /// <returns></returns>
        public bool IsTextbookInstalled(string bookId)
        {
            // These lookups reload the shelf or contents file, so repeated calls read from disk
            // each time.
            return (GetInstalledTextbook(bookId) != null);
        }

        public DBTextbook GetInstalledTextbook(string bookId)
        {
            var dbTextbookJson = LoadDBTextbooksJson();
            return dbTextbookJson.GetInstalledDBTextbook(bookId);
        }

        /// <summary>
        /// コンテンツ集がインストール済みかどうか判定する
        /// </summary>
        /// <param name="bookId"></param>
        /// <returns></returns>
        public bool IsContentsBookInstalled(string bookId)
        {
            return (GetInstalledContentsBook(bookId) != null);
        }

        /// <summary>
        /// カリキュラム別コンテンツ集がインストール済みかどうか判定する
        /// </summary>
        /// <param name="curriculum"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public bool IsCurriculumContentInstalled(string curriculum, string title)
        {
            return (GetInstalledCurriculumContent(curriculum, title) != null);
        }

        public DBContentsBook GetInstalledContentsBook(string bookId)
        {
            var dbTextbookJson = LoadDBTextbooksJson();
            return dbTextbookJson.GetInstalledDBContentsBook(bookId);
        }

        public DBCurriculumContent GetInstalledCurriculumContent(string curriculum, string title)
        {
            DBContentsJson dbContentsJson = LoadDBContentsJson(curriculum);
            return dbContentsJson.GetDBCurriculumContent(title);
        }


        /// <summary>
        /// DBtextbooks.jsonがあるかを確認し生成する
        /// </summary>
        public void CreateDBTextbooksJsonUnlessExists()
        {
            // When the shelf file is missing, creates the app DB folder and writes the embedded
            // template into it. An existing file is never touched.
            if (!File.Exists(Config.DBTextbooksJsonFilePath))
            {
                Directory.CreateDirectory(Config.AppDBPath);
                var contents = Utils.GetEmbeddedFileString("MagicViewerCommon.Json.textbooks.json");
                File.WriteAllText(Config.DBTextbooksJsonFilePath, contents);
            }
        }

        /// <summary>
        /// DBtextbooks.jsonから教科書・コンテンツ情報を読み込む
        /// </summary>
        public DBTextbooksJson LoadDBTextbooksJson()
        {
            // Builds fresh objects from the file on every call. Two loaded copies are independent,
            // and edits on one reach another only through SaveToFile and a reload.
            CreateDBTextbooksJsonUnlessExists();

            var json = Utils.LoadJsonFile(Config.DBTextbooksJsonFilePath);

            var dbTextbookJson = new DBTextbooksJson()
            {
                DBTextbooks = json["textbooks"].Select(textbook => DBTextbook.CreateFromJson(textbook)).ToList()
            };


            dbTextbookJson.DBContentsBooks = json["contentsbooks"].Select(contentsbook => DBContentsBook.CreateFromJson(contentsbook)).ToList();

            return dbTextbookJson;
        }

        /// <summary>
        /// DBcontents_カリキュラム.jsonから連携コンテンツ集情報を読み込む
        /// </summary>
        public DBContentsJson LoadDBContentsJson(string curriculum)
        {
            // The file name joins "contents_" with the curriculum, so curriculum X uses
            // contents_X.json. A missing file is created from the embedded template first.
            var dbContentsPath = Path.Combine(Config.AppDBPath, "contents_" + curriculum + ".json");
            if (!File.Exists(dbContentsPath))
            {
                Directory.CreateDirectory(Config.AppDBPath);
                var contents = Utils.GetEmbeddedFileString("MagicViewerCommon.Json.contents.json");
                File.WriteAllText(dbContentsPath, contents);
            }

            var json = Utils.LoadJsonFile(dbContentsPath);
            return new DBContentsJson()
            {
                Curriculum = curriculum,
                DBCurriculumContents = json["contents"].Select(content => DBCurriculumContent.CreateFromJson(content)).ToList()
            };

        }

        /// <summary>
        /// textbook.json読み込みJSON作成
        /// </summary>
        public TextbookJson LoadTextbookJson(string path)
        {
            var json = Utils.LoadJsonFile(path);
            return LoadTextbookJson(json);
        }
        /// <summary>
        /// textbook.json読み込みJSON作成
        /// </summary>
        public TextbookJson LoadTextbookJson(JToken json)
        {
            // books is required and must be non-empty. contents is optional and becomes an empty
            // list when absent, but the contentsbook, set and otherset types require it. The first
            // book's type decides, and other types pass unchecked.
            var textbookJson = new TextbookJson()
            {
                Textbooks = json["books"].Select(book => Textbook.CreateFromJson(book)).ToList(),
                Contents = json["contents"] == null ? new List<CurriculumContent>() :
                  json["contents"].Select(content => CurriculumContent.CreateFromJson(content)).ToList()
            };


            if (textbookJson.Textbooks == null || textbookJson.Textbooks.Count == 0)
            {
                throw new Exception("booksが空です。");
            }

            switch (textbookJson.Textbooks.First().Type)
            {
                case "textbook":
                case "other":
                    break;
                case "contentsbook":
                case "set":
                case "otherset":
                    if (textbookJson.Contents.Count == 0)
                    {
                        throw new Exception("contentsが空です。");
                    }
                    break;
            }
            return textbookJson;
        }

        /// <summary>
        /// Chapters内のjsonをtextbook.json互換の書式へ変換
        /// </summary>
        public TextbookJson LoadTextbookJsonFromChapter(JToken json)
        {
            // Wraps the single book built from one chapter entry into a TextbookJson with an empty
            // contents list. Unlike LoadTextbookJson, no contents check is made.
            var textbookJson = new TextbookJson()
            {
                Textbooks = new List<Textbook>() { Textbook.CreateFromChapterJson(json) },
                Contents = new List<CurriculumContent>()
            };

            if (textbookJson.Textbooks == null || textbookJson.Textbooks.Count == 0)
            {
                throw new Exception("booksが空です。");
            }

            return textbookJson;
        }

        /// <summary>
        /// product.json読み込みJSON作成
        /// </summary>
        public ProductJson LoadProductJson(string path)
        {
            // Reads the books array as strings and the product object. Any failure, including a
            // missing key or an unreadable file, becomes one generic exception.
            try
            {
                var json = Utils.LoadJsonFile(path);
                List<string> books = new List<string>();
                foreach (var book in json["books"])
                {
                    books.Add(book.Value<string>());
                }
                ProductJson productJson = new ProductJson()
                {
                    Product = Product.FromJson(json["product"]),
                    Books = books
                };

                return productJson;
            }
            catch (Exception)
            {
                throw new Exception("product.jsonの内容が正しくありません。");
            }
        }

        /// <summary>
        /// Warning lines for local installs, joined with line breaks; the empty entry produces a
        /// blank line.
        /// </summary>
        private string[] LocalViewerVersionErrorMsgs =
        {
        "お使いのエスビューアのバージョンでは、インストールができない教材があります。",
        "以下の対応をお試しください。",
        "・ビューアを更新してからもう一度インストールする",
        "・DVDから教材をインストールしている場合はダウンロードでインストールする",
        "",
        "解決しない場合は本棚の［設定］にあるヘルプをご確認ください。",
      };

        /// <summary>
        /// Warning lines for web installs and updates. In InstallWebTextbook they are shown above
        /// the list of skipped titles.
        /// </summary>
        private string[] ViewerVersionErrorMsgs =
        {
          "お使いのエスビューアのバージョンが古いため、インストールができない教材があります。",
          "ビューアを更新してからもう一度お試しください。",
          "解決しない場合は本棚の［設定］にあるヘルプをご確認ください。",
      };
    }
}
