/*
 * Loads key=value settings from the embedded resource "MagicViewerCommon.env" on first access and
 * caches them in a static Hashtable that Get reads. Text after '#' is dropped. A line that does
 * not split into exactly two parts on '=' is ignored, so blank lines and values containing '=' are
 * skipped.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace MagicViewerCommon.Models
{
    class Env
    {
        private static Hashtable _settings = null;

        static private Hashtable Settings
        {
            get
            {
                if(_settings == null)
                {
                    LoadEnvSettings();
                }

                return _settings;
            }
        }

        static private void LoadEnvSettings()
        {
            _settings = new Hashtable();
            using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("MagicViewerCommon.env")))
            {
                string line = null;
                while ((line = sr.ReadLine()) != null)
                {
                    // コメント除去
                    if (line.IndexOf('#') >= 0)
                    {
                        line = line.Substring(0, line.IndexOf('#'));
                    }

                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        // Hashtable.Add throws on a duplicate key, so a key repeated in the file
                        // makes loading fail.
                        _settings.Add(parts[0].Trim(), parts[1].Trim());
                    }
                }
            }
        }

        public static string Get(string key)
        {
            // Returns null for an unknown key.
            return Settings[key] as string;
        }
    }
}
