// Stand-in for Plugin.AudioRecorder.AudioRecorderService (package not served here): the microphone
// is a device, so a recording is silence. On stop it writes a 16-bit PCM mono WAV whose length is
// the wall time between start and stop.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Plugin.AudioRecorder
{
    public class AudioRecorderService
    {
        const int SampleRate = 44100;
        const short BitsPerSample = 16;
        const short Channels = 1;

        readonly object _lock = new object();
        readonly Stopwatch _clock = new Stopwatch();

        // Kept as set; this recorder stops only on StopRecording.
        public bool StopRecordingOnSilence { get; set; }

        public bool StopRecordingAfterTimeout { get; set; }

        public bool IsRecording { get; private set; }

        /// <summary>The WAV file of the last recording.</summary>
        public string FilePath { get; } = Path.Combine(Path.GetTempPath(), "Plugin.AudioRecorder", "recording.wav");

        public Task StartRecording()
        {
            lock (_lock)
            {
                if (!IsRecording)
                {
                    _clock.Restart();
                    IsRecording = true;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// continueProcessing has no effect in this stub, and it raises no event on stop; in the
        /// plugin, this argument decides whether AudioInputReceived is raised after the stop.
        /// </summary>
        public Task StopRecording(bool continueProcessing = true)
        {
            TimeSpan length;
            lock (_lock)
            {
                if (!IsRecording)
                    return Task.CompletedTask;
                _clock.Stop();
                length = _clock.Elapsed;
                IsRecording = false;
            }
            return Task.Run(() => WriteSilentWav(FilePath, length));
        }

        static void WriteSilentWav(string path, TimeSpan length)
        {
            int blockAlign = Channels * BitsPerSample / 8;
            long samples = (long)Math.Round(length.TotalSeconds * SampleRate);
            long dataLength = samples * blockAlign;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write((uint)(36 + dataLength));
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16u);
                writer.Write((short)1); // PCM
                writer.Write(Channels);
                writer.Write(SampleRate);
                writer.Write(SampleRate * blockAlign);
                writer.Write((short)blockAlign);
                writer.Write(BitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write((uint)dataLength);

                var silence = new byte[64 * 1024];
                for (long left = dataLength; left > 0; left -= silence.Length)
                    writer.Write(silence, 0, (int)Math.Min(left, silence.Length));
            }
        }
    }
}
