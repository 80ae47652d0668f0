/*
 * Shows a device-picker dialog that merges USB devices pulled from a DeviceManager with BLE
 * devices pushed through its events into one ObservableCollection bound to DeviceList. It also
 * lets the user trust a device's serial. Event handlers hop onto the dispatcher queue before
 * touching the collection. USB rows win over BLE: a BLE row with the same serial as a USB device
 * is dropped. Closing the dialog removes all six event subscriptions the constructor adds.
 * DiscoveredDeviceItem is the immutable row model that supplies visibility and brush values for
 * binding.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Numerics;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using BriroLia.Device;
using System.Collections.ObjectModel;

namespace BriroLia.Views;

public sealed partial class DevicePickerDialog : ContentDialog
{
    private readonly DeviceManager _deviceManager;
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Rows are never edited in place; a changed row is swapped for a new instance so the
    /// collection raises a replace notification and the list redraws it.
    /// </summary>
    private readonly ObservableCollection<DiscoveredDeviceItem> _items = new();

    private static string T(string key, string fallback) =>
        L10n.Text(key, fallback);

    /// <summary>
    /// ItemsSource is set before the first USB sync so seeded rows appear, and RefreshBleDevices
    /// runs last, after the handlers are attached, so discovery events it triggers are not missed.
    /// </summary>
    public DevicePickerDialog(DeviceManager deviceManager, DispatcherQueue dispatcher)
    {
        _deviceManager = deviceManager;
        _dispatcher = dispatcher;
        InitializeComponent();

        Loaded += DevicePickerDialog_Loaded;
        ActualThemeChanged += DevicePickerDialog_ActualThemeChanged;

        DeviceList.ItemsSource = _items;
        SyncUsbRows();
        _deviceManager.DeviceDiscovered += OnDeviceDiscovered;
        _deviceManager.DeviceLost += OnDeviceLost;
        _deviceManager.DeviceChanged += OnDeviceChanged;
        Closed += DevicePickerDialog_Closed;

        UpdateContinueLabel();
        _deviceManager.RefreshBleDevices();
    }

    private void DevicePickerDialog_Loaded(object sender, RoutedEventArgs e)
    {
        UpdatePrinterIcon();
    }

    private void DevicePickerDialog_ActualThemeChanged(FrameworkElement sender, object args)
    {
        UpdatePrinterIcon();
    }

    /// <summary>
    /// Runs on Loaded and on every theme change; DecodePixelWidth makes the bitmap decode at 160
    /// pixels wide rather than at full size.
    /// </summary>
    private void UpdatePrinterIcon()
    {
        var iconFileName = ActualTheme == ElementTheme.Dark
            ? "brirolia-appicon-dark.png"
            : "brirolia-appicon.png";
        PrinterIcon.Source = new BitmapImage(new Uri($"ms-appx:///Assets/Logo/{iconFileName}")) { DecodePixelWidth = 160 };
    }

    /// <summary>
    /// Draws a dot every 20 units, starting at the origin; a 100×60 canvas gets x 0–80 and y 0–40,
    /// so 5×3 = 15 dots. Alpha 38 of 255 keeps them faint.
    /// </summary>
    private void DotGrid_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth;
        float h = (float)sender.ActualHeight;
        var pink = Windows.UI.Color.FromArgb(38, 246, 0, 195);
        for (float x = 0; x < w; x += 20)
            for (float y = 0; y < h; y += 20)
                ds.FillCircle(x, y, 1, pink);
    }

    /// <summary>
    /// Runs after the image opens so the alpha mask has pixels to copy. With blur 0, the shadow is
    /// a hard copy of the icon shape shifted 3 right and 3 down. Any failure is swallowed, and the
    /// icon then shows without a shadow.
    /// </summary>
    private void PrinterIcon_ImageOpened(object sender, RoutedEventArgs e)
    {
        try
        {
            var mask = PrinterIcon.GetAlphaMask();
            var compositor = ElementCompositionPreview.GetElementVisual(IconShadowHost).Compositor;
            var shadow = compositor.CreateDropShadow();
            shadow.Color = Windows.UI.Color.FromArgb(255, 246, 0, 195);
            shadow.Offset = new System.Numerics.Vector3(3, 3, 0);
            shadow.BlurRadius = 0;
            shadow.Opacity = 0.7f;
            shadow.Mask = mask;
            var spriteVisual = compositor.CreateSpriteVisual();
            spriteVisual.Size = new System.Numerics.Vector2((float)PrinterIcon.Width, (float)PrinterIcon.Height);
            spriteVisual.Shadow = shadow;
            ElementCompositionPreview.SetElementChildVisual(IconShadowHost, spriteVisual);
        }
        catch { }
    }

    /// <summary>
    /// Reconciles USB rows against the manager's current list in two passes: first stale removal,
    /// then insert or replace.
    /// </summary>
    private void SyncUsbRows()
    {
        // The manager reports transport in lower case ("usb"), while rows expose it upper-cased
        // ("USB"), hence the two spellings below.
        var currentUsb = _deviceManager.GetDiscoveredDevices().Where(d => d.Transport == "usb").ToList();
        // Walks backwards so RemoveAt does not shift rows not yet visited.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            var item = _items[i];
            if (item.TransportLabel != "USB") continue;
            if (!currentUsb.Any(d => d.Id == item.Address)) _items.RemoveAt(i);
        }
        for (int i = 0; i < currentUsb.Count; i++)
        {
            var d = currentUsb[i];
            var updated = new DiscoveredDeviceItem(d.Name, "usb", d.Id, d.Serial,
                _deviceManager.IsTrustedSerial(d.Serial));
            var existing = _items.FirstOrDefault(item => item.TransportLabel == "USB" && item.Address == d.Id);
            if (existing is not null)
            {
                if (!RowEquals(existing, updated)) _items[_items.IndexOf(existing)] = updated;
            }
            else _items.Insert(Math.Min(i, _items.Count), updated);
            // A USB device hides any BLE row with the same non-blank serial, compared
            // case-insensitively. Example: a BLE row with serial "ab1" is removed once USB reports
            // "AB1".
            for (int j = _items.Count - 1; j >= 0; j--)
            {
                var row = _items[j];
                if (row.TransportLabel == "BLE" && !string.IsNullOrWhiteSpace(d.Serial)
                    && string.Equals(row.Serial, d.Serial, StringComparison.OrdinalIgnoreCase))
                    _items.RemoveAt(j);
            }
        }
    }

    /// <summary>
    /// The changed device is ignored; each change triggers a full USB resync on the dispatcher
    /// thread.
    /// </summary>
    private void OnDeviceChanged(IDevice _)
    {
        _dispatcher.TryEnqueue(() =>
        {
            SyncUsbRows();
            UpdateContinueLabel();
        });
    }

    private void OnDeviceDiscovered(string address, string name, string serial)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // If a USB device already has this serial, any BLE row for this address is dropped
            // instead of added.
            if (!string.IsNullOrWhiteSpace(serial) && _deviceManager.UsbDevices.Any(d =>
                    string.Equals(serial, d.Serial, StringComparison.OrdinalIgnoreCase)))
            {
                var staleBle = _items.FirstOrDefault(i => i.Address == address);
                if (staleBle is not null) _items.Remove(staleBle);
                UpdateContinueLabel();
                return;
            }

            // Advertisements without a serial are ignored and never create a row.
            if (string.IsNullOrWhiteSpace(serial)) return;

            var known = _deviceManager.IsKnownBleDevice(address);
            var displayName = DeviceManager.DisplayNameFor(serial, name);
            var updated = new DiscoveredDeviceItem(displayName, "ble", address, serial, known);
            // Pairs each row with its index so a match can be replaced in place; when nothing
            // matches, the default tuple's item is null.
            var existing = _items.Select((item, index) => (item, index))
                .FirstOrDefault(x => x.item.Address == address);
            if (existing.item is not null)
            {
                if (!RowEquals(existing.item, updated)) _items[existing.index] = updated;
            }
            else _items.Add(updated);
            UpdateContinueLabel();
        });
    }

    /// <summary>
    /// Removes by address alone, whatever the row's transport.
    /// </summary>
    private void OnDeviceLost(string address)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var existing = _items.FirstOrDefault(i => i.Address == address);
            if (existing is not null) _items.Remove(existing);
            UpdateContinueLabel();
        });
    }

    /// <summary>
    /// Address and transport are not compared because callers find the row by address first; a
    /// replace happens only when a shown value differs.
    /// </summary>
    private static bool RowEquals(DiscoveredDeviceItem a, DiscoveredDeviceItem b) =>
        a.DisplayName == b.DisplayName && a.Serial == b.Serial && a.IsKnown == b.IsKnown;

    private void UpdateContinueLabel()
    {
        // An empty list switches the button text to its "continue anyway" form.
        ContinueLabel.Text = _items.Count == 0 ? T("DevicePicker.continueAnyway", "Continue Anyway") : T("DevicePicker.continueButton", "Continue");
    }

    /// <summary>
    /// The clicked button's Tag carries its row. Rows without a serial are ignored, matching
    /// AddVisibility, which hides the button for them.
    /// </summary>
    private void Trust_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button
            || button.Tag is not DiscoveredDeviceItem item
            || string.IsNullOrWhiteSpace(item.Serial))
        {
            return;
        }

        _deviceManager.TrustSerial(item.Serial);
        // IndexOf matches by reference, so if an event replaced the row meanwhile the index is -1
        // and only the trust call takes effect.
        var index = _items.IndexOf(item);
        if (index >= 0)
        {
            _items[index] = new DiscoveredDeviceItem(
                item.DisplayName, item.TransportLabel.ToLowerInvariant(), item.Address, item.Serial, true);
        }
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e) => Hide();

    private void Connect_Click(object sender, RoutedEventArgs e) => Hide();

    /// <summary>
    /// Removing the handlers stops the manager's events from holding references to the closed
    /// dialog.
    /// </summary>
    private void DevicePickerDialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        _deviceManager.DeviceDiscovered -= OnDeviceDiscovered;
        _deviceManager.DeviceLost -= OnDeviceLost;
        _deviceManager.DeviceChanged -= OnDeviceChanged;
        Loaded -= DevicePickerDialog_Loaded;
        ActualThemeChanged -= DevicePickerDialog_ActualThemeChanged;
        Closed -= DevicePickerDialog_Closed;
    }
}

/// <summary>
/// Row model for the device list; each brush property builds a new brush on every read.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class DiscoveredDeviceItem
{
    private static readonly Windows.UI.Color Magenta = Windows.UI.Color.FromArgb(255, 246, 0, 195);
    private static readonly Windows.UI.Color Gray = Windows.UI.Color.FromArgb(255, 167, 161, 176);
    /// <summary>
    /// Read from application resources on each access rather than cached like Magenta and Gray.
    /// </summary>
    private static Windows.UI.Color Cyan =>
        (Windows.UI.Color)Microsoft.UI.Xaml.Application.Current.Resources["AhCyanSparkColor"];

    private readonly string _transportType;

    public DiscoveredDeviceItem(string displayName, string transportType, string address,
        string? serial = null, bool isKnown = false)
    {
        _transportType = transportType;
        DisplayName = displayName;
        Address = address;
        Serial = serial;
        IsKnown = isKnown;
    }

    /// <summary>
    /// Any transport other than USB is styled with the BLE glyph and cyan colours.
    /// </summary>
    private bool IsUsb => _transportType.ToUpperInvariant() == "USB";

    public string DisplayName { get; }
    public string TransportLabel => _transportType.ToUpperInvariant();
    public string Address { get; }
    public string? Serial { get; }
    public bool IsKnown { get; }

    /// <summary>
    /// These two visibilities are always opposite, so exactly one of them is shown.
    /// </summary>
    public Visibility MyPrinterVisibility => IsKnown ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AvailableVisibility => IsKnown ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The add control shows only for untrusted rows that have a serial.
    /// </summary>
    public Visibility AddVisibility => IsKnown || string.IsNullOrWhiteSpace(Serial)
        ? Visibility.Collapsed : Visibility.Visible;

    public string TransportGlyph => IsUsb ? "\uF47D" : "\uE229";
    public SolidColorBrush AccentBrush => new(IsUsb ? Magenta : Cyan);
    public SolidColorBrush TileFill => new(WithAlpha(IsUsb ? Magenta : Cyan, IsUsb ? 0.16 : 0.14));
    public SolidColorBrush TileStroke => new(WithAlpha(IsUsb ? Magenta : Cyan, IsUsb ? 0.30 : 0.28));
    public SolidColorBrush BadgeFill => new(WithAlpha(IsUsb ? Magenta : Cyan, 0.12));
    public SolidColorBrush GrayBrush => new(Gray);
    public SolidColorBrush GrayFill => new(WithAlpha(Gray, 0.12));
    public SolidColorBrush CyanBrush => new(Cyan);
    public SolidColorBrush CyanFill => new(WithAlpha(Cyan, 0.12));

    /// <summary>
    /// The byte cast truncates: 0.16 gives 40.8, which becomes 40, and 0.12 gives 30.6, which
    /// becomes 30. RGB is kept as is.
    /// </summary>
    private static Windows.UI.Color WithAlpha(Windows.UI.Color c, double a) =>
        Windows.UI.Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);
}
