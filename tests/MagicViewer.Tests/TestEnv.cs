using System;
using System.Diagnostics;
using System.IO;

namespace MagicViewer.Tests
{
    /// <summary>
    /// テスト用の一時フォルダと、ビルドしたプログラムの起動
    /// </summary>
    public static class TestEnv
    {
        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "mvtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// テスト対象と同じフォルダにある exe を mono で起動し、終了を待つ
        /// </summary>
        public static int RunExe(string exeName, string args, string home, int timeoutMs = 60000)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exeName);
                }
                return p.ExitCode;
            }
        }
    }
}
