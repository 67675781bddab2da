// Stand-in for the Lottie Xamarin.Forms package: AnimationView keeps its animation, auto-play and repeat settings and its play state; nothing is drawn.
using Xamarin.Forms;

namespace Lottie.Forms
{
    /// <summary>How a finished animation goes on.</summary>
    public enum RepeatMode
    {
        Restart,
        Reverse,
        Infinite,
    }

    /// <summary>A Lottie animation view. With AutoPlay it plays as soon as an Animation is set and stops when it is cleared.</summary>
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView), propertyChanged: (b, o, n) => ((AnimationView)b).UpdatePlaying());

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), propertyChanged: (b, o, n) => ((AnimationView)b).UpdatePlaying());

        public static readonly BindableProperty RepeatModeProperty =
            BindableProperty.Create(nameof(RepeatMode), typeof(RepeatMode), typeof(AnimationView), RepeatMode.Restart);

        static readonly BindablePropertyKey IsPlayingPropertyKey =
            BindableProperty.CreateReadOnly(nameof(IsPlaying), typeof(bool), typeof(AnimationView), false);

        public static readonly BindableProperty IsPlayingProperty = IsPlayingPropertyKey.BindableProperty;

        /// <summary>The animation file (a JSON asset name).</summary>
        public string Animation
        {
            get => (string)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public RepeatMode RepeatMode
        {
            get => (RepeatMode)GetValue(RepeatModeProperty);
            set => SetValue(RepeatModeProperty, value);
        }

        public bool IsPlaying => (bool)GetValue(IsPlayingProperty);

        void UpdatePlaying()
        {
            bool hasAnimation = !string.IsNullOrEmpty(Animation);
            if (!hasAnimation || AutoPlay)
                SetValue(IsPlayingPropertyKey, hasAnimation);
        }
    }
}
