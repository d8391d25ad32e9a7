using System;
using System.IO;
using MagicViewerCommon;

namespace Cleanup
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Without the exact guard argument as the first argument, the program exits without
            // deleting anything.
            if (args.Length == 0 || args[0] != "$~!$t7cREfKZ")
                return;
            // remove the application's folder and saved settings from all users' AppData
            foreach (var userProfileDir in Directory.GetDirectories(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).FullName))
            {
                // Each profile is tried separately, so one failure still lets the remaining
                // profiles be processed.
                try
                {
                    Utils.SafeDeleteDirectory(Path.Combine(userProfileDir, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Substring(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Length).TrimStart(Path.DirectorySeparatorChar), Config.AppBasePath), true);
                }
                catch (Exception) { }
            }

            // remove the application's folder from Common AppData
            try
            {
                Utils.SafeDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Config.AppBasePath), true);
            }
            catch (Exception) { }
        }
    }
}
