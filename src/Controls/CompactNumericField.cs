/*
 * Shows a small dimmed label beside a NumberBox that the owner supplies through Compact, laid out
 * in a two-column grid. Assigning Compact swaps the box: the previous one is unhooked and taken
 * out of the grid, and the new one is put in the second column and hooked. ValueCommitted then
 * forwards every ValueChanged of the current box, passing the box itself as sender.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace BriroLia.Controls
{
    /// <summary>
    /// A short label (Label) in front of a compact number box (Compact). ValueCommitted is raised
    /// when the number box commits a new value (Enter, focus leaving, or a spin step).
    /// </summary>
    public sealed partial class CompactNumericField : UserControl
    {
        /// <summary>
        /// The change callback copies the new label into labelText, turning null into an empty
        /// string.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string),
            typeof(CompactNumericField), new PropertyMetadata("", (d, e) => ((CompactNumericField)d).labelText.Text = (string?)e.NewValue ?? ""));

        /// <summary>
        /// The callback gets both the old and the new box, so OnCompactChanged can detach the one
        /// being replaced. With the default of null, no number box is shown.
        /// </summary>
        public static readonly DependencyProperty CompactProperty = DependencyProperty.Register(nameof(Compact), typeof(NumberBox),
            typeof(CompactNumericField), new PropertyMetadata(null, (d, e) => ((CompactNumericField)d).OnCompactChanged((NumberBox?)e.OldValue, (NumberBox?)e.NewValue)));

        private readonly Grid root = new() { ColumnSpacing = 4 };
        private readonly TextBlock labelText = new() { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

        public CompactNumericField()
        {
            // Column 0 sizes itself to the label text, and column 1 takes the remaining width for
            // the number box that OnCompactChanged places there.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(labelText);
            Content = root;
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public NumberBox? Compact
        {
            get => (NumberBox?)GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        public event TypedEventHandler<NumberBox, NumberBoxValueChangedEventArgs>? ValueCommitted;

        private void OnCompactChanged(NumberBox? oldBox, NumberBox? newBox)
        {
            // The old box is unsubscribed before it is removed. Once replaced, it no longer raises
            // ValueCommitted through this control.
            if (oldBox is not null)
            {
                oldBox.ValueChanged -= Compact_ValueChanged;
                root.Children.Remove(oldBox);
            }
            if (newBox is not null)
            {
                Grid.SetColumn(newBox, 1);
                root.Children.Add(newBox);
                newBox.ValueChanged += Compact_ValueChanged;
            }
        }

        // NumberBox raises ValueChanged only when a value is committed, not on every keystroke.
        private void Compact_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
            => ValueCommitted?.Invoke(sender, args);
    }
}
