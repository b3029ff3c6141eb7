// Stand-in for MediaManager.CrossMediaManager and its player interface (Plugin.MediaManager package
// not served here).
using System;
using System.Threading.Tasks;
using MediaManager.Playback;

namespace MediaManager
{
    public static class CrossMediaManager
    {
        static readonly IMediaManager _current = new MediaManagerImplementation();

        public static IMediaManager Current => _current;
    }

    public enum MediaPlayerState
    {
        Stopped,
        Playing,
        Paused
    }

    public interface IMediaItem
    {
        TimeSpan Duration { get; }
    }

    public interface IMediaExtractor
    {
        Task<IMediaItem> CreateMediaItem(string url);
    }

    public interface IMediaManager
    {
        event EventHandler<PositionChangedEventArgs> PositionChanged;

        IMediaExtractor Extractor { get; }

        MediaPlayerState State { get; }

        TimeSpan Position { get; }

        TimeSpan Duration { get; }

        void Init(object context = null);

        Task<IMediaItem> Play(string uri);

        Task PlayPause();

        Task Stop();

        Task SeekTo(TimeSpan position);

        /// <summary>True while a media item is loaded and playing or paused.</summary>
        bool IsPrepared();

        bool IsStopped();
    }
}
