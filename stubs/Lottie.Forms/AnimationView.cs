// Stand-in for the Lottie Xamarin.Forms package: AnimationView keeps its animation, auto-play and repeat settings; nothing is drawn.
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

    /// <summary>A Lottie animation view.</summary>
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView));

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView));

        public static readonly BindableProperty RepeatModeProperty =
            BindableProperty.Create(nameof(RepeatMode), typeof(RepeatMode), typeof(AnimationView), RepeatMode.Restart);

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
    }
}
