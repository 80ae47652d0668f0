/*
 * Draws a custom on/off switch whose knob slides and whose "on" track fades in when IsOn changes,
 * toggled by a tap or by Space or Enter. Every change to IsOn, from input or from code, runs the
 * animation and raises Toggled. A change to Header fills the label above the switch and shows or
 * hides it. Disabling the control dims it, and both input paths then do nothing.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Microsoft.UI.Xaml.Media;

namespace BriroLia.Controls
{
    public sealed partial class FenralinToggleSwitch : UserControl
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(nameof(IsOn), typeof(bool),
                typeof(FenralinToggleSwitch), new PropertyMetadata(false, OnIsOnChanged));

        // Shown above the switch, as ToggleSwitch.Header is; hidden while empty.
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string),
                typeof(FenralinToggleSwitch), new PropertyMetadata("", OnHeaderChanged));


        /// <summary>
        /// Knob offset when on; off sits at X = 0, so switching on moves the knob 20 units right.
        /// </summary>
        private const double KnobTravel = 20.0;

        public FenralinToggleSwitch()
        {
            InitializeComponent();

            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);

            Tapped += OnTapped;
            // Dims the control to 40% opacity while disabled; the tap and key handlers check
            // IsEnabled separately.
            IsEnabledChanged += (_, _) => RootGrid.Opacity = IsEnabled ? 1.0 : 0.4;

            // Places the parts directly, without animation, so the first render matches the
            // default IsOn of false.
            ApplyState(animate: false);
        }

        // ---- Public properties ----

        public bool IsOn
        {
            get => (bool)GetValue(IsOnProperty);
            set => SetValue(IsOnProperty, value);
        }

        public event RoutedEventHandler? Toggled;

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sw = (FenralinToggleSwitch)d;
            sw.HeaderLabel.Text = (string?)e.NewValue ?? "";
            sw.HeaderLabel.Visibility = string.IsNullOrEmpty(sw.HeaderLabel.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sw = (FenralinToggleSwitch)d;
            sw.ApplyState(animate: true);

            // Raised for programmatic sets as well as input; the dependency property calls this
            // only when the value differs, so assigning the same value raises nothing.
            sw.Toggled?.Invoke(sw, new RoutedEventArgs());
        }

        // ---- Interaction ----

        private void OnTapped(object sender, TappedRoutedEventArgs e)
        {
            if (!IsEnabled) return;

            IsOn = !IsOn;
        }

        protected override void OnKeyDown(KeyRoutedEventArgs e)
        {
            // The base handler runs first; if anything has marked the key handled, the switch
            // leaves it alone.
            base.OnKeyDown(e);

            if (!IsEnabled || e.Handled) return;

            if (e.Key == VirtualKey.Space || e.Key == VirtualKey.Enter)
            {
                IsOn = !IsOn;
                // Marked handled so the same Space or Enter press does not also reach parent
                // controls.
                e.Handled = true;
            }
        }

        private void ApplyState(bool animate)
        {
            double targetX = IsOn ? KnobTravel : 0.0;
            double onOpacity = IsOn ? 1.0 : 0.0;

            if (!animate)
            {
                KnobTransform.X = targetX;
                TrackOn.Opacity = onOpacity;
                return;
            }

            // Each animated change builds a new storyboard; with only To set, the animations start
            // from the current values, so a toggle during a running slide turns back from wherever
            // the knob is.
            var duration = new Duration(TimeSpan.FromMilliseconds(200));

            var sb = new Storyboard();

            // BackEase with amplitude 0.3 in EaseOut mode overshoots slightly past targetX before
            // settling, e.g. a little beyond 20 when switching on.
            var knob = new DoubleAnimation { To = targetX, Duration = duration, EasingFunction = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(knob, KnobTransform);
            Storyboard.SetTargetProperty(knob, nameof(TranslateTransform.X));
            sb.Children.Add(knob);

            var track = new DoubleAnimation { To = onOpacity, Duration = duration };
            Storyboard.SetTarget(track, TrackOn);
            Storyboard.SetTargetProperty(track, nameof(Border.Opacity));
            sb.Children.Add(track);

            sb.Begin();
        }
    }
}
