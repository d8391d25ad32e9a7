using System;
using System.IO;
using MagicViewerCommon;
using Xunit;

namespace MagicViewer.Tests
{
    public class CleanupTests
    {
        private const string Guard = "$~!$t7cREfKZ";

        private static string MakeProfiles(out string other)
        {
            var parent = TestEnv.NewTempDir();
            var home = Path.Combine(parent, "me");
            // ApplicationData はプロフィールの下の同じ場所（Windows は AppData\Roaming、Mono は XDG_CONFIG_HOME の .config）
            other = Path.Combine(parent, "other", ".config", Config.AppBasePath);
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "user_info.json"), "{}");
            // The read-only file makes the deletion cope with read-only attributes before the
            // folder can disappear.
            File.SetAttributes(Path.Combine(other, "user_info.json"), FileAttributes.ReadOnly);
            return home;
        }

        [Fact]
        public void GuardArgumentDeletesEveryProfilesAppFolder()
        {
            var home = MakeProfiles(out var other);
            // 共通アプリデータ（Mono では /usr/share）は書き込めるときだけ確かめる
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Config.AppBasePath, "cleanup_test");
            // If the shared folder cannot be created without administrator rights, the
            // shared-folder checks are skipped.
            try { Directory.CreateDirectory(common); } catch (UnauthorizedAccessException) { common = null; }
            Assert.Equal(0, TestEnv.RunExe("Cleanup.exe", "'" + Guard + "'", home));
            Assert.False(Directory.Exists(other));
            if (common != null)
            {
                Assert.False(Directory.Exists(common));
                // 後のテストのために、.ci/run と同じく全ユーザーが書き込めるフォルダに戻す
                var app = Path.GetDirectoryName(common);
                TestEnv.Output("install", "-d -m 1777 \"" + app + "\" \"" + Path.Combine(app, "tmp") + "\"");
            }
            // Only the app folder is removed. The profile's .config folder above it stays.
            Assert.True(Directory.Exists(Path.GetDirectoryName(other)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("wrong")]
        public void WithoutGuardNothingIsDeleted(string arg)
        {
            var home = MakeProfiles(out var other);
            // The exit code is 0 even when the argument is empty or wrong, so only the folder
            // shows whether anything was deleted.
            Assert.Equal(0, TestEnv.RunExe("Cleanup.exe", arg, home));
            Assert.True(Directory.Exists(other));
        }
    }
}
