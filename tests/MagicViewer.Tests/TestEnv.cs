using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// xdg-open に渡されたもの（テストではデスクトップのアプリを起動せず、PATH の先頭の xdg-open がここに書く）
        /// </summary>
        public static readonly string OpenedLog;

        static TestEnv()
        {
            // Idle keep-alive connections expire after 200 ms, so a request rarely reuses a socket
            // to a server that has already been stopped.
            System.Net.ServicePointManager.MaxServicePointIdleTime = 200;
            var bin = NewTempDir();
            OpenedLog = Path.Combine(bin, "opened.log");
            // The script appends its first argument as one line. OpenedLog is inside single
            // quotes, so the temp path must not contain one.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$1\" >> '" + OpenedLog + "'\n");
            Output("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"");
            // Prepending makes this xdg-open win over the system one, for this process and every
            // child it starts.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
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
                // On timeout the process is killed and the exe name goes into the exception.
                // ExitCode is read only after exit.
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exeName);
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// 画面に見えているウィンドウのIDと名前（xdotool。名前の検索は日本語に合わないので、一つずつ名前を読む）
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Windows()
        {
            foreach (var id in Output("xdotool", "search --onlyvisible --name \"\"").Split('\n'))
            {
                if (id.Trim().Length > 0)
                {
                    yield return new KeyValuePair<string, string>(id.Trim(), Output("xdotool", "getwindowname " + id.Trim()).Trim());
                }
            }
        }

        public static string[] WindowNames()
        {
            return Windows().Select(window => window.Value).ToArray();
        }

        /// <summary>
        /// 名前のウィンドウ（Mono ではボタンやラベルも名前つきのウィンドウ）があればクリックする
        /// </summary>
        public static bool Click(string name)
        {
            // With no match, FirstOrDefault yields a default pair whose Key is null. Of several
            // windows sharing a name, only the first is clicked.
            var id = Windows().FirstOrDefault(window => window.Value == name).Key;
            if (id != null)
            {
                // Moves to 3,3 pixels inside the window's top-left corner, then clicks the left
                // button.
                Output("xdotool", "mousemove --window " + id + " 3 3 click 1");
            }
            return id != null;
        }

        public static string Output(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit, so a child that fills the
                // pipe cannot deadlock with the wait.
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        /// <summary>
        /// user を渡すと、そのユーザー名（USER）で起動する。normalUser なら、テストが root のときは
        /// 一般ユーザー（nobody）として起動する（BookInstaller は管理者で起動されると一般ユーザーで起動し直すため）
        /// </summary>
        public static Process StartExe(string exeName, string args, string home, string user = null, bool normalUser = false)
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
            // MONO_IOMAP=all makes Mono tolerate case and backslash differences in file paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (user != null)
            {
                psi.EnvironmentVariables["USER"] = user;
            }
            if (normalUser && Utils.IsAdmin())
            {
                // ホームを nobody のものにし、X の認証ファイルも渡す
                var xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (xauthority != null)
                {
                    // The Xauthority copy is made before the chown, so it ends up owned by nobody
                    // and the demoted process can still reach the X display.
                    File.Copy(xauthority, Path.Combine(home, ".Xauthority"), true);
                    psi.EnvironmentVariables["XAUTHORITY"] = Path.Combine(home, ".Xauthority");
                }
                Output("chown", "-R nobody:nogroup \"" + home + "\"");
                psi.EnvironmentVariables["USER"] = "nobody";
                psi.FileName = "setpriv";
                // psi.Arguments already holds the quoted exe and its arguments. setpriv runs mono
                // as nobody:nogroup with no supplementary groups.
                psi.Arguments = "--reuid=nobody --regid=nogroup --clear-groups mono " + psi.Arguments;
            }
            return Process.Start(psi);
        }
    }
}
