using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MagicViewerCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MagicViewer.Tests
{
    public class LocalDataTests
    {
        [Fact]
        public void StorageIsKeptInsideItsBaseFolders()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var binder = viewer.Binder;
                // Storage keys have no extension. "default/settings" becomes
                // UserAppDBPath/default/settings.json.
                binder.writeStorage("default/settings", "{\"a\":1}");
                Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(Config.UserAppDBPath, "default", "settings.json")));
                Assert.Equal("{\"a\":1}", binder.loadStorage("default/settings"));
                // The "shared/" prefix goes under AppDBPath instead of the per-user folder.
                binder.writeStorage("shared/textbooks", "{\"t\":2}");
                Assert.True(File.Exists(Path.Combine(Config.AppDBPath, "shared", "textbooks.json")));

                // Keys that climb out of the base folder fail in three ways: write throws, load
                // returns an empty string, and remove returns false.
                Assert.Throws<ArgumentException>(() => binder.writeStorage("../../outside/file", "x"));
                Assert.Equal("", binder.loadStorage("../../../../etc/hostname"));
                Assert.False(binder.removeFile("../../../outside.json"));

                // user_info を書くとバックアップも新しくなる
                var userInfo = JObject.Parse(binder.getUserInfo());
                userInfo["select"]["name"] = "先生";
                // "/user_info" with a leading slash is the key for the user information file
                // itself.
                binder.writeStorage("/user_info", userInfo.ToString());
                Assert.Equal("先生", JObject.Parse(File.ReadAllText(Config.DBUserInfoBkJsonFilePath))["select"].Value<string>("name"));

                // removeFile takes a path relative to the app data folder, "books/DB/…", not a
                // storage key.
                Assert.True(binder.removeFile("books/DB/default/settings.json"));
                Assert.False(File.Exists(Path.Combine(Config.UserAppDBPath, "default", "settings.json")));
            }
        }

        [Fact]
        public void UsersAreAddedExportedAndRemoved()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var binder = viewer.Binder;
                Assert.True(binder.addUser("user2"));
                Assert.True(Directory.Exists(Path.Combine(Config.UserAppDBPath, "user2")));
                binder.writeStorage("default/ws_info", "{\"index\":[\"p1\"]}");
                var export = JObject.Parse(binder.getExportData());
                Assert.NotNull(export["dbsinfo"]);
                Assert.NotNull(export["dbsdata"]);
                // Importing an object with no data yields an empty JSON array.
                Assert.Equal("[]", binder.importData("{}"));

                // For user2 the call returns false, yet its folder is gone. For "default" it
                // returns true and the name leaves the users list.
                Assert.False(binder.removeUser("user2"));
                Assert.False(Directory.Exists(Path.Combine(Config.UserAppDBPath, "user2")));
                Assert.True(binder.removeUser("default"));
                Assert.DoesNotContain("\"default\"", JObject.Parse(binder.getUserInfo())["users"].ToString());

                // 基のフォルダの外は消さない
                var outside = Path.Combine(Path.GetDirectoryName(Config.AppDataPath), "mv_outside");
                Directory.CreateDirectory(outside);
                Assert.False(binder.removeDir("../mv_outside"));
                Assert.False(binder.removeDirUser("../mv_outside"));
                Assert.False(binder.removeUser("../../../mv_outside"));
                Assert.True(Directory.Exists(outside));
                Directory.Delete(outside);

                binder.deleteAllUserData();
                // removeDirUser and removeDir also take paths relative to the app data folder.
                Assert.True(binder.removeDirUser("books/DB/user2"));
                Assert.True(binder.removeDir("books/tmp"));
            }
        }

        [Fact]
        public void LocalFilesAreOpenedOrWarnedAndChosenInTheDialog()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var file = Path.Combine(TestEnv.NewTempDir(), "memo.txt");
                File.WriteAllText(file, "x");
                using (var dialogs = viewer.Answer(form => Dialogs.AnswerFileDialog(form, file)))
                {
                    Assert.Equal(file, viewer.Ui(() => viewer.Binder.getLocalFilePath()));
                    // A missing file shows a single message and opens nothing.
                    viewer.Ui(() => viewer.Binder.openLocalFile(file + ".missing"));
                    Assert.Equal(new[] { "ファイルは存在しません" }, dialogs.Messages);
                    // 既存のファイル、スクリーンショットのフォルダ、外部のリンクはデスクトップの xdg-open で開く
                    File.Delete(TestEnv.OpenedLog);
                    viewer.Ui(() => viewer.Binder.openLocalFile(file));
                    viewer.Ui(() => viewer.Binder.openScreenShot());
                    viewer.Ui(() => viewer.Form.HandleBrowserBeforePopup(new Uri("https://example.org/page")));
                    // Opening is asynchronous, so this waits until all three lines are written.
                    Viewer.Wait(() => File.Exists(TestEnv.OpenedLog) && File.ReadAllLines(TestEnv.OpenedLog).Length == 3);
                    Assert.Equal(new[] { file, Config.PicturePath, "https://example.org/page" }, File.ReadAllLines(TestEnv.OpenedLog));
                    // Opening an existing file adds no message.
                    Assert.Single(dialogs.Messages);
                }
            }
        }

        [Fact]
        public void OriginalBooksRoundTripWithThePasswordOfTheirExtension()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var source = Config.GetEditBookPath("t1");
                Directory.CreateDirectory(Path.Combine(source, "Document"));
                File.WriteAllText(Path.Combine(source, "Document", "page.txt"), "内容");
                // The selected tab's Tag names the edit book that is exported.
                viewer.Ui(() => viewer.Form.SelectedTab.Tag = "t1");
                var saved = Path.Combine(TestEnv.NewTempDir(), "book.spo");
                using (var dialogs = viewer.Answer(form => Dialogs.AnswerFileDialog(form, saved)))
                {
                    // The first argument sets the package type and its password. The file is
                    // written to the path typed into the dialog, not to "book.pdf".
                    Assert.True(viewer.Ui(() => viewer.Binder.exportOriginalBook("spo", "book.pdf")));
                    Assert.False(viewer.Ui(() => viewer.Binder.exportOriginalBook("xyz", "book.xyz")));
                    Assert.Equal(new[] { "保存できない拡張子です。[xyz]" }, dialogs.Messages);
                }
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(saved))
                {
                    Assert.True(zip.GetEntry("Document/page.txt").IsCrypted);
                }

                using (viewer.Answer(form => Dialogs.AnswerFileDialog(form, saved)))
                {
                    // Reads the same saved file back through the dialog into book t2.
                    var result = JObject.Parse(viewer.Ui(() => viewer.Binder.importOriginalBook("t2")));
                    Assert.Equal("spo", result.Value<string>("ext"));
                    Assert.True(result.Value<bool>("has_document"));
                }
                Assert.Equal("内容", File.ReadAllText(Path.Combine(Config.GetEditBookPath("t2"), "Document", "page.txt")));

                // 検索窓からの base64 のデータ（sch の小文字のパスワード）
                var sch = Packages.Zip(new Dictionary<string, byte[]> { ["Document/q.txt"] = Packages.Text("q") }, Config.EditBookPassword.ToLower());
                var fromSearch = JObject.Parse(viewer.Ui(() => viewer.Binder.importOriginalBook("t3", Convert.ToBase64String(sch))));
                Assert.Equal("sch", fromSearch.Value<string>("ext"));
                Assert.True(File.Exists(Path.Combine(Config.GetEditBookPath("t3"), "Document", "q.txt")));
            }
        }

        [Fact]
        public void SpeechUsesTheInstalledVoicesAndReportsItsState()
        {
            TestEnv.UseFreshProfile();
            using (var viewer = new Viewer())
            {
                var binder = viewer.Binder;
                Assert.Contains(JArray.Parse(binder.getInstalledVoices()), voice => voice.Value<string>("lang") == "ja");
                // The state stays "not ready" until a voice is chosen. Speaking before that only
                // shows a message.
                Assert.Equal("not ready", binder.getSpeechState());
                using (var dialogs = viewer.Answer())
                {
                    viewer.Ui(() => binder.speech("こんにちは", 0));
                    Assert.Equal(new[] { "ボイスが選択されていません" }, dialogs.Messages);
                }
                // A culture with no installed voice is refused and leaves the state unchanged.
                Assert.False(binder.selectSpeechVoice("bo-CN", ""));
                Assert.True(binder.selectSpeechVoice("ja-JP", ""));
                Assert.Equal("ready", binder.getSpeechState());
                using (var dialogs = viewer.Answer())
                {
                    // The rate must lie in -10 to 10, so 11 is rejected with a message.
                    viewer.Ui(() => binder.speech("こんにちは", 11));
                    Assert.Equal(new[] { "-10～10の範囲で指定してください" }, dialogs.Messages);
                }
                viewer.Ui(() => binder.speech("こんにちは。これは読み上げのテストです。", 0));
                // 音声デバイスで実時間に読み上げている間
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("speaking", binder.getSpeechState());
                viewer.Ui(() => binder.pauseSpeech());
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("paused", binder.getSpeechState());
                viewer.Ui(() => binder.resumeSpeech());
                Assert.Equal("speaking", binder.getSpeechState());
                viewer.Ui(() => binder.changeSpeechRate(3));
                viewer.Ui(() => binder.stopSpeech());
                Assert.Equal("ready", binder.getSpeechState());
            }
        }
    }
}
