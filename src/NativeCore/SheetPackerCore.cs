/*
 * Packs stickers onto a sheet: a JSON request giving sheet size, gap, margin and items is parsed,
 * each item is repeated by its quantity, and the placements come back as a JSON array of origin,
 * size, local offset and rotation. Two packers run. A MaxRects packer places the rotated bounding
 * boxes. When rotation is allowed and some item has cut contours, a raster packer also runs: it
 * tries several item orders in parallel, fits rotated shapes into a bitset grid of occupied cells,
 * and checks spacing with exact polygon distances. Shapes are held centered on (0,0), so a
 * placement's center is always its origin minus its relative minimum. Footprints for each
 * placement and rotation are built once, before the parallel runs, which only read them.
 */
using System.Text.Json;

namespace BriroLia.NativeCore;

internal static class SheetPackerCore
{
    /// <summary>
    /// Added once to the caller's margin in the private Pack, so even a margin of 0 keeps
    /// placements about 1 pt in from every sheet edge.
    /// </summary>
    internal const double EdgeClearance = 1;

    /// <summary>
    /// Returns null when the root has no "items" property. A missing sheet size, widthPt, heightPt,
    /// stickerID or quantity makes the JsonElement getters throw, and malformed JSON makes Parse
    /// throw. Optional values default to gap 4, margin 8, no rotation, and sorting by size.
    /// </summary>
    public static string? Pack(string inputJson)
    {
        using var document = JsonDocument.Parse(inputJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("items", out var inputItems)) return null;

        double sheetW = root.GetProperty("sheetWidthPt").GetDouble();
        double sheetH = root.GetProperty("sheetHeightPt").GetDouble();
        // Values are in points. The margin read here is widened by EdgeClearance later, so by
        // default the usable area starts 9 pt in from each edge.
        double gap = root.TryGetProperty("gapPt", out var gapElement) ? gapElement.GetDouble() : 4;
        double margin = root.TryGetProperty("marginPt", out var marginElement) ? marginElement.GetDouble() : 8;
        bool allowsRotation = root.TryGetProperty("allowsRotation", out var rotationElement) && rotationElement.GetBoolean();
        bool preservesInputOrder = root.TryGetProperty("preservesInputOrder", out var orderElement) && orderElement.GetBoolean();

        var items = new List<PackInput>();
        foreach (var item in inputItems.EnumerateArray())
        {
            double width = item.GetProperty("widthPt").GetDouble();
            double height = item.GetProperty("heightPt").GetDouble();
            // The placement box defaults to the artwork size. It is the rectangle used when an
            // item has no contours, and its center is the point contours are shifted to.
            var placementWidth = item.TryGetProperty("placementWidthPt", out var placementWidthElement) ? placementWidthElement.GetDouble() : width;
            var placementHeight = item.TryGetProperty("placementHeightPt", out var placementHeightElement) ? placementHeightElement.GetDouble() : height;
            // Without a placementID each item gets a fresh random Guid, so cache keys and order
            // fingerprints still tell items apart. All copies made from one item by its quantity
            // share that ID and appear once per copy in the output.
            items.Add(new PackInput(
                item.TryGetProperty("placementID", out var placementElement) ? placementElement.GetGuid() : Guid.NewGuid(),
                item.GetProperty("stickerID").GetGuid(), width, height,
                item.GetProperty("quantity").GetInt32(),
                item.TryGetProperty("rotationDeg", out var rotationItemElement) ? rotationItemElement.GetDouble() : 0,
                placementWidth,
                placementHeight,
                ReadContours(item)));
        }

        // The output can be shorter than the summed quantities, because copies that fit nowhere
        // are dropped without an error.
        var placements = Pack(items, sheetW, sheetH, gap, margin, allowsRotation, preservesInputOrder);
        // Default serializer options keep these member names as written. Origin is the top-left of
        // the placed bounds on the sheet, and relativeX/relativeY is that same corner measured
        // from the shape's center.
        return JsonSerializer.Serialize(placements.Select(output => new
        {
            placementID = output.PlacementId,
            stickerID = output.StickerId,
            originX = output.Origin.X,
            originY = output.Origin.Y,
            width = output.Size.X,
            height = output.Size.Y,
            relativeX = output.RelativeMin.X,
            relativeY = output.RelativeMin.Y,
            rotationDeg = output.RotationDeg
        }));
    }

    /// <summary>
    /// Skips rather than rejects a missing or non-array cutContours, non-array contours, and points
    /// that are not objects or lack x or y.
    /// </summary>
    private static List<List<Pt>> ReadContours(JsonElement item)
    {
        var contours = new List<List<Pt>>();
        if (!item.TryGetProperty("cutContours", out var contoursElement) ||
            contoursElement.ValueKind != JsonValueKind.Array)
            return contours;

        foreach (var contourElement in contoursElement.EnumerateArray())
        {
            if (contourElement.ValueKind != JsonValueKind.Array) continue;
            var contour = new List<Pt>();
            foreach (var pointElement in contourElement.EnumerateArray())
            {
                if (pointElement.ValueKind == JsonValueKind.Object &&
                    pointElement.TryGetProperty("x", out var x) &&
                    pointElement.TryGetProperty("y", out var y))
                {
                    var point = new Pt(x.GetDouble(), y.GetDouble());
                    // Points failing Pt.IsFinite are dropped one at a time. This can leave a
                    // contour with too few points, which removes it below.
                    if (point.IsFinite) contour.Add(point);
                }
            }
            // A contour needs three points to enclose an area. An item whose contours all fail
            // keeps an empty list and is packed as its plain placement rectangle.
            if (contour.Count >= 3) contours.Add(contour);
        }
        return contours;
    }

    private static List<PackOutput> Pack(
        List<PackInput> items,
        double sheetW,
        double sheetH,
        double gap,
        double margin,
        bool allowsRotation,
        bool preservesInputOrder)
    {
        // Widened before both packers run so they share one inner area; e.g. the default margin on
        // a 612×792 sheet gives a 594×774 area starting at (9, 9).
        margin += EdgeClearance;

        var rectangularResult = RectangularPack(items, sheetW, sheetH, gap, margin, allowsRotation, preservesInputOrder);
        // The raster packer is skipped when no shape may turn or every shape is a plain rectangle;
        // the MaxRects result is then returned as it is.
        bool hasCutShapes = items.Any(item => item.CutContours.Count > 0);
        if (!allowsRotation || !hasCutShapes) return rectangularResult;

        var smartResult = SmartPack(items, sheetW, sheetH, gap, margin, preservesInputOrder);
        // Using >= keeps the contour-aware layout when both packers place the same number of
        // copies.
        return smartResult.Count >= rectangularResult.Count ? smartResult : rectangularResult;
    }

    /// <summary>
    /// Packs each copy's axis-aligned bounding box, grown by gap on its right and bottom, into a
    /// bin the size of the inner area. Bin positions are then shifted by the margin into sheet
    /// coordinates.
    /// </summary>
    private static List<PackOutput> RectangularPack(
        List<PackInput> items,
        double sheetW,
        double sheetH,
        double gap,
        double margin,
        bool allowsRotation,
        bool preservesInputOrder)
    {
        double innerW = sheetW - 2 * margin;
        double innerH = sheetH - 2 * margin;
        // A sheet narrower or shorter than twice the margin yields no placements instead of a bin
        // with negative size.
        if (innerW <= 0 || innerH <= 0) return new();

        var bin = new MaxRectsBin(innerW, innerH);
        // Math.Max(1, Quantity) turns a quantity of 0 or less into one copy.
        var expanded = items.SelectMany(item => Enumerable.Repeat(item, Math.Max(1, item.Quantity)));
        // OrderByDescending is a stable sort, so items with equal bounding-box area keep their
        // input order.
        var sourceOrder = preservesInputOrder
            ? expanded.ToList()
            : expanded.OrderByDescending(RectangularArea).ToList();
        var results = new List<PackOutput>();

        foreach (var item in sourceOrder)
        {
            // Both footprints are built before inserting because the bin decides whether to turn
            // the box. Bounds of the +90° footprint are the base bounds with width and height
            // swapped, matching the bin's swapped w and h.
            var baseFootprint = CalculateFootprint(item, item.RotationDeg);
            var rotatedFootprint = CalculateFootprint(item, NormalizeRotation(item.RotationDeg + 90));
            // The gap enlarges only the reserved box, not the reported size, so neighbouring boxes
            // end at least gap apart. For example, a 40 pt wide box reserves 44 pt, and four fit
            // across a 182 pt inner width with 6 pt left over.
            var placed = bin.Insert(
                baseFootprint.Bounds.Width + gap,
                baseFootprint.Bounds.Height + gap,
                allowsRotation);
            // A copy that fits nowhere is skipped, and later, smaller copies can still use the
            // remaining space.
            if (!placed.HasValue) continue;

            var footprint = placed.Value.rotated ? rotatedFootprint : baseFootprint;
            var origin = placed.Value.position + new Pt(margin, margin);
            results.Add(new PackOutput(
                item.PlacementId,
                item.StickerId,
                origin,
                new Pt(footprint.Bounds.Width, footprint.Bounds.Height),
                footprint.RotationDeg,
                new Pt(footprint.Bounds.MinX, footprint.Bounds.MinY)));
        }

        return results;
    }

    /// <summary>
    /// Bounding-box area at the item's own rotation, used as a sort key by both packers; e.g. a
    /// 30×10 rectangle at 45° has bounds about 28.3×28.3, an area of about 800.
    /// </summary>
    private static double RectangularArea(PackInput item) => CalculateFootprint(item, item.RotationDeg).Bounds.Area;

    /// <summary>
    /// Runs SmartPackOnce over up to four item orders in parallel. It keeps the layout that places
    /// the most copies; among equal counts, the smallest rectangle around all placements wins.
    /// </summary>
    private static List<PackOutput> SmartPack(
        List<PackInput> items,
        double sheetW,
        double sheetH,
        double gap,
        double margin,
        bool preservesInputOrder)
    {
        var expanded = items.SelectMany(item => Enumerable.Repeat(item, Math.Max(1, item.Quantity))).ToList();
        if (expanded.Count == 0) return new();
        // With preservesInputOrder only the given order is tried. Otherwise the orders are:
        // largest shape area first, largest bounding box first, smallest shape first, and the
        // input reversed.
        var strategies = preservesInputOrder
            ? new List<List<PackInput>> { expanded }
            : new List<List<PackInput>>
            {
                expanded.OrderByDescending(ShapeArea).ToList(),
                expanded.OrderByDescending(RectangularArea).ToList(),
                expanded.OrderBy(ShapeArea).ToList(),
                expanded.AsEnumerable().Reverse().ToList()
            };

        // Each order is fingerprinted by its joined placement IDs, so sorts that produce the same
        // sequence run only once.
        var seenOrders = new HashSet<string>();
        var uniqueOrders = strategies
            .Where(order => seenOrders.Add(string.Join('|', order.Select(item => item.PlacementId))))
            .ToList();
        // Same inner rectangle and cell size that SmartPackOnce derives, so the masks cached here
        // line up with the grid each run builds.
        var inner = new RectD(margin, margin, sheetW - 2 * margin, sheetH - 2 * margin);
        if (inner.Width <= 0 || inner.Height <= 0) return new();
        double cellSize = GridCellSize(inner);
        // Copies of one item share a placement ID and a shape, so footprints are built once per
        // distinct ID.
        var distinctItems = expanded.GroupBy(item => item.PlacementId)
            .Select(group => group.First())
            .ToList();

        var footprintsPerItem = new List<KeyValuePair<OrientationKey, OrientedFootprint>>[distinctItems.Count];
        // Each iteration writes only its own array slot, so the parallel loop needs no locking.
        System.Threading.Tasks.Parallel.For(0, distinctItems.Count, index =>
        {
            var item = distinctItems[index];
            var basePolygons = CenteredPolygons(item);
            // Keys hold the rotation in tenths of a degree, rounded the same way as in
            // SmartPackOnce, so every rotation it asks for has an entry. A rotation whose mask
            // cannot be built is stored as null.
            footprintsPerItem[index] = CandidateRotations(item, basePolygons)
                .Select(rotation => new KeyValuePair<OrientationKey, OrientedFootprint>(
                    new OrientationKey(item.PlacementId, (int)Math.Round(rotation * 10)),
                    CreateOrientedFootprint(basePolygons, rotation, gap, cellSize)))
                .ToList();
        });
        // Merged on one thread after the parallel loop. From here the dictionary is only read,
        // including by the concurrent SmartPackOnce calls.
        var orientationCache = new Dictionary<OrientationKey, OrientedFootprint>();
        foreach (var footprints in footprintsPerItem)
        {
            foreach (var (key, footprint) in footprints)
                orientationCache.TryAdd(key, footprint);
        }
        var orderResults = new List<PackOutput>[uniqueOrders.Count];
        // Each run builds its own grid and lists, so runs share nothing but the read-only cache.
        System.Threading.Tasks.Parallel.For(0, uniqueOrders.Count, index =>
        {
            orderResults[index] = SmartPackOnce(uniqueOrders[index], sheetW, sheetH, gap, margin, orientationCache);
        });
        var bestResult = new List<PackOutput>();
        // Starting from zero placements and infinite area makes the first result the initial best,
        // even when it is empty.
        double bestArea = double.PositiveInfinity;
        foreach (var result in orderResults)
        {
            // Area of the union of the placed rectangles; e.g. two 10×10 pieces at (9,9) and
            // (23,9) give a 24×10 box, area 240.
            double area = result.Count == 0 ? 0 :
                result.Select(output => new RectD(output.Origin.X, output.Origin.Y, output.Size.X, output.Size.Y))
                    .Aggregate((a, b) => Union(a, b)).Area;
            // The placement count decides first. Area only compares runs with equal counts, and an
            // equal area keeps the earlier order.
            if (result.Count > bestResult.Count || result.Count == bestResult.Count && area < bestArea)
            {
                bestResult = result;
                bestArea = area;
            }
        }

        return bestResult;
    }

    /// <summary>
    /// Places one order greedily on a bitset grid. For each copy it scans rotations and candidate
    /// positions, scores every legal spot, and commits only the best, marking its dilated mask in
    /// the grid before the next copy.
    /// </summary>
    private static List<PackOutput> SmartPackOnce(
        List<PackInput> items,
        double sheetW,
        double sheetH,
        double gap,
        double margin,
        IReadOnlyDictionary<OrientationKey, OrientedFootprint> orientationCache)
    {
        var inner = new RectD(margin, margin, sheetW - 2 * margin, sheetH - 2 * margin);
        if (inner.Width <= 0 || inner.Height <= 0) return new();
        double cellSize = GridCellSize(inner);

        // A mask reaches beyond its shape by its dilation plus up to two cells. Padding of half
        // the gap plus two cells keeps such a mask on the grid when the shape touches the inner
        // edge; e.g. gap 4 and cell 1 give padding 4.
        double padding = Math.Max(0, gap / 2) + cellSize + cellSize;
        var gridOrigin = new Pt(margin - padding, margin - padding);
        // For example, a 594×774 inner area with cell 1 and padding 4 gives a grid of 602×782
        // cells.
        int gridWidth = (int)Math.Ceiling((inner.Width + 2 * padding) / cellSize);
        int gridHeight = (int)Math.Ceiling((inner.Height + 2 * padding) / cellSize);
        var grid = new RasterGrid(gridWidth, gridHeight, gridOrigin, cellSize);
        var placed = new List<SmartPlacement>();
        var results = new List<PackOutput>();

        foreach (var item in items)
        {
            SmartCandidate? best = null;
            var basePolygons = CenteredPolygons(item);
            var seenMasks = new List<RasterMask>();
            // Sampled once per copy, before any rotation is tried, because the grid only changes
            // when a copy is committed.
            var anchors = grid.SampledAnchors(256);
            // Current right and bottom extents of the layout, used to score how far a candidate
            // would grow it. They start at the margin when nothing is placed yet.
            double currentRight = placed.Count == 0 ? margin : placed.Max(existing => existing.Bounds.MaxX);
            double currentBottom = placed.Count == 0 ? margin : placed.Max(existing => existing.Bounds.MaxY);
            foreach (double rotation in CandidateRotations(item, basePolygons))
            {
                var key = new OrientationKey(item.PlacementId, (int)Math.Round(rotation * 10));
                // A missing or null footprint means its mask could not be built, either over 8192
                // cells on a side or with no cell set, so that rotation is skipped.
                if (!orientationCache.TryGetValue(key, out var footprint) || footprint is null) continue;
                // A rotation whose bounds exceed the inner area fits nowhere. The 0.001 pt slack
                // keeps exact fits.
                if (footprint.Bounds.Width > inner.Width + 0.001 ||
                    footprint.Bounds.Height > inner.Height + 0.001) continue;
                // Rotations that rasterize to identical bits would offer the same positions.
                // Rotations arrive nearest the original first, so only that one is scanned.
                if (seenMasks.Any(mask => mask.HasSameBits(footprint.Mask))) continue;
                seenMasks.Add(footprint.Mask);

                foreach (var topLeft in CandidatePositions(footprint, grid, anchors, placed, inner, gap))
                {
                    // Converts the grid cell to the world position of the mask's top-left corner.
                    var originWorld = new Pt(
                        grid.WorldOrigin.X + topLeft.X * cellSize,
                        grid.WorldOrigin.Y + topLeft.Y * cellSize);
                    // LocalOrigin is the mask's top-left measured from the shape's center, so
                    // subtracting it gives the center that puts the mask at this cell.
                    var center = originWorld - footprint.Mask.LocalOrigin; // translation only — no re-rasterization
                    // Clamp the placement so it stays inside the safe inner area.
                    center = new Pt(
                        Math.Max(inner.MinX - footprint.Bounds.MinX, Math.Min(center.X, inner.MaxX - footprint.Bounds.MaxX)),
                        Math.Max(inner.MinY - footprint.Bounds.MinY, Math.Min(center.Y, inner.MaxY - footprint.Bounds.MaxY)));
                    // After clamping, the center may sit off the cell lattice, so the mask cell is
                    // found again by rounding. Both cells are tested for being free below.
                    var pixelOrigin = center + footprint.Mask.LocalOrigin;
                    var adjustedTopLeft = new GridPoint(
                        (int)Math.Round((pixelOrigin.X - grid.WorldOrigin.X) / cellSize),
                        (int)Math.Round((pixelOrigin.Y - grid.WorldOrigin.Y) / cellSize));
                    // Rotated shape bounds moved to the chosen center. They do not include the gap
                    // dilation.
                    var bounds = Offset(footprint.Bounds, center);
                    if (!Contains(inner, bounds)) continue;
                    double projectedRight = Math.Max(currentRight, bounds.MaxX);
                    double projectedBottom = Math.Max(currentBottom, bounds.MaxY);
                    // Better compares these fields in order: area of the box from the margin
                    // corner to the projected right and bottom, then bottom, then right, then
                    // angular distance from the requested rotation. For example, with margin 9,
                    // right 100 and bottom 50, a candidate reaching x 120 scores 111·41 = 4551
                    // first.
                    var score = (
                        (projectedRight - margin) * (projectedBottom - margin),
                        projectedBottom,
                        projectedRight,
                        RotationDistance(rotation, item.RotationDeg));
                    // Scores are compared before the grid and polygon tests. An equal score also
                    // skips, so among equals the first found is kept, by rotation order and then
                    // by row-major position.
                    if (best is not null && !Better(score, best.Value.Score)) continue;
                    // The grid test works on dilated masks. Both the candidate cell and the
                    // clamped, rounded cell must be free.
                    if (!grid.IsFree(footprint.Mask, topLeft) || !grid.IsFree(footprint.Mask, adjustedTopLeft)) continue;
                    var polygons = footprint.Polygons.Select(polygon => polygon.Select(point => point + center).ToList()).ToList();
                    // Exact check that the translated contours stay at least gap away from every
                    // placed piece. The cell-level grid test cannot guarantee this alone.
                    if (placed.Any(existing => TooClose(polygons, bounds, existing.Polygons, existing.Bounds, gap))) continue;
                    best = new SmartCandidate(adjustedTopLeft, bounds, polygons, footprint, score);
                }
            }

            // A copy with no legal spot is left out, and later copies are still tried.
            if (best is null) continue;
            var accepted = best.Value;
            // The mask is written at the adjusted cell, the same position whose bounds were
            // scored, so later IsFree calls and anchors match the accepted placement.
            grid.Insert(accepted.Footprint.Mask, accepted.TopLeft);
            placed.Add(new SmartPlacement(accepted.Bounds, accepted.Polygons));
            results.Add(new PackOutput(
                item.PlacementId,
                item.StickerId,
                accepted.Bounds.Origin,
                new Pt(accepted.Bounds.Width, accepted.Bounds.Height),
                accepted.Footprint.RotationDeg,
                new Pt(accepted.Footprint.Bounds.MinX, accepted.Footprint.Bounds.MinY)));
        }
        return results;
    }

    /// <summary>
    /// Cell edge in points: the longer inner side split into 1000 cells, but never below 1 pt; e.g.
    /// 774 pt gives 1 and 3000 pt gives 3.
    /// </summary>
    private static double GridCellSize(RectD inner) => Math.Max(1, Math.Max(inner.Width, inner.Height) / 1000);

    /// <summary>
    /// Collects grid cells for the mask's top-left from three sources: the four inner corners,
    /// positions that put boundary samples onto free anchors, and spots flush beside each placed
    /// piece. Beside-spots align to the piece's start, middle or end on the other axis. The HashSet
    /// removes duplicates, and results come top row first, then left to right.
    /// </summary>
    private static IEnumerable<GridPoint> CandidatePositions(
        OrientedFootprint footprint,
        RasterGrid grid,
        List<GridPoint> anchors,
        List<SmartPlacement> placed,
        RectD inner,
        double gap)
    {
        var candidates = new HashSet<GridPoint>();
        // Maps a shape center to the cell of the mask's top-left, the inverse of the mapping in
        // SmartPackOnce.
        GridPoint GridPointForCenter(Pt center)
        {
            var pixelOrigin = center + footprint.Mask.LocalOrigin;
            return new GridPoint(
                (int)Math.Round((pixelOrigin.X - grid.WorldOrigin.X) / grid.CellSize),
                (int)Math.Round((pixelOrigin.Y - grid.WorldOrigin.Y) / grid.CellSize));
        }
        // Adds the cell and its 8 neighbours, so a spot that rounding moved by one cell is still
        // offered.
        void AddNear(Pt center)
        {
            var point = GridPointForCenter(center);
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    candidates.Add(new GridPoint(point.X + dx, point.Y + dy));
        }
        // Centers that put the footprint's bounds flush against each inner edge; e.g. bounds MinX
        // −20 and inner MinX 9 give center X 29.
        double left = inner.MinX - footprint.Bounds.MinX;
        double right = inner.MaxX - footprint.Bounds.MaxX;
        double top = inner.MinY - footprint.Bounds.MinY;
        double bottom = inner.MaxY - footprint.Bounds.MaxY;
        AddNear(new Pt(left, top));
        AddNear(new Pt(right, top));
        AddNear(new Pt(left, bottom));
        AddNear(new Pt(right, bottom));

        // Anchor candidates: free cells next to the placement so far, where the next
        // footprint can tuck in. Each sampled boundary cell of the mask is put on an anchor.
        foreach (var anchor in anchors)
            foreach (var offset in footprint.Mask.BoundarySamples)
                candidates.Add(new GridPoint(anchor.X - offset.X, anchor.Y - offset.Y));

        foreach (var existing in placed)
        {
            // Center Y values that align the new bounds' top, middle or bottom with the placed
            // piece. Each is paired with an X one gap to the piece's right or left, and the X list
            // below does the same above and below.
            double[] alignedCenterYs =
            {
                existing.Bounds.MinY - footprint.Bounds.MinY,
                (existing.Bounds.MinY + existing.Bounds.MaxY - footprint.Bounds.MinY -
                 footprint.Bounds.MaxY) / 2,
                existing.Bounds.MaxY - footprint.Bounds.MaxY
            };
            foreach (var y in alignedCenterYs)
            {
                AddNear(new Pt(existing.Bounds.MaxX + gap - footprint.Bounds.MinX, y));
                AddNear(new Pt(existing.Bounds.MinX - gap - footprint.Bounds.MaxX, y));
            }
            double[] alignedCenterXs =
            {
                existing.Bounds.MinX - footprint.Bounds.MinX,
                (existing.Bounds.MinX + existing.Bounds.MaxX - footprint.Bounds.MinX -
                 footprint.Bounds.MaxX) / 2,
                existing.Bounds.MaxX - footprint.Bounds.MaxX
            };
            foreach (var x in alignedCenterXs)
            {
                AddNear(new Pt(x, existing.Bounds.MaxY + gap - footprint.Bounds.MinY));
                AddNear(new Pt(x, existing.Bounds.MinY - gap - footprint.Bounds.MaxY));
            }
        }
        // Row-major order means that, of equally scored positions, the topmost and then leftmost
        // wins.
        return candidates.OrderBy(point => point.Y).ThenBy(point => point.X);
    }

    /// <summary>
    /// Returns angles to try, deduplicated as tenths of a degree. They include the item's rotation,
    /// that plus 90, and each 5° step from it. For each of the 12 longest edges over 1 pt, four
    /// angles turn that edge to the item's rotation plus a multiple of 90°. The list is sorted
    /// nearest the item's own rotation first.
    /// </summary>
    private static IEnumerable<double> CandidateRotations(PackInput item, List<List<Pt>> polygons)
    {
        var rotations = new HashSet<int>();
        void AddRotation(double degrees) => rotations.Add((int)Math.Round(NormalizeRotation(degrees) * 10));

        AddRotation(item.RotationDeg);
        AddRotation(item.RotationDeg + 90);
        for (double step = 0; step < 360; step += 5)
            AddRotation(item.RotationDeg + step);

        // Align the longest edges with the sheet axes.
        var edges = polygons.SelectMany(polygon => Enumerable.Range(0, polygon.Count).Select(index =>
        {
            var start = polygon[index];
            var end = polygon[(index + 1) % polygon.Count];
            // Edge direction in degrees from Atan2, between −180 and 180.
            return (Length: Pt.Distance(start, end), Angle: Math.Atan2(end.Y - start.Y, end.X - start.X) * 180 / Math.PI);
        }));
        // For example, a 30° edge on an item at rotation 0 adds 330, 60, 150 and 240; after
        // turning by 330 the edge points at 360°, along the x axis.
        foreach (var edge in edges.OrderByDescending(edge => edge.Length).Take(12))
        {
            if (edge.Length <= 1) continue;
            for (int quarter = 0; quarter < 4; quarter++)
                AddRotation(item.RotationDeg + quarter * 90 - edge.Angle);
        }

        double originalRotation = item.RotationDeg;
        // Dividing by 10d restores the rounded angle, which rounds back to the same tenths key in
        // SmartPack and SmartPackOnce.
        return rotations.Select(value => value / 10d)
            .OrderBy(rotation => RotationDistance(rotation, originalRotation));
    }

    /// <summary>
    /// Holds sheet occupancy as one bit per cell, with each row padded to whole 64-bit words. It
    /// also holds anchors: free cells that touch placed masks. Insert does no bounds check, so
    /// callers test IsFree first.
    /// </summary>
    private sealed class RasterGrid
    {
        private readonly int width;
        private readonly int height;
        private readonly int wordStride;
        private readonly ulong[] words;
        private readonly HashSet<GridPoint> anchors = new();
        public Pt WorldOrigin { get; }
        public double CellSize { get; }

        public RasterGrid(int width, int height, Pt worldOrigin, double cellSize)
        {
            this.width = width;
            this.height = height;
            // Words per row; e.g. 602 cells need 10 words, leaving the last 38 bits unused.
            wordStride = (width + 63) / 64;
            words = new ulong[wordStride * height];
            WorldOrigin = worldOrigin;
            CellSize = cellSize;
        }

        public bool IsFree(RasterMask mask, GridPoint origin)
        {
            // A mask that would leave the grid is never free, which also keeps the word reads
            // below inside the array.
            if (origin.X < 0 || origin.Y < 0 || origin.X + mask.Width > width || origin.Y + mask.Height > height)
                return false;
            // Word and bit offset of the mask's column 0 within a sheet row; e.g. X 130 gives word
            // 2, bit 2.
            int shift = origin.X >> 6;
            int bitShift = origin.X & 63;
            for (int y = 0; y < mask.Height; y++)
            {
                int maskRow = y * mask.WordStride;
                int sheetRow = (origin.Y + y) * wordStride + shift;
                for (int word = 0; word < mask.WordStride; word++)
                {
                    ulong bits = mask.Words[maskRow + word];
                    if (bits == 0) continue;
                    int index = sheetRow + word;
                    // Rows fit in their words (width ≤ stride*64), so no bleed past the row end.
                    if ((words[index] & (bits << bitShift)) != 0) return false;
                    // Bits pushed out of the top of a word continue in the next one. This is
                    // skipped at bitShift 0 because C# masks a ulong shift count to six bits, so
                    // >> 64 would leave the bits unchanged instead of giving 0.
                    if (bitShift != 0)
                    {
                        // Additive binds tighter than shift, so this is bits >> (64 − bitShift).
                        ulong carry = bits >> 64 - bitShift;
                        // The bound keeps the carry inside the same sheet row.
                        if (carry != 0 && index + 1 < (origin.Y + y + 1) * wordStride &&
                            (words[index + 1] & carry) != 0) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// ORs the mask into the grid with the same word and carry scheme as IsFree, then updates
        /// the anchors.
        /// </summary>
        public void Insert(RasterMask mask, GridPoint origin)
        {
            int shift = origin.X >> 6;
            int bitShift = origin.X & 63;
            for (int y = 0; y < mask.Height; y++)
            {
                int maskRow = y * mask.WordStride;
                int sheetRow = (origin.Y + y) * wordStride + shift;
                for (int word = 0; word < mask.WordStride; word++)
                {
                    ulong bits = mask.Words[maskRow + word];
                    if (bits == 0) continue;
                    int index = sheetRow + word;
                    words[index] |= bits << bitShift;
                    if (bitShift != 0)
                    {
                        ulong carry = bits >> 64 - bitShift;
                        if (carry != 0 && index + 1 < (origin.Y + y + 1) * wordStride)
                            words[index + 1] |= carry;
                    }
                }
            }
            // Cells the new mask covers stop being anchors.
            foreach (var occupied in mask.OccupiedCells)
            {
                var point = new GridPoint(origin.X + occupied.X, origin.Y + occupied.Y);
                anchors.Remove(point);
            }
            // Each boundary cell's four neighbours become anchors if they lie on the grid and are
            // free. This runs after all bits are set, so cells inside the new mask are rejected.
            foreach (var boundary in mask.BoundaryCells)
            {
                var point = new GridPoint(origin.X + boundary.X, origin.Y + boundary.Y);
                AddAnchor(new GridPoint(point.X - 1, point.Y));
                AddAnchor(new GridPoint(point.X + 1, point.Y));
                AddAnchor(new GridPoint(point.X, point.Y - 1));
                AddAnchor(new GridPoint(point.X, point.Y + 1));
            }
        }

        private void AddAnchor(GridPoint point)
        {
            if (point.X >= 0 && point.Y >= 0 && point.X < width && point.Y < height && !IsOccupied(point))
                anchors.Add(point);
        }

        /// Deterministic anchor subset for candidate generation. Keeps the first anchors
        /// in row-major order so large items retain their spots near the origin,
        /// plus an even spread from the remainder so small items still find gaps deeper in
        /// the layout instead of only ever seeing the same front-row candidates.
        public List<GridPoint> SampledAnchors(int limit)
        {
            var sorted = anchors.OrderBy(point => point.Y).ThenBy(point => point.X).ToList();
            if (sorted.Count <= limit) return sorted;
            // For example, limit 256 keeps the first 192 anchors. With 1000 anchors, the other 64
            // come from indices 192 + i·808/64: 192, 204, 217 and so on up to 987.
            int front = limit * 3 / 4;
            var result = sorted.Take(front).ToList();
            int remaining = sorted.Count - front;
            int extra = limit - front;
            for (int index = 0; index < extra; index++)
                result.Add(sorted[front + index * remaining / extra]);
            return result;
        }

        /// <summary>
        /// Precedence makes this words &amp; (1UL &lt;&lt; bit).
        /// </summary>
        private bool IsOccupied(GridPoint point) =>
            (words[point.Y * wordStride + (point.X >> 6)] & 1UL << (point.X & 63)) != 0;
    }

    /// <summary>
    /// A footprint rasterized into its own cell grid and dilated by half the gap. Words packs rows
    /// as RasterGrid does, the cell lists are in row-major order, BoundarySamples is a subset used
    /// for anchor matching, and LocalOrigin is the mask's top-left measured from the shape's
    /// center.
    /// </summary>
    private sealed record RasterMask(
        int Width,
        int Height,
        int WordStride,
        ulong[] Words,
        List<GridPoint> OccupiedCells,
        List<GridPoint> BoundaryCells,
        List<GridPoint> BoundarySamples,
        Pt LocalOrigin)
    {
        /// <summary>Position-independent identity check (shapes share the same polygon math,
        /// so congruent pieces rotated into the same orientation produce identical bits).</summary>
        public bool HasSameBits(RasterMask other) =>
            Width == other.Width && Height == other.Height &&
            Words.AsSpan().SequenceEqual(other.Words);

        /// <summary>
        /// Returns null when the mask would exceed 8192 cells on a side or no cell is set.
        /// SmartPackOnce then skips that rotation.
        /// </summary>
        public static RasterMask? Create(List<List<Pt>> polygons, RectD bounds, double gap, double cellSize)
        {
            // Dilate the shape by the inter-piece gap (morphological, not a bounding box), so
            // the collision test preserves the real clearance between neighbouring cuts.
            int dilation = Math.Max(0, (int)Math.Floor(Math.Max(0, gap) / (2 * cellSize)));
            // Each shape grows by half the gap, so two masks that touch without overlapping leave
            // about a full gap between the shapes. For example, gap 4 and cell 1 give dilation 2
            // and a pad of 3 cells.
            double pad = (dilation + 1) * cellSize;
            // The origin is floored to a multiple of the cell size, so the mask's corner lies on a
            // whole cell of the shape's local frame.
            var origin = new Pt(
                Math.Floor((bounds.MinX - pad) / cellSize) * cellSize,
                Math.Floor((bounds.MinY - pad) / cellSize) * cellSize);
            int width = Math.Max(1, (int)Math.Ceiling((bounds.MaxX + pad - origin.X) / cellSize));
            int height = Math.Max(1, (int)Math.Ceiling((bounds.MaxY + pad - origin.Y) / cellSize));
            if (width > 8192 || height > 8192) return null;
            var pixels = new byte[width * height];
            foreach (var polygon in polygons.Where(polygon => polygon.Count >= 3))
                Rasterize(polygon, pixels, width, height, origin, cellSize);
            if (dilation > 0) pixels = Dilate(pixels, width, height, dilation);
            int wordStride = (width + 63) / 64;
            var words = new ulong[wordStride * height];
            var occupied = new List<GridPoint>();
            var boundary = new List<GridPoint>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y * width + x] == 0) continue;
                    var cell = new GridPoint(x, y);
                    occupied.Add(cell);
                    words[y * wordStride + (x >> 6)] |= 1UL << (x & 63);
                    // A cell is boundary when it lies on the mask edge or has an empty
                    // 4-neighbour. The clamped indexes matter only at edges, which already
                    // qualify.
                    if (x == 0 || y == 0 || x == width - 1 || y == height - 1 ||
                        pixels[y * width + Math.Max(0, x - 1)] == 0 || pixels[y * width + Math.Min(width - 1, x + 1)] == 0 ||
                        pixels[Math.Max(0, y - 1) * width + x] == 0 || pixels[Math.Min(height - 1, y + 1) * width + x] == 0)
                        boundary.Add(cell);
                }
            if (occupied.Count == 0) return null;
            return new RasterMask(width, height, wordStride, words, occupied, boundary,
                SampleBoundary(boundary, 32), origin);
        }

        /// Scanline fill (even-odd) of the polygon into the pixel buffer.
        private static void Rasterize(List<Pt> polygon, byte[] pixels, int width, int height, Pt origin, double cellSize)
        {
            // Each contour is filled on its own and pixels are only ever set, so contours are
            // unioned: a contour inside another adds no hole.
            var bounds = Bounds(polygon);
            int minRow = Math.Max(0, (int)Math.Floor((bounds.MinY - origin.Y) / cellSize));
            int maxRow = Math.Min(height - 1, (int)Math.Floor((bounds.MaxY - origin.Y) / cellSize));
            for (int row = minRow; row <= maxRow; row++)
            {
                // Each row is sampled once, at the cell's vertical center.
                double center = origin.Y + (row + 0.5) * cellSize;
                var crossings = new List<double>();
                for (int i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Count];
                    // The half-open test counts a vertex shared by two edges once. It also
                    // excludes horizontal edges, so the division below never sees zero.
                    if (a.Y <= center && b.Y > center || b.Y <= center && a.Y > center)
                        crossings.Add(a.X + (center - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
                crossings.Sort();
                for (int k = 0; k + 1 < crossings.Count; k += 2)
                {
                    // Pixel center (origin + (col + 0.5) * cellSize) inside [x0, x1].
                    int startCol = Math.Max(0, (int)Math.Ceiling((crossings[k] - origin.X) / cellSize - 0.5));
                    int endCol = Math.Min(width - 1,
                        (int)Math.Floor((crossings[k + 1] - origin.X) / cellSize - 0.5));
                    // For example, crossings 2.3 and 5.4 cells from the origin fill columns 2 to
                    // 4, whose centers 2.5 to 4.5 lie between them.
                    for (int col = startCol; col <= endCol; col++)
                        pixels[row * width + col] = 1;
                }
            }
            // Stamp the polygon edges so thin sections (< 1 cell) still collide.
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                // Samples along each edge at most half a cell apart.
                int steps = Math.Max(1, (int)Math.Ceiling(Pt.Distance(a, b) / (cellSize * 0.5)));
                for (int step = 0; step <= steps; step++)
                {
                    double t = (double)step / steps;
                    int x = (int)Math.Floor((a.X + (b.X - a.X) * t - origin.X) / cellSize);
                    int y = (int)Math.Floor((a.Y + (b.Y - a.Y) * t - origin.Y) / cellSize);
                    if (x >= 0 && y >= 0 && x < width && y < height)
                        pixels[y * width + x] = 1;
                }
            }
        }

        /// Separable 2D max-filter with a (2·radius+1) window, O(1) per pixel via
        /// running horizontal then vertical sums — same result as a brute-force
        /// square neighborhood.
        private static byte[] Dilate(byte[] source, int width, int height, int radius)
        {
            var horizontal = new byte[source.Length];
            for (int y = 0; y < height; y++)
            {
                int sum = 0;
                for (int x = 0; x < width; x++)
                {
                    // The window for column x is [x − radius, x + radius] clipped to the row. At x
                    // 0 it is summed from scratch; after that it slides by one.
                    int right = Math.Min(width - 1, x + radius);
                    if (x == 0)
                        for (int side = 0; side <= right; side++) sum += source[y * width + side];
                    else
                    {
                        int leaving = x - radius - 1;
                        if (leaving >= 0) sum -= source[y * width + leaving];
                        int entering = x + radius;
                        if (entering < width) sum += source[y * width + entering];
                    }
                    // Any set pixel in the window sets the output, which is a max filter on 0/1
                    // data.
                    horizontal[y * width + x] = (byte)(sum > 0 ? 1 : 0);
                }
            }
            var output = new byte[source.Length];
            // A vertical pass over the horizontal result completes the square window.
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int y = 0; y < height; y++)
                {
                    int bottom = Math.Min(height - 1, y + radius);
                    if (y == 0)
                        for (int side = 0; side <= bottom; side++) sum += horizontal[side * width + x];
                    else
                    {
                        int leaving = y - radius - 1;
                        if (leaving >= 0) sum -= horizontal[leaving * width + x];
                        int entering = y + radius;
                        if (entering < height) sum += horizontal[entering * width + x];
                    }
                    output[y * width + x] = (byte)(sum > 0 ? 1 : 0);
                }
            }
            return output;
        }

        /// <summary>
        /// Caps the boundary at limit cells: 16 directional extremes first, then evenly spaced
        /// cells from the row-major list. The set drops repeats, so the result can hold fewer than
        /// limit.
        /// </summary>
        private static List<GridPoint> SampleBoundary(List<GridPoint> boundary, int limit)
        {
            if (boundary.Count <= limit) return boundary;

            var result = new HashSet<GridPoint>();

            // Retain extreme cells in many directions. They preserve narrow external
            // protrusions that would otherwise be discarded by uniform boundary sampling.
            const int directionalSamples = 16;
            for (int direction = 0; direction < directionalSamples; direction++)
            {
                double angle = direction * 2 * Math.PI / directionalSamples;
                var dx = Math.Cos(angle);
                var dy = Math.Sin(angle);
                // MaxBy returns the first maximum, so ties go to the earliest cell in row-major
                // order.
                var extreme = boundary.MaxBy(point => point.X * dx + point.Y * dy);
                result.Add(extreme);
            }

            int remaining = Math.Max(0, limit - result.Count);
            // For example, 16 distinct extremes, limit 32 and 400 boundary cells take indices 0,
            // 25, 50 and so on up to 375.
            for (int index = 0; index < remaining; index++)
                result.Add(boundary[index * boundary.Count / remaining]);
            return result.ToList();
        }
    }

    /// <summary>
    /// One request item after JSON defaults are applied. CutContours is empty when no usable
    /// contour was read.
    /// </summary>
    private readonly record struct PackInput(
        Guid PlacementId,
        Guid StickerId,
        double Width,
        double Height,
        int Quantity,
        double RotationDeg,
        double PlacementWidth,
        double PlacementHeight,
        List<List<Pt>> CutContours);
    /// <summary>
    /// Origin is the sheet position of the placed bounds' top-left, and Size is their width and
    /// height without gap. RelativeMin is that corner in the shape's centered frame, so the center
    /// on the sheet is Origin minus RelativeMin.
    /// </summary>
    private readonly record struct PackOutput(
        Guid PlacementId,
        Guid StickerId,
        Pt Origin,
        Pt Size,
        double RotationDeg,
        Pt RelativeMin);
    private readonly record struct Footprint(double RotationDeg, List<List<Pt>> Polygons, RectD Bounds);
    /// <summary>
    /// Polygons rotated about the center, with their bounds and mask. All SmartPackOnce runs share
    /// it and only read it.
    /// </summary>
    private sealed record OrientedFootprint(
        double RotationDeg,
        List<List<Pt>> Polygons,
        RectD Bounds,
        RasterMask Mask);
    private readonly record struct SmartPlacement(RectD Bounds, List<List<Pt>> Polygons);
    private readonly record struct SmartCandidate(
        GridPoint TopLeft,
        RectD Bounds,
        List<List<Pt>> Polygons,
        OrientedFootprint Footprint,
        (double Area, double Bottom, double Right, double Rotation) Score);
    private readonly record struct GridPoint(int X, int Y);
    /// <summary>
    /// The rotation is an integer in tenths of a degree so angles compare exactly as dictionary
    /// keys; e.g. 87.5° becomes 875.
    /// </summary>
    private readonly record struct OrientationKey(Guid PlacementId, int RotationTenths);

    /// <summary>
    /// Rotates the centered polygons about (0,0) with the standard 2D rotation matrix, then
    /// rasterizes them. The stored rotation is normalized to [0, 360).
    /// </summary>
    private static OrientedFootprint? CreateOrientedFootprint(
        List<List<Pt>> polygons,
        double rotationDeg,
        double gap,
        double cellSize)
    {
        double radians = rotationDeg * Math.PI / 180;
        double cosine = Math.Cos(radians), sine = Math.Sin(radians);
        var rotated = polygons.Select(polygon => polygon.Select(point =>
            new Pt(point.X * cosine - point.Y * sine, point.X * sine + point.Y * cosine)).ToList()).ToList();
        var bounds = Bounds(rotated);
        var mask = RasterMask.Create(rotated, bounds, gap, cellSize);
        return mask is null ? null : new OrientedFootprint(NormalizeRotation(rotationDeg), rotated, bounds, mask);
    }

    /// <summary>
    /// Applies the same rotation as CreateOrientedFootprint but builds no mask. The rectangle
    /// packer and the sort keys use it.
    /// </summary>
    private static Footprint CalculateFootprint(PackInput item, double rotationDeg)
    {
        double radians = rotationDeg * Math.PI / 180;
        double cosine = Math.Cos(radians), sine = Math.Sin(radians);
        var rotated = CenteredPolygons(item).Select(polygon => polygon.Select(point =>
            new Pt(point.X * cosine - point.Y * sine, point.X * sine + point.Y * cosine)).ToList()).ToList();
        return new Footprint(NormalizeRotation(rotationDeg), rotated, Bounds(rotated));
    }

    /// <summary>
    /// Without contours the item becomes its placement rectangle centered on (0,0). Contours are
    /// shifted by half the placement size, so they end up around the placement box's center, not
    /// around their own bounds.
    /// </summary>
    private static List<List<Pt>> CenteredPolygons(PackInput item)
    {
        if (item.CutContours.Count == 0)
        {
            double w = item.PlacementWidth / 2, h = item.PlacementHeight / 2;
            return new() { new() { new(-w, -h), new(w, -h), new(w, h), new(-w, h) } };
        }
        // Center on bounding box
        var center = new Pt(item.PlacementWidth / 2, item.PlacementHeight / 2);
        return item.CutContours.Select(polygon => polygon.Select(point => point - center).ToList()).ToList();
    }

    /// <summary>
    /// Adds each contour's absolute shoelace area, so winding direction is ignored and overlapping
    /// contours count twice; e.g. a 10×10 square gives 100.
    /// </summary>
    private static double ShapeArea(PackInput item) => CenteredPolygons(item).Sum(PolygonArea);
    private static double PolygonArea(List<Pt> polygon) => Math.Abs(Enumerable.Range(0, polygon.Count).Sum(index =>
        polygon[index].X * polygon[(index + 1) % polygon.Count].Y -
        polygon[(index + 1) % polygon.Count].X * polygon[index].Y)) / 2;
    private static RectD Bounds(List<List<Pt>> polygons) => Bounds(polygons.SelectMany(polygon => polygon));
    /// <summary>
    /// Min and Max throw on an empty sequence. Polygons reaching here have at least three points
    /// each.
    /// </summary>
    private static RectD Bounds(IEnumerable<Pt> points)
    {
        var list = points.ToList();
        double left = list.Min(point => point.X), right = list.Max(point => point.X);
        double top = list.Min(point => point.Y), bottom = list.Max(point => point.Y);
        return new(left, top, right - left, bottom - top);
    }
    private static RectD Offset(RectD rect, Pt offset) => new(rect.X + offset.X, rect.Y + offset.Y, rect.Width, rect.Height);
    private static RectD Union(RectD a, RectD b)
    {
        double left = Math.Min(a.MinX, b.MinX), right = Math.Max(a.MaxX, b.MaxX);
        double top = Math.Min(a.MinY, b.MinY), bottom = Math.Max(a.MaxY, b.MaxY);
        return new(left, top, right - left, bottom - top);
    }
    /// <summary>
    /// The 0.001 pt slack lets bounds that land exactly on an edge, give or take rounding, still
    /// count as inside.
    /// </summary>
    private static bool Contains(RectD outer, RectD inner) =>
        inner.MinX >= outer.MinX - 0.001 && inner.MinY >= outer.MinY - 0.001 &&
        inner.MaxX <= outer.MaxX + 0.001 && inner.MaxY <= outer.MaxY + 0.001;
    /// <summary>
    /// Compares lexicographically with 0.001 tolerance on the first three fields. Rotation decides
    /// only when those tie, and an equal rotation returns false.
    /// </summary>
    private static bool Better((double Area, double Bottom, double Right, double Rotation) left,
                               (double Area, double Bottom, double Right, double Rotation) right)
    {
        if (Math.Abs(left.Area - right.Area) > 0.001) return left.Area < right.Area;
        if (Math.Abs(left.Bottom - right.Bottom) > 0.001) return left.Bottom < right.Bottom;
        if (Math.Abs(left.Right - right.Right) > 0.001) return left.Right < right.Right;
        return left.Rotation < right.Rotation;
    }
    /// <summary>
    /// Shortest angle between two directions, from 0 to 180; e.g. 350 and 10 give (340 + 540) % 360
    /// = 160, and |160 − 180| = 20.
    /// </summary>
    private static double RotationDistance(double rotation, double original) =>
        Math.Abs((rotation - original + 540) % 360 - 180);
    /// <summary>
    /// Maps an angle into [0, 360). C# % keeps the dividend's sign, so −90 gives −90 and then 270,
    /// and 450 gives 90.
    /// </summary>
    private static double NormalizeRotation(double rotation)
    {
        double value = rotation % 360;
        return value < 0 ? value + 360 : value;
    }

    /// <summary>
    /// Returns true when contours lie inside one another or have edges closer than gap, less 0.001.
    /// When the gap is near zero, touching alone counts. Boxes grown by gap reject distant pairs
    /// before the edge-pair loop, whose cost grows with the product of vertex counts.
    /// </summary>
    private static bool TooClose(List<List<Pt>> first, RectD firstBounds,
                                 List<List<Pt>> second, RectD secondBounds, double gap)
    {
        var expanded = new RectD(firstBounds.X - gap, firstBounds.Y - gap,
            firstBounds.Width + 2 * gap, firstBounds.Height + 2 * gap);
        if (!expanded.Intersects(secondBounds)) return false;
        foreach (var a in first)
        {
            var aBounds = Bounds(a);
            var expandedABounds = new RectD(aBounds.X - gap, aBounds.Y - gap,
                aBounds.Width + 2 * gap, aBounds.Height + 2 * gap);
            foreach (var b in second)
            {
                var bBounds = Bounds(b);
                if (!expandedABounds.Intersects(bBounds)) continue;
                // If no edges come close, one contour can only be inside the other entirely, and
                // its first vertex then shows it.
                if (PointInPolygon(a[0], b) || PointInPolygon(b[0], a)) return true;
                for (int i = 0; i < a.Count; i++)
                    for (int j = 0; j < b.Count; j++)
                    {
                        double distance = SegmentDistance(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count]);
                        if (distance < gap - 0.001 || (gap <= 0.001 && distance <= 0.001)) return true;
                    }
            }
        }
        return false;
    }

    /// <summary>
    /// Even-odd ray cast to the right: each edge that straddles the point's Y and crosses to its
    /// right flips the result. The straddle test excludes horizontal edges, so the division never
    /// sees zero.
    /// </summary>
    private static bool PointInPolygon(Pt point, List<Pt> polygon)
    {
        bool inside = false;
        var previous = polygon[^1];
        foreach (var current in polygon)
        {
            if (current.Y > point.Y != previous.Y > point.Y &&
                point.X < (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X)
                inside = !inside;
            previous = current;
        }
        return inside;
    }

    /// <summary>
    /// For segments that do not cross, the minimum distance lies at one of the four endpoints, so
    /// four point-to-segment distances suffice.
    /// </summary>
    private static double SegmentDistance(Pt a, Pt b, Pt c, Pt d)
    {
        if (SegmentsIntersect(a, b, c, d)) return 0;
        return Math.Min(Math.Min(PointSegmentDistance(a, c, d), PointSegmentDistance(b, c, d)),
            Math.Min(PointSegmentDistance(c, a, b), PointSegmentDistance(d, a, b)));
    }

    /// <summary>
    /// Orientation tests with 1e-9 slack. A near-zero cross product plus a range check catches
    /// touching and collinear overlap; otherwise each segment must strictly straddle the other.
    /// </summary>
    private static bool SegmentsIntersect(Pt a, Pt b, Pt c, Pt d)
    {
        static double Cross(Pt p, Pt q, Pt r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        if (Math.Abs(d1) < 0.000000001 && OnSegment(c, a, b)) return true;
        if (Math.Abs(d2) < 0.000000001 && OnSegment(d, a, b)) return true;
        if (Math.Abs(d3) < 0.000000001 && OnSegment(a, c, d)) return true;
        if (Math.Abs(d4) < 0.000000001 && OnSegment(b, c, d)) return true;
        return (d1 < 0 && d2 > 0 || d1 > 0 && d2 < 0) && (d3 < 0 && d4 > 0 || d3 > 0 && d4 < 0);
    }

    private static bool OnSegment(Pt point, Pt a, Pt b) =>
        point.X >= Math.Min(a.X, b.X) - 0.000000001 && point.X <= Math.Max(a.X, b.X) + 0.000000001 &&
        point.Y >= Math.Min(a.Y, b.Y) - 0.000000001 && point.Y <= Math.Max(a.Y, b.Y) + 0.000000001;

    /// <summary>
    /// Projects the point onto the line, clamps to the segment and measures to that point. A
    /// segment of near zero length is treated as its start point.
    /// </summary>
    private static double PointSegmentDistance(Pt point, Pt a, Pt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.000000000001) return Pt.Distance(point, a);
        double t = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return Pt.Distance(point, new Pt(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>
    /// Free rectangles may overlap. Each placement splits every free rectangle it touches into up
    /// to four leftovers, and any rectangle contained in another is pruned.
    /// </summary>
    private sealed class MaxRectsBin
    {
        private List<RectD> freeRects;
        public MaxRectsBin(double width, double height) => freeRects = new() { new(0, 0, width, height) };

        /// <summary>
        /// Returns the top-left in bin coordinates and whether w and h were swapped, or null when
        /// no free rectangle holds the box either way.
        /// </summary>
        public (Pt position, bool rotated)? Insert(double w, double h, bool allowsRotation)
        {
            var best = BestShortSideFit(w, h, allowsRotation);
            if (best is null) return null;
            double placedW = best.Value.rotated ? h : w;
            double placedH = best.Value.rotated ? w : h;
            Split(new RectD(best.Value.position.X, best.Value.position.Y, placedW, placedH));
            Prune();
            return best;
        }

        /// <summary>
        /// Best short side fit: the free rectangle with the smallest leftover on its tighter side
        /// wins; e.g. a 40×20 box in a 50×100 rectangle leaves min(10, 80) = 10. Only a strictly
        /// smaller value replaces the best, so earlier rectangles and the unrotated fit win ties.
        /// </summary>
        private (Pt position, bool rotated)? BestShortSideFit(double w, double h, bool allowsRotation)
        {
            double bestShort = double.PositiveInfinity;
            Pt? best = null;
            bool bestRotated = false;
            foreach (var rect in freeRects)
            {
                if (rect.Width >= w && rect.Height >= h)
                {
                    double fitShort = Math.Min(rect.Width - w, rect.Height - h);
                    if (fitShort < bestShort) (bestShort, best, bestRotated) = (fitShort, rect.Origin, false);
                }
                if (allowsRotation && rect.Width >= h && rect.Height >= w)
                {
                    double fitShort = Math.Min(rect.Width - h, rect.Height - w);
                    if (fitShort < bestShort) (bestShort, best, bestRotated) = (fitShort, rect.Origin, true);
                }
            }
            return best is null ? null : (best.Value, bestRotated);
        }

        /// <summary>
        /// Rectangles the placement misses are kept. Each one it hits yields the strips right of,
        /// left of, below and above the placed box, each spanning the rectangle's full other side,
        /// so these strips overlap.
        /// </summary>
        private void Split(RectD placed)
        {
            var next = new List<RectD>();
            var generated = new List<RectD>();
            foreach (var rect in freeRects)
            {
                if (!rect.Intersects(placed)) { next.Add(rect); continue; }
                if (placed.MaxX < rect.MaxX) generated.Add(new(placed.MaxX, rect.MinY, rect.MaxX - placed.MaxX, rect.Height));
                if (placed.MinX > rect.MinX) generated.Add(new(rect.MinX, rect.MinY, placed.MinX - rect.MinX, rect.Height));
                if (placed.MaxY < rect.MaxY) generated.Add(new(rect.MinX, placed.MaxY, rect.Width, rect.MaxY - placed.MaxY));
                if (placed.MinY > rect.MinY) generated.Add(new(rect.MinX, rect.MinY, rect.Width, placed.MinY - rect.MinY));
            }
            freeRects = next.Concat(generated).ToList();
        }

        /// <summary>
        /// Drops each free rectangle that another in the list contains. The cost grows with the
        /// square of the list length.
        /// </summary>
        private void Prune()
        {
            freeRects = freeRects.Where((rect, index) =>
                !freeRects.Where((_, otherIndex) => index != otherIndex)
                    .Any(other => other.Contains(rect))).ToList();
        }
    }
}
