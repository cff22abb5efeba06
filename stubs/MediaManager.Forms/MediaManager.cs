// Stand-in for Plugin.MediaManager and MediaManager.Forms (not served by NuGet here). The player is
// the phone's: it keeps the state and shows on the phone's console what plays or pauses.
using System;
using System.Threading.Tasks;
using MediaManager.Player;
using Xamarin.Forms;

namespace MediaManager.Player
{
    public enum MediaPlayerState { Stopped, Playing, Paused }
}

namespace MediaManager
{
    public static class CrossMediaManager
    {
        public static PhonePlayer Current { get; } = new PhonePlayer();
    }

    public class PhonePlayer
    {
        string source;

        public MediaPlayerState State { get; private set; } = MediaPlayerState.Stopped;

        /// <summary>
        /// Play and Pause only set State and print a line; no media is loaded or heard, unlike the
        /// plugin's player.
        /// </summary>
        public Task Play(string uri)
        {
            source = uri;
            return Set(MediaPlayerState.Playing);
        }

        public Task Play() => Set(source == null ? MediaPlayerState.Stopped : MediaPlayerState.Playing);

        public Task Pause() => Set(MediaPlayerState.Paused);

        Task Set(MediaPlayerState state)
        {
            State = state;
            Console.WriteLine($"[player] {state.ToString().ToLowerInvariant()} {source}");
            return Task.CompletedTask;
        }
    }
}

namespace MediaManager.Forms
{
    /// <summary>
    /// Draws no video here; Source and AutoPlay are only stored.
    /// </summary>
    public class VideoView : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(object), typeof(VideoView));
        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoView), false);
        public static readonly BindableProperty ShowControlsProperty = BindableProperty.Create(nameof(ShowControls), typeof(bool), typeof(VideoView), true);

        public object Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public bool AutoPlay { get => (bool)GetValue(AutoPlayProperty); set => SetValue(AutoPlayProperty, value); }
        public bool ShowControls { get => (bool)GetValue(ShowControlsProperty); set => SetValue(ShowControlsProperty, value); }
    }
}
