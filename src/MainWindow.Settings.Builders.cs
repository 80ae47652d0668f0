using System;
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace BriroLia;

/// <summary>
/// The shared look of the settings window and the other code-built surfaces: the app's text,
/// brushes and fonts, the Fenralin button, and the header, card and field builders the settings
/// panels are made of.
/// </summary>
public sealed partial class MainWindow
{
    // Labels of the printer control rows and of the diagnostics rows share this width.
    private const double PrinterControlRowLabelWidth = 140;

    /// <summary>Localized text for a key, with the English fallback.</summary>
    internal static string T(string key, string fallback) => L10n.Text(key, fallback);

    /// <summary>An app-level brush from App.xaml (AhInkBrush, HairlineBrush, …).</summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static Style? StyleRes(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;

    private static FontFamily BodyFont() => new("Segoe UI Variable Text, Segoe UI");

    private static FontFamily MonoFont() => new("Cascadia Mono, Consolas");

    /// <summary>
    /// A button in one of the app's Fenralin styles (FenralinButton when none is named), with an
    /// optional glyph before its text.
    /// </summary>
    private static Button FenralinBtn(string text, RoutedEventHandler? click = null, string? style = null, string? icon = null)
    {
        var button = new Button
        {
            Style = StyleRes(style ?? "FenralinButton"),
            Content = icon is null ? text : BtnContent(text, icon),
        };
        if (click is not null) button.Click += click;
        return button;
    }

    /// <summary>Glyph and text side by side, as a button's content.</summary>
    private static object BtnContent(string text, string glyph)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = glyph, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        if (text.Length > 0)
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return content;
    }

    /// <summary>The top of a settings page: the tab name as a small caps line over the page title and its description.</summary>
    private static UIElement SettingsHeader(string tab, string title, string description)
    {
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new TextBlock
        {
            Text = tab.ToUpperInvariant(),
            FontFamily = MonoFont(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 120,
            Foreground = Res("AhMagentaBrush"),
        });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = BodyFont(),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("AhInkBrush"),
        });
        header.Children.Add(new TextBlock
        {
            Text = description,
            FontFamily = BodyFont(),
            FontSize = 12,
            Foreground = Res("AhInkMuteBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        return header;
    }

    /// <summary>A section title with its glyph, followed by a hairline rule.</summary>
    private static StackPanel SectionHeader(string title, string glyph)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 22, 0, 10) };
        row.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = glyph, FontSize = 13, Foreground = Res("AhMagentaBrush"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = BodyFont(),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("AhInkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>A rounded, softly filled card around content.</summary>
    private static Border GlassCard(FrameworkElement content, int radius = 12, int padding = 14) => new()
    {
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(radius),
        Background = Res("PanelSurfaceBrush"),
        BorderBrush = Res("HairlineBrush"),
        BorderThickness = new Thickness(0.7),
        Child = content,
    };

    /// <summary>Title and description on the left, the control on the right.</summary>
    private static FrameworkElement CompactCard(string title, string description, FrameworkElement control)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontFamily = BodyFont(), FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Res("AhInkBrush"), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = description, FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush"), TextWrapping = TextWrapping.Wrap });
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return GlassCard(grid, radius: 10, padding: 12);
    }

    /// <summary>A card whose control is an on/off switch; every flip is handed to onChanged.</summary>
    private static FrameworkElement ToggleCard(string title, string description, bool value, Action<bool> onChanged) =>
        CompactCard(title, description, GreenToggle(value, onChanged));

    /// <summary>An on/off switch in the app's green, without the On/Off captions.</summary>
    private static ToggleSwitch GreenToggle(bool value, Action<bool> onChanged)
    {
        var toggle = new ToggleSwitch { IsOn = value, OnContent = "", OffContent = "", MinWidth = 0 };
        toggle.Resources["ToggleSwitchFillOn"] = Res("AhGreenBrush");
        toggle.Resources["ToggleSwitchFillOnPointerOver"] = Res("AhGreenBrush");
        toggle.Toggled += (_, _) => onChanged(toggle.IsOn);
        return toggle;
    }

    /// <summary>Lays the cards out in two equal columns, row by row.</summary>
    private static FrameworkElement TwoCol(params FrameworkElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < items.Length; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(items[i], i / 2);
            Grid.SetColumn(items[i], i % 2);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    /// <summary>
    /// A number box bound to get/set. Values are kept in [min, max]; the spin buttons move by
    /// step, and the text is rounded to the given increment.
    /// </summary>
    private static FrameworkElement DimensionNumField(Func<double> get, Action<double> set, double min = 0, double max = 100, double step = 1, double increment = 0.01)
    {
        var rounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder
        {
            Increment = increment,
            RoundingAlgorithm = Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfUp,
        };
        var box = new NumberBox
        {
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            LargeChange = step * 10,
            Value = Math.Clamp(get(), min, max),
            MinWidth = 120,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter { NumberRounder = rounder, FractionDigits = 0 },
        };
        box.ValueChanged += (_, args) =>
        {
            // A cleared box gives NaN; the stored value is left as it was.
            if (double.IsNaN(args.NewValue)) return;
            set(Math.Clamp(args.NewValue, min, max));
        };
        return box;
    }

    /// <summary>A small pill with the text in the accent colour.</summary>
    private static FrameworkElement CapsuleBadge(string text, Brush accent) => new Border
    {
        CornerRadius = new CornerRadius(9),
        BorderBrush = accent,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(8, 2, 8, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontFamily = MonoFont(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 60,
            Foreground = accent,
        },
    };

    /// <summary>A colour dot; the selected colour gets a ring.</summary>
    private static UIElement ColorSwatch(string hex, string selectedHex)
    {
        var fill = new SolidColorBrush(ParseColor(hex));
        bool selected = string.Equals(hex, selectedHex, StringComparison.OrdinalIgnoreCase);
        return new Ellipse
        {
            Width = 20,
            Height = 20,
            Fill = fill,
            Stroke = selected ? Res("AhInkBrush") : Res("HairlineBrush"),
            StrokeThickness = selected ? 2 : 1,
        };
    }

    /// <summary>A labelled e-mail address that opens the mail client.</summary>
    private static UIElement SettingsContactCard((string Key, string Fallback) label, string email)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock { Text = T(label.Key, label.Fallback), FontFamily = BodyFont(), FontSize = 12, Foreground = Res("AhInkMuteBrush"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new HyperlinkButton { Content = email, NavigateUri = new Uri("mailto:" + email), FontSize = 12, Padding = new Thickness(0) });
        return row;
    }

    /// <summary>
    /// The settings tabs in their fixed order: General (0), Cut (1), Printer (2), Backgrounds (3),
    /// License (4) and About (5). Each page scrolls on its own.
    /// </summary>
    private TabView BuildSettingsTabs()
    {
        var tabs = new TabView
        {
            IsAddTabButtonVisible = false,
            TabWidthMode = TabViewWidthMode.SizeToContent,
            CanReorderTabs = false,
            CanDragTabs = false,
        };
        void Add(string header, string glyph, Func<FrameworkElement> build)
        {
            var page = new ScrollViewer
            {
                Content = new Border { Padding = new Thickness(28, 20, 28, 28), MaxWidth = 980, Child = build() },
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            tabs.TabItems.Add(new TabViewItem
            {
                Header = header,
                IconSource = new FontIconSource { FontFamily = Icons.Font, Glyph = glyph },
                IsClosable = false,
                Content = page,
            });
        }
        Add(T("Settings.generalTab", "General"), "\uE67F", GeneralSettingsPanel);
        Add(T("Settings.cutTab", "Cut"), "\uE613", CutSettingsPanel);
        Add(T("Settings.printerTab", "Printer"), "\uECC8", PrinterSettingsPanel);
        Add(T("Settings.backgroundsTab", "Backgrounds"), "\uEA2C", BackgroundSettingsPanel);
        Add(T("Settings.licenseTab", "License"), "\uE45D", LicenseSettingsPanel);
        Add(T("Settings.aboutTab", "About"), "\uF23F", AboutSettingsPanel);
        return tabs;
    }

    /// <summary>Opens a folder of the app's data directory in the file manager, creating it first.</summary>
    private static void OpenBriroLiaSubfolder(string name)
    {
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", name);
        System.IO.Directory.CreateDirectory(folder);
        ProcessStart(folder);
    }

    /// <summary>
    /// Joins the words of each capitalised name ("Brand Model S1") with no-break spaces, so a
    /// wrapped line never splits a product name.
    /// </summary>
    private static string KeepProductNamesTogether(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"(?<=\b[A-Z0-9][\w+]*) (?=[A-Z0-9])", "\u00A0");

    /// <summary>
    /// Casts a soft drop shadow shaped like the image's opaque pixels onto the host rectangle
    /// underneath it; darker in the dark theme.
    /// </summary>
    private static void UpdateSettingsIconShadow(Rectangle host, Image image)
    {
        if (image.ActualWidth <= 0 || image.ActualHeight <= 0) return;
        var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = 18;
        shadow.Offset = new Vector3(0, 6, 0);
        shadow.Color = Windows.UI.Color.FromArgb(image.ActualTheme == ElementTheme.Dark ? (byte)150 : (byte)70, 0, 0, 0);
        shadow.Mask = image.GetAlphaMask();
        var sprite = compositor.CreateSpriteVisual();
        sprite.Size = new Vector2((float)image.ActualWidth, (float)image.ActualHeight);
        sprite.Shadow = shadow;
        ElementCompositionPreview.SetElementChildVisual(host, sprite);
    }
}
