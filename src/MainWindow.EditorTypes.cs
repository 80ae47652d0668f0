/*
 * Declares the data types nested in MainWindow for editing cut paths and recording sticker
 * placement state. An editable cut path holds subpaths, and each subpath holds an ordered node
 * list plus a closed flag. Each node carries three PathPoint values. PathPoint writes its
 * coordinates under lowercase JSON names. PlacementSnapshot groups a selected placement id,
 * placement and sticker state lists, and a set of sticker ids, while StickerImageState records one
 * sticker's file, size, outlines, raster adjustments, border and background.
 */
using Microsoft.Win32;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Concurrent;
using OpenCvSharp;
using System.ComponentModel;
using BriroLia.Models;
using BriroLia.Views;
using WinRT.Interop;
using System.Numerics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Value-type record whose first point is required and whose other two points default to null,
    /// so a node can be built from a single point.
    /// </summary>
    record struct MacCutNode(
        MacPoint p,
        MacPoint? i = null,
        MacPoint? o = null)
    {
        /// <summary>
        /// For example, new MacCutNode(3, 4) wraps (3, 4) in a MacPoint and leaves both optional
        /// points null.
        /// </summary>
        public MacCutNode(double x, double y) : this(new MacPoint(x, y)) { }
    }

    sealed class EditableCutPath
    {
        public List<EditableSubpath> Subpaths { get; } = new();
    }

    sealed class EditableSubpath
    {
        public List<EditableCutNode> Nodes { get; } = new();
        /// <summary>
        /// New subpaths start closed, so an open run of nodes must set this to false explicitly.
        /// </summary>
        public bool Closed { get; set; } = true;
    }

    sealed class EditableCutNode
    {
        public required PathPoint P { get; set; }
        public PathPoint I { get; set; }
        public PathPoint O { get; set; }
    }

    /// <summary>
    /// The attributes make System.Text.Json read and write the coordinates as {"x":1.5,"y":2}
    /// rather than using the property names X and Y.
    /// </summary>
    sealed record PathPoint(
        [property: JsonPropertyName("x")] double X,
        [property: JsonPropertyName("y")] double Y);

    /// <summary>
    /// SelectedPlacementId is nullable, so a snapshot can record that no placement is selected.
    /// </summary>
    sealed record PlacementSnapshot(
        Guid? SelectedPlacementId,
        List<PlacementDto> Placements,
        List<StickerImageState> Stickers,
        HashSet<Guid> AutoPackedStickerIds);

    /// <summary>
    /// Both JsonElement? outline fields are nullable, so either outline path can be absent.
    /// </summary>
    sealed record StickerImageState(
        Guid Id,
        string FilePath,
        double WidthMm,
        double HeightMm,
        string SvgPathData,
        ImageSource Thumbnail,
        List<CutLayerDto> CutLayers,
        bool MergeSingleOutline,
        System.Text.Json.JsonElement? MergedOutlinePath,
        bool UnifiedOutline,
        System.Text.Json.JsonElement? UnifiedOutlinePath,
        bool CropRasterToCutLine,
        double RasterAdjustSaturation,
        double RasterAdjustBrightness,
        double RasterAdjustContrast,
        double RasterAdjustHue,
        double BorderWidthMm,
        string BorderColorHex,
        string BorderAlignment,
        bool BorderBleed,
        string BackgroundFillColorHex);
}
