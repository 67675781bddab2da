/*
 * Implements a slide-to-confirm control: the caller supplies TrackBar, FillBar and Thumb, and each
 * size change re-adds them under a nearly transparent overlay that owns the pan gesture. Dragging
 * moves the thumb and stretches the fill bar behind it; on release both reset and SlideCompleted
 * is raised if the thumb reached the far end. On Android a polling timer repeats that reset and
 * check once the thumb stops moving, sharing _lastX and _panRunning with the gesture handler.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvleVia.Controls
{
    public class SlideToOpenView : AbsoluteLayout
    {
        private PanGestureRecognizer _panGesture = new PanGestureRecognizer();
        /// <summary>
        /// Thumb offset seen on the previous Android timer tick; -1 means no sample yet.
        /// </summary>
        private double _lastX = -1;
        private View _gestureListener;
        private bool _android;
        private const double _fadeEffect = 0.5;
        private const uint _animLength = 50;
        /// <summary>
        /// Set once a timer is started for the current drag, so Running updates start at most one
        /// timer.
        /// </summary>
        private bool _panRunning = false;

        public static readonly BindableProperty ThumbProperty = BindableProperty.Create(
        propertyName: "Thumb",
        returnType: typeof(View),
        declaringType: typeof(SlideToOpenView),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay);
        public View Thumb
        {
            get { return (View)GetValue(ThumbProperty); }
            set { SetValue(ThumbProperty, value); }
        }

        public static readonly BindableProperty TrackBarProperty = BindableProperty.Create(
        propertyName: "TrackBar",
        returnType: typeof(View),
        declaringType: typeof(SlideToOpenView),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay);
        public View TrackBar
        {
            get { return (View)GetValue(TrackBarProperty); }
            set { SetValue(TrackBarProperty, value); }
        }

        public static readonly BindableProperty FillBarProperty = BindableProperty.Create(
        propertyName: "FillBar",
        returnType: typeof(View),
        declaringType: typeof(SlideToOpenView),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay);
        public View FillBar
        {
            get { return (View)GetValue(FillBarProperty); }
            set { SetValue(FillBarProperty, value); }
        }

        public event EventHandler SlideCompleted;

        public SlideToOpenView()
        {
            _panGesture.PanUpdated += OnPanGestureUpdated;
            SizeChanged += OnSizeChanged;
            // The overlay is added last in OnSizeChanged so it sits above the other children and
            // receives the pans; at opacity 0.05 it is nearly invisible.
            _gestureListener = new ContentView
            {
                BackgroundColor = Color.White,
                Opacity = 0.05
            };

            _gestureListener.GestureRecognizers.Add(_panGesture);

            if (Device.RuntimePlatform == Device.Android)
            {
                _android = true;
            }
        }

        private async void OnPanGestureUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (Thumb == null || TrackBar == null || FillBar == null)
            {
                return;
            }
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    await TrackBar.FadeTo(_fadeEffect, _animLength);
                    break;

                case GestureStatus.Running:

                    // Offset is clamped to 0 .. Width - Thumb.Width and the fill reaches the
                    // thumb's centre; with Width 400 and a 100-wide thumb, a drag of 350 gives
                    // posX 300 and fill width 350.
                    double posX = Math.Max(0, e.TotalX);
                    if (posX > Width - Thumb.Width)
                    {
                        posX = Width - Thumb.Width;
                    }

                    Thumb.TranslationX = posX;
                    AbsoluteLayout.SetLayoutBounds(FillBar, new Rectangle(0, 0, posX + (Thumb.Width / 2), Height));

                    if (_panRunning == false && _android == true)
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(2000), TimerHandle);
                        _panRunning = true;
                    }

                    break;

                case GestureStatus.Completed:

                    _panRunning = false;

                    // The offset is captured before TranslateTo returns the thumb to 0, and the
                    // event fires only after both animations finish; with Width 400 and thumb 100,
                    // a thumbX of 290 or more counts as complete.
                    double thumbX = Thumb.TranslationX;
                    AbsoluteLayout.SetLayoutBounds(FillBar, new Rectangle(0, 0, 0, Height));

                    await Task.WhenAll(TrackBar.FadeTo(1, _animLength), Thumb.TranslateTo(0, 0, 100, Easing.CubicIn));

                    if (thumbX >= Width - Thumb.Width - 10)
                    {
                        SlideCompleted?.Invoke(this, EventArgs.Empty);
                    }
                    break;
            }
        }

        private bool TimerHandle()
        {
            // Polling stops if the previous tick saw the thumb at 0; otherwise it releases only
            // when two ticks 2 s apart read the same nonzero offset, and keeps ticking while the
            // thumb moves. Animations here are not awaited, so SlideCompleted fires while the
            // thumb slides back.
            if (_lastX == 0)
            {
                _lastX = -1;
                return false;
            }
            if (_lastX == Thumb.TranslationX && _lastX != -1)
            {
                _panRunning = false;

                double thumbX = Thumb.TranslationX;
                AbsoluteLayout.SetLayoutBounds(FillBar, new Rectangle(0, 0, 0, Height));

                TrackBar.FadeTo(1, _animLength);
                Thumb.TranslateTo(0, 0, 100, Easing.CubicIn);

                if (thumbX >= Width - Thumb.Width - 10)
                {
                    SlideCompleted?.Invoke(this, EventArgs.Empty);
                }

                _lastX = -1;
                return false;
            }

            _lastX = Thumb.TranslationX;
            return true;
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            // Layout is built only here, so views assigned after the last size change appear at
            // the next one.
            if (Width == 0 || Height == 0)
            {
                return;
            }

            if (Thumb == null || TrackBar == null || FillBar == null)
            {
                return;
            }

            // Children are re-added back to front: track, fill, thumb, then the overlay on top;
            // the thumb is a quarter of the width and full height, the fill starts at zero width.
            Children.Clear();

            // Track Bar
            AbsoluteLayout.SetLayoutFlags(TrackBar, AbsoluteLayoutFlags.SizeProportional);
            AbsoluteLayout.SetLayoutBounds(TrackBar, new Rectangle(0, 0, 1, 1));
            Children.Add(TrackBar);

            // FillBar
            AbsoluteLayout.SetLayoutFlags(FillBar, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(FillBar, new Rectangle(0, 0, 0, Height));
            Children.Add(FillBar);

            // Thumb
            AbsoluteLayout.SetLayoutFlags(Thumb, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(Thumb, new Rectangle(0, 0, Width / 4, Height));
            Children.Add(Thumb);

            // Gesture listener
            AbsoluteLayout.SetLayoutFlags(_gestureListener, AbsoluteLayoutFlags.SizeProportional);
            AbsoluteLayout.SetLayoutBounds(_gestureListener, new Rectangle(0, 0, 1, 1));
            Children.Add(_gestureListener);
        }
    }
}
