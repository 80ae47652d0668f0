/*
 * Loads images and sticker library packages for the main window. In a library import, the file
 * picker hands the chosen file to LoadLibraryPackageAsync. That method parses the package off the
 * UI thread, optionally clears the current state, then restores stickers group by group. It
 * reports failure through the shared libraryLoadFailed flag rather than an exception. The
 * mini-sheet preview caches one thumbnail tagged with its job id, and the export loader returns an
 * image with its pixel size, rasterizing SVG first.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;
using WASDKColor = Microsoft.UI.Colors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;
using System.Collections.Concurrent;
using System.Numerics;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.Text;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
namespace BriroLia;

public sealed partial class MainWindow : Window
{
// The print prep mini-sheet preview of the job on screen, and the job it was loaded for.
private CanvasBitmap? _miniSheetPreview;
private Guid _miniSheetPreviewJobId;

/// <summary>
/// Any failure, such as a missing file or an undecodable image, is logged and turned into a null
/// result instead of an exception.
/// </summary>
static async Task<CanvasBitmap?> LoadBitmapFileAsync(string path, ICanvasResourceCreator rc)
{
try
{
using var stream = File.OpenRead(path);
using var randomAccessStream = stream.AsRandomAccessStream();
return await CanvasBitmap.LoadAsync(rc, randomAccessStream);
}
catch (Exception ex)
{
Diag($"[export-bitmap] {ex}");
return null;
}
}

/// <summary>
/// Update the print prep mini-sheet preview thumbnail.  Async so it never
/// blocks the UI; the loaded preview is cached on MainWindow.
/// </summary>
async Task LoadMiniSheetPreview(PrintQueueItem job)
{
// The id is recorded before the await so that the check after loading can drop a thumbnail that
// arrives after another job was requested. Clearing the bitmap first means no stale preview shows
// while loading or when no thumbnail file exists.
_miniSheetPreviewJobId = job.Id;
_miniSheetPreview = null;

var thumbPath = PrintQueueStore.ThumbnailPath(job.Id);
if (File.Exists(thumbPath))
{
try
{
var device = Microsoft.Graphics.Canvas.CanvasDevice.GetSharedDevice();
var bmp = await Microsoft.Graphics.Canvas.CanvasBitmap.LoadAsync(device, thumbPath);
// Only apply if this job is still the one we asked about.
if (_miniSheetPreviewJobId == job.Id)
_miniSheetPreview = bmp;
}
catch { }
}

// Both canvases redraw whether or not a thumbnail loaded; a null canvas is skipped.
MiniSheetCanvas?.Invalidate();
CompletionSheetCanvas?.Invalidate();
}

async void ImportLibrary_Click(object sender, RoutedEventArgs e)
{
var picker = new FileOpenPicker();
InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
picker.FileTypeFilter.Add(".stixlib");
var file = await picker.PickSingleFileAsync();
if (file != null)
{
await LoadLibraryPackageAsync(file, replace: true);
// The loader sets this flag; on failure, the active path and auto library stay as they were.
if (libraryLoadFailed)
return;
// The user's chosen library becomes the one that gets saved from now on.
activeLibraryPath = file.Path;
SaveActiveLibraryPath();
// Drop the auto library only after the new one is loaded, so a failed
// load never destroys the existing stickers.
if (File.Exists(AutoLibraryPath()))
File.Delete(AutoLibraryPath());
SaveAutoLibrary();
UpdateLibraryLocationDisplay();
}
}
async Task LoadLibraryPackageAsync(StorageFile file, bool replace, bool preserveDocument = false)
{
StickerLibraryDto stickerLibraryDto;
try
{
// Reading and parsing run on the thread pool; any IO or JSON exception falls into the catch, which
// leaves the current state untouched.
stickerLibraryDto = await Task.Run(() => JsonSerializer.Deserialize<StickerLibraryDto>(File.ReadAllBytes(file.Path), JsonOptions()));
}
catch (Exception e)
{
Diag("[lib] read/parse failed: " + e.Message);
libraryLoadFailed = true;
return;
}
if (stickerLibraryDto == null)
{
libraryLoadFailed = true;
return;
}
// The flag is cleared only once a non-null package has been parsed.
libraryLoadFailed = false;
// Preserve mode keeps the DocumentAssets group, its stickers and all placements. A plain replace
// clears stickers, groups, placements and every selection.
if (replace & preserveDocument)
{
StickerGroupItem docGroup = State.LibraryGroups.FirstOrDefault((StickerGroupItem g) => g.Role == StickerGroupRole.DocumentAssets);
HashSet<StickerItem> keep = docGroup?.Stickers.ToHashSet() ?? new HashSet<StickerItem>();
foreach (StickerItem item in State.Stickers.Where((StickerItem s) => !keep.Contains(s)).ToList())
State.Stickers.Remove(item);
foreach (StickerGroupItem libraryGroup in State.LibraryGroups.Where((StickerGroupItem g) => g.Role != StickerGroupRole.DocumentAssets).ToList())
State.LibraryGroups.Remove(libraryGroup);
State.SelectedSticker = null;
State.SelectedLibraryGroup = null;
}
else if (replace)
{
State.Stickers.Clear();
State.LibraryGroups.Clear();
State.Placements.Clear();
State.SelectedSticker = null;
State.SelectedLibraryGroup = null;
State.SelectedPlacement = null;
}
// A package with no groups puts all its stickers into one User group named after the file; for
// example, "travel.stixlib" gives "travel".
if (stickerLibraryDto.Groups.Count == 0)
{
string groupName = Path.GetFileNameWithoutExtension(file.Name);
foreach (StickerDto sticker in stickerLibraryDto.Stickers)
await RestoreAndAddStickerAsync(sticker, groupName, StickerGroupRole.User);
State.NotifyLibraryCountsChanged();
State.NotifyLibraryChanged();
return;
}
foreach (StickerLibraryGroupDto group in stickerLibraryDto.Groups)
{
StickerGroupRole role = StickerGroupItem.ResolveRole(group.Role, group.Name);
// DocumentAssets groups in a package are skipped, so an import never adds to the document's own
// asset group.
if (role == StickerGroupRole.DocumentAssets)
continue;
// User groups keep their own name and fall back to the file name when it is blank; other roles use
// the fixed name for that role.
string groupName = role == StickerGroupRole.User
? (string.IsNullOrWhiteSpace(group.Name) ? Path.GetFileNameWithoutExtension(file.Name) : group.Name)
: StickerGroupItem.NameForRole(role);
foreach (StickerDto sticker in group.Stickers)
await RestoreAndAddStickerAsync(sticker, groupName, role);
}
State.NotifyLibraryCountsChanged();
State.NotifyLibraryChanged();
}

static async Task<System.ValueTuple<Microsoft.Graphics.Canvas.ICanvasImage, int, int>?> TryLoadBitmapForExport(string sourcePath, Microsoft.Graphics.Canvas.CanvasDevice device)
{
if (MainWindow.IsSvg(sourcePath))
{
using var svgDocument = await MainWindow.LoadSvgDocumentAsync(device, sourcePath);
if (svgDocument == null)
return null;
// These 1024 defaults apply when the SVG size cannot be read; read errors are swallowed.
double nativeWidth = 1024, nativeHeight = 1024;
try
{
if (MainWindow.TryReadSvgSize(await File.ReadAllTextAsync(sourcePath), out double svgW, out double svgH))
{
nativeWidth  = svgW;
nativeHeight = svgH;
}
}
catch { }
// Rasterize so the longer side comes out at 2048px.
var scale = 2048.0 / Math.Max(nativeWidth, nativeHeight);
// For example, a 300×150 SVG gives scale ≈ 6.83, so the result is 2048×1024. Max(2, …) keeps very
// thin images at least 2 pixels wide.
var width  = Math.Max(2, (int)Math.Round(nativeWidth  * scale));
var height = Math.Max(2, (int)Math.Round(nativeHeight * scale));
// At 96 DPI, pixels equal DIPs, so drawing at width×height fills the whole target.
var target = new CanvasRenderTarget(device, width, height, 96);
using var drawingSession = target.CreateDrawingSession();
drawingSession.Clear(WASDKColor.Transparent);
drawingSession.DrawSvg(svgDocument, new Windows.Foundation.Size(width, height));
return ((ICanvasImage)target, width, height);
}

// Raster files are decoded directly, and their size comes from the bitmap's pixel dimensions.
using var stream = File.OpenRead(sourcePath);
var randomAccessStream = stream.AsRandomAccessStream();
var bitmap = await CanvasBitmap.LoadAsync(device, randomAccessStream);
return ((ICanvasImage)bitmap, (int)bitmap.SizeInPixels.Width, (int)bitmap.SizeInPixels.Height);
}
}
