// Stand-in for System.Speech.Synthesis, which Mono does not have. The members the viewer calls
// hand the work to Debian's espeak-ng: its voices are the installed voices, speaking runs it,
// Pause/Resume/cancel act on that run (SIGSTOP/SIGCONT/kill), State follows it, and
// SpeakCompleted is raised at its end.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Speech.Synthesis
{
    public enum SynthesizerState
    {
        Ready,
        Speaking,
        Paused,
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture, string file)
        {
            Name = name;
            Culture = culture;
            File = file;
        }

        public string Name { get; }
        public CultureInfo Culture { get; }
        internal string File { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null)
        {
        }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private readonly object _lock = new object();
        private VoiceInfo _voice;
        private Process _process;
        private bool _cancelled;

        public int Rate { get; set; }

        public SynthesizerState State { get; private set; } = SynthesizerState.Ready;

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        /// <summary>
        /// espeak-ng --voices: "Pty Language Age/Gender VoiceName File ..."
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var voices = new List<InstalledVoice>();
            var startInfo = new ProcessStartInfo("espeak-ng", "--voices") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                foreach (var line in process.StandardOutput.ReadToEnd().Split('\n').Skip(1))
                {
                    var columns = Regex.Split(line.Trim(), @"\s+");
                    if (columns.Length < 5)
                    {
                        continue;
                    }
                    try
                    {
                        voices.Add(new InstalledVoice(new VoiceInfo(columns[3], new CultureInfo(columns[1]), columns[4])));
                    }
                    catch (CultureNotFoundException)
                    {
                        // a language Mono does not know is left out
                    }
                }
                process.WaitForExit();
            }
            return voices.AsReadOnly();
        }

        /// <summary>
        /// Voices of the culture, or of its language when the voice names no region.
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices(CultureInfo culture)
        {
            return GetInstalledVoices().Where(voice => voice.VoiceInfo.Culture.Equals(culture) || voice.VoiceInfo.Culture.Equals(culture.Parent)).ToList().AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            _voice = GetInstalledVoices().First(voice => voice.VoiceInfo.Name == name).VoiceInfo;
        }

        /// <summary>
        /// espeak-ng plays on the default audio device.
        /// </summary>
        public void SetOutputToDefaultAudioDevice()
        {
        }

        public void SpeakAsync(string textToSpeak)
        {
            // Rate -10..10 around espeak-ng's default of 175 words per minute
            var wordsPerMinute = (int)(175 * Math.Pow(2, Rate / 10.0));
            var startInfo = new ProcessStartInfo("espeak-ng", "-s " + wordsPerMinute + (_voice != null ? " -v " + _voice.File : "") + " --stdin")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            lock (_lock)
            {
                _cancelled = false;
                _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                _process.Exited += (sender, e) => OnExited((Process)sender);
                State = SynthesizerState.Speaking;
                _process.Start();
                _process.StandardInput.Write(textToSpeak);
                _process.StandardInput.Close();
                _process.BeginErrorReadLine();
            }
        }

        private void OnExited(Process process)
        {
            bool cancelled;
            lock (_lock)
            {
                if (process != _process)
                {
                    return;
                }
                _process = null;
                cancelled = _cancelled;
                State = SynthesizerState.Ready;
            }
            SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(null, cancelled));
        }

        private void Signal(string signal, SynthesizerState from, SynthesizerState to)
        {
            lock (_lock)
            {
                if (_process == null || State != from)
                {
                    return;
                }
                using (var kill = Process.Start(new ProcessStartInfo("kill", "-" + signal + " " + _process.Id) { UseShellExecute = false }))
                {
                    kill.WaitForExit();
                }
                State = to;
            }
        }

        public void Pause()
        {
            Signal("STOP", SynthesizerState.Speaking, SynthesizerState.Paused);
        }

        public void Resume()
        {
            Signal("CONT", SynthesizerState.Paused, SynthesizerState.Speaking);
        }

        public void SpeakAsyncCancelAll()
        {
            lock (_lock)
            {
                if (_process == null)
                {
                    return;
                }
                _cancelled = true;
                try
                {
                    _process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // already ended
                }
            }
        }

        public void Dispose()
        {
            SpeakAsyncCancelAll();
        }
    }
}
