using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using BriroLia.Models;
using Windows.Storage;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // Image entry for the bulk prepass.
    private sealed record BulkImage(string Path, double PixelW, double PixelH, bool IsSvg)
    {
        /// <summary>
        /// The null-forgiving operator only silences the compiler; an empty Path yields an empty
        /// name, and a path ending in a separator does too.
        /// </summary>
        public string Name =>
            System.IO.Path.GetFileName(Path)!;
    }

    // One sheet's worth of bulk-generation state.
    private sealed class BulkGeneratedSheet
    {
        public required string Title { get; init; }
        public required SessionDto Document { get; init; }
        public required int Copies { get; init; }
        public required double SheetWidthPt { get; init; }
        public required double SheetHeightPt { get; init; }
        // Each image slot's top-left corner and size on the sheet, its number and the image's file
        // name.
        public List<(double X, double Y, double Width, double Height, string SlotNumber, string ImageName)> Slots { get; } =
            new List<(double X, double Y, double Width, double Height, string SlotNumber, string ImageName)>();
        /// <summary>
        /// Starts empty for each sheet and is filled separately from Slots.
        /// </summary>
        public List<string> Untraced { get; } = new List<string>();
    }

    // Raw-to-union coordinate frame.
    private readonly record struct UnionFrame(double OriginX, double OriginY, double RangeX, double RangeY, int PixelWidth, int PixelHeight)
    {
        /// <summary>
        /// Invariant formatting keeps the decimal separator a period whatever the UI culture, so
        /// the string stays a valid SVG viewBox.
        /// </summary>
        public string ViewBox => FormattableString.Invariant(
            $"{OriginX} {OriginY} {RangeX} {RangeY}");
    }

    // Per-slot peel geometry.
    private readonly record struct PeelInfo(double Cx, double Cy, double BoxWmm, double BoxHmm, double OutwardAngle);

    // Per-file import request.
    private readonly record struct ImportRequest(StorageFile File, string Group, StickerGroupRole Role);

    private sealed record BulkCapturedDocument(
        string Name,
        byte[] JpgBytes,
        string CutSvg,
        SheetSettingsDto Settings,
        int MediaIndex,
        bool PrintOnly,
        int StickerCount);

    // Normalized SVG bounds with midpoint accessors.
    private readonly record struct NormalizedBounds(double X, double Y, double Width, double Height)
    {
        /// <summary>
        /// Midpoints add half the extent to the origin, so X 10 with Width 30 gives MidX 25.
        /// </summary>
        public double MidX => X + Width / 2.0;
        public double MidY => Y + Height / 2.0;
    }

    private readonly record struct MacPoint(double x, double y);
}
