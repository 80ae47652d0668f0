/*
 * Shows a double as right-aligned text and swaps it for a TextBox while it is being edited. Both
 * sit in the same grid cell, and only one is visible at a time. A tap starts editing. Enter or
 * losing focus runs Commit, which parses with the current culture, clamps, rounds and writes
 * Value. Value's change callback then refreshes the text. Escape ends the edit without writing
 * anything.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace BriroLia.Controls
{
    /// <summary>
    /// A number shown as text that turns into a text box when tapped. Enter or leaving the box
    /// commits the typed number, rounded to Decimals and clamped to Minimum..Maximum, into Value;
    /// Escape or unparsable text keeps the old value.
    /// </summary>
    public sealed partial class EditableValueText : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(EditableValueText), new PropertyMetadata(0.0, (d, e) => ((EditableValueText)d).ShowValue()));

        /// <summary>
        /// Minimum and Maximum have no change callback, so changing them does not re-clamp the
        /// current Value. They only apply at the next commit.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
            typeof(EditableValueText), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double),
            typeof(EditableValueText), new PropertyMetadata(100.0));

        public static readonly DependencyProperty DecimalsProperty = DependencyProperty.Register(nameof(Decimals), typeof(int),
            typeof(EditableValueText), new PropertyMetadata(0, (d, e) => ((EditableValueText)d).ShowValue()));

        private readonly TextBlock valueText = new() { MinWidth = 36, HorizontalTextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox editBox = new() { MinWidth = 56, Visibility = Visibility.Collapsed };

        public EditableValueText()
        {
            var grid = new Grid();
            grid.Children.Add(valueText);
            grid.Children.Add(editBox);
            Content = grid;

            valueText.Tapped += ValueText_Tapped;
            editBox.KeyDown += EditBox_KeyDown;
            editBox.LostFocus += (_, _) => Commit();
            ShowValue();
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public int Decimals
        {
            get => (int)GetValue(DecimalsProperty);
            set => SetValue(DecimalsProperty, value);
        }

        /// <summary>
        /// A negative Decimals counts as 0 when rounding. With Decimals 2 the pattern is "0.##", so
        /// 3.10 shows as "3.1" and 2.999 rounds to 3 and shows as "3".
        /// </summary>
        private string Format(double value)
            => Math.Round(value, Math.Max(0, Decimals)).ToString(Decimals > 0 ? "0." + new string('#', Decimals) : "0", CultureInfo.CurrentCulture);

        private void ShowValue() => valueText.Text = Format(Value);

        private void ValueText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // A disabled control stays in display mode.
            if (!IsEnabled) return;
            editBox.Text = Format(Value);
            valueText.Visibility = Visibility.Collapsed;
            editBox.Visibility = Visibility.Visible;
            // Focusing and then selecting all means the first keystroke replaces the whole number.
            editBox.Focus(FocusState.Programmatic);
            editBox.SelectAll();
        }

        private void EditBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                Commit();
                // Marking the key handled stops Enter and Escape from routing on to parent
                // elements.
                e.Handled = true;
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                EndEdit();
                e.Handled = true;
            }
        }

        private void Commit()
        {
            // After Enter, EndEdit collapses the box and a LostFocus can follow. This check turns
            // that second Commit into a no-op.
            if (editBox.Visibility != Visibility.Visible) return;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, but no group
            // separators. Parsed NaN or infinity values are rejected, so the old Value is kept.
            if (double.TryParse(editBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
                && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            {
                // Max(Minimum, Maximum) keeps Math.Clamp from throwing when Maximum is below
                // Minimum; in that case every value clamps to Minimum. For example, with 0..100
                // and Decimals 1, "123.45" becomes 100 and "12.36" becomes 12.4.
                Value = Math.Round(Math.Clamp(parsed, Minimum, Math.Max(Minimum, Maximum)), Math.Max(0, Decimals));
            }
            // EndEdit runs whether or not parsing succeeded, so text that does not parse simply
            // restores the display.
            EndEdit();
        }

        private void EndEdit()
        {
            editBox.Visibility = Visibility.Collapsed;
            valueText.Visibility = Visibility.Visible;
            // If the committed value equals the old one, no property callback fires. This call
            // refreshes the text in that case and after Escape.
            ShowValue();
        }
    }
}
