/*
 * Builds the About tab of the settings window and the license plan card in code, and handles
 * license activation links and a few sticker actions. The panels are assembled from small builders
 * (IconPill, FeatureChip, LegalLinkRow) that take their brushes from Res and their fonts from
 * BodyFont and MonoFont, so theme resources decide the colours. License activation leaves an email
 * and key in the pendingLicenseActivation field, and the license tab takes it once through
 * ConsumePendingLicenseActivation. RebuildSettingsContent swaps the settings TabView for a fresh
 * one and keeps the selected tab. The sticker actions set a background fill or crop a sticker
 * image to its cut line, then copy the result onto every placement of that sticker, save the
 * library and redraw.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;
using BriroLia.NativeCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Renders the plan card for the current license (Monthly/Lifetime/Crafter)
    /// with the plan's bulleted entitlements.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border LicensePlanCard(LicenseInfo info)
    {
        // && binds tighter than ||, so this reads as canceled OR ((valid or renewalSoon) AND
        // monthly). A canceled license shows the monthly card whatever its LicenseType.
        bool isMonthly = info.Status == "canceled" || info.Status is "valid" or "renewalSoon" && info.LicenseType == "monthly";
        // Same shape as isMonthly: sunsetUnlocked, or valid/renewalSoon with a lifetime type. Any
        // other status, or valid with a type that is neither monthly nor lifetime, falls through
        // to the crafter card.
        bool isLifetime = info.Status == "sunsetUnlocked" || info.Status is "valid" or "renewalSoon" && info.LicenseType == "lifetime";

        // Monthly is tested first, but the two flags cannot both be true for one status and type,
        // so the order does not change which card is shown.
        string header = isMonthly
            ? T("License.monthlyPlanHeader", "MONTHLY PLAN")
            : isLifetime
                ? T("License.lifetimePlanHeader", "LIFETIME PLAN")
                : T("License.crafterPlanHeader", "FREE CRAFTER PLAN");
        (string glyph, string label)[] items = isMonthly
            ? [
                ("\uEEA7", T("License.unlimitedPrinting", "Unlimited printing")),
                ("\uED7F", T("License.singleUserLicense", "Single-user license for your personal devices")),
                ("\uE0BD", T("License.cancelAnytime", "Cancel anytime")),
                ("\uF11D", T("License.freeUpdates", "Free updates")),
              ]
            : isLifetime
                ? [
                    ("\uEEA7", T("License.unlimitedPrinting", "Unlimited printing")),
                    ("\uED7F", T("License.singleUserLicense", "Single-user license for your personal devices")),
                    ("\uE45D", T("License.noSubscription", "One-time purchase, no subscription")),
                    ("\uF11D", T("License.freeUpdates", "Free updates")),
                  ]
                : [
                    ("\uE32C", T("License.freePlanFirstDays", "Unlimited prints for the first 7 days")),
                    ("\uEEA7", T("License.freePlanDailyLimit", "3 print jobs per day after the first 7 days")),
                    ("\uF425", T("License.noCardRequired", "No credit card required")),
                    ("\uE416", T("License.communitySupported", "Community-supported")),
                  ];
        // The header sits above the rows and shares their 10 spacing, so the card reads as one
        // block.
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = header,
            FontFamily = MonoFont(),
            FontSize = 10,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 120,
            Foreground = Res("AhInkMuteBrush"),
        });
        // Each row is a horizontal icon-plus-label pair. The icon is fixed at 16 wide so the
        // labels line up in one column whatever the glyph's own width.
        foreach (var (glyph, label) in items)
        {
            var row = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 10,
            };
            row.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
            {
                FontFamily = Icons.Font,
                Glyph = glyph,
                FontSize = 12,
                Foreground = Res("AhInkMuteBrush"),
                Width = 16,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            });
            row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = label,
                FontFamily = BodyFont(),
                FontSize = 12,
                Foreground = Res("AhInkMuteBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            });
            stack.Children.Add(row);
        }
        // Padding, corner radius and the 0.7 hairline border match the credits card in
        // AboutSettingsPanel, so both cards look alike.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(20),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = Res("HairlineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.7),
            Child = stack,
        };
    }

    /// <summary>
    /// Splits an informational version such as "1.4.2+1234.56.7" into ("1.4.2", "1234.56.7"). Any
    /// other suffix, such as "1.4.2+abc123", or no '+' at all, gives the build "local". Callers
    /// must not pass null, because Split would throw.
    /// </summary>
    internal static (string Version, string Build) ParseInformationalVersion(string informationalVersion)
    {
        // The limit of 2 splits only at the first '+'. Further '+' signs stay in parts[1], which
        // then fails the regex.
        var parts = informationalVersion.Split('+', 2, StringSplitOptions.None);
        var version = parts[0];
        // The pattern needs four digits, a dot, two digits, a dot and one or more digits, with
        // nothing else. A commit hash or extra metadata therefore gives "local" instead of a
        // misleading build label.
        var build = parts.Length > 1 &&
            System.Text.RegularExpressions.Regex.IsMatch(parts[1], @"^\d{4}\.\d{2}\.\d+$")
                ? parts[1]
                : "local";
        return (version, build);
    }

    /// <summary>
    /// Builds the About tab as a vertical stack with three parts: a hero card (icon, wordmark,
    /// tagline, version pills, buttons), a three-column feature grid, and a credits card.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.StackPanel AboutSettingsPanel()
    {
        // Reads the informational version attribute of the running assembly. With no attribute,
        // the "1.0.0" fallback parses to ("1.0.0", "local").
        var version = ParseInformationalVersion(
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion ?? "1.0.0");
        var appVersion = version.Version;
        var appBuild = version.Build;

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 16 };

        var hero = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        };
        // The Grid layers its two children in the same 76x76 cell. The shadow rectangle is added
        // first, so it draws behind the image.
        var iconHost = new Microsoft.UI.Xaml.Controls.Grid
        {
            Width = 76,
            Height = 76,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        };
        var iconShadowHost = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = 76,
            Height = 76,
        };
        // DecodePixelWidth makes the bitmap decode at 160 pixels wide instead of the file's full
        // size, which cuts memory while staying sharp on high-DPI displays.
        var iconImage = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 76,
            Height = 76,
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Logo/brirolia-appicon.png"))
            {
                DecodePixelWidth = 160,
            },
        };
        // The shadow is refreshed on load, on theme change and when the image finishes opening.
        // Load and image-open can happen in either order, so both are handled.
        iconImage.Loaded += (_, _) => UpdateSettingsIconShadow(iconShadowHost, iconImage);
        iconImage.ActualThemeChanged += (_, _) => UpdateSettingsIconShadow(iconShadowHost, iconImage);
        iconImage.ImageOpened += (_, _) => UpdateSettingsIconShadow(iconShadowHost, iconImage);
        iconHost.Children.Add(iconShadowHost);
        iconHost.Children.Add(iconImage);
        hero.Children.Add(iconHost);
        hero.Children.Add(new BriroLia.Controls.FenralinWordmark
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        });
        hero.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = KeepProductNamesTogether(T("About.tagline", "Print and cut for the Liene PixCut S1 and Cricut StickerPix Print+Cut")),
            FontFamily = BodyFont(),
            FontSize = 13,
            Foreground = Res("AhInkMuteBrush"),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });

        var pills = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        };
        // TrimStart('v') stops a version string that already starts with "v" from showing as
        // "vv…".
        pills.Children.Add(IconPill("\uF23F", $"v{appVersion.TrimStart('v')}", Res("AhMagentaBrush")));
        pills.Children.Add(IconPill("\uF5B5", $"build {appBuild}", Res("AhCyanSparkBrush")));
        hero.Children.Add(pills);

        var buttonRow = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        };
        // FenralinBtn gets an empty label because Content is replaced just below with an
        // icon-and-text stack.
        var copyButton = FenralinBtn("", (_, _) =>
        {
            // Only the version part goes on the clipboard. The build label is left out, and so is
            // the leading "v" added for the pill.
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(appVersion);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        });
        copyButton.Content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new Microsoft.UI.Xaml.Controls.FontIcon
                {
                    FontFamily = Icons.Font,
                    Glyph = "\uE5D3",
                    FontSize = 12,
                },
                new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = T("About.copyVersion", "Copy version"),
                },
            },
        };
        buttonRow.Children.Add(copyButton);
        // The handler awaits the launch but ignores the bool result, so a launch failure is
        // silent.
        var siteButton = FenralinBtn("", async (_, _) =>
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://stickers.example")));
        siteButton.Content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new Microsoft.UI.Xaml.Controls.FontIcon
                {
                    FontFamily = Icons.Font,
                    Glyph = "\uE977",
                    FontSize = 12,
                },
                new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "stickers.example",
                },
            },
        };
        buttonRow.Children.Add(siteButton);
        hero.Children.Add(buttonRow);

        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(24, 18, 24, 18),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
            Background = Res("PanelSurfaceRaisedBrush"),
            BorderBrush = Res("HairlineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.7),
            Child = hero,
        });

        // Three equal star columns share the width evenly. Each chip in the array below gets the
        // column matching its index, so adding a fourth chip also needs a fourth column, or it
        // lands in the last column on top of another chip.
        var features = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        features.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        features.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        features.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        var chips = new[]
        {
            FeatureChip("\uE613", Res("AhMagentaBrush"), T("About.kissPerf", "Kiss + Perf"), T("About.kissPerfBody", "Per-sticker cut type with shared sheet pressure.")),
            FeatureChip("\uE99B", Res("AhCyanSparkBrush"), T("About.autoPack", "Auto-pack"), T("About.autoPackBody", "Maximal-rectangles packer with rotation and edge insets.")),
            FeatureChip("\uF517", Res("AhTangerineBrush"), T("About.autoTrace", "Auto-trace"), T("About.autoTraceBody", "Raster contour traces with editable Bezier paths.")),
        };
        for (var i = 0; i < chips.Length; i++)
        {
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(chips[i], i);
            features.Children.Add(chips[i]);
        }
        stack.Children.Add(features);

        var credits = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        credits.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = T("About.credits", "CREDITS"),
            FontFamily = MonoFont(),
            FontSize = 10,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 120,
            Foreground = Res("AhMagentaBrush"),
        });
        credits.Children.Add(LegalLinkRow(T("Settings.licenseTab", "License"), T("About.briroLiaLicense", "BriroLia License"), "License.md"));
        credits.Children.Add(LegalLinkRow(T("About.licenses", "Licenses"), T("About.thirdPartyNotices", "Third-party notices"), "ThirdPartyNotices.txt"));
        credits.Children.Add(new BriroLia.Controls.BrandRule
        {
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4),
        });
        credits.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"(c) {DateTime.Now.Year} Example Studio, LLC - studio.example",
            FontFamily = BodyFont(),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
        });
        credits.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = T("About.trademarkNotice", "PixCut, Liene, Cricut, and StickerPix are trademarks of their respective owners. BriroLia is an independent product and is not affiliated with, sponsored by, or endorsed by them."),
            FontFamily = BodyFont(),
            FontSize = 10,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = Res("AhInkMuteBrush"),
        });
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = Res("HairlineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.7),
            Child = credits,
        });

        return stack;
    }

    /// <summary>
    /// One label and hyperlink row. Clicking the link reads a file under the app's Assets folder
    /// and shows it in a dialog.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.StackPanel LegalLinkRow(string label, string value, string fileName)
    {
        var row = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = label,
            FontFamily = BodyFont(),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Width = 90,
        });
        var hyperlink = new Microsoft.UI.Xaml.Controls.HyperlinkButton
        {
            Content = value,
            FontSize = 11,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
        };
        hyperlink.Click += async (_, _) =>
        {
            // The path is relative to AppContext.BaseDirectory, so the file must ship in the
            // Assets folder beside the app.
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            string text;
            // Any read failure (missing file, access error) makes the click do nothing. No dialog
            // and no message is shown.
            try { text = await File.ReadAllTextAsync(path); }
            catch { return; }
            // The dialog belongs to the settings window when it is open, so it appears over the
            // window the link was clicked in. Otherwise it belongs to this main window.
            var owner = _settingsWindow ?? this;
            // The extension check ignores case, so "License.MD" also renders as markdown. Every
            // other extension is shown as plain text.
            if (Path.GetExtension(fileName).Equals(".md", StringComparison.OrdinalIgnoreCase))
                await BriroLia.Views.AnnouncementDialog.ShowMarkdownAsync(owner, value, text);
            else
                await BriroLia.Views.AnnouncementDialog.ShowTextAsync(owner, value, text);
        };
        row.Children.Add(hyperlink);
        return row;
    }

    /// <summary>
    /// Small rounded badge whose border and icon take the tint, while the text stays in the regular
    /// ink brush so it remains readable on any tint.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border IconPill(string glyph, string text, Microsoft.UI.Xaml.Media.Brush tint)
    {
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
        };
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
        {
            FontFamily = Icons.Font,
            Glyph = glyph,
            FontSize = 10,
            Foreground = tint,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        });
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = text,
            FontFamily = MonoFont(),
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("AhInkBrush"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        });
        return new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            BorderBrush = tint,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.7),
            Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 10, 4),
            Child = stack,
        };
    }

    /// <summary>
    /// Feature card with a tinted icon, a bold title and a wrapping body text.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border FeatureChip(string glyph, Microsoft.UI.Xaml.Media.Brush tint, string title, string body)
    {
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 5 };
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
        {
            FontFamily = Icons.Font,
            Glyph = glyph,
            FontSize = 16,
            Foreground = tint,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
        });
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = title,
            FontFamily = BodyFont(),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("AhInkBrush"),
        });
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = body,
            FontFamily = BodyFont(),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(12),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = Res("HairlineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.7),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Child = stack,
        };
    }

    /// <summary>
    /// Does nothing unless the settings window is open, its content is a Grid, and that Grid
    /// already holds a TabView. Only the first TabView found is replaced.
    /// </summary>
    private void RebuildSettingsContent()
    {
        if (_settingsWindow?.Content is not Microsoft.UI.Xaml.Controls.Grid grid) return;
        var oldTabView = grid.Children.OfType<Microsoft.UI.Xaml.Controls.TabView>().FirstOrDefault();
        if (oldTabView is null) return;

        // The index is read before the old view is removed, so the user stays on the same tab
        // after a rebuild.
        int selectedIndex = oldTabView.SelectedIndex;
        // The new tabs are built before the old view is removed, so the Grid never stays without a
        // TabView if the build throws.
        var newTabView = BuildSettingsTabs();
        grid.Children.Remove(oldTabView);
        // Row 1 is where the TabView sits in the settings Grid. Without this the new view would go
        // to row 0.
        Microsoft.UI.Xaml.Controls.Grid.SetRow(newTabView, 1);
        grid.Children.Add(newTabView);
        // A SelectedIndex of -1 (no selection), or an index beyond the new tab count, is not
        // restored, and the new view keeps its default selection.
        if (selectedIndex >= 0 && selectedIndex < newTabView.TabItems.Count)
            newTabView.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Entry point for an activation key and email from outside the settings UI. Both values are
    /// trimmed, and if either is empty the call returns without opening settings.
    /// </summary>
    public void HandleLicenseActivation(string key, string email)
    {
        key = key.Trim();
        email = email.Trim();
        if (key.Length == 0 || email.Length == 0) return;
        // The native core is initialized before ReadLicenseStatus so the status read does not run
        // against an uninitialized core.
        NativeCore.Core.TryInitialize();
        var info = ReadLicenseStatus();
        bool hasUnlockedLicense = info.Status is "valid" or "renewalSoon" or "sunsetUnlocked";
        // If the license is already unlocked, any earlier pending activation is cleared, so the
        // license tab opens without pre-filled fields instead of offering to activate again.
        pendingLicenseActivation = hasUnlockedLicense ? null : new PendingLicenseActivation(email, key);
        // Index 4 is the license tab in the settings tab order. If tabs are reordered, this index
        // has to follow. An open settings window is rebuilt by ShowSettings, a new one is built
        // there: either way the license tab reads the new pending activation.
        ShowSettings(4);
    }

    // An activation link's email and key, waiting for the license tab to pre-fill them.
    private PendingLicenseActivation? pendingLicenseActivation;

    /// <summary>
    /// One-shot read. The field is cleared as it is returned, so only the next build of the license
    /// tab sees the values, and later rebuilds such as RebuildSettingsContent do not fill them in
    /// again.
    /// </summary>
    private PendingLicenseActivation? ConsumePendingLicenseActivation()
    {
        var pending = pendingLicenseActivation;
        pendingLicenseActivation = null;
        return pending;
    }

    /// <summary>
    /// The fill is passed to State as a #RRGGBB hex string, the same form the sheet-colour variant
    /// produces.
    /// </summary>
    private void FillBackgroundBlack_Click(StickerItem sticker) => State.SetStickerBackgroundFill(sticker, "#000000");
    private void FillBackgroundWhite_Click(StickerItem sticker) => State.SetStickerBackgroundFill(sticker, "#FFFFFF");
    private void FillBackgroundSheet_Click(StickerItem sticker)
    {
        // The sheet colour is converted to #RRGGBB. Alpha is dropped, so a half-transparent sheet
        // colour becomes an opaque fill of the same RGB.
        var color = ParseColor(State.SheetBackgroundColor);
        string hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        State.SetStickerBackgroundFill(sticker, hex);
    }

    /// <summary>
    /// Event-style wrapper that awaits the Task version, which holds all the crop logic.
    /// </summary>
    private async void CropToCutLine_Click(StickerItem sticker)
        => await CropToCutLineForSticker(sticker);

    /// <summary>
    /// Crops the sticker image to its cut path into a new PNG, then swaps in a cloned sticker that
    /// points to the new file. It returns quietly if the source file is missing, there is no cut
    /// JSON, the cut path has no subpaths, or the crop fails.
    /// </summary>
    private async Task CropToCutLineForSticker(StickerItem sticker)
    {
        if (!File.Exists(sticker.FilePath)) return;
        var cutJson = ResolveStickerCutJson(sticker);
        if (cutJson is not null)
        {
            var core = CutPathCore.FromJson(cutJson);
            // Only a parsed path with an explicit empty subpath list stops here. JSON that fails
            // to parse (core is null) still goes on to the crop.
            if (core is not null && core.Subpaths is not null && core.Subpaths.Count == 0) return;
            // The undo snapshot is taken before any file or state change, so undo goes back to the
            // uncropped sticker.
            PushUndoSnapshot();
            var outputPath = ProcessedOutputPath(sticker);
            if (!await CropToPngAsync(sticker.FilePath, outputPath, cutJson)) return;
            // Cut layers are cloned so the new sticker does not share layer objects with the old
            // one it replaces.
            var cutLayers = sticker.CutLayers.Select(CloneCutLayer).ToList();
            // Width and height in millimetres are passed unchanged, so the cropped sticker keeps
            // its physical size on the sheet.
            var newSticker = CloneStickerWith(
                sticker,
                filePath: outputPath,
                widthMm: sticker.WidthMm,
                heightMm: sticker.HeightMm,
                layers: cutLayers);
            ReplaceSticker(sticker, newSticker);
            // Placements hold their own copies of the file path, SVG path data and cut layers, so
            // each placement made from this sticker is updated by hand.
            foreach (var placement in State.Placements.Where(p => p.StickerId == sticker.Id))
            {
                placement.FilePath = newSticker.FilePath;
                placement.SvgPathData = newSticker.SvgPathData;
                placement.CutLayers.Clear();
                // The new sticker's layer entries are added directly, with no further cloning
                // here.
                placement.CutLayers.AddRange(newSticker.CutLayers);
                // Cached cut paths for the placement were computed from the old image and path, so
                // they are dropped to make the next render rebuild them.
                RemoveCutPathCaches(placement.Id);
            }
            // The refresh, save and render run once after all placements are updated, not once per
            // placement.
            State.RefreshSelectedCutLayers();
            SaveAutoLibrary();
            RenderPlacements();
        }
    }
}
