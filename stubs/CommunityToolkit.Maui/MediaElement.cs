// Stand-in for CommunityToolkit.Maui (not served here): a MediaElement that decodes nothing; its state moves only through Source and Play/Pause/Stop, and Position is the time spent playing.
using System.Diagnostics;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum MediaElementState { None, Opening, Buffering, Playing, Paused, Stopped, Failed }
}

namespace CommunityToolkit.Maui.Core
{
    public class MediaStateChangedEventArgs : EventArgs
    {
        public MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState)
        {
            PreviousState = previousState;
            NewState = newState;
        }

        public MediaElementState PreviousState { get; }
        public MediaElementState NewState { get; }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class MediaElement : View
    {
        /// <summary>
        /// Source is a string in this stub. The toolkit's Source is a MediaSource, to which strings
        /// convert implicitly.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            nameof(Source), typeof(string), typeof(MediaElement), null,
            propertyChanged: (b, _, n) => ((MediaElement)b).OnSourceChanged(n as string));

        public static readonly BindableProperty ShouldAutoPlayProperty = BindableProperty.Create(
            nameof(ShouldAutoPlay), typeof(bool), typeof(MediaElement), false);

        public static readonly BindableProperty ShouldShowPlaybackControlsProperty = BindableProperty.Create(
            nameof(ShouldShowPlaybackControls), typeof(bool), typeof(MediaElement), true);

        public static readonly BindableProperty SpeedProperty = BindableProperty.Create(
            nameof(Speed), typeof(double), typeof(MediaElement), 1.0);

        static readonly BindablePropertyKey CurrentStatePropertyKey = BindableProperty.CreateReadOnly(
            nameof(CurrentState), typeof(MediaElementState), typeof(MediaElement), MediaElementState.None);

        public static readonly BindableProperty CurrentStateProperty = CurrentStatePropertyKey.BindableProperty;

        readonly Stopwatch clock = new();

        public event EventHandler<MediaStateChangedEventArgs>? StateChanged;

        public string? Source { get => (string?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public bool ShouldAutoPlay { get => (bool)GetValue(ShouldAutoPlayProperty); set => SetValue(ShouldAutoPlayProperty, value); }
        public bool ShouldShowPlaybackControls { get => (bool)GetValue(ShouldShowPlaybackControlsProperty); set => SetValue(ShouldShowPlaybackControlsProperty, value); }
        public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }
        public MediaElementState CurrentState => (MediaElementState)GetValue(CurrentStateProperty);

        /// <summary>Time spent in Playing so far; nothing is decoded.</summary>
        public TimeSpan Position => clock.Elapsed;

        bool HasSource => !string.IsNullOrEmpty(Source);

        public void Play()
        {
            if (!HasSource || CurrentState == MediaElementState.Playing)
                return;
            clock.Start();
            SetState(MediaElementState.Playing);
        }

        public void Pause()
        {
            if (CurrentState != MediaElementState.Playing)
                return;
            clock.Stop();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            clock.Reset();
            if (HasSource)
                SetState(MediaElementState.Stopped);
        }

        /// <summary>
        /// In this stub a new source goes straight from Opening to Playing or Stopped. The
        /// toolkit's element moves through states as its platform player reports them.
        /// </summary>
        void OnSourceChanged(string? source)
        {
            clock.Reset();
            if (string.IsNullOrEmpty(source))
            {
                SetState(MediaElementState.None);
                return;
            }
            SetState(MediaElementState.Opening);
            if (ShouldAutoPlay)
                Play();
            else
                SetState(MediaElementState.Stopped);
        }

        void SetState(MediaElementState state)
        {
            var previous = CurrentState;
            if (previous == state)
                return;
            SetValue(CurrentStatePropertyKey, state);
            StateChanged?.Invoke(this, new MediaStateChangedEventArgs(previous, state));
        }
    }
}
