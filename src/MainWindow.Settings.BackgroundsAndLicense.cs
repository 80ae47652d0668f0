/*
 * Builds the Backgrounds and License tabs of the settings UI, plus row helpers for diagnostics and
 * trusted printers. The background tab reads State.BackgroundLibrary and
 * State.DefaultBackgroundPath and lays out one card per entry in a three-column grid. A local
 * Rebuild closure redraws that grid after each add, clear or remove, and each change is saved
 * through SaveBackgroundLibrary. When sheets follow the global default, a change is also applied
 * with ApplySheetBackground. Picked images are first copied into a folder named by their content
 * and only then join the library. The license tab parses the native core's JSON status into a
 * LicenseInfo on every rebuild and picks its action buttons from the status string.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Device;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using BriroLia.Models;
using BriroLia.NativeCore;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.ApplicationModel.Core;
using DWindowing = Microsoft.UI.Windowing;
using Foundation = Windows.Foundation;
using UI = Microsoft.UI;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Each row becomes a two-column line: the label is right-aligned in a fixed column and the
    /// value fills the rest, wrapping if needed and selectable so it can be copied out.
    /// </summary>
    private void AddDiagSection(StackPanel host, string title, string glyph,
        IReadOnlyList<DiagnosticRow> rows)
    {
        // An empty list adds nothing at all, so no header appears over an empty card.
        if (rows.Count == 0) return;

        host.Children.Add(SectionHeader(title, glyph));
        var card = new StackPanel { Spacing = 6 };
        foreach (var r in rows)
        {
            var line = new Grid { ColumnSpacing = 14 };
            // The label column has the same fixed width on every line, so labels and values line
            // up across the whole card.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PrinterControlRowLabelWidth) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = r.Label, FontFamily = BodyFont(), FontSize = 12, FontWeight = FontWeights.Medium,
                Foreground = Res("AhInkMuteBrush"),
                TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(lbl, 0);
            var val = new TextBlock
            {
                Text = r.Value, FontFamily = BodyFont(), FontSize = 12,
                Foreground = Res("AhInkBrush"), IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(val, 1);

            line.Children.Add(lbl);
            line.Children.Add(val);
            card.Children.Add(line);
        }
        // All lines share one glass card, added once after the loop.
        host.Children.Add(GlassCard(card, padding: 14, radius: 12));
    }

    /// <summary>
    /// The name comes from the store and falls back to DeviceManager.DefaultNameFor(serial) when
    /// the store returns null. The row does not remove itself: Remove only revokes the serial and
    /// calls onChanged so the caller can redraw.
    /// </summary>
    private Grid TrustedPrinterRow(KnownPrinterStore store, string serial, Action onChanged)
    {
        var g = new Grid { ColumnSpacing = 12, VerticalAlignment = VerticalAlignment.Center };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = store.GetDisplayName(serial) ?? DeviceManager.DefaultNameFor(serial),
            FontFamily = BodyFont(), FontSize = 12, FontWeight = FontWeights.Medium,
            Foreground = Res("AhInkBrush")
        });
        info.Children.Add(new TextBlock
        {
            Text = L10n.Text("Diagnostics.serialValue", "Serial {serial}", ("serial", serial)),
            FontFamily = MonoFont(), FontSize = 10, Foreground = Res("AhInkMuteBrush"),
        });
        Grid.SetColumn(info, 0);

        var removeBtn = FenralinBtn(T("Menu.remove", "Remove"),
            (_, _) => { store.Revoke(serial); onChanged(); },
            "FenralinButton", "\uE667");
        Grid.SetColumn(removeBtn, 1);

        g.Children.Add(info);
        g.Children.Add(removeBtn);
        return g;
    }

    // ---- Backgrounds (settings tab) ---------------------------------------

    private StackPanel BackgroundSettingsPanel()
    {
        // The panel and its add row are built once. Only emptyHost and cards are cleared and
        // refilled by Rebuild.
        var panel = new StackPanel();
        panel.Children.Add(SettingsHeader(
            T("Settings.backgroundsTab", "Backgrounds"),
            T("Settings.backgroundLibrary", "Background library"),
            T("Settings.backgroundLibraryDescription",
              "Add reusable sheet backgrounds, choose the global default, or remove old entries.")));

        var body = new StackPanel { Spacing = 14, Margin = new Thickness(0, 16, 0, 0) };

        // The Rebuild closure below captures clearBtn, so the variable must exist before the
        // closure is declared; it is assigned just below.
        Button clearBtn = null!;

        var addRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
        };
        // The click handlers are passed as null here and attached further down, after Rebuild
        // exists, because they call it.
        var addBtn = FenralinBtn(T("Settings.addBackgrounds", "Add Backgrounds"), null,
            "FenralinButtonMagentaProminent", "\uE00D");
        clearBtn = FenralinBtn(T("Settings.clearDefault", "Clear Default"), null,
            "FenralinButton", "\uE6CB");
        addRow.Children.Add(addBtn);
        addRow.Children.Add(clearBtn);
        body.Children.Add(addRow);

        // There are three equal Star columns. Rows are added on demand by Rebuild.
        var cards = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // emptyHost and cards both stay in body all the time; Rebuild toggles which one is
        // visible.
        var emptyHost = new Grid();
        body.Children.Add(emptyHost);
        body.Children.Add(cards);

        // Rebuild passes itself to every card as onChanged, so any card action redraws the whole
        // grid from State rather than patching one card.
        void Rebuild()
        {
            emptyHost.Children.Clear();
            cards.Children.Clear();

            // The empty state is recreated on each rebuild, even when it is about to be collapsed.
            emptyHost.Children.Add(BackgroundEmptyState());

            // This runs after the cards are placed. It shows the empty state only when the library
            // count is 0, otherwise the grid. Clear Default is enabled only while a default path
            // is set.
            void UpdateLayoutToColumnsRequired()
            {
                Grid.SetRow(addRow, 0);
                emptyHost.Visibility = State.BackgroundLibrary.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                cards.Visibility = State.BackgroundLibrary.Count == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                clearBtn.IsEnabled = !string.IsNullOrEmpty(State.DefaultBackgroundPath);
            }

            for (int i = 0; i < State.BackgroundLibrary.Count; i++)
            {
                var card = BackgroundCard(State.BackgroundLibrary[i], Rebuild);
                // Real 3-column distribution: each card lands in
                // column i % 3, row i / 3. cards.ColumnDefinitions above
                // declares three Star-sized columns, and cards.RowDefinitions
                // is grown to row index + 1 as cards are added.
                int col = i % 3;
                // Example: seven entries fill rows 0 and 1 with three cards each, and the seventh
                // card lands alone in row 2, column 0.
                int row = i / 3;
                Grid.SetColumn(card, col);
                Grid.SetRow(card, row);
                // A row is added only when the current count does not yet reach this row index. A
                // list that shrinks keeps its earlier RowDefinitions.
                if (cards.RowDefinitions.Count <= row)
                    cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cards.Children.Add(card);
            }
            UpdateLayoutToColumnsRequired();
        }

        // Redraw after the await so the entries the picker method added and saved appear. A
        // cancelled pick simply redraws the same list.
        addBtn.Click += async (_, _) =>
        {
            await AddBackgroundsViaPickerAsync();
            Rebuild();
        };
        // Clear Default empties the path, saves, and reapplies the sheet background only when
        // sheets follow the global default. It then redraws so no card shows the selected mark and
        // this button greys out.
        clearBtn.Click += (_, _) =>
        {
            State.DefaultBackgroundPath = "";
            SaveBackgroundLibrary();
            if (State.BackgroundUsesGlobalDefault)
                ApplySheetBackground();
            Rebuild();
        };

        Rebuild();

        panel.Children.Add(body);
        return panel;
    }

    private FrameworkElement BackgroundEmptyState()
    {
        // The icon sits above the "Add background images" line, the
        // file-type hint stacks under that, all three horizontally centred
        // over the dashed drop region. Click triggers the same picker
        // AddBackgroundsViaPickerAsync that the toolbar's add button uses.
        var placeholder = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        placeholder.Children.Add(new FontIcon
        {
            FontFamily = Icons.Font, Glyph = "\uEA2C", FontSize = 36,
            Foreground = Res("AhInkMuteBrush")
        });
        placeholder.Children.Add(new TextBlock
        {
            Text = T("Settings.addBackgroundImages", "Add background images"),
            FontFamily = BodyFont(), FontSize = 13, FontWeight = FontWeights.Medium,
            Foreground = Res("AhInkMuteBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        placeholder.Children.Add(new TextBlock
        {
            Text = T("Windows.Settings.backgroundImageTypes",
                     "PNG, JPG - fills the sheet behind stickers"),
            FontFamily = BodyFont(), FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        // The rectangle and the placeholder share one grid cell. The dashed outline therefore sits
        // behind the text and stretches to the grid, which is at least 160 high.
        var border = new Rectangle
        {
            RadiusX = 10, RadiusY = 10,
            StrokeThickness = 1,
            Stroke = Res("HairlineStrongBrush"),
            StrokeDashArray = new DoubleCollection { 5, 3 },
            Fill = Res("PanelSurfaceBrush"),
        };

        var inner = new Grid { MinHeight = 160 };
        inner.Children.Add(border);
        inner.Children.Add(placeholder);

        // With a transparent background and zero border and padding, only the rectangle is
        // visible, while the control keeps button click and focus behaviour.
        var button = new Button
        {
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = inner,
        };
        // This handler calls RebuildSettingsContent rather than the panel's local Rebuild, which
        // it cannot reach, so the whole settings content is redrawn.
        button.Click += async (_, _) =>
        {
            await AddBackgroundsViaPickerAsync();
            RebuildSettingsContent();
        };
        return button;
    }

    /// <summary>
    /// selected compares this entry's path with DefaultBackgroundPath by exact string equality.
    /// exists checks the disk once, at build time, so a file removed later keeps its look until the
    /// next rebuild. Both flags drive the border, badge, text colour and button state.
    /// </summary>
    private Border BackgroundCard(BackgroundLibraryItem item, Action onChanged)
    {
        bool selected = State.DefaultBackgroundPath == item.Path;
        bool exists = File.Exists(item.Path);
        var card = new StackPanel { Spacing = 8 };

        // Thumbnail in an 8pt rounded frame. The cyan spark marks the
        // selected default; missing files show a red warning icon.
        var thumbnailHost = new Grid();
        var imageFrame = new Border
        {
            CornerRadius = new CornerRadius(8.0),
            BorderBrush = selected ? Res("AhCyanSparkBrush") : Res("HairlineBrush"),
            BorderThickness = new Thickness(selected ? 2 : 1),
            Background = new SolidColorBrush(UI.ColorHelper.FromArgb(13, 0, 0, 0)),
            Height = 120,
        };
        // The image is loaded only when the file exists; otherwise a red icon fills the frame, so
        // a missing file never leaves a blank thumbnail.
        if (exists)
        {
            imageFrame.Child = new Image
            {
                Source = new BitmapImage(new Uri(item.Path)),
                Stretch = Stretch.Uniform,
                Margin = new Thickness(8),
            };
        }
        else
        {
            imageFrame.Child = new FontIcon
            {
                FontFamily = Icons.Font, Glyph = "\uF519", FontSize = 22,
                Foreground = Res("AhRedBrush"),
            };
        }
        thumbnailHost.Children.Add(imageFrame);

        if (selected)
        {
            // Cyan spark badge floats off the image's top-right corner
            // so the default backdrop reads at a glance even on small
            // thumbnails.
            thumbnailHost.Children.Add(new FontIcon
            {
                FontFamily = Icons.Font, Glyph = "\uE45D", FontSize = 18,
                Foreground = Res("AhCyanSparkBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0),
            });
        }

        card.Children.Add(thumbnailHost);
        card.Children.Add(new TextBlock
        {
            Text = item.Name, FontFamily = BodyFont(), FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Res("AhInkBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Only the file name is shown. It turns red when the file is missing, matching the
        // thumbnail warning.
        card.Children.Add(new TextBlock
        {
            Text = System.IO.Path.GetFileName(item.Path),
            FontFamily = MonoFont(), FontSize = 10,
            Foreground = exists ? Res("AhInkMuteBrush") : Res("AhRedBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // Action row: Set Default first, followed by a small icon-only X
        // for remove.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The button is disabled for the current default, since there is nothing to change, and
        // for a missing file, so that a path that cannot be drawn never becomes the default.
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources["FenralinButton"],
            Content = BtnContent(selected
                ? T("Menu.defaultValue", "Default")
                : T("Menu.setDefault", "Set Default"),
                selected ? "\uE45C" : "\uF11D"),
            IsEnabled = !selected && exists,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // This follows the same order as Clear Default: set, save, apply only for sheets that use
        // the global default, then redraw through onChanged.
        btn.Click += (_, _) =>
        {
            State.DefaultBackgroundPath = item.Path;
            SaveBackgroundLibrary();
            if (State.BackgroundUsesGlobalDefault)
                ApplySheetBackground();
            onChanged();
        };
        // Icon-only X. Row icon style + red foreground so the destructive
        // action stays subtle next to the primary button.
        var removeBtn = new Button { Style = (Style)Application.Current.Resources["RowIconButtonStyle"],
            Content = new FontIcon { FontFamily = Icons.Font, Glyph = "\uE667", FontSize = 12,
                                     Foreground = Res("AhRedBrush") }};
        // If the removed entry was the default, the first remaining entry is promoted, or the path
        // is emptied when nothing is left. Example: removing default B from [A, B, C] leaves [A,
        // C] with A as the default.
        removeBtn.Click += (_, _) =>
        {
            State.BackgroundLibrary.Remove(item);
            if (State.DefaultBackgroundPath == item.Path)
                State.DefaultBackgroundPath = State.BackgroundLibrary.FirstOrDefault()?.Path ?? "";
            // Only delete files that live inside the persistent
            // backgrounds dir; user-pinned paths are never destroyed.
            if (IsInPersistentBackgroundsDir(item.Path))
            {
                // A failed delete is ignored, so the library is still saved and the card still
                // disappears.
                try { File.Delete(item.Path); } catch { }
            }
            // Saving comes after both in-memory changes, so the stored list and the stored default
            // agree.
            SaveBackgroundLibrary();
            onChanged();
        };
        actions.Children.Add(btn);
        actions.Children.Add(removeBtn);
        card.Children.Add(actions);

        // The outer border also turns cyan for the default but stays 1 thick; only the image frame
        // thickens to 2.
        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(12),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = selected ? Res("AhCyanSparkBrush") : Res("HairlineBrush"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = card,
        };
    }

    /// <summary>
    /// Opens the OS file picker (PNG/JPEG/WebP), copies each picked file into
    /// the persistent backgrounds dir, and inserts the library entry.
    /// Dedupes against existing library paths so re-adding the same file
    /// is a no-op. Picks survive because we copy (rather than reference)
    /// the bytes at adoption time.
    /// </summary>
    private async Task AddBackgroundsViaPickerAsync()
    {
        var picker = new FileOpenPicker();
        // In a desktop WinUI app the picker must be tied to this window's handle before it is
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".webp");

        var files = await picker.PickMultipleFilesAsync();
        // A null or empty result means the pick was cancelled; the method returns without saving.
        if (files == null || files.Count == 0)
            return;

        // Existing paths are normalised with GetFullPath and compared case-insensitively, matching
        // the full paths that the copy step returns.
        var existing = new HashSet<string>(
            State.BackgroundLibrary.Select(b => System.IO.Path.GetFullPath(b.Path)),
            StringComparer.OrdinalIgnoreCase);
        string firstAddedPath = "";
        foreach (var f in files)
        {
            var pickedPath = f.Path;
            if (string.IsNullOrEmpty(pickedPath))
                continue;

            string resolved;
            // A file that cannot be read or copied is skipped; the remaining picks still go
            // through.
            try { resolved = CopyBackgroundIntoPersistentDir(pickedPath); }
            catch { continue; }

            // Copies are named by content, so an image already in the library resolves to the same
            // path and is skipped. The same bytes under a different file name give a different
            // path and are added.
            if (existing.Contains(resolved))
                continue;
            BackgroundLibrary.AddOrUpdate(State.BackgroundLibrary, resolved);
            // Adding the path to the set also skips a duplicate picked twice in one batch.
            existing.Add(resolved);
            // Only the first newly added file is remembered as the candidate default.
            if (string.IsNullOrEmpty(firstAddedPath))
                firstAddedPath = resolved;
        }
        // Only promote the freshly-added image to the global default when
        // there is no usable default already set. Adding a new background
        // must not silently swap the global default of an existing user;
        // the operator clicks "Set Default" on the card to opt in.
        if (!string.IsNullOrEmpty(firstAddedPath)
            && (string.IsNullOrEmpty(State.DefaultBackgroundPath)
                || !File.Exists(State.DefaultBackgroundPath)))
        {
            State.DefaultBackgroundPath = firstAddedPath;
        }
        // The library is saved even when every pick was skipped.
        SaveBackgroundLibrary();
    }

    // ---- License panel ----------------------------------------------------

    /// <summary>
    /// Live license snapshot from the native core, with safe defaults if the
    /// bridge is unavailable. We deliberately do NOT cache this between
    /// renders.
    /// </summary>
    private static LicenseInfo ReadLicenseStatus()
    {
        // These are the values used when the core returns nothing or the JSON cannot be read. The
        // status "unavailable" matches no named case in LicenseSettingsPanel, so that panel falls
        // to its default branch.
        var fallback = new LicenseInfo(
            Status: "unavailable",
            Email: "",
            Days: 0,
            Prints: 0,
            LicenseType: "lifetime",
            RenewsAt: null,
            Until: null,
            AccessUntil: null,
            HasSubscription: false);
        var raw = NativeCore.Core.TryLicenseStatus();
        // A null, empty or whitespace-only string returns the fallback without attempting to
        // parse.
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;
        try
        {
            // The LicenseInfo is built inside the using scope, so every helper below reads root
            // before the document is disposed.
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;
            return new LicenseInfo(
                Status: Str("status", "unavailable"),
                Email: Str("email", ""),
                Days: Int("daysRemaining"),
                Prints: Int("printsRemaining"),
                LicenseType: Str("licenseType", "lifetime"),
                RenewsAt: When("renewsAt"),
                Until: When("until"),
                AccessUntil: When("accessUntil"),
                HasSubscription: Bool("hasSubscription"));

            // Only a non-empty JSON string counts. A missing key, a null, a number or "" all give
            // dflt; for example "status": "" yields "unavailable".
            string Str(string key, string dflt)
                => root.TryGetProperty(key, out var v)
                   && v.ValueKind == System.Text.Json.JsonValueKind.String
                   && v.GetString() is { Length: > 0 } s
                ? s
                : dflt;
            // Either a JSON number in Int32 range or a numeric string is accepted. "12" gives 12,
            // while 12.5, "abc" and null all give 0.
            int Int(string key)
            {
                if (!root.TryGetProperty(key, out var v))
                    return 0;
                if (v.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return v.TryGetInt32(out var n) ? n : 0;
                if (v.ValueKind == System.Text.Json.JsonValueKind.String)
                    return int.TryParse(v.GetString(), out var n) ? n : 0;
                return 0;
            }
            // A number is read as seconds and the cast drops any fraction, so 1.9 becomes 1
            // second. A string is parsed with the invariant culture and RoundtripKind, so an ISO
            // 8601 text keeps its offset. Anything else gives null.
            DateTimeOffset? When(string key)
            {
                if (!root.TryGetProperty(key, out var v))
                    return null;
                // The core writes its dates as Unix seconds.
                if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDouble(out var unix))
                    return DateTimeOffset.FromUnixTimeSeconds((long)unix);
                if (v.ValueKind != System.Text.Json.JsonValueKind.String
                    || v.GetString() is not { Length: > 0 } s)
                    return null;
                return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                    ? dt
                    : null;
            }
            // Only a literal JSON true counts; the string "true" or the number 1 gives false.
            bool Bool(string key)
                => root.TryGetProperty(key, out var v)
                   && v.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            // Malformed JSON or an out-of-range date lands here and yields the same fallback as an
            // empty response.
            return fallback;
        }
    }

    /// <summary>
    /// The returned panel object never changes. Rebuild clears its children and rereads the status
    /// each time, and it is handed to the status card and the grace button so they can redraw in
    /// place.
    /// </summary>
    private StackPanel LicenseSettingsPanel()
    {
        var panel = new StackPanel { Spacing = 24 };

        void Rebuild()
        {
            panel.Children.Clear();
            // This is a fresh read on every rebuild; the same snapshot drives both the card and
            // the action switch.
            var snap = ReadLicenseStatus();
            panel.Children.Add(SettingsHeader(L10n.Text("Settings.licenseTab", "License"),
                 T("Settings.licenseStatus", "License status"),
                 L10n.Text("Settings.licenseDescriptionDetail",
                           "Manage this copy of BriroLia. {offline} | {restore}",
                           ("offline", T("License.offlineActivationKey", "Offline key activation")),
                           ("restore", T("Windows.Settings.restorePurchase", "Restore purchase")))));

            var body = new StackPanel { Spacing = 20, Margin = new Thickness(0, 18, 0, 0) };

        body.Children.Add(LicenseStatusCard(snap, Rebuild));
        body.Children.Add(LicenseOfflineSection());

        // Action row, contextualised on whichever state we're in.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // Case strings must match the core's status text exactly. Any other value, including the
        // fallback "unavailable", falls to the default branch.
        switch (snap.Status)
        {
            case "valid" or "renewalSoon" or "sunsetUnlocked" or "canceled":
                // Refresh counter appears only when an email is on record. "canceled" can get
                // Refresh but never Manage subscription.
                if (!string.IsNullOrEmpty(snap.Email))
                {
                    actions.Children.Add(FenralinBtn(T("Windows.Settings.refreshCounter", "Refresh counter"), async (_, _) =>
                        await RefreshCounterAsync(), "FenralinButton", "\uE72C"));
                }
                if (snap.Status is "valid" or "renewalSoon" or "sunsetUnlocked")
                {
                    actions.Children.Add(FenralinBtn(T("Windows.Settings.manageSubscription", "Manage subscription"), async (_, _) =>
                        await ManageSubscriptionAsync(), "FenralinButtonMagentaProminent", "\uE8AC"));
                }
                break;
            case "grace":
                // The grace handler first tells the core to finish the grace period, then tries to
                // enrol this device if it has no stored credentials, and finally redraws.
                actions.Children.Add(FenralinBtn(T("Windows.Settings.continueWithoutSigningIn", "Continue without signing in"), (_, _) =>
                {
                    // Use an empty proof so this missing-device-credentials
                    // failure can't be mistaken for a mismatched live proof.
                    NativeCore.Core.CompleteGraceOnline("");
                    try
                    {
                        // Any exception in this block, including one from a null diagnostics
                        // target, is swallowed so that Rebuild below still runs.
                        var dev = ResolveDiagnosticsTarget()!;
                        var existing = BriroLia.Licensing.CredentialsStore.ReadDevice(dev.Serial);
                        // Enrolment is attempted only when no credentials are stored and the
                        // serial is 16 characters long. The core must return an enrolment whose
                        // serial matches; the credentials are then written before the serial is
                        // trusted.
                        if (existing is null && dev.Serial.Length == 16
                            && NativeCore.Core.TryBackendEnroll() is { } enrolled
                            && enrolled.Serial == dev.Serial)
                        {
                            BriroLia.Licensing.CredentialsStore.WriteDevice(
                                dev.Serial, enrolled.DeviceID, enrolled.DeviceKey);
                            deviceManager.TrustSerial(dev.Serial);
                        }
                    }
                    catch { }
                    // Rebuild rereads the status, so the panel shows whatever state the core
                    // reached after the grace call.
                    Rebuild();
                }, "FenralinButton", "\uE7E8"));
                actions.Children.Add(FenralinBtn(T("Windows.Settings.refreshCounter", "Refresh counter"), async (_, _) =>
                    await RefreshCounterAsync(), "FenralinButton", "\uE72C"));
                break;
            // Expired offers only Resubscribe.
            case "expired":
                actions.Children.Add(FenralinBtn(T("Windows.Settings.resubscribe", "Resubscribe"), async (_, _) =>
                    await LaunchBuyPageAsync("subscribe"), "FenralinButtonMagentaProminent", "\uE8AC"));
                break;
            case "deviceMismatch":
                // The handler is attached separately, and it only opens the license dialog.
                var reenterBtn = FenralinBtn(T("Windows.Settings.reenterLicenseKey", "Re-enter license key"), null, "FenralinButtonMagentaProminent", "\uE8D2");
                reenterBtn.Click += (_, ev) =>
                {
                    // The license key dialog takes the key again.
                    OpenLicenseDialog();
                };
                actions.Children.Add(reenterBtn);
                break;
            // Unactivated shows Restore purchase plus the two purchase options; the default branch
            // shows the same purchase options without Restore.
            case "unactivated":
                actions.Children.Add(FenralinBtn(T("License.restorePurchase", "Restore purchase"), async (_, _) =>
                    await RestorePurchaseAsync(), "FenralinButton", "\uE75F"));
                actions.Children.Add(FenralinBtn(T("Windows.Settings.buySubscription", "Buy subscription"), async (_, _) =>
                    await LaunchBuyPageAsync("subscribe"), "FenralinButtonMagentaProminent", "\uE8AC"));
                actions.Children.Add(FenralinBtn(T("Windows.Settings.buyAccessPackage", "Buy access package"), async (_, _) =>
                    await LaunchBuyPageAsync("access"), "FenralinButtonMagentaProminent", "\uE8F1"));
                break;
            default: // empty / unknown - first run.
                actions.Children.Add(FenralinBtn(T("Windows.Settings.buySubscription", "Buy subscription"), async (_, _) =>
                    await LaunchBuyPageAsync("subscribe"), "FenralinButtonMagentaProminent", "\uE8AC"));
                actions.Children.Add(FenralinBtn(T("Windows.Settings.buyAccessPackage", "Buy access package"), async (_, _) =>
                    await LaunchBuyPageAsync("access"), "FenralinButtonMagentaProminent", "\uE8F1"));
                break;
        }
        body.Children.Add(actions);

            // The support contact card is appended after the actions on every rebuild.
            body.Children.Add(SettingsContactCard(("Windows.Settings.supportColon", "Support:"), "support@helpdesk.example"));
            panel.Children.Add(body);
        }

        // This is the first build; later rebuilds reuse the same panel.
        Rebuild();
        return panel;
    }

    /// <summary>
    /// Copies a picked background into the persistent backgrounds folder and returns the copy's
    /// full path. The copy keeps its file name in a folder named after its content, so picking the
    /// same image again gives the same path; a file already under that folder is used where it is.
    /// </summary>
    private static string CopyBackgroundIntoPersistentDir(string sourcePath)
    {
        var full = System.IO.Path.GetFullPath(sourcePath);
        // A file already under the backgrounds folder is returned as is, so picking a stored copy
        // does not nest another copy inside it.
        if (IsInPersistentBackgroundsDir(full)) return full;
        // The whole file is read into memory. The folder name is the first 16 hex characters, or 8
        // bytes, of its SHA-256, in lower case. A read error throws to the caller, which skips
        // that file.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(full)))[..16].ToLowerInvariant();
        var dir = System.IO.Path.Combine(PersistentBackgroundsDir(), hash);
        Directory.CreateDirectory(dir);
        // The copy keeps its original file name, so identical bytes under two names become two
        // files in one folder.
        var dest = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, System.IO.Path.GetFileName(full)));
        // An existing destination is reused, not overwritten. Inside a content-named folder, the
        // same name means the same bytes.
        if (!File.Exists(dest)) File.Copy(full, dest);
        return dest;
    }

    /// <summary>Offline key activation: the email and key form.</summary>
    private UIElement LicenseOfflineSection()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(SectionHeader(T("License.offlineActivationKey", "Offline key activation"), "\uE8D2"));
        // RebuildSettingsContent is passed in, so a successful activation redraws the whole
        // settings content rather than only this section.
        section.Children.Add(LicenseActivationCard(RebuildSettingsContent));
        return section;
    }

    /// <summary>Lets the licence core check its licence again (renewing it when due), then shows the result.</summary>
    private async Task RefreshCounterAsync()
    {
        // The core's check runs on the thread pool to keep the UI responsive. The state refresh
        // and redraw continue after the await.
        await Task.Run(NativeCore.Core.TryLicenseCheckIfNeeded);
        State.RefreshLicenseStatus();
        RebuildSettingsContent();
    }

    /// <summary>Subscriptions are managed on the billing service, which is not in the tree: refused.</summary>
    private async Task ManageSubscriptionAsync() =>
        await ShowLicenseErrorAsync(_settingsWindow?.Content?.XamlRoot ?? Content.XamlRoot,
            T("License.billingUnavailable", "The billing service is not available."));

    /// <summary>Purchases are restored by the licence service, which is not in the tree: refused.</summary>
    private async Task RestorePurchaseAsync() =>
        await ShowLicenseErrorAsync(_settingsWindow?.Content?.XamlRoot ?? Content.XamlRoot,
            T("License.noPurchaseRestored", "No purchase could be restored."));

    /// <summary>
    /// Opens the store page in the browser, where both plans ("subscribe" and "access") are sold;
    /// the app takes no part in the payment.
    /// </summary>
    private static async Task LaunchBuyPageAsync(string plan) =>
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://brirolia.example/store"));

    private static bool LicenseShowsActions(string status)
        => status is "valid" or "renewalSoon" or "sunsetUnlocked" or "canceled";
}
