// Stand-in for the audio player behind Plugin.MediaManager (package not served here): there is no
// sound output, so playing a file keeps its position, which advances with wall time while playing,
// and its duration, read from the header where the file is a WAV. PositionChanged is raised once a
// second while playing and once at the end, when the player stops.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaManager.Playback;

namespace MediaManager
{
    class MediaManagerImplementation : IMediaManager, IMediaExtractor
    {
        static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(1);

        readonly object _lock = new object();
        readonly Stopwatch _playClock = new Stopwatch();
        Timer _timer;
        MediaItem _item;
        MediaPlayerState _state = MediaPlayerState.Stopped;
        TimeSpan _startPosition;

        public event EventHandler<PositionChangedEventArgs> PositionChanged;

        public IMediaExtractor Extractor => this;

        public MediaPlayerState State
        {
            get { lock (_lock) return _state; }
        }

        public TimeSpan Position
        {
            get { lock (_lock) return CurrentPosition(); }
        }

        public TimeSpan Duration
        {
            get { lock (_lock) return _item?.Duration ?? TimeSpan.Zero; }
        }

        // Android hands over its context here; this player needs none.
        public void Init(object context = null)
        {
        }

        public Task<IMediaItem> CreateMediaItem(string url)
        {
            return Task.FromResult<IMediaItem>(new MediaItem(ToFilePath(url)));
        }

        public Task<IMediaItem> Play(string uri)
        {
            // Only local paths and file URIs play in this stub, and an http address, which the
            // plugin would stream, is looked up as a file and throws FileNotFoundException.
            string path = ToFilePath(uri);
            if (!File.Exists(path))
                throw new FileNotFoundException("Media file not found.", path);

            var item = new MediaItem(path);
            lock (_lock)
            {
                _item = item;
                StartAt(TimeSpan.Zero);
            }
            return Task.FromResult<IMediaItem>(item);
        }

        public Task PlayPause()
        {
            lock (_lock)
            {
                if (_state == MediaPlayerState.Playing)
                {
                    _startPosition = CurrentPosition();
                    _playClock.Reset();
                    StopTimer();
                    _state = MediaPlayerState.Paused;
                }
                else if (_item != null)
                {
                    StartAt(_state == MediaPlayerState.Paused ? _startPosition : TimeSpan.Zero);
                }
            }
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            lock (_lock)
            {
                StopTimer();
                _playClock.Reset();
                _startPosition = TimeSpan.Zero;
                _state = MediaPlayerState.Stopped;
            }
            return Task.CompletedTask;
        }

        public Task SeekTo(TimeSpan position)
        {
            lock (_lock)
            {
                if (_item == null)
                    return Task.CompletedTask;
                if (position < TimeSpan.Zero)
                    position = TimeSpan.Zero;
                if (position > _item.Duration)
                    position = _item.Duration;
                _startPosition = position;
                if (_state == MediaPlayerState.Playing)
                    _playClock.Restart();
            }
            return Task.CompletedTask;
        }

        public bool IsPrepared()
        {
            lock (_lock)
                return _item != null && _state != MediaPlayerState.Stopped;
        }

        public bool IsStopped()
        {
            lock (_lock)
                return _state == MediaPlayerState.Stopped;
        }

        // Callers hold _lock.
        TimeSpan CurrentPosition()
        {
            if (_item == null)
                return TimeSpan.Zero;
            var position = _startPosition + _playClock.Elapsed;
            return position > _item.Duration ? _item.Duration : position;
        }

        // Callers hold _lock.
        void StartAt(TimeSpan position)
        {
            _startPosition = position;
            _playClock.Restart();
            _state = MediaPlayerState.Playing;
            StopTimer();
            _timer = new Timer(OnTimer, null, ReportInterval, ReportInterval);
        }

        // Callers hold _lock.
        void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        void OnTimer(object state)
        {
            TimeSpan position;
            lock (_lock)
            {
                if (_state != MediaPlayerState.Playing)
                    return;
                position = CurrentPosition();
                if (position >= _item.Duration)
                {
                    // End of the media: the player stops and reports the end position.
                    StopTimer();
                    _playClock.Reset();
                    _startPosition = TimeSpan.Zero;
                    _state = MediaPlayerState.Stopped;
                }
            }
            PositionChanged?.Invoke(this, new PositionChangedEventArgs(position));
        }

        static string ToFilePath(string uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsFile)
                return parsed.LocalPath;
            return uri;
        }

        class MediaItem : IMediaItem
        {
            public MediaItem(string path)
            {
                // Only a WAV header gives a duration in this stub; other formats, such as MP3,
                // which the plugin's player would measure, get zero, and with a zero duration the
                // first timer tick stops the player at position zero.
                Duration = WavDuration(path);
            }

            public TimeSpan Duration { get; }

            // Data length over byte rate from a RIFF/WAVE header; zero for anything else.
            static TimeSpan WavDuration(string path)
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(path)))
                    {
                        var stream = reader.BaseStream;
                        if (stream.Length < 12 || ReadId(reader) != "RIFF")
                            return TimeSpan.Zero;
                        reader.ReadUInt32();
                        if (ReadId(reader) != "WAVE")
                            return TimeSpan.Zero;

                        uint byteRate = 0;
                        while (stream.Length - stream.Position >= 8)
                        {
                            string id = ReadId(reader);
                            long size = reader.ReadUInt32();
                            long next = stream.Position + size + (size & 1);
                            if (id == "fmt " && size >= 12)
                            {
                                reader.ReadUInt16(); // format
                                reader.ReadUInt16(); // channels
                                reader.ReadUInt32(); // sample rate
                                byteRate = reader.ReadUInt32();
                            }
                            else if (id == "data")
                            {
                                // A header written before the end of a recording may claim more
                                // data than the file holds.
                                long dataLength = Math.Min(size, stream.Length - stream.Position);
                                if (byteRate == 0)
                                    return TimeSpan.Zero;
                                return TimeSpan.FromTicks(dataLength * TimeSpan.TicksPerSecond / byteRate);
                            }
                            stream.Position = next;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                return TimeSpan.Zero;
            }

            static string ReadId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
