/*
 * A two-button user control whose public properties forward to the inner elements BtnLeft,
 * BtnRight, GrdButtons and LoadIcon. Content and Style pass straight through plain CLR properties.
 * Visibility and enabled state go through dependency properties whose change callbacks copy each
 * new value onto the matching inner element. A click can first switch off hit testing on the whole
 * button grid, then raises ButtonLeftClick or ButtonRightClick with the inner button as sender.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.CustomUIControls
{
    public partial class DuoButtonControl
    {
        #region Dependency Properties

        /// <summary>
        /// ButtonRightIsEnabled starts at true, as BtnRight does, so a first value of false runs
        /// its callback. The others have no explicit default, so they start at false and Visible.
        /// The callbacks run only on a change, so until a value is set a getter can disagree with
        /// the inner button. For example, ButtonLeftIsEnabled reads false while BtnLeft is still
        /// enabled.
        /// </summary>
        public static readonly DependencyProperty ButtonRightVisibilityProperty =
            DependencyProperty.Register("ButtonRightVisibility", typeof(Visibility), typeof(DuoButtonControl), new PropertyMetadata(OnRightVisibilityChanged));

        public static readonly DependencyProperty ButtonRightIsEnabledProperty =
            DependencyProperty.Register("ButtonRightIsEnabled", typeof(bool), typeof(DuoButtonControl), new PropertyMetadata(true, OnRightButtonIsEnabledChanged));

        public static readonly DependencyProperty ButtonLeftVisibilityProperty =
            DependencyProperty.Register("ButtonLeftVisibility", typeof(Visibility), typeof(DuoButtonControl), new PropertyMetadata(OnLeftVisibilityChanged));

        public static readonly DependencyProperty ButtonLeftIsEnabledProperty =
            DependencyProperty.Register("ButtonLeftIsEnabled", typeof(bool), typeof(DuoButtonControl), new PropertyMetadata(OnLeftButtonIsEnabledChanged));

        /// <summary>
        /// Defaults to Visible, so the constructor's set to Collapsed is a change: its callback
        /// runs and LoadIcon starts hidden.
        /// </summary>
        public static readonly DependencyProperty LoadIconVisibilityProperty =
            DependencyProperty.Register("LoadIconVisibility", typeof(Visibility), typeof(DuoButtonControl), new PropertyMetadata(OnLoadVisibilityChanged));

        /// <summary>
        /// Each callback casts d to this control, which holds because the properties are registered
        /// with DuoButtonControl as owner. It then copies e.NewValue onto one inner element, while
        /// the property value itself stays in the dependency system.
        /// </summary>
        private static void OnRightVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var duoButton = (DuoButtonControl)d;

            duoButton.BtnRight.Visibility = (Visibility)e.NewValue;
        }

        private static void OnRightButtonIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var duoButton = (DuoButtonControl)d;

            duoButton.BtnRight.IsEnabled = (bool)e.NewValue;
        }

        private static void OnLeftVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var duoButton = (DuoButtonControl)d;

            duoButton.BtnLeft.Visibility = (Visibility)e.NewValue;
        }

        private static void OnLeftButtonIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var duoButton = (DuoButtonControl)d;

            duoButton.BtnLeft.IsEnabled = (bool)e.NewValue;
        }

        private static void OnLoadVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var duoButton = (DuoButtonControl)d;

            duoButton.LoadIcon.Visibility = (Visibility)e.NewValue;
        }

        #endregion

        /// <summary>
        /// Has the same parameters as RoutedEventHandler. Both click events use it, and their
        /// handlers receive the inner Button as sender.
        /// </summary>
        public delegate void ButtonClickedEventHandler(object sender, RoutedEventArgs e);

        public event ButtonClickedEventHandler ButtonLeftClick;
        public event ButtonClickedEventHandler ButtonRightClick;

        /// <summary>
        /// The constructor sets this to true. The first click on either button then turns off hit
        /// testing for all of GrdButtons, and these handlers never turn it back on, so later clicks
        /// are ignored until GrdButtons.IsHitTestVisible is set to true again.
        /// </summary>
        public bool ClickRemovesHitTest
        {
            get;
            set;
        }

        /// <summary>
        /// Goes straight to BtnLeft, not through a dependency property, so it cannot be a binding
        /// target and needs BtnLeft, which InitializeComponent creates. The other Content and Style
        /// properties work the same way.
        /// </summary>
        public object ButtonLeftContent
        {
            get
            {
                return BtnLeft.Content;
            }
            set
            {
                BtnLeft.Content = value;
            }
        }

        public object ButtonRightContent
        {
            get
            {
                return BtnRight.Content;
            }
            set
            {
                BtnRight.Content = value;
            }
        }

        public Style ButtonLeftStyle
        {
            get
            {
                return BtnLeft.Style;
            }
            set
            {
                BtnLeft.Style = value;
            }
        }

        public Style ButtonRightStyle
        {
            get
            {
                return BtnRight.Style;
            }
            set
            {
                BtnRight.Style = value;
            }
        }

        public bool ButtonLeftIsEnabled
        {
            get { return (bool)GetValue(ButtonLeftIsEnabledProperty); }
            set { SetValue(ButtonLeftIsEnabledProperty, value); }
        }

        public bool ButtonRightIsEnabled
        {
            get { return (bool)GetValue(ButtonRightIsEnabledProperty); }
            set { SetValue(ButtonRightIsEnabledProperty, value); }
        }

        public Visibility ButtonLeftVisibility
        {
            get { return (Visibility)GetValue(ButtonLeftVisibilityProperty); }
            set { SetValue(ButtonLeftVisibilityProperty, value); }
        }

        public Visibility ButtonRightVisibility
        {
            get { return (Visibility)GetValue(ButtonRightVisibilityProperty); }
            set { SetValue(ButtonRightVisibilityProperty, value); }
        }

        public Visibility LoadIconVisibility
        {
            get { return (Visibility)GetValue(LoadIconVisibilityProperty); }
            set { SetValue(LoadIconVisibilityProperty, value); }
        }

        /// <summary>
        /// InitializeComponent must run first, because the forwarding accessors and the
        /// LoadIconVisibility callback use the inner elements it creates.
        /// </summary>
        public DuoButtonControl()
        {
            InitializeComponent();
            ClickRemovesHitTest = true;
            LoadIconVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hit testing goes off before the event is raised, so a handler that wants the buttons
        /// usable again must restore GrdButtons.IsHitTestVisible itself.
        /// </summary>
        private void BtnLeft_OnClick(object sender, RoutedEventArgs e)
        {
            if (ClickRemovesHitTest)
            {
                GrdButtons.IsHitTestVisible = false;
            }
            // With no handler attached to ButtonLeftClick, nothing is raised.
            ButtonLeftClick?.Invoke(sender, e);
        }

        private void BtnRight_OnClick(object sender, RoutedEventArgs e)
        {
            if (ClickRemovesHitTest)
            {
                GrdButtons.IsHitTestVisible = false;
            }
            // ButtonRightClick needs a subscriber.
            ButtonRightClick(sender, e);
        }
    }
}
