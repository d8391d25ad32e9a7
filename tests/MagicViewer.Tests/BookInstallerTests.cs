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
        private static bool RunSelectTextbookPart(Form form)
        {
            if (form is SelectTextbookPartForm select && Dialogs.Get<Button>(select, "ExecuteButton").Enabled)
            {
                Dialogs.Later(select, select.SilentExecute);
                return true;
            }
            return false;
        }

        private static string InstalledFile(string bookId, string part)
        {
            return Path.Combine(Config.TextbookPath, "curri_a", bookId, part, "index.html");
        }

        [Fact]
        public void PackageInstallsBooksAndRecordsThem()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "100001");
                Packages.WriteProductJson(dir, "100001");
                Packages.GrantInstallRight();

                var service = new TextbookService { isDoubleClickInstall = true };
                using (var dialogs = new Dialogs(RunSelectTextbookPart))
                {
                    Assert.Equal(InstallResult.Success, service.InstallLocalTextbook(new User { Name = "SystemUser" }, sdb, 0, 0));
                    Assert.Empty(dialogs.Messages);
                }
                Assert.True(File.Exists(InstalledFile("100001", "000")));
                Assert.True(File.Exists(InstalledFile("100001", "001")));
                var installed = service.GetInstalledTextbook("100001");
                Assert.Equal(new[] { "000", "001" }, installed.HavePart.OrderBy(p => p));
                Assert.Equal(new[] { Packages.ProductId }, installed.ProductIds);
            });
        }

        [Fact]
        public void DvdInstallsChosenPackagesInReverseOrder()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dvd = TestEnv.NewTempDir();
                var books = Path.Combine(dvd, "books");
                Packages.WriteSdb(books, "200001");
                Packages.WriteSdb(books, "200002");
                Packages.WriteProductJson(books, "200001", "200002");
                File.WriteAllText(Path.Combine(dvd, "books.ini"), "[Other]\nx=y\n[Install]\nbooks/200001=教材1\nbooks/200002=教材2\n");
                Packages.GrantInstallRight();

                // BookInstaller の Main と同じ手順
                var iniList = Utils.GetIniFileSectionDataList(Path.Combine(dvd, "books.ini"), "Install");
                Assert.Equal(new[] { "books/200001", "books/200002" }, iniList.Select(kv => kv.Key));
                var service = new TextbookService { isHiddenInstall = true };
                var productJson = service.LoadProductJson(Path.Combine(books, "product.json"));
                Assert.True(new UserService().LoadUserInfoJson().HasInstallPriviledge(productJson));
                List<KeyValuePair<string, string>> chosen;
                using (new Dialogs(form => form is SelectDvdTextbookForm && Dialogs.Click(form, "OkButton")))
                using (var select = new SelectDvdTextbookForm(iniList))
                {
                    Assert.Equal(DialogResult.OK, select.ShowDialog());
                    chosen = select.InstallBookList;
                }
                chosen.Reverse();
                var order = new List<string>();
                using (var dialogs = new Dialogs())
                {
                    foreach (var kvp in chosen)
                    {
                        var path = Path.Combine(dvd, kvp.Key + "." + Config.TextbookFileExtension);
                        Assert.Equal(InstallResult.Success, service.InstallLocalTextbook(new User { Name = "SystemUser" }, path, order.Count + 1, chosen.Count));
                        order.Add(new TextbookService().LoadDBTextbooksJson().DBTextbooks.Last().BookId);
                    }
                    Assert.Empty(dialogs.Messages);
                }
                Assert.Equal(new[] { "200002", "200001" }, order);
                Assert.True(File.Exists(InstalledFile("200001", "001")));
            });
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

                var tried = false;
                using (var dialogs = new Dialogs(form =>
                {
                    if (!(form is SerialNumberInputForm)) return false;
                    if (!tried)
                    {
                        tried = true;
                        Dialogs.Get<TextBox>(form, "SerialNumberText1").Text = "1024AB";
                        Dialogs.Get<TextBox>(form, "SerialNumberText2").Text = "12341231";
                        Dialogs.Get<TextBox>(form, "SerialNumberText3").Text = "ZZZZ";
                        Dialogs.Click(form, "OkButton");
                        return false;
                    }
                    return Dialogs.Click(form, "CancelButton");
                }))
                {
                    Assert.Equal(InstallResult.Cancel, new TextbookService().InstallLocalTextbook(new User(), sdb));
                    Assert.StartsWith("シリアルナンバーが正しくありません。", dialogs.Messages.Single());
                }
                Assert.False(new UserService().LoadUserInfoJson().Products.Any());
                Assert.False(new TextbookService().IsTextbookInstalled("400001"));
            });
        }

        [Fact]
        public void BookNewerThanTheViewerIsSkipped()
        {
            UiThread.Run(() =>
            {
                TestEnv.UseFreshProfile();
                var dir = TestEnv.NewTempDir();
                var sdb = Packages.WriteSdb(dir, "500001", (Config.AppViewerVersion.Major + 1) + ".0");
                Packages.WriteProductJson(dir, "500001");
                Packages.GrantInstallRight();
                using (var dialogs = new Dialogs())
                {
                    Assert.Equal(InstallResult.Skip, new TextbookService().InstallLocalTextbook(new User(), sdb));
                    Assert.StartsWith("お使いのエスビューアのバージョンが古いため", dialogs.Messages.Single());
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
                using (new Dialogs(form => form is SelectTextbookPartForm && Dialogs.Get<Button>(form, "ExecuteButton").Enabled && Dialogs.Click(form, "CancelButton")))
                {
                    Assert.Equal(InstallResult.Cancel, new TextbookService { isDoubleClickInstall = true }.InstallLocalTextbook(new User(), sdb));
                }
                Assert.False(new TextbookService().IsTextbookInstalled("600001"));
            });
        }
    }
}
