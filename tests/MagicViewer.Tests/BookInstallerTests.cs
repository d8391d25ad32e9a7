using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MagicViewerCommon;
using MagicViewerCommon.Enum;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using Xunit;

namespace MagicViewer.Tests
{
    public class BookInstallerTests
    {
        /// <summary>
        /// Installed books are expected under
        /// TextbookPath\curri_a\&lt;book&gt;\&lt;part&gt;\index.html, e.g. 100001 and 000 give
        /// curri_a\100001\000\index.html.
        /// </summary>
        private static string InstalledFile(string bookId, string part)
        {
            return Path.Combine(Config.TextbookPath, "curri_a", bookId, part, "index.html");
        }

        /// <summary>
        /// インストーラを一般ユーザーのプロセスとして起動し、教材を選んで完了のメッセージを閉じる
        /// </summary>
        private static void RunInstaller(string target, string home)
        {
            // The target is quoted so a temp path containing spaces reaches the installer as one
            // argument.
            using (var installer = TestEnv.StartExe("BookInstaller.exe", "\"" + target + "\"", home, normalUser: true))
            {
                try
                {
                    // 選択の画面は準備ができるまでボタンが効かないので、完了のメッセージが出るまで押す
                    Viewer.Wait(() =>
                    {
                        TestEnv.Click("インストール");
                        return TestEnv.WindowNames().Contains("インストールが完了しました。");
                    }, 60000);
                    // Wait repeats the click until it succeeds.
                    Viewer.Wait(() => TestEnv.Click("OK"));
                    Assert.True(installer.WaitForExit(30000));
                }
                finally
                {
                    // Runs even when an assertion fails, so a hung installer is not left running
                    // after the test.
                    if (!installer.HasExited) installer.Kill();
                }
            }
        }

        [Fact]
        public void PackageInstallsBooksAndRecordsThem()
        {
            var home = TestEnv.UseFreshProfile();
            var dir = TestEnv.NewTempDir();
            var sdb = Packages.WriteSdb(dir, "100001");
            Packages.WriteProductJson(dir, "100001");
            Packages.GrantInstallRight();

            RunInstaller(sdb, home);
            Assert.True(File.Exists(InstalledFile("100001", "000")));
            Assert.True(File.Exists(InstalledFile("100001", "001")));
            var installed = new TextbookService().GetInstalledTextbook("100001");
            // HavePart may come in any order, so it is sorted before comparing.
            Assert.Equal(new[] { "000", "001" }, installed.HavePart.OrderBy(p => p));
            Assert.Equal(new[] { Packages.ProductId }, installed.ProductIds);
        }

        [Fact]
        public void DvdInstallsChosenPackagesInReverseOrder()
        {
            var home = TestEnv.UseFreshProfile();
            var dvd = TestEnv.NewTempDir();
            var books = Path.Combine(dvd, "books");
            Packages.WriteSdb(books, "200001");
            Packages.WriteSdb(books, "200002");
            Packages.WriteProductJson(books, "200001", "200002");
            // Only the [Install] entries name packages; the [Other] section must be ignored. Keys
            // are paths relative to the DVD folder.
            File.WriteAllText(Path.Combine(dvd, "books.ini"), "[Other]\nx=y\n[Install]\nbooks/200001=教材1\nbooks/200002=教材2\n");
            Packages.GrantInstallRight();

            // DVD のフォルダの中のパス（BookInstaller はそのフォルダ名を使う）
            RunInstaller(Path.Combine(dvd, "setup"), home);
            // Books are recorded in reverse of their books.ini order: 200002 first.
            Assert.Equal(new[] { "200002", "200001" }, new TextbookService().LoadDBTextbooksJson().DBTextbooks.Select(book => book.BookId));
            Assert.True(File.Exists(InstalledFile("200001", "001")));
        }

        [Fact]
        public void DvdSelectionCanBeNarrowedOrCancelled()
        {
            UiThread.Run(() =>
            {
                var list = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("books/1", "教材1"),
                    new KeyValuePair<string, string>("books/2", "教材2"),
                };
                using (new Dialogs(form =>
                {
                    if (!(form is SelectDvdTextbookForm)) return false;
                    // Unchecking the first item leaves only books/2 to install.
                    Dialogs.Get<CheckedListBox>(form, "BookListBox").SetItemChecked(0, false);
                    return Dialogs.Click(form, "OkButton");
                }))
                using (var select = new SelectDvdTextbookForm(list))
                {
                    Assert.Equal(DialogResult.OK, select.ShowDialog());
                    Assert.Equal(new[] { "books/2" }, select.InstallBookList.Select(kv => kv.Key));
                }
                using (new Dialogs(form => form is SelectDvdTextbookForm && Dialogs.Click(form, "CancelButton")))
                using (var select = new SelectDvdTextbookForm(list))
                {
                    Assert.Equal(DialogResult.Cancel, select.ShowDialog());
                }
            });
        }

        [Fact]
        public void BookMissingFromProductJsonIsRejected()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "300001");
                // product.json lists 999999 but not 300001, so the package is invalid; a missing
                // file gives a different message.
                Packages.WriteProductJson(dir, "999999");
                Packages.GrantInstallRight();
                var ex = Assert.Throws<Exception>(() => new TextbookService().InstallLocalTextbook(new User(), sdb));
                Assert.Equal("product.jsonが不正です。", ex.Message);

                File.Delete(Path.Combine(dir, "product.json"));
                ex = Assert.Throws<Exception>(() => new TextbookService().InstallLocalTextbook(new User(), sdb));
                Assert.Equal("product.jsonが存在しません。", ex.Message);
            });
        }

        [Fact]
        public void WithoutInstallRightTheSerialDialogRefusesAndCancelEnds()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "400001");
                Packages.WriteProductJson(dir, "400001");

                // No install right is granted, so the serial dialog appears; a wrong serial is
                // refused before Cancel ends it.
                using (var dialogs = new Dialogs(Dialogs.WrongSerialThenCancel<SerialNumberInputForm>()))
                {
                    Assert.Equal(InstallResult.Cancel, new TextbookService().InstallLocalTextbook(new User(), sdb));
                    Assert.StartsWith("シリアルナンバーが正しくありません。", dialogs.Messages.Single());
                }
                // A cancelled install records no product and installs no book.
                Assert.False(new UserService().LoadUserInfoJson().Products.Any());
                Assert.False(new TextbookService().IsTextbookInstalled("400001"));
            });
        }

        [Fact]
        public void ExpiredProductGivesNoInstallRight()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "700001");
                Packages.WriteProductJson(dir, "700001");
                var yesterday = DateTime.Today.AddDays(-1);
                // The year goes in as two digits and month and day without leading zeros ("3", not
                // "03"); an expiry of yesterday must not count as a right.
                Packages.GrantInstallRight(Utils.EncodeExpireDatetime(yesterday.ToString("yy"), yesterday.Month.ToString(), yesterday.Day.ToString()));
                var productJson = new TextbookService().LoadProductJson(Path.Combine(dir, "product.json"));
                Assert.False(new UserService().LoadUserInfoJson().HasInstallPriviledge(productJson));
                var opened = false;
                // The assignment yields true, so the flag is set and the click still runs.
                using (new Dialogs(form => form is SerialNumberInputForm && (opened = true) && Dialogs.Click(form, "CancelButton")))
                {
                    Assert.Equal(InstallResult.Cancel, new TextbookService().InstallLocalTextbook(new User(), sdb));
                }
                Assert.True(opened);
            });
        }

        [Fact]
        public void BookNewerThanTheViewerIsSkipped()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                // The book's version is one major above the viewer's, e.g. viewer 3.x gives "4.0".
                var sdb = Packages.WriteSdb(dir, "500001", (Config.AppViewerVersion.Major + 1) + ".0");
                Packages.WriteProductJson(dir, "500001");
                Packages.GrantInstallRight();
                using (var dialogs = new Dialogs())
                {
                    Assert.Equal(InstallResult.Skip, new TextbookService().InstallLocalTextbook(new User(), sdb));
                    Assert.StartsWith("お使いのエスビューアのバージョンでは、インストールができない教材があります。", dialogs.Messages.Single());
                }
                Assert.False(new TextbookService().IsTextbookInstalled("500001"));
            });
        }

        [Fact]
        public void CancelledPartSelectionCancelsTheInstall()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "600001");
                Packages.WriteProductJson(dir, "600001");
                Packages.GrantInstallRight();
                // The handler answers false until ExecuteButton is enabled and only then presses
                // Cancel.
                using (new Dialogs(form => form is SelectTextbookPartForm && Dialogs.Get<Button>(form, "ExecuteButton").Enabled && Dialogs.Click(form, "CancelButton")))
                {
                    Assert.Equal(InstallResult.Cancel, new TextbookService { isDoubleClickInstall = true }.InstallLocalTextbook(new User(), sdb));
                }
                Assert.False(new TextbookService().IsTextbookInstalled("600001"));
            });
        }
    }
}
