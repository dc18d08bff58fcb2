/*
 * Shows a WPF login illustration that cross-fades between product marks and a practice logo, and
 * runs two looping impulses along path geometries. The fade is driven by the CyteRelOpacity
 * dependency property: SetPracticeLogo sets or animates it, and its change callback passes each
 * value to UpdateBrandBlend. The impulses run only while MotionEnabled holds. That state is
 * re-checked on load, on visibility change and on the two system preferences it reads. Unloading
 * unsubscribes from system changes and stops every animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyteRel.Native
{
    public partial class LoginIllustration : UserControl
    {
        /// <summary>
        /// The change callback forwards every new value, animated frames included, to
        /// UpdateBrandBlend, so the reveal animation drives the blend. The default of 1.0 shows the
        /// product marks fully.
        /// </summary>
        public static readonly DependencyProperty CyteRelOpacityProperty =
            DependencyProperty.Register("CyteRelOpacity", typeof(double), typeof(LoginIllustration),
                new PropertyMetadata(1.0, delegate(DependencyObject control, DependencyPropertyChangedEventArgs args) {
                    ((LoginIllustration)control).UpdateBrandBlend((double)args.NewValue);
                }));

        /// <summary>
        /// Read-only to callers and written only through SetValue here. While an animation runs it
        /// returns the animated value, not the base value.
        /// </summary>
        public double CyteRelOpacity
        {
            get { return (double)GetValue(CyteRelOpacityProperty); }
        }

        /// <summary>
        /// Motion needs the control loaded and visible, client-area animation enabled in the
        /// system, and high contrast off.
        /// </summary>
        private bool MotionEnabled
        {
            get { return IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast; }
        }

        public LoginIllustration()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Re-evaluating on visibility changes stops the impulses while the control is hidden.
            IsVisibleChanged += delegate { UpdateMotion(); };
        }

        internal void SetPracticeLogo(ImageSource logo, bool lightSurface)
        {
            // Only the first logo after none counts as a change, so swapping one logo for another
            // does not replay the reveal.
            bool changed = PracticeMark.Source == null && logo != null;
            PracticeMark.Source = logo;
            LightBrandScene.Visibility = logo != null && lightSurface ? Visibility.Visible : Visibility.Collapsed;
            // The base value is the end state: 0.0 with a logo, 1.0 without.
            SetValue(CyteRelOpacityProperty, logo == null ? 1.0 : 0.0);
            if (changed && MotionEnabled)
            {
                // Fades from 1 to 0 over 750 ms. FillBehavior.Stop hands the property back to the
                // base value 0.0 when it ends, which is the same end value, so nothing jumps.
                var reveal = new DoubleAnimation(
                    1.0,
                    0.0,
                    TimeSpan.FromMilliseconds(750))
                { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }, FillBehavior = FillBehavior.Stop };
                BeginAnimation(CyteRelOpacityProperty, reveal);
            }
            else if (logo == null || !MotionEnabled)
            {
                // Clearing the animation shows the base value at once; for example, removing the
                // logo snaps straight to 1.0.
                BeginAnimation(CyteRelOpacityProperty, null);
            }
            // Called directly because the change callback only fires when the value actually
            // changes. Swapping logos keeps 0.0, yet the blend still has to see the new Source.
            UpdateBrandBlend(CyteRelOpacity);
        }

        /// <summary>
        /// The product elements and the practice elements always add up to 1, and an element at
        /// zero is collapsed. For example, 0.25 gives practice 0.75 and Filaments 1 − 0.84 × 0.75 =
        /// 0.37. A full practice logo leaves Filaments at 0.16.
        /// </summary>
        private void UpdateBrandBlend(double product)
        {
            DentalMark.Opacity = ProductWordmark.Opacity = product;
            DentalMark.Visibility = ProductWordmark.Visibility =
                product > 0.0 ? Visibility.Visible : Visibility.Collapsed;

            double practice = 1.0 - product;
            PracticeMarkPlate.Opacity = LightBrandScene.Opacity = practice;
            PracticeMarkPlate.Visibility = PracticeMark.Source != null && practice > 0.0 ? Visibility.Visible : Visibility.Collapsed;
            Filaments.Opacity = 1.0 - 0.84 * practice;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The subscription to this static event is paired with removal in OnUnloaded;
            // otherwise the static event would keep the control referenced.
            SystemParameters.StaticPropertyChanged += OnSystemPreference;
            UpdateMotion();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SystemParameters.StaticPropertyChanged -= OnSystemPreference;
            BeginAnimation(CyteRelOpacityProperty, null);
            SetMotion(false);
        }

        private void OnSystemPreference(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two preferences feed MotionEnabled.
            if (e.PropertyName == "ClientAreaAnimation" || e.PropertyName == "HighContrast") UpdateMotion();
        }

        private void UpdateMotion()
        {
            // Returns early when either impulse element is absent.
            if (LeftImpulse == null || RightImpulse == null) return;
            // When motion is disallowed, a running reveal is cancelled so the blend jumps to its
            // base value.
            if (!MotionEnabled) BeginAnimation(CyteRelOpacityProperty, null);
            SetMotion(MotionEnabled);
        }

        private void SetMotion(bool enabled)
        {
            // Stopping first means a restart never stacks a second set of animations on the
            // impulses.
            StopImpulse(LeftImpulse);
            StopImpulse(RightImpulse);
            if (!enabled) return;

            // The two periods differ (6.8 s and 8 s) and the right impulse starts 1.5 s later, so
            // the two impulses do not move in step.
            StartImpulse(LeftImpulse, (PathGeometry)Resources["LeftSignal"], 6.8, 0);
            StartImpulse(RightImpulse, (PathGeometry)Resources["RightSignal"], 8.0, 1.5);
        }

        /// <summary>
        /// Each start installs a fresh MatrixTransform that moves the canvas along the path. The
        /// opacity keyframes share the same duration and begin time, so each fade cycle matches one
        /// trip along the path.
        /// </summary>
        private static void StartImpulse(Canvas impulse, PathGeometry path, double seconds, double delay)
        {
            var transform = new MatrixTransform();
            impulse.RenderTransform = transform;

            var travel = new MatrixAnimationUsingPath
            {
                PathGeometry = path,
                Duration = TimeSpan.FromSeconds(seconds),
                BeginTime = TimeSpan.FromSeconds(delay),
                RepeatBehavior = RepeatBehavior.Forever
            };
            transform.BeginAnimation(MatrixTransform.MatrixProperty, travel);

            var emergence = new DoubleAnimationUsingKeyFrames
            {
                Duration = travel.Duration,
                BeginTime = travel.BeginTime,
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Fades in over the first 12%, holds until 80%, then fades out. For 6.8 s that means
            // fully visible at 0.816 s and fading from 5.44 s.
            emergence.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            emergence.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(0.12)));
            emergence.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(0.80)));
            emergence.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0)));
            impulse.BeginAnimation(OpacityProperty, emergence);
        }

        private static void StopImpulse(Canvas impulse)
        {
            var transform = impulse.RenderTransform as MatrixTransform;
            // Calling BeginAnimation on a frozen transform throws, so frozen ones are skipped.
            if (transform != null && !transform.IsFrozen) transform.BeginAnimation(MatrixTransform.MatrixProperty, null);
            impulse.BeginAnimation(OpacityProperty, null);
        }
    }
}
