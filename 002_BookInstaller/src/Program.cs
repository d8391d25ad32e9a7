/*
 * Installs textbook files, either one file or a batch chosen from a disc folder. When started with
 * administrator rights, it relaunches itself through a helper executable and waits. Otherwise all
 * install work runs inside a mutex-guarded callback. A path argument ending in the textbook
 * extension is installed directly; any other path, or none, is a location whose folder must hold
 * books.ini and books/product.json. The batch path checks install rights against product.json,
 * asks for a serial code if they are missing, lets the user pick books from the ini's Install
 * section, then installs them one by one.
 */
namespace BookInstaller
{
    using MagicViewerCommon;
    using MagicViewerCommon.Models;
    using MagicViewerCommon.Services;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    class Program
    {
        static void Main(string[] args)
        {
            String mutexErrorMessage;

            if (Utils.IsAdmin())
            {
                string currentExePath = Application.ExecutablePath;
                // The helper is looked for in the running executable's folder. It gets this
                // executable's own path as its first argument, followed by every original argument
                // wrapped in double quotes.
                string basicUserExecutorPath = Path.Combine(Directory.GetParent(currentExePath).FullName, "BasicUserExecutor.exe");
                var startArgs = new List<string> { "\"" + currentExePath + "\"" };
                startArgs.AddRange(args.Select(arg => "\"" + arg + "\""));
                Process p = Process.Start(basicUserExecutorPath, String.Join(" ", startArgs));
                // Waiting keeps this elevated process alive until the relaunched copy finishes,
                // and the return stops the elevated copy from installing anything itself.
                p.WaitForExit();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 教材ターゲットディレクトリの多重ロック用Mutex
            mutexErrorMessage = "ビューア起動中は教材を追加できません。" + Environment.NewLine
                        + "終了させてから再度実行してください。"
                        ;
            Utils.WithMutexLock(() =>
            {
                User user = new User { Name = "SystemUser" };
                // Without arguments the executable's own path is used, so unless it ends in the
                // textbook extension the batch branch searches the installer's folder, e.g.
                // X:\Setup.exe gives X:\books.ini and X:\books\product.json.
                String targetPath = (args.Length != 0) ? args[0] : Application.ExecutablePath;
                var service = new TextbookService();
                var installTypeService = new InstallTypeService();
                installTypeService.LoadInstallType();
                // The extension is matched in any case, as Windows names files.
                if (targetPath.EndsWith(Config.TextbookFileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // ローカル教材（.sdbファイル）が指定された場合
                    try
                    {
                        service.isDoubleClickInstall = true;
                        // The zeros fill the index and total positions that the batch loop fills
                        // with its counter and list size; only a Success result shows a message,
                        // and any other result ends silently.
                        if (service.InstallLocalTextbook(user, targetPath, 0, 0) == MagicViewerCommon.Enum.InstallResult.Success)
                        {
                            Utils.ShowInfoMessage("インストールが完了しました。", "確認");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.ShowErrorMessage(ex.Message, "エラー");
                    }
                }
                else
                {
                    // DVD教材インストール
                    string currentDir = Path.GetDirectoryName(targetPath);

                    // books.iniファイルの存在チェック
                    string iniFilePath = Path.Combine(currentDir, "books.ini");
                    if (!File.Exists(iniFilePath))
                    {
                        Utils.ShowErrorMessage("教材管理ファイル（books.ini）が存在しません。" + Environment.NewLine +
                            "インストールを中断します。", "エラー");
                        // This return leaves only the callback given to WithMutexLock, after which
                        // Main ends.
                        return;
                    }

                    // DVD教材のインストール処理
                    try
                    {
                        service.isHiddenInstall = true;
                        // The parsed Install section is kept in the static
                        // IniFile.InstallSectionDataList, which the selection form below is built
                        // from.
                        IniFile.InstallSectionDataList = Utils.GetIniFileSectionDataList(iniFilePath, "Install");

                        // product.jsonの存在チェック
                        String productJsonPath = Path.Combine(currentDir, "books", "product.json");
                        if (!File.Exists(productJsonPath))
                        {
                            // Thrown so that the catch of this branch shows the text as an error
                            // dialog.
                            throw new Exception("product.jsonが存在しません。");
                        }

                        //product.json解析
                        ProductJson productJson = service.LoadProductJson(productJsonPath);

                        // インストール権情報を取得
                        var userService = new UserService();
                        var userInfoJson = userService.LoadUserInfoJson();
                        // インストール権が存在しない場合はシリアルコードを入力させる
                        if (!userInfoJson.HasInstallPriviledge(productJson))
                        {
                            using (var serialInput = new MagicViewerCommon.Forms.SerialNumberInputForm(productJson))
                            {
                                // Cancelling the serial dialog returns before any privilege is
                                // added or any book is installed.
                                if (serialInput.ShowDialog() == DialogResult.Cancel)
                                {
                                    return;
                                }
                                // シリアルコード検証成功、インストール権ONに
                                userInfoJson.AddInstallPriviledge(productJson.Product.Id, serialInput.EncodedExpireDate, serialInput.GroupNo, serialInput.Nendo);
                            }
                        }

                        // インストール対象の教材一覧フォームを開く
                        var installBookList = new List<KeyValuePair<string, string>>();
                        using (var selectDvdTextbookForm = new MagicViewerCommon.Forms.SelectDvdTextbookForm(IniFile.InstallSectionDataList))
                        {
                            if (selectDvdTextbookForm.ShowDialog() == DialogResult.Cancel)
                            {
                                return;
                            }
                            installBookList = selectDvdTextbookForm.InstallBookList;
                        }

                        // iniのInstall節の逆順でインストールを行う
                        installBookList.Reverse();
                        // The counter is one-based and goes out with the list size, so three
                        // selected books install as 1 of 3, 2 of 3 and 3 of 3.
                        int index = 0;
                        foreach (KeyValuePair<string, string> kvp in installBookList)
                        {
                            index += 1;
                            // 拡張子の定数はドット無しのため "." を挟んで連結する
                            targetPath = Path.Combine(currentDir, kvp.Key + "." + Config.TextbookFileExtension);
                            // For a key such as bookA, the file used is bookA, a dot and the
                            // extension, in the same folder as books.ini.
                            MagicViewerCommon.Enum.InstallResult installResult = service.InstallLocalTextbook(user, targetPath, index, installBookList.Count);
                            // キャンセルまたは中断の場合は処理中止
                            if (installResult == MagicViewerCommon.Enum.InstallResult.Cancel
                                || installResult == MagicViewerCommon.Enum.InstallResult.Error)
                            {
                                // Breaking here skips the remaining books, so the completion
                                // message below is never reached.
                                break;
                            }
                            // 最後までインストールが完了した場合のみ表示
                            if (installBookList.LastOrDefault().Equals(kvp))
                            {
                                // The message appears when the pair equal to the list's last pair
                                // has been installed without the loop breaking.
                                Utils.ShowInfoMessage("インストールが完了しました。", "確認");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception thrown while reading the ini, parsing product.json,
                        // checking rights or installing is shown here and ends the batch.
                        Utils.ShowErrorMessage(ex.Message, "エラー");
                    }
                }
            },
            mutexErrorMessage
            );
        }
    }
}
