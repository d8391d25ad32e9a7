using System;
using System.Diagnostics;
using System.Linq;

namespace BasicUserExecutor
{
    /// <summary>
    /// 管理者権限で起動された BookInstaller から呼ばれ、指定したプログラムを管理者権限なしで起動して終了を待つ
    /// 引数: プログラムのパス [引数...]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exit code 1 means no program path was given. Otherwise the started process's exit
            // code is returned.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("起動するプログラムが指定されていません。");
                return 1;
            }
            // Each argument after the program path is quoted on its own, so "x y" stays a single
            // argument.
            var arguments = string.Join(" ", args.Skip(1).Select(Quote));
            ProcessStartInfo startInfo;
            // On Windows, runas gets the whole command line as one quoted argument. Quote turns
            // the inner quotes into \".
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // 基本ユーザーの権限で起動する
                startInfo = new ProcessStartInfo("runas.exe", "/trustlevel:0x20000 " + Quote(Quote(args[0]) + " " + arguments));
            }
            else
            {
                // root で起動された場合は sudo した元のユーザーで起動する。元のユーザーがわからなければ起動しない
                var user = Environment.GetEnvironmentVariable("SUDO_USER");
                // root is refused too, because starting as root would keep administrator rights.
                if (string.IsNullOrEmpty(user) || user == "root")
                {
                    Console.Error.WriteLine("管理者権限のないユーザーがわからないため、起動できません。一般ユーザーで実行してください。");
                    return 1;
                }
                // mono runs the program as that user. -H switches HOME, and the preserved
                // variables let the window reach the display.
                startInfo = new ProcessStartInfo("sudo", "-H -u " + user + " --preserve-env=DISPLAY,XAUTHORITY,MONO_IOMAP mono " + Quote(args[0]) + " " + arguments);
            }
            startInfo.UseShellExecute = false;
            using (var process = Process.Start(startInfo))
            {
                // On Windows the started process is runas.exe, so this waits for runas and returns
                // runas's exit code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
