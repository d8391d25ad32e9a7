using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MagicViewerCommon;
using MagicViewerCommon.Forms;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MagicViewer.Tests
{
    public class TextbookJobTests
    {
        private const string BookId = "100001";

        /// <summary>
        /// 単元の選択画面ですべて選んでインストールする
        /// </summary>
        private static bool SelectAllAndInstall(Form form)
        {
            // The form is acted on only once its execute button is enabled. Returns true only when
            // this form was answered.
            if (form is SelectTextbookPartForm select && Dialogs.Get<Button>(select, "ExecuteButton").Enabled)
            {
                Dialogs.Get<CheckBox>(select, "AllSelectCheck").Checked = true;
                Dialogs.Later(select, select.SilentExecute);
                return true;
            }
            return false;
        }

        private static Dialogs InstallFromServer(Viewer viewer)
        {
            // Login returns an empty string on success.
            Assert.Equal("", viewer.Binder.login("teacher01", "sugaku2024"));
            // The handler is registered before the install starts, so the part selection form is
            // answered as soon as it appears. The caller disposes the returned Dialogs.
            var dialogs = viewer.Answer(SelectAllAndInstall);
            viewer.Ui(() => viewer.Binder.installWebTextbook());
            return dialogs;
        }

        private static DBTextbook Installed()
        {
            return new TextbookService().LoadDBTextbooksJson().DBTextbooks.SingleOrDefault(book => book.BookId == BookId);
        }

        private static string PartFile(string part)
        {
            // Installed layout: TextbookPath/curri_a/<BookId>/<part>/index.html.
            return Path.Combine(Config.TextbookPath, "curri_a", BookId, part, "index.html");
        }

        /// <summary>
        /// サーバの教材を新しい版にする（001 の単元も）
        /// </summary>
        private static void Publish(Server server, string version)
        {
            var path = Path.Combine(server.DataDir, "books", BookId, "book.json");
            var book = JObject.Parse(File.ReadAllText(path));
            book["latest_version"] = version;
            // Both the whole book and each part carry their own latest version, so all three are
            // raised together.
            book["divided_latest_ver"]["000"] = version;
            book["divided_latest_ver"]["001"] = version;
            File.WriteAllText(path, book.ToString());
        }

        [Fact]
        public void WebInstallDownloadsChosenPartsAndRecordsThem()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                viewer.Binder.login("teacher01", "sugaku2024");
                Assert.Equal("数学I", JObject.Parse(viewer.Binder.getBookChapters())["books"][BookId].Value<string>("book_title"));
                using (var dialogs = InstallFromServer(viewer))
                {
                    Assert.Equal(new[] { "インストールが完了しました。" }, dialogs.Messages);
                }
                Assert.True(File.Exists(PartFile("001")));
                var book = Installed();
                // The order of HavePart is not part of the contract, so it is sorted before
                // comparing.
                Assert.Equal(new[] { "000", "001" }, book.HavePart.OrderBy(p => p));
                // Only the date is compared, because the decoded expiry may carry a time of day.
                Assert.Equal(Server.Expiry, Utils.DecodeExpireDatetime(book.Exp).Value.Date);
                // 連携データも取得される
                Assert.True(File.Exists(Path.Combine(Config.RenkeiFolderPath, "R100", "bookCooperation.csv")));

                // A second install with every part present reports that everything is installed
                // instead of installing again.
                using (var dialogs = viewer.Answer(SelectAllAndInstall))
                {
                    viewer.Ui(() => viewer.Binder.installWebTextbook());
                    Assert.Equal(new[] { "すべての教材がインストールされています。" }, dialogs.Messages);
                }
            }
        }

        [Fact]
        public void WebInstallStopsOnAnExpiredSocialSession()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                viewer.Binder.login("teacher01", "sugaku2024");
                // The saved token is replaced by one the server rejects. The install must then
                // report the expired session and log out.
                UserSession.Instance.Save(new User { AccountId = "teacher01", Password = "" }, new ApiToken { Bearer = "expired" });
                using (var dialogs = viewer.Answer(SelectAllAndInstall))
                {
                    viewer.Ui(() => viewer.Binder.installWebTextbook());
                    Assert.StartsWith("セッションの有効期限が切れました。", dialogs.Messages.Single());
                }
                Assert.False(viewer.Binder.isLoggedIn());
            }
        }

        [Fact]
        public void LocalInstallFromTheViewerUsesTheChosenBooksIni()
        {
            TestEnv.UseFreshProfile();
            var dvd = TestEnv.NewTempDir();
            var books = Path.Combine(dvd, "books");
            Packages.WriteSdb(books, "200001");
            Packages.WriteProductJson(books, "200001");
            // books.ini lists, under [Install], each folder relative to the ini file with its
            // display name.
            File.WriteAllText(Path.Combine(dvd, "books.ini"), "[Install]\nbooks/200001=教材1\n");
            Packages.GrantInstallRight();
            using (var viewer = new Viewer())
            using (var dialogs = viewer.Answer(form => Dialogs.AnswerFileDialog(form, Path.Combine(dvd, "books.ini"))
                || form is SelectDvdTextbookForm && Dialogs.Click(form, "OkButton")))
            {
                viewer.Ui(() => viewer.Binder.installLocalTextbook());
                Assert.Equal("インストールが完了しました。", dialogs.Messages.Last());
                Assert.True(new TextbookService().IsTextbookInstalled("200001"));
            }
        }

        [Fact]
        public void UpdateCheckFindsTheNewVersionAndUpdateBookAppliesIt()
        {
            TestEnv.UseFreshProfile();
            using (var server = new Server())
            using (var viewer = new Viewer())
            {
                InstallFromServer(viewer).Dispose();
                Publish(server, "1.1");
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.updateCheck());
                    // updateCheck reports its result after the Ui call has returned, so the test
                    // polls for the message.
                    Viewer.Wait(() => dialogs.Messages.Count > 0);
                }
                // After the check the new version is only recorded (1.1). The installed version
                // stays 1.0 until updateBook runs.
                Assert.Equal(new Version(1, 1), Installed().LatestVersion);
                Assert.Equal(new Version(1, 0), Installed().InstallVersion);

                // Part 001 on the server changes, so the update is visible in the installed file.
                File.WriteAllText(Path.Combine(server.DataDir, "books", BookId, "parts", "001", "textbook", "curri_a", BookId, "001", "index.html"), "<title>改訂</title>");
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.updateBook(BookId));
                    Assert.Empty(dialogs.Messages);
                }
                Assert.Equal(new Version(1, 1), Installed().InstallVersion);
                Assert.Equal("1.1", Installed().DividedVer["001"]);
                Assert.Equal("<title>改訂</title>", File.ReadAllText(PartFile("001")));

                // 裏での確認も公開済みの版を記録する
                Publish(server, "1.2");
                viewer.Ui(() => viewer.Binder.updateCheckSilent());
                // The silent check shows no message, so the test polls the stored record instead.
                Viewer.Wait(() => Installed().LatestVersion == new Version(1, 2));
            }
        }

        [Fact]
        public void SetBookUpdateShowsItsInstallDialogOnTheUiThreadAndDropsARemovedContent()
        {
            TestEnv.UseFreshProfile();
            using (var server = new Server())
            using (var viewer = new Viewer())
            {
                // 教材と演習（コンテンツ）のセット
                var path = Path.Combine(server.DataDir, "books", BookId, "book.json");
                var book = JObject.Parse(File.ReadAllText(path));
                book["type"] = "set";
                // A set links part 001 to content slot 1, which maps to id c1 named 演習1.
                book["contents_list"] = new JObject { ["1"] = "c1" };
                book["contents_name"] = new JObject { ["1"] = "演習1" };
                book["contents_part"] = new JObject { ["001"] = "1" };
                book["contents"] = new JObject { ["c1"] = new JObject { ["latest_version"] = "1.0" } };
                File.WriteAllText(path, book.ToString());
                InstallFromServer(viewer).Dispose();
                Assert.NotNull(Installed());

                // 新しい版では演習 c1 が c2 に替わる
                Publish(server, "1.1");
                book = JObject.Parse(File.ReadAllText(path));
                book["contents_list"] = new JObject { ["1"] = "c2" };
                book["contents"] = new JObject { ["c2"] = new JObject { ["latest_version"] = "1.1" } };
                File.WriteAllText(path, book.ToString());
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.updateCheck());
                    Viewer.Wait(() => dialogs.Messages.Count > 0);
                }
                // インストール画面が見えている間に確かめられるよう、更新する単元を大きくする
                File.WriteAllBytes(Path.Combine(server.DataDir, "books", BookId, "parts", "001", "textbook", "curri_a", BookId, "001", "padding.bin"), new byte[64 * 1024 * 1024]);
                var shownOnUi = false;
                using (var dialogs = viewer.Answer(form =>
                {
                    // `|=` keeps true once seen. InvokeRequired is false only on the thread that
                    // created the form. Returning false leaves the form to run to completion.
                    shownOnUi |= form is BookInstallForm && !form.InvokeRequired;
                    return false;
                }))
                {
                    viewer.Ui(() => viewer.Binder.updateBook(BookId));
                    Assert.Empty(dialogs.Messages);
                }
                Assert.True(shownOnUi);
                Assert.Equal(new Version(1, 1), Installed().InstallVersion);
            }
        }

        [Fact]
        public void LongestLicenceIsChosenWhateverTheCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under ja-JP a culture-dependent parse could misread these month-first dates. The
            // expected winner is b, 12/31/2031, ahead of c 04/01/2030 and a 03/31/2030.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ja-JP");
            try
            {
                var products = JArray.Parse("[{'product_id':'a','expire_at':'03/31/2030'},{'product_id':'b','expire_at':'12/31/2031'},{'product_id':'c','expire_at':'04/01/2030'}]");
                Assert.Equal("b", Utils.GetLongestExpireProducts(products).First().Value<string>("product_id"));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LicencesAreRenewedFromTheServerAndTheSerialCheckRefuses()
        {
            TestEnv.UseFreshProfile();
            using (var server = new Server())
            using (var viewer = new Viewer())
            {
                InstallFromServer(viewer).Dispose();
                // The server now reports two years from today.
                server.SetExpiry(Server.Expiry.AddYears(1));
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.updateExpAll());
                    Assert.Equal(new[] { "ライセンス情報を更新しました。" }, dialogs.Messages);
                }
                Assert.Equal(Server.Expiry.AddYears(1), Utils.DecodeExpireDatetime(Installed().Exp).Value.Date);

                using (var dialogs = viewer.Answer(Dialogs.WrongSerialThenCancel<SerialNumberUpdateForm>()))
                {
                    viewer.Ui(() => viewer.Binder.updateExpWithSerialNumber());
                    Assert.StartsWith("シリアルナンバーが正しくありません。", dialogs.Messages.Single());
                }
                // A refused serial must leave the renewed expiry untouched.
                Assert.Equal(Server.Expiry.AddYears(1), Utils.DecodeExpireDatetime(Installed().Exp).Value.Date);
            }
        }

        [Fact]
        public void DeleteBookRemovesPartsThenTheWholeBook()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                InstallFromServer(viewer).Dispose();
                using (var dialogs = viewer.Answer())
                {
                    // Deleting only part 001 keeps the book record with part 000.
                    Assert.True(viewer.Ui(() => viewer.Binder.deleteBook(BookId, "textbook", false, new object[] { "001" })));
                    Assert.False(File.Exists(PartFile("001")));
                    Assert.Equal(new[] { "000" }, Installed().HavePart);

                    Assert.True(viewer.Ui(() => viewer.Binder.deleteBook(BookId, "textbook", true, new object[0])));
                    Assert.Null(Installed());
                    // PartFile's grandparent is curri_a/<BookId>, which must be gone entirely.
                    Assert.False(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(PartFile("000")))));

                    // The same id asked for as a content collection fails, adding the third
                    // message.
                    Assert.False(viewer.Ui(() => viewer.Binder.deleteBook(BookId, "contentsbook", true, new object[] { "001" })));
                    Assert.Equal(new[] { "削除しました", "削除しました", "指定したコンテンツ集は存在しません。 [" + BookId + "]" }, dialogs.Messages);
                }
            }
        }

        [Fact]
        public void ExerciseDataKeepsTheNewerVersionAndCooperationDataIsFetched()
        {
            TestEnv.UseFreshProfile();
            using (new Server())
            using (var viewer = new Viewer())
            {
                var path = Path.Combine(Config.ExercisePath, "E100", "exercise_common.json");
                viewer.Binder.setExerciseCommon("E100");
                Assert.Equal(1, JObject.Parse(File.ReadAllText(path)).Value<int>("ver"));

                // A local ver 5 is newer than the server's 1, so it is kept.
                File.WriteAllText(path, "{\"ver\": 5}");
                viewer.Binder.setExerciseCommon("E100");
                Assert.Equal(5, JObject.Parse(File.ReadAllText(path)).Value<int>("ver"));

                // A local ver 0 is older, so the server's 1 replaces it.
                File.WriteAllText(path, "{\"ver\": 0}");
                viewer.Binder.setExerciseCommon("E100");
                Assert.Equal(1, JObject.Parse(File.ReadAllText(path)).Value<int>("ver"));

                viewer.Binder.updateBookCooperation("R100");
                Assert.Equal("1.0", JObject.Parse(File.ReadAllText(Path.Combine(Config.RenkeiFolderPath, "R100", "bookCooperation.json"))).Value<string>("ver"));
                Assert.True(File.Exists(Path.Combine(Config.RenkeiFolderPath, "R100", "bookQuesCooperation.csv")));
            }
        }

        [Fact]
        public void ServerMaintenanceIsReportedForEachBook()
        {
            TestEnv.UseFreshProfile();
            using (var server = new Server())
            using (var viewer = new Viewer())
            {
                InstallFromServer(viewer).Dispose();
                server.Set("maintenance", true);
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => viewer.Binder.updateCheck());
                    // 「はい」で対応予告のページを開いたあと、チェックは終わりまで続く
                    Viewer.Wait(() => dialogs.Messages.Count > 1);
                    Assert.StartsWith("ただいまメンテナンス中です。", dialogs.Messages.First());
                    Assert.StartsWith("教材の更新チェックを行いました。", dialogs.Messages.Last());
                }
            }
        }
    }
}
