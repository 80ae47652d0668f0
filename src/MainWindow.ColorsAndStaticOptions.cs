/*
 * Holds static data shared by the main window: extension sets that filter imports, fixed opaque
 * colors for print, cut, selection, edit and confetti drawing, normalized RGB stops, two system
 * cursors, auto-off timeout choices, JSON settings and small record types. Every field is static
 * readonly, so each is built once when the type initializes and is shared by every window
 * instance. None of it holds per-window state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Collections.Concurrent;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using BriroLia.Models;
using Windows.UI;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using OpenCvSharp;
using CPoint = OpenCvSharp.Point;

namespace BriroLia
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Entries include the leading dot and compare case-insensitively, so ".PNG" matches
        /// ".png". Unlike ImportExtensions, this set leaves out .fenralin and .stixlib.
        /// </summary>
        private static readonly HashSet<string> BulkImageExtensions = new(
            new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff",
                    ".heic", ".svg" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every color here uses alpha 255, so all are fully opaque. Some values repeat across
        /// fields: PrintMagenta and CutKissColor are equal.
        /// </summary>
        private static readonly Windows.UI.Color PrintYellow = Windows.UI.Color.FromArgb(255, 0xFF, 0xE0, 0x2B);
        private static readonly Windows.UI.Color PrintMagenta = Windows.UI.Color.FromArgb(255, 0xF6, 0x00, 0xC3);
        private static readonly Windows.UI.Color PrintCyan = Windows.UI.Color.FromArgb(255, 0x00, 0xB6, 0xE5);
        private static readonly Windows.UI.Color SheetTile = Windows.UI.Color.FromArgb(255, 0xEC, 0xEC, 0xF0);

        private static readonly Windows.UI.Color ConsoleCyan = Windows.UI.Color.FromArgb(255, 0x00, 0xE5, 0xFF);

        private static readonly Windows.UI.Color PrintAcidYellow = Windows.UI.Color.FromArgb(255, 0xF7, 0xFF, 0x00);

        /// <summary>
        /// Nine entries, some matching named fields. The first equals CutPerfColor and the seventh
        /// equals PrintAcidYellow.
        /// </summary>
        private static readonly Windows.UI.Color[] ConfettiPalette = new[]
        {
            Windows.UI.Color.FromArgb(255, 0x00, 0xDA, 0x38), Windows.UI.Color.FromArgb(255, 0xF6, 0x00, 0xC3),
            Windows.UI.Color.FromArgb(255, 0x2D, 0x00, 0xF7), Windows.UI.Color.FromArgb(255, 0x62, 0x00, 0xEA),
            Windows.UI.Color.FromArgb(255, 0xFF, 0x00, 0x40), Windows.UI.Color.FromArgb(255, 0xFF, 0x6B, 0x00),
            Windows.UI.Color.FromArgb(255, 0xF7, 0xFF, 0x00), Windows.UI.Color.FromArgb(255, 0x00, 0xE5, 0xFF),
            Windows.UI.Color.FromArgb(255, 0xCC, 0xFF, 0x00),
        };

        private static readonly Windows.UI.Color CutKissColor = Windows.UI.Color.FromArgb(255, 0xF6, 0x00, 0xC3);
        private static readonly Windows.UI.Color CutPerfColor = Windows.UI.Color.FromArgb(255, 0x00, 0xDA, 0x38);
        /// <summary>
        /// Same RGB as HandleAccent, which is built through ColorHelper instead of Color.FromArgb.
        /// </summary>
        private static readonly Windows.UI.Color SelectColor = Windows.UI.Color.FromArgb(255, 0xFF, 0x6B, 0x00);

        /// <summary>
        /// Same value as ConsoleCyan; ImageTransformColor matches the third confetti entry.
        /// </summary>
        private static readonly Windows.UI.Color EditNodeColor = Windows.UI.Color.FromArgb(255, 0x00, 0xE5, 0xFF);
        private static readonly Windows.UI.Color ImageTransformColor = Windows.UI.Color.FromArgb(255, 0x2D, 0x00, 0xF7);

        // R, G, B each 0..1.
        private static readonly (double R, double G, double B)[] CmyStops =
        {
            (0.000, 0.667, 0.922),
            (0.776, 0.306, 0.573), (0.522, 0.486, 0.698), (0.702, 0.369, 0.600),
            (0.863, 0.216, 0.545), (0.890, 0.463, 0.518), (0.922, 0.616, 0.475),
            (0.969, 0.761, 0.388), (1.000, 0.941, 0.220), (0.702, 0.808, 0.408),
            (0.463, 0.737, 0.545), (0.067, 0.694, 0.722), (0.000, 0.667, 0.922),
        };

        /// <summary>
        /// Accepted for single import, including the app's own .fenralin and .stixlib files; compared
        /// case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ImportExtensions = new(
            new[] { ".png", ".jpg", ".jpeg", ".heic", ".webp",
                    ".tif", ".tiff", ".bmp", ".svg", ".fenralin", ".stixlib" },
            StringComparer.OrdinalIgnoreCase);

        private static readonly nint IconSmall = 0;
        private static readonly nint IconBig = 1;

        /// <summary>
        /// Each cursor is created once at type initialization. SizeWestEast is the horizontal
        /// double-arrow shape and Arrow is the standard pointer.
        /// </summary>
        private static readonly InputSystemCursor _resizeCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        private static readonly InputSystemCursor _defaultCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);

        /// <summary>
        /// Seconds pair with each label: 0 goes with Never, and each other entry is its minutes
        /// times 60, so 20 minutes gives 1200. After Never, entries run from longest to shortest.
        /// </summary>
        private static readonly (string Label, int Seconds)[] AutoOffOptions =
        {
            (T("Diagnostics.never", "Never"), 0),
            (T("Diagnostics.60minutes", "60 minutes"), 3600),
            (T("Diagnostics.30minutes", "30 minutes"), 1800),
            (T("Diagnostics.20minutes", "20 minutes"), 1200),
            (T("Diagnostics.10minutes", "10 minutes"), 600),
            (T("Diagnostics.5minutes", "5 minutes"), 300),
        };

        /// <summary>
        /// Writes property names in camelCase, so PropertyName becomes propertyName. Keeping one
        /// shared instance lets System.Text.Json reuse its cached metadata.
        /// </summary>
        private static readonly JsonSerializerOptions CoreCutJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private static readonly Windows.UI.Color HandleAccent = ColorHelper.FromArgb(255, 0xFF, 0x6B, 0x00);

        /// <summary>
        /// Record equality compares the key and the item reference, because CustomMediaTypeItem is
        /// a class with no equality override of its own.
        /// </summary>
        private sealed record MediaComboOption(string Key, CustomMediaTypeItem Value);

        /// <summary>
        /// The three dates are nullable, so a missing date stays null rather than taking a default
        /// value.
        /// </summary>
        private sealed record LicenseInfo(
            string Status,
            string Email,
            int Days,
            int Prints,
            string LicenseType,
            DateTimeOffset? RenewsAt,
            DateTimeOffset? Until,
            DateTimeOffset? AccessUntil,
            bool HasSubscription);

        private sealed record PendingLicenseActivation(string Email, string Key);

    }
}
