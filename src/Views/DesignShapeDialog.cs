/*
 * Builds and runs a modal dialog where the user picks a shape kind, adjusts its size and
 * kind-specific parameters and, for printable designs, its fill and stroke, while a live preview
 * redraws on every edit. Every control reads its starting value from one shared DesignShapeConfig
 * and writes changes straight back into it, so that object is the single source of truth and is
 * what ShowAsync returns when the user confirms. RebuildParameterPanel discards and recreates all
 * parameter controls whenever the kind, fill mode or size defaults change, because the controls
 * only read config once, when they are created. RefreshPreview turns the current config into a
 * scaled XAML Path through DesignShapesCore and swaps it into the preview border.
 */
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BriroLia.NativeCore;

namespace BriroLia.Views;

/// <summary>
/// Instances are only created inside ShowAsync, and each one owns a single config that all control
/// handlers close over and mutate in place.
/// </summary>
internal sealed class DesignShapeDialog
{
    /// <summary>
    /// Chooses between the full design editor, with fill, stroke and size resets on kind change,
    /// and the reduced outline editor, which gets a flat dark preview fill.
    /// </summary>
    private readonly bool printable;
    /// <summary>
    /// Unit used for the width and height sliders and for the size readout; any value other than
    /// Millimeters is shown in inches.
    /// </summary>
    private readonly DimensionUnit unit;
    /// <summary>
    /// Unit for the corner radius slider, resolved separately from a zero length, so it may differ
    /// from the width and height unit.
    /// </summary>
    private readonly DimensionUnit radiusUnit;
    /// <summary>
    /// Created once and mutated by every control handler; ShowAsync hands this same instance back
    /// when the dialog is confirmed.
    /// </summary>
    private readonly DesignShapeConfig config = new();
    /// <summary>
    /// Fixed-size frame whose Child is replaced by a new Path on each refresh, or set to null when
    /// no shape can be drawn.
    /// </summary>
    private readonly Border previewHost = new();
    /// <summary>
    /// Written both by RefreshPreview and directly by the dimension sliders, so it follows width
    /// and height edits immediately.
    /// </summary>
    private readonly TextBlock sizeReadout = new();
    /// <summary>
    /// Holds every kind-specific control; it is cleared and refilled on each rebuild, which makes
    /// the order of Add calls the on-screen order.
    /// </summary>
    private readonly StackPanel parameterPanel = new() { Spacing = 8 };

    /// <summary>
    /// The caller's sizes win only when they are positive, so null, zero or negative arguments fall
    /// back to the computed default size.
    /// </summary>
    private DesignShapeDialog(
        bool printable,
        double? initialWidthMm,
        double? initialHeightMm)
    {
        this.printable = printable;
        // Text shapes take their width from the outline's aspect ratio, scaled to the default
        // height. Example: Aspect 3.2 at a 20 mm height gives 64 mm.
        (double WidthMm, double HeightMm) size = DesignShapeConfig.DefaultSize(config.Kind);
        if (config.Kind == DesignShapeKind.Text)
        {
            var outline = TextGeometryCore.BuildOutline(
                config.Text,
                config.FontFamily,
                config.TextArcDegrees,
                700);
            if (outline is not null)
                size = (outline.Value.Aspect * size.HeightMm, size.HeightMm);
        }
        // Example: initialWidthMm of 0 counts as not given, and the width comes from the default
        // or text-outline size instead.
        config.WidthMm = initialWidthMm is > 0 ? initialWidthMm.Value : size.WidthMm;
        config.HeightMm = initialHeightMm is > 0
            ? initialHeightMm.Value
            : size.HeightMm;
        // The unit is chosen from the default width in inches, not from any caller-supplied size,
        // so an initial size does not affect which unit is shown.
        var displayUnits = UnitDisplay.Parse(AppPreferences.DisplayUnits);
        // Example: a 64 mm default width is passed as about 2.52 inches.
        unit = UnitDisplay.TransformUnit(size.WidthMm / 25.4, displayUnits);
        radiusUnit = UnitDisplay.TransformUnit(0, displayUnits);
    }

    /// <summary>
    /// Returns null when the dialog is closed any way other than the primary button, so callers
    /// must treat null as a cancel.
    /// </summary>
    public static async Task<DesignShapeConfig?> ShowAsync(
        XamlRoot xamlRoot,
        bool printable,
        double? initialWidthMm = null,
        double? initialHeightMm = null)
    {
        var dialog = new DesignShapeDialog(printable, initialWidthMm, initialHeightMm);
        var content = dialog.BuildContent();
        var container = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = printable
                ? L10n.Text("Design.createDesignTitle", "Create Design")
                : L10n.Text("Design.createCutlineTitle", "Design Shape"),
            PrimaryButtonText = L10n.Text("Design.create", "Create"),
            CloseButtonText = L10n.Text("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = content,
        };
        // These resource overrides are set before ShowAsync so the dialog is wide enough for the
        // 576 px minimum width of the two-column grid built in BuildContent.
        container.Resources["ContentDialogMaxWidth"] = 720.0;
        container.Resources["ContentDialogMinWidth"] = 640.0;
        // The config is returned by reference, including every edit made while the dialog was
        // open.
        return await container.ShowAsync() == ContentDialogResult.Primary
            ? dialog.config
            : null;
    }

    /// <summary>
    /// Lays out the preview column on the left and the kind picker plus parameter panel on the
    /// right, then fills both once before returning the scroll viewer that becomes the dialog
    /// content.
    /// </summary>
    private UIElement BuildContent()
    {
        previewHost.Width = 240;
        previewHost.Height = 220;
        previewHost.CornerRadius = new CornerRadius(8);
        previewHost.Background = new SolidColorBrush(Colors.White);
        previewHost.BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0, 0, 0));
        previewHost.BorderThickness = new Thickness(1);
        previewHost.HorizontalAlignment = HorizontalAlignment.Center;
        previewHost.VerticalAlignment = VerticalAlignment.Center;
        sizeReadout.FontSize = 10;
        sizeReadout.Opacity = 0.7;
        sizeReadout.HorizontalAlignment = HorizontalAlignment.Center;
        var previewColumn = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
        };
        previewColumn.Children.Add(previewHost);
        previewColumn.Children.Add(sizeReadout);

        var controlsColumn = new StackPanel { Spacing = 8, MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch };
        var kindCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // One item per enum value, in declaration order; each item's Tag carries the kind so the
        // selection handler does not depend on item positions.
        foreach (var k in Enum.GetValues<DesignShapeKind>())
            kindCombo.Items.Add(new ComboBoxItem { Content = KindLabel(k), Tag = k });
        // Set before the SelectionChanged handler is attached, so choosing the first item here
        // does not run the handler or rebuild anything.
        kindCombo.SelectedIndex = 0;
        kindCombo.SelectionChanged += (_, _) =>
        {
            if (kindCombo.SelectedItem is ComboBoxItem { Tag: DesignShapeKind k })
            {
                config.Kind = k;
                // Only printable designs have their size reset to the new kind's default; in the
                // outline editor the user's current width and height carry over to the new kind.
                if (printable)
                {
                    (double WidthMm, double HeightMm) size = DesignShapeConfig.DefaultSize(k);
                    if (k == DesignShapeKind.Text)
                    {
                        var outline = TextGeometryCore.BuildOutline(
                            config.Text,
                            config.FontFamily,
                            config.TextArcDegrees,
                            700);
                        if (outline is not null)
                            size = (outline.Value.Aspect * size.HeightMm, size.HeightMm);
                    }
                    config.WidthMm = size.WidthMm;
                    config.HeightMm = size.HeightMm;
                }
                // The panel must be rebuilt before the preview refresh because the set of
                // parameter controls depends on Kind, and the new sliders must show the sizes just
                // written.
                RebuildParameterPanel();
                RefreshPreview();
            }
        };
        controlsColumn.Children.Add(kindCombo);
        controlsColumn.Children.Add(parameterPanel);
        // The first build happens here, after parameterPanel has been added to the controls
        // column, followed by one refresh so the preview and size readout show from the start.
        RebuildParameterPanel();

        RefreshPreview();

        // The minimum width is the 240 px preview, the 16 px column gap and the 320 px minimum of
        // the controls column, which is 576 px in total.
        var grid = new Grid { ColumnSpacing = 16, MinWidth = 240 + 16 + 320 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(previewColumn, 0);
        Grid.SetColumn(controlsColumn, 1);
        grid.Children.Add(previewColumn);
        grid.Children.Add(controlsColumn);
        // Horizontal scrolling is turned off so the star column stretches to the dialog width, and
        // only vertical overflow beyond 560 px scrolls.
        return new ScrollViewer
        {
            Content = grid,
            MaxHeight = 560,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    /// <summary>
    /// Recreates every parameter control from the current config values, so call it after any
    /// change that alters which controls exist or what values they should show. Text controls come
    /// first, then width, height, the reset button, the optional radius, the kind-specific sliders
    /// and, for printable designs, the fill and stroke rows.
    /// </summary>
    private void RebuildParameterPanel()
    {
        parameterPanel.Children.Clear();
        if (config.Kind == DesignShapeKind.Text) AddTextControls();
        // Width and height share a range of 2.5 to 152.4 mm, which the dimension slider converts
        // into the display unit, for example 152.4 mm becomes 6 inches.
        AddDimensionSlider(
            L10n.Text("Design.width", "Width"),
            () => config.WidthMm,
            v => config.WidthMm = v,
            2.5, 152.4);
        AddDimensionSlider(
            L10n.Text("Design.height", "Height"),
            () => config.HeightMm,
            v => config.HeightMm = v,
            2.5, 152.4);
        var resetButton = new Button
        {
            Content = L10n.Text("Design.resetSize", "Reset Size"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Resetting recomputes the default size the same way the constructor and kind change do,
        // including the text outline aspect, and then rebuilds so the sliders move to the new
        // values.
        resetButton.Click += (_, _) =>
        {
            (double WidthMm, double HeightMm) size = DesignShapeConfig.DefaultSize(config.Kind);
            if (config.Kind == DesignShapeKind.Text)
            {
                var outline = TextGeometryCore.BuildOutline(
                    config.Text,
                    config.FontFamily,
                    config.TextArcDegrees,
                    700);
                if (outline is not null)
                    size = (outline.Value.Aspect * size.HeightMm, size.HeightMm);
            }
            config.WidthMm = size.WidthMm;
            config.HeightMm = size.HeightMm;
            RebuildParameterPanel();
            RefreshPreview();
        };
        parameterPanel.Children.Add(resetButton);
        // The radius range is 0 to 15.2 mm, given in radiusUnit rather than the width and height
        // unit.
        if (config.SupportsCornerRadius)
            AddDimensionSlider(
                L10n.Text("Inspector.cornerRadius", "Radius"),
                () => config.CornerRadiusMm,
                v => config.CornerRadiusMm = v,
                0, 15.2,
                radiusUnit);
        // Kinds with no case here, such as Rectangle or Heart, get only the shared size controls.
        switch (config.Kind)
        {
            case DesignShapeKind.Polygon:
                AddIntSlider(L10n.Text("Design.sides", "Sides"), () => config.PolygonSides,
                    v => config.PolygonSides = v, 3, 24);
                break;
            case DesignShapeKind.Star:
            case DesignShapeKind.DoubleStar:
            case DesignShapeKind.SquareStar:
                AddIntSlider(L10n.Text("Design.points", "Points"), () => config.StarPoints,
                    v => config.StarPoints = v, 3, 24);
                AddSlider(L10n.Text("Design.innerRadius", "Inner radius"), () => config.InnerScale,
                    v => config.InnerScale = v, 0.15, 0.85);
                if (config.Kind == DesignShapeKind.DoubleStar)
                    AddSlider(L10n.Text("Design.secondaryLength", "Secondary length"),
                        () => config.SecondaryStarScale,
                        v => config.SecondaryStarScale = v,
                        0.2, 1.0);
                if (config.Kind == DesignShapeKind.SquareStar)
                    AddSlider(L10n.Text("Design.bluntLength", "Blunt length"), () => config.SquareStarCapScale,
                        v => config.SquareStarCapScale = v, 0.08, 0.45);
                break;
            case DesignShapeKind.Donut:
            case DesignShapeKind.Crescent:
                AddSlider(L10n.Text("Design.innerRadius", "Inner radius"), () => config.InnerScale,
                    v => config.InnerScale = v, 0.15, 0.85);
                if (config.Kind == DesignShapeKind.Crescent)
                    AddSlider(L10n.Text("Design.offset", "Offset"), () => config.CrescentOffset,
                        v => config.CrescentOffset = v, 0.05, 0.5);
                break;
            case DesignShapeKind.Trapezoid:
                AddSlider(L10n.Text("Design.topWidth", "Top width"), () => config.TrapezoidTopScale,
                    v => config.TrapezoidTopScale = v, 0.10, 0.96);
                break;
            case DesignShapeKind.Arrow:
                AddSlider(L10n.Text("Design.headSize", "Head size"), () => config.ArrowHeadScale,
                    v => config.ArrowHeadScale = v, 0.16, 0.7);
                AddToggle(L10n.Text("Design.doubleEnded", "Double ended"), () => config.ArrowDoubleEnded,
                    v => config.ArrowDoubleEnded = v);
                break;
            case DesignShapeKind.Pie:
                AddSlider(L10n.Text("Design.start", "Start"), () => config.PieStartDegrees,
                    v => config.PieStartDegrees = v, -180, 180, "0");
                AddSlider(L10n.Text("Design.sweep", "Sweep"), () => config.PieSweepDegrees,
                    v => config.PieSweepDegrees = v, 10, 350, "0");
                break;
            case DesignShapeKind.Cog:
                AddIntSlider(L10n.Text("Design.teeth", "Teeth"), () => config.CogTeeth,
                    v => config.CogTeeth = v, 6, 32);
                AddSlider(L10n.Text("Design.toothSize", "Tooth size"), () => config.CogToothSize,
                    v => config.CogToothSize = v, 0.04, 0.30);
                AddSlider(L10n.Text("Design.notchSize", "Notch size"), () => config.CogNotchSize,
                    v => config.CogNotchSize = v, 0.03, 0.30);
                break;
            case DesignShapeKind.Cloud:
                AddIntSlider(L10n.Text("Design.bulbs", "Bulbs"), () => config.CloudBulbs,
                    v => config.CloudBulbs = v, 5, 16);
                AddSlider(L10n.Text("Design.lean", "Lean"), () => config.CloudLean,
                    v => config.CloudLean = v, -1, 1);
                AddToggle(L10n.Text("Design.roundCloud", "Round"), () => config.CloudRound,
                    v => config.CloudRound = v);
                break;
            case DesignShapeKind.Callout:
                AddSlider(L10n.Text("Design.tailSize", "Tail size"), () => config.CalloutTailScale,
                    v => config.CalloutTailScale = v, 0.08, 0.36);
                break;
        }
        // Fill and stroke rows only exist for printable designs; the outline editor preview
        // ignores these config values.
        if (printable)
        {
            AddFillModePicker();
            // With a gradient active the first color becomes the gradient start, so the label
            // switches while the same FillColorHex and FillOpacity are edited.
            AddColorRow(
                config.UsesGradientFill
                    ? L10n.Text("Design.fillStart", "Fill start")
                    : L10n.Text("Design.fill", "Fill"),
                () => config.FillColorHex,
                v => config.FillColorHex = v,
                () => config.FillOpacity,
                v => config.FillOpacity = v);
            // The second color row only exists while a gradient is selected; switching fill mode
            // rebuilds the panel so it appears or disappears.
            if (config.UsesGradientFill)
            {
                AddColorRow(
                    L10n.Text("Design.fillEnd", "Fill end"),
                    () => config.GradientColorHex,
                    v => config.GradientColorHex = v,
                    () => config.GradientOpacity,
                    v => config.GradientOpacity = v);
                // Radial gradients in BuildFillBrush have no direction, so the angle slider is
                // only added for linear fills.
                if (!config.UsesRadialGradient)
                    AddSlider(
                        L10n.Text("Design.angle", "Angle"),
                        () => config.GradientAngleDegrees,
                        v => config.GradientAngleDegrees = v,
                        -180.0,
                        180.0,
                        "0");
            }
            AddColorRow(L10n.Text("Design.stroke", "Stroke"),
                () => config.StrokeColorHex,
                v => config.StrokeColorHex = v,
                () => config.StrokeOpacity,
                v => config.StrokeOpacity = v);
            AddSlider(L10n.Text("Design.strokeWidth", "Stroke width"), () => config.StrokeWidthPx,
                v => config.StrokeWidthPx = v, 0, 32, "0");
        }
    }

    /// <summary>
    /// Adds the text box, font picker and arc slider for text shapes. Editing them refreshes the
    /// preview but does not recompute width from the outline aspect; only a kind change or Reset
    /// Size does that.
    /// </summary>
    private void AddTextControls()
    {
        var textBox = new TextBox
        {
            Text = config.Text,
            PlaceholderText = L10n.Text("Design.textPlaceholder", "Text"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Every keystroke writes config.Text and redraws, so an empty string reaches MakeAsset,
        // whose null result clears the preview.
        textBox.TextChanged += (_, _) =>
        {
            config.Text = textBox.Text;
            RefreshPreview();
        };
        parameterPanel.Children.Add(textBox);

        var fontCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        fontCombo.Items.Add(new ComboBoxItem
        {
            Content = L10n.Text("Design.systemFont", "System"),
            Tag = "System",
        });
        // Stays 0, the System entry, when config.FontFamily matches no installed family exactly;
        // the match is case-sensitive even though the list is sorted ignoring case.
        var selectedIndex = 0;
        foreach (var family in Microsoft.Graphics.Canvas.Text.CanvasTextFormat
                     .GetSystemFontFamilies()
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            fontCombo.Items.Add(new ComboBoxItem { Content = family, Tag = family });
            // Index is the count after adding, minus one, because the System entry occupies index
            // 0 ahead of the sorted families.
            if (family == config.FontFamily) selectedIndex = fontCombo.Items.Count - 1;
        }
        fontCombo.SelectedIndex = selectedIndex;
        fontCombo.SelectionChanged += (_, _) =>
        {
            if (fontCombo.SelectedItem is ComboBoxItem { Tag: string family })
            {
                config.FontFamily = family;
                RefreshPreview();
            }
        };
        parameterPanel.Children.Add(fontCombo);
        AddSlider(
            L10n.Text("Design.arc", "Arc"),
            () => config.TextArcDegrees,
            v => config.TextArcDegrees = v,
            -180,
            180,
            "0");
    }

    /// <summary>
    /// Shows a Solid, Linear or Radial choice whose position maps to the two gradient flags on
    /// config, and rebuilds the panel so the color and angle rows match the chosen mode.
    /// </summary>
    private void AddFillModePicker()
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new TextBlock
        {
            Text = L10n.Text("Design.fill", "Fill"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.Items.Add(new ComboBoxItem
        {
            Content = L10n.Text("Design.fillSolid", "Solid"),
            Tag = "solid",
        });
        combo.Items.Add(new ComboBoxItem
        {
            Content = L10n.Text("Design.fillLinear", "Linear"),
            Tag = "linear",
        });
        combo.Items.Add(new ComboBoxItem
        {
            Content = L10n.Text("Design.fillRadial", "Radial"),
            Tag = "radial",
        });
        // Index 0 is solid, 2 is radial and 1 is linear; radial is only checked when a gradient is
        // on, so the radial flag alone does not select index 2.
        combo.SelectedIndex = !config.UsesGradientFill
            ? 0 : config.UsesRadialGradient ? 2 : 1;
        combo.SelectionChanged += (_, _) =>
        {
            // A missing selection or tag falls back to solid, which clears both gradient flags.
            var mode = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "solid";
            config.UsesGradientFill = mode != "solid";
            config.UsesRadialGradient = mode == "radial";
            // Rebuilding from inside this handler replaces the combo that raised the event, with a
            // new one initialised from the flags just written.
            RebuildParameterPanel();
            RefreshPreview();
        };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(combo, 1);
        grid.Children.Add(label);
        grid.Children.Add(combo);
        parameterPanel.Children.Add(grid);
    }

    /// <summary>
    /// Adds a label, slider and editable value field kept in step with each other, each pushing its
    /// edits through set and refreshing the preview. The get delegate is read once at creation, so
    /// later config changes made elsewhere only show after a rebuild.
    /// </summary>
    private void AddSlider(string label, Func<double> get, Action<double> set,
        double min, double max, string format = "0.##")
    {
        var row = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        var lbl = new TextBlock
        {
            Text = label,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The step is a two-hundredth of the range; for example, 2.5 to 152.4 mm gives 0.7495 mm
        // and -180 to 180 degrees gives 1.8 degrees.
        var slider = new Slider
        {
            Style = (Style)Application.Current.Resources["FenralinSliderStyle"],
            Minimum = min,
            Maximum = max,
            StepFrequency = (max - min) / 200.0,
            Value = get(),
        };
        var valueField = new Controls.EditableValueText
        {
            Value = get(),
            Minimum = min,
            Maximum = max,
            Decimals = DecimalsFromFormat(format),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Slider moves write config, mirror the value into the text field and redraw.
        slider.ValueChanged += (_, e) =>
        {
            set(e.NewValue);
            valueField.Value = e.NewValue;
            RefreshPreview();
        };
        // Typed values flow the other way: they write config, move the slider and redraw, so both
        // inputs always end on the same value.
        valueField.RegisterPropertyChangedCallback(
            Controls.EditableValueText.ValueProperty,
            (_, _) =>
            {
                set(valueField.Value);
                slider.Value = valueField.Value;
                RefreshPreview();
            });
        Grid.SetColumn(lbl, 0);
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(valueField, 2);
        row.Children.Add(lbl);
        row.Children.Add(slider);
        row.Children.Add(valueField);
        parameterPanel.Children.Add(row);
    }

    /// <summary>
    /// Counts the characters after the first dot of a numeric format; "0.##" gives 2, "0.#" gives 1
    /// and "0" gives 0.
    /// </summary>
    private static int DecimalsFromFormat(string format)
    {
        var dot = format.IndexOf('.');
        return dot >= 0 ? format.Length - dot - 1 : 0;
    }

    /// <summary>
    /// Wraps AddSlider with a whole-number display and rounds the slider's double before storing;
    /// Math.Round rounds half to even, so 4.5 stores 4 and 5.5 stores 6.
    /// </summary>
    private void AddIntSlider(string label, Func<int> get, Action<int> set, int min, int max)
    {
        AddSlider(label, () => get(), v => set((int)Math.Round(v)), min, max, "0");
    }

    /// <summary>
    /// Shows a millimetre value in the chosen unit by scaling the getter, the setter and both
    /// bounds by the same factor, so config always stays in millimetres.
    /// </summary>
    private void AddDimensionSlider(
        string label,
        Func<double> getMm,
        Action<double> setMm,
        double minMm,
        double maxMm,
        DimensionUnit? unitOverride = null)
    {
        var unit = unitOverride ?? this.unit;
        // Example: in inches 50.8 mm displays as 2.0, and typing 2.5 stores 2.5 / (1 / 25.4) =
        // 63.5 mm.
        var toDisplay = unit == DimensionUnit.Millimeters ? 1.0 : 1.0 / 25.4;
        var suffix = unit == DimensionUnit.Millimeters ? " mm" : " in";
        AddSlider(
            label + suffix,
            () => getMm() * toDisplay,
            value =>
            {
                // Updates the readout right after storing the value, before AddSlider's handler
                // goes on to refresh the preview.
                setMm(value / toDisplay);
                sizeReadout.Text = SizeReadout();
            },
            minMm * toDisplay,
            maxMm * toDisplay,
            unit == DimensionUnit.Millimeters ? "0.#" : "0.##");
    }

    /// <summary>
    /// Adds a label with a toggle switch on the right that writes its state into config and redraws
    /// on each flip.
    /// </summary>
    private void AddToggle(string label, Func<bool> get, Action<bool> set)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var lbl = new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var toggle = new Controls.FenralinToggleSwitch { IsOn = get() };
        toggle.Toggled += (_, _) =>
        {
            set(toggle.IsOn);
            RefreshPreview();
        };
        Grid.SetColumn(lbl, 0);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(lbl);
        row.Children.Add(toggle);
        parameterPanel.Children.Add(row);
    }

    /// <summary>
    /// Adds a row with a swatch button that opens a color picker with alpha. The stored color is
    /// split into a hex RGB string and a separate 0 to 1 opacity, and ParseHex joins them back when
    /// the row is built.
    /// </summary>
    private void AddColorRow(string label,
        Func<string> getHex, Action<string> setHex,
        Func<double> getOpacity, Action<double> setOpacity)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lbl = new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var swatch = new Border
        {
            Width = 24, Height = 18,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0, 0, 0)),
            Background = new SolidColorBrush(ParseHex(getHex(), getOpacity())),
        };
        var picker = new ColorPicker
        {
            IsAlphaEnabled = true,
            Color = ParseHex(getHex(), getOpacity()),
        };
        // The alpha channel becomes the opacity, for example A = 128 stores about 0.502; the hex
        // string always has six digits and no alpha.
        picker.ColorChanged += (_, e) =>
        {
            setHex($"#{e.NewColor.R:X2}{e.NewColor.G:X2}{e.NewColor.B:X2}");
            setOpacity(e.NewColor.A / 255.0);
            swatch.Background = new SolidColorBrush(e.NewColor);
            RefreshPreview();
        };
        var flyoutButton = new DropDownButton
        {
            Content = swatch,
            Flyout = new Flyout { Content = picker },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(lbl, 0);
        Grid.SetColumn(flyoutButton, 1);
        row.Children.Add(lbl);
        row.Children.Add(flyoutButton);
        parameterPanel.Children.Add(row);
    }

    /// <summary>
    /// Returns a solid brush, or a two-stop gradient from the fill color to the gradient color,
    /// using the brush default of coordinates relative to the path's bounding box.
    /// </summary>
    private Brush BuildFillBrush()
    {
        var start = ParseHex(config.FillColorHex, config.FillOpacity);
        if (!config.UsesGradientFill)
            return new SolidColorBrush(start);
        var end = ParseHex(config.GradientColorHex, config.GradientOpacity);
        if (config.UsesRadialGradient)
        {
            // Centred on the middle of the bounds with a radius of 0.7, so the end color is
            // reached a little beyond the edge midpoints and just short of the corners.
            var radial = new RadialGradientBrush
            {
                Center = new Windows.Foundation.Point(0.5, 0.5),
                GradientOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RadiusX = 0.7,
                RadiusY = 0.7,
            };
            radial.GradientStops.Add(new GradientStop { Color = start, Offset = 0 });
            radial.GradientStops.Add(new GradientStop { Color = end, Offset = 1 });
            return radial;
        }

        // The gradient runs through the centre along the angle, with both ends half a unit away.
        // Example: 0 degrees goes from (0, 0.5) to (1, 0.5), left to right; 90 degrees goes from
        // top to bottom because y grows downward.
        var angle = config.GradientAngleDegrees * Math.PI / 180.0;
        var dx = Math.Cos(angle) * 0.5;
        var dy = Math.Sin(angle) * 0.5;
        var linear = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0.5 - dx, 0.5 - dy),
            EndPoint = new Windows.Foundation.Point(0.5 + dx, 0.5 + dy),
        };
        linear.GradientStops.Add(new GradientStop { Color = start, Offset = 0 });
        linear.GradientStops.Add(new GradientStop { Color = end, Offset = 1 });
        return linear;
    }

    /// <summary>
    /// Redraws the preview from config: it builds the shape asset, fits it into the preview frame,
    /// optionally rounds its corners, and loads it as a XAML Path with the current fill and stroke.
    /// </summary>
    private void RefreshPreview()
    {
        sizeReadout.Text = SizeReadout();
        (CutPathCore CutterPath, string Svg, double CornerRadius)? asset = DesignShapesCore.MakeAsset(
            config,
            pixelSize: 720);
        // A null asset leaves the preview empty instead of keeping a stale shape.
        if (asset is null) { previewHost.Child = null; return; }

        var w = config.WidthMm;
        var h = config.HeightMm;
        var maxW = 216.0;
        var maxH = 196.0;
        // The shape is fitted into 216 by 196 px while keeping its proportions, with sizes under 1
        // mm treated as 1 to avoid dividing by zero. Example: 50 by 25 mm gives min(4.32, 7.84) =
        // 4.32 px per mm, so 216 by 108 px.
        var scale = Math.Min(maxW / Math.Max(1.0, w), maxH / Math.Max(1.0, h));
        // Caps enlargement so small shapes are not blown up to fill the frame; a 10 by 10 mm shape
        // would scale by 19.6 but is drawn at 4.4, which is 44 by 44 px.
        scale = Math.Min(scale, 4.4);
        // Each side is kept at 8 px or more so very thin shapes still show.
        var pxW = Math.Max(8, w * scale);
        var pxH = Math.Max(8, h * scale);
        var cornerMm = config.SupportsCornerRadius
            ? Math.Max(0, config.CornerRadiusMm) : 0;

        // Rounding is only tried for a positive radius on kinds that support it, using the real
        // millimetre size with a 1 mm floor.
        CutPathCore shapePath = cornerMm > 1e-9
            ? asset.Value.CutterPath.RoundedCorners(
                cornerMm,
                Math.Max(1, w),
                Math.Max(1, h))
            : asset.Value.CutterPath;
        // If the rounded path is not drawable and finite, the unrounded outline is drawn instead
        // of clearing the preview.
        if (!shapePath.IsDrawableFinite)
            shapePath = asset.Value.CutterPath;
        var d = DesignShapesCore.SvgPathData(shapePath, pxW, pxH);
        try
        {
            // In XAML path markup F0 selects the even-odd fill rule, which leaves the donut's
            // inner ring hollow, and F1 selects nonzero for every other kind.
            var fillRule = config.Kind == DesignShapeKind.Donut ? "F0" : "F1";
            // Sizes are formatted with the invariant culture so the markup always uses a dot as
            // the decimal separator, whatever the user's locale.
            var xaml =
                "<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                $"Data='{fillRule} {d}' Width='{pxW.ToString(System.Globalization.CultureInfo.InvariantCulture)}' Height='{pxH.ToString(System.Globalization.CultureInfo.InvariantCulture)}'/>";
            var path = (Microsoft.UI.Xaml.Shapes.Path)Microsoft.UI.Xaml.Markup.XamlReader.Load(xaml);
            // The outline editor preview uses a fixed, mostly opaque black instead of the
            // configured fill.
            path.Fill = printable
                ? BuildFillBrush()
                : new SolidColorBrush(Color.FromArgb(0xC8, 0, 0, 0));
            if (printable && config.StrokeWidthPx > 0 && config.StrokeOpacity > 0)
            {
                path.Stroke = new SolidColorBrush(
                    ParseHex(config.StrokeColorHex, config.StrokeOpacity));
                // The stroke width is scaled by the preview scale divided by 12 and kept at 0.5 px
                // or more. Example: 12 px at scale 4.32 draws 4.32 px.
                path.StrokeThickness = Math.Max(0.5, config.StrokeWidthPx * scale / 12.0);
            }
            path.HorizontalAlignment = HorizontalAlignment.Center;
            path.VerticalAlignment = VerticalAlignment.Center;
            path.Stretch = Stretch.Fill;
            previewHost.Child = path;
        }
        catch
        {
            // Any failure while loading the markup or building brushes leaves an empty preview
            // instead of letting the exception reach the dialog.
            previewHost.Child = null;
        }
    }

    /// <summary>
    /// Formats width by height with at most one decimal in millimetres or two in inches. Example:
    /// 64 by 20 mm reads "64 x 20 mm", and 50.8 by 25.4 mm reads "2 x 1 in".
    /// </summary>
    private string SizeReadout()
    {
        if (unit == DimensionUnit.Millimeters)
            return $"{config.WidthMm.ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture)} x " +
                $"{config.HeightMm.ToString("0.#",
                    System.Globalization.CultureInfo.InvariantCulture)} mm";
        var widthIn = config.WidthMm / 25.4;
        var heightIn = config.HeightMm / 25.4;
        return $"{widthIn.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture)} x " +
            $"{heightIn.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture)} in";
    }

    /// <summary>
    /// Combines a hex RGB string with a separate opacity. Strings shorter than six digits after the
    /// leading '#' are removed give black, and any digits beyond the sixth are ignored.
    /// </summary>
    private static Color ParseHex(string hex, double opacity)
    {
        var trimmed = hex.TrimStart('#');
        byte r = 0, g = 0, b = 0;
        if (trimmed.Length >= 6)
        {
            r = byte.Parse(trimmed.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            g = byte.Parse(trimmed.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            b = byte.Parse(trimmed.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
        }
        // Opacity is clamped to 0 to 255 and then truncated, so 0.5 gives 127 and values above 1
        // give 255.
        return Color.FromArgb(
            (byte)Math.Clamp(opacity * 255.0, 0, 255), r, g, b);
    }

    /// <summary>
    /// Uses the trimmed text for text shapes with visible characters; blank text and all other
    /// kinds fall back to the localized kind label.
    /// </summary>
    internal static string DesignName(DesignShapeConfig config)
    {
        if (config.Kind == DesignShapeKind.Text
            && !string.IsNullOrWhiteSpace(config.Text))
            return config.Text.Trim();
        return KindLabel(config.Kind);
    }

    /// <summary>
    /// Each kind maps to a localized label with an English fallback, and any kind not listed here
    /// shows its enum name.
    /// </summary>
    internal static string KindLabel(DesignShapeKind kind) => kind switch
    {
        DesignShapeKind.Text => L10n.Text("Design.text", "Text"),
        DesignShapeKind.Rectangle => L10n.Text("CutKind.rectangle", "Rectangle"),
        DesignShapeKind.Ellipse => L10n.Text("CutKind.ellipse", "Ellipse"),
        DesignShapeKind.Triangle => L10n.Text("Design.triangle", "Triangle"),
        DesignShapeKind.Diamond => L10n.Text("Design.diamond", "Diamond"),
        DesignShapeKind.Trapezoid => L10n.Text("Design.trapezoid", "Trapezoid"),
        DesignShapeKind.Polygon => L10n.Text("CutKind.polygon", "Polygon"),
        DesignShapeKind.Star => L10n.Text("CutKind.star", "Star"),
        DesignShapeKind.DoubleStar => L10n.Text("Design.doubleStar", "Double Star"),
        DesignShapeKind.SquareStar => L10n.Text("Design.squareStar", "Square Star"),
        DesignShapeKind.Arrow => L10n.Text("Design.arrow", "Arrow"),
        DesignShapeKind.Donut => L10n.Text("Design.donut", "Donut"),
        DesignShapeKind.Pie => L10n.Text("Design.pie", "Pie"),
        DesignShapeKind.Crescent => L10n.Text("Design.crescent", "Crescent"),
        DesignShapeKind.Cog => L10n.Text("Design.cog", "Cog"),
        DesignShapeKind.Cloud => L10n.Text("Design.cloud", "Cloud"),
        DesignShapeKind.Callout => L10n.Text("Design.callout", "Callout"),
        DesignShapeKind.Tear => L10n.Text("Design.tear", "Tear"),
        DesignShapeKind.Heart => L10n.Text("CutKind.heart", "Heart"),
        _ => kind.ToString(),
    };
}
