using System;
using System.Diagnostics;
using System.IO;
using MagicViewerCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicViewer.Tests
{
    /// <summary>
    /// テスト用の一時フォルダと、ビルドしたプログラムの起動
    /// </summary>
    public static class TestEnv
    {
        static TestEnv()
        {
            System.Net.ServicePointManager.MaxServicePointIdleTime = 200;
            // テストのアプリドメインには起動アセンブリがないので、引数なしで何もしない Cleanup.exe を起動アセンブリにする
            // （Config.AppViewerVersion は起動アセンブリの製品バージョンを読む）
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cleanup.exe"));
            }
        }

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "mvtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 新しいユーザーのように、空のホーム（アプリデータ）で始める
        /// </summary>
        public static string UseFreshProfile()
        {
            var home = NewTempDir();
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Config.InstallType = Config.InstallTypeUser;
            // 新しいプロセスと同じく、このプロフィールの保存済みセッションを読み直す
            MagicViewerCommon.Models.UserSession.Instance.Load();
            return home;
        }

        /// <summary>
        /// テスト対象と同じフォルダにある exe を mono で起動し、終了を待つ
        /// </summary>
        public static int RunExe(string exeName, string args, string home, int timeoutMs = 60000)
        {
            using (var p = StartExe(exeName, args, home))
            {
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exeName);
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// 画面に見えているウィンドウの名前（xdotool）
        /// </summary>
        public static string[] WindowNames()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var id in Output("xdotool", "search --onlyvisible --name \"\"").Split('\n'))
            {
                if (id.Trim().Length > 0)
                {
                    names.Add(Output("xdotool", "getwindowname " + id.Trim()).Trim());
                }
            }
            return names.ToArray();
        }

        private static string Output(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        /// <summary>
        /// user を渡すと、そのユーザー名（USER）で起動する
        /// </summary>
        public static Process StartExe(string exeName, string args, string home, string user = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (user != null)
            {
                psi.EnvironmentVariables["USER"] = user;
            }
            return Process.Start(psi);
        }
    }
}
