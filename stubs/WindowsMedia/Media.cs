// Stand-in for the Windows.Media (WinRT) player that CalleVio uses to read a video's length, for
// local runs: opening a source asks Debian's ffprobe for the duration.
using System.Diagnostics;
using System.Globalization;

namespace Windows.Media.Core
{
    /// <summary>
    /// Only the length is real: AutoPlay is stored but nothing plays, Dispose only drops Source,
    /// and failure args carry just ffprobe's error text, unlike Windows.Media, whose player plays
    /// the source and whose failure args also give an error code.
    /// </summary>
    public interface IMediaPlaybackSource { }

    public sealed class MediaSource : IMediaPlaybackSource
    {
        private MediaSource(Uri uri) => Uri = uri;
        internal Uri Uri { get; }
        public static MediaSource CreateFromUri(Uri uri) => new(uri);
    }
}

namespace Windows.Media.Playback
{
    using Windows.Media.Core;

    public sealed class MediaPlaybackSession
    {
        public TimeSpan NaturalDuration { get; internal set; }
    }

    public sealed class MediaPlayerFailedEventArgs
    {
        internal MediaPlayerFailedEventArgs(string message) => ErrorMessage = message;
        public string ErrorMessage { get; }
    }

    public sealed class MediaPlayer : IDisposable
    {
        private IMediaPlaybackSource? _source;

        public bool AutoPlay { get; set; } = true;
        public MediaPlaybackSession PlaybackSession { get; } = new();
        public event Action<MediaPlayer, object?>? MediaOpened;
        public event Action<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        /// <summary>Setting a source opens it in the background, then raises MediaOpened or MediaFailed.</summary>
        public IMediaPlaybackSource? Source
        {
            get => _source;
            set
            {
                _source = value;
                if (value is MediaSource media) Task.Run(() => Open(media.Uri));
            }
        }

        private void Open(Uri uri)
        {
            try
            {
                var start = new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{uri.AbsoluteUri}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var probe = Process.Start(start)!;
                var output = probe.StandardOutput.ReadToEnd().Trim();
                var error = probe.StandardError.ReadToEnd().Trim();
                probe.WaitForExit();
                if (!double.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(error));
                    return;
                }
                PlaybackSession.NaturalDuration = TimeSpan.FromSeconds(seconds);
                MediaOpened?.Invoke(this, null);
            }
            catch (Exception e)
            {
                MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(e.Message));
            }
        }

        public void Dispose() => _source = null;
    }
}
