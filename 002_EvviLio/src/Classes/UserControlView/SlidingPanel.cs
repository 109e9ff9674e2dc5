using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Content host that slides its content open or closed by scaling its height; it starts
    /// closed.
    /// </summary>
    public class SlidingPanel : ContentControl
    {
        private readonly ScaleTransform _scale = new ScaleTransform(1.0, 0.0);

        private bool _isExpanded;

        /// <summary>
        /// Raised when an open or close animation ends; the argument is true for an opened panel.
        /// </summary>
        public event Action<bool> OnAnimationComplete;

        public SlidingPanel()
        {
            LayoutTransform = _scale;
        }

        /// <summary>
        /// Setting it animates the panel open (true) or closed (false).
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                bool expanded = value;

                DoubleAnimation animation = new DoubleAnimation(expanded ? 1.0 : 0.0, new Duration(TimeSpan.FromMilliseconds(250)));
                animation.Completed += (sender, e) =>
                {
                    if (OnAnimationComplete != null)
                    {
                        OnAnimationComplete(expanded);
                    }
                };
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            }
        }
    }
}
