/*
 * Writes debug-only log lines to a daily text file in the logs folder under AppDataPath, through
 * the default trace listener. The #define makes this file's Trace.WriteLine calls compile, while
 * Conditional("DEBUG") removes callers' Info, Warning and Error calls wherever DEBUG is undefined.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.IO;
using MagicViewerCommon.Models;

namespace MagicViewerCommon
{
    public class Logger
    {
        [Conditional("DEBUG")]
        public static void Info(string message)
        {
            WriteLine("Info", message);
        }

        [Conditional("DEBUG")]
        public static void Warning(string message)
        {
            WriteLine("Warning", message);
        }

        [Conditional("DEBUG")]
        public static void Error(string message)
        {
            WriteLine("Error", message);
        }

        private static void WriteLine(string type, string message)
        {
            var listener = Trace.Listeners["Default"] as DefaultTraceListener;
            var logDirPath = Path.Combine(Config.AppDataPath, "logs");
            var time = DateTime.Now;

            if (!Directory.Exists(logDirPath))
            {
                Directory.CreateDirectory(logDirPath);
            }

            // The file name is set on every call from the local date (yyyyMMdd.txt), so a run that
            // crosses midnight moves to the new day's file.
            listener.LogFileName = Path.Combine(logDirPath, time.ToString("yyyyMMdd") + ".txt");

            var now = time.ToString("HH:mm:ss");
            Trace.WriteLine(now + " [" + type + "] " + message);
        }
    }
}
