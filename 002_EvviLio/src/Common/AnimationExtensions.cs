/*
 * Fades a WPF control's Opacity in or out with a storyboard that holds one animation. The
 * two-argument form uses 500 milliseconds; the other takes the duration in milliseconds and builds
 * a fresh Storyboard on each call.
 */
using System;
using System.Windows.Media.Animation;

namespace EvviLio.Common {
    using System.Windows;
    using System.Windows.Controls;

    static class AnimationExtensions {
        internal static void PerformFadeAnimation(this Control control, bool AnimateToOpaque) {
            PerformFadeAnimation(control, AnimateToOpaque, 500);
        }
        internal static void PerformFadeAnimation(this Control control, bool AnimateToOpaque, int transitionSpeed) {

            Storyboard ClearControlStoryboard = new Storyboard();

            // transitionSpeed is in milliseconds, so 500 gives a half-second fade.
            TimeSpan TransitionSpeed = new TimeSpan(0, 0, 0, 0, transitionSpeed);
            DoubleAnimation ClearControlAnimation = new DoubleAnimation {From = 1, To = 0, Duration = new Duration(TransitionSpeed)};
            // From is set explicitly, so the control jumps to fully opaque or fully transparent
            // before fading; true animates 0 to 1.
            if (AnimateToOpaque) {
                ClearControlAnimation = new DoubleAnimation {From = 0, To = 1, Duration = new Duration(TransitionSpeed)};
            } else {
                ClearControlAnimation = new DoubleAnimation {From = 1, To = 0, Duration = new Duration(TransitionSpeed)}; ;
            }
            Storyboard.SetTarget(ClearControlAnimation, control);
            Storyboard.SetTargetProperty(ClearControlAnimation, new System.Windows.PropertyPath(System.Windows.Controls.Control.OpacityProperty));

            ClearControlStoryboard.Children.Add(ClearControlAnimation);

            // Begin starts the fade on the control and returns at once, without waiting for it to
            // finish.
            ClearControlStoryboard.Begin(control);

        }
    }
}
