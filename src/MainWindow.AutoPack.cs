using System.IO;
using System.Text.Json;
using BriroLia.Models;
using Microsoft.UI.Xaml;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private enum PhaseState
    {
        Pending = 0,
        Active = 1,
        Done = 2,
    }

    private enum ResizeHandle
    {
        None = 0,
        TL = 1,
        TC = 2,
        TR = 3,
        ML = 4,
        MR = 5,
        BL = 6,
        BC = 7,
        BR = 8,
        Rotate = 9,
    }

    /// <summary>
    /// Sends the expanded placements to the native packer and applies the positions it returns. Placements
    /// the packer did not place are stacked in a column to the right of the sheet. Returns false when the
    /// packer returns nothing.
    /// </summary>
    async Task<bool> TryApplyPackingAsync()
    {
        // Expand active placements into an individual pool
        List<PlacementItem> expandedPlacements = ExpandedPackPlacements();

        // Serialize sheet & items in SheetPackerCore's request form (sizes in DIPs)
        string input = JsonSerializer.Serialize(new
        {
            sheetWidthPt = SheetView.Width,
            sheetHeightPt = SheetView.Height,
            gapPt = MmToDip(State.StickerGapMm),
            marginPt = MmToDip(State.SafetyMarginMm),
            allowsRotation = State.PackAllowsRotation,
            items = expandedPlacements.Select(ToPackItem).ToList()
        });

        // Call native packer
        string result = await RunPackCoreAsync(input);
        // An empty or whitespace reply means the packer produced nothing, so no placement is moved
        // and the caller can keep the current layout.
        if (string.IsNullOrWhiteSpace(result)) return false;

        // Apply packed positions by placement id, falling back to an unpacked placement of the same sticker.
        // Every packed item is stamped with the first layout id among the placements, if any.
        string? layoutId = expandedPlacements.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.StickerLayoutId))?.StickerLayoutId;
        var placementsById = expandedPlacements.ToDictionary(p => p.Id);
        // Starts with every id and loses one per applied result, so whatever remains after the
        // loop is what the packer left out.
        var unpacked = new HashSet<Guid>(placementsById.Keys);
        using var doc = JsonDocument.Parse(result);
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            // The packer may omit placementID, in which case the result is matched by sticker id
            // instead.
            PlacementItem? target = null;
            if (element.TryGetProperty("placementID", out var pidElement))
            {
                Guid id = pidElement.GetGuid();
                placementsById.TryGetValue(id, out target);
            }
            
            if (target == null)
            {
                Guid sid = element.GetProperty("stickerID").GetGuid();
                // Only unpacked copies are eligible, so two results for the same sticker fill two
                // different copies instead of moving one twice.
                target = expandedPlacements.FirstOrDefault(p => p.StickerId == sid && unpacked.Contains(p.Id));
            }

            if (target != null)
            {
                // The packer reports the origin of the shape's bounds; subtracting the bounds'
                // corner relative to the centre turns it back into the placement's centre, e.g.
                // originX 120 with relativeX -4 gives X 124.
                target.X = element.GetProperty("originX").GetDouble() - element.GetProperty("relativeX").GetDouble();
                target.Y = element.GetProperty("originY").GetDouble() - element.GetProperty("relativeY").GetDouble();
                target.RotationDegrees = NormalizeSignedDeg(element.GetProperty("rotationDeg").GetDouble());
                // Expanded placements each stand for one sticker, so quantity is reset to one once
                // a position is assigned.
                target.Quantity = 1;
                target.StickerLayoutId = layoutId;
                unpacked.Remove(target.Id); //sticker packed, so it's not unpacked
            }
        }

        // Stack the remaining unpacked placements downward to the right of the sheet
        double gapDip = MmToDip(State.StickerGapMm);
        double marginDip = MmToDip(State.SafetyMarginMm);
        
        // Overflow column starts 32 DIPs past the sheet's right edge so it never overlaps the
        // sheet.
        double startX = SheetView.Width + 32;
        double cursorY = marginDip;

        foreach (var placement in expandedPlacements.Where(p => unpacked.Contains(p.Id)))
        {
            double rectW = MmToDip(placement.WidthMm);
            double rectH = MmToDip(placement.HeightMm);

            var (cL, cT, cW, cH) = CutBoundsLocalPt(placement, rectW, rectH) ?? (0, 0, rectW, rectH);
            // Stacking uses the rotated cut bounds so rotated or custom-shaped stickers do not
            // overlap in the column; a missing cut outline falls back to the full rectangle.
            var (aabbX, aabbY, _, aabbH) = RotatedCutAabb(cL, cT, cW, cH, rectW, rectH, placement.RotationDegrees);

            // Offsetting by the bounds corner puts the visible cut edge, not the unrotated origin,
            // on the column line.
            placement.X = startX - aabbX;
            placement.Y = cursorY - aabbY;
            placement.Quantity = 1;

            // Each next item starts one gap below the previous item's rotated height, e.g. a 50
            // DIP item with a 4 DIP gap moves the cursor by 54.
            cursorY += aabbH + gapDip;
        }

        // Refresh layout state lists
        State.Placements.Clear();
        // Replacing the whole list means the layout always holds the expanded single-quantity
        // placements after packing.
        foreach (var finalItem in expandedPlacements) State.Placements.Add(finalItem);

        return true;
    }

    /// <summary>Copies a <paramref name="w"/>×<paramref name="h"/> region starting at (<paramref name="x"/>,
    /// <paramref name="y"/>) out of a BGRA8 pixel buffer (<paramref name="stride"/> in pixels) and writes it to
    /// <paramref name="path"/> as a 300 dpi PNG.</summary>
    static async Task WritePngRegionAsync(byte[] pixels, int stride, int x, int y, int w, int h, string path)
    {
        var region = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
        {
            // Source offset counts in pixels and multiplies by 4 bytes per BGRA pixel; the region
            // must lie inside the buffer or BlockCopy throws.
            System.Buffer.BlockCopy(pixels, ((y + row) * stride + x) * 4, region, row * w * 4, w * 4);
        }

        // Writing an empty file first makes sure the path exists, because
        // StorageFile.GetFileFromPathAsync only opens files that already exist.
        await File.WriteAllBytesAsync(path, Array.Empty<byte>());
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // Premultiplied alpha is declared, so the buffer's colour channels must already be
        // multiplied by alpha or the saved colours will be off.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)w, (uint)h, 300, 300, region);
        await encoder.FlushAsync();
    }
}
