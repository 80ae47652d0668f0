/*
 * Turns a set of template slots and image names into a print plan: slots are put in reading order,
 * images in natural order, and the two are paired into sheets. In Sequential layout the images
 * fill the slots in turn; otherwise each image is repeated across every slot. Further static
 * helpers size an image for a slot in Fill or FitWhole mode, split sheets into charged and free
 * counts, count print jobs under the MaxCopies cap, and compute a layout size. No state is shared
 * apart from MaxCopies.
 */
namespace BriroLia.NativeCore;

using System.Text;

internal static class BulkPlannerCore
{
    public enum Layout { Sequential, Repeat }
    public enum Fit { Fill, FitWhole }
    public const int MaxCopies = 99;
    public static TemplatePlan PlanTemplate(IReadOnlyList<Slot> slots, IReadOnlyList<string> images, Layout layout, int copies)
    {
        var ordered = ReadingOrder(slots);
        var sorted = NaturalSorted(images);
        // Clamps the copy count to 1..MaxCopies, so 0 becomes 1 and 150 becomes 99. Every sheet in
        // the plan carries this same quantity.
        var quantity = Math.Min(Math.Max(copies, 1), MaxCopies);
        var sheets = new List<Sheet>();
        // With no slots, neither branch runs and the plan has no sheets. This also keeps the loop
        // below from stepping by zero.
        if (ordered.Count > 0 && layout == Layout.Sequential)
        {
            // Images are cut into chunks the size of the slot list, so the last sheet may be
            // partly filled. For example, 5 images and 2 slots give sheets of 2, 2 and 1
            // assignments.
            for (var offset = 0; offset < sorted.Count; offset += ordered.Count)
            {
                var chunk = sorted.Skip(offset).Take(ordered.Count).ToList();
                sheets.Add(new Sheet(quantity, chunk.Select((image, i) => new Assignment(ordered[i].Id, image)).ToList()));
            }
        }
        else if (ordered.Count > 0)
        {
            // Repeat layout makes one sheet per image and puts that image in every slot.
            foreach (var image in sorted)
                sheets.Add(new Sheet(quantity, ordered.Select(slot => new Assignment(slot.Id, image)).ToList()));
        }
        return new TemplatePlan(sorted, ordered.Select(slot => slot.Id).ToList(), sheets);
    }
    public static List<Slot> ReadingOrder(IReadOnlyList<Slot> slots)
    {
        var rows = new List<List<Slot>>();
        foreach (var slot in slots.OrderBy(slot => slot.CenterY).ThenBy(slot => slot.Id, StringComparer.Ordinal))
        {
            // A slot joins the current row when its centre lies within half the smaller height of
            // itself and the row's first slot. For example, a first slot with centre 5 and height
            // 10 takes a slot with centre 9 and height 12, since 4 <= 5.
            if (rows.Count > 0 && slot.CenterY - rows[^1][0].CenterY <= 0.5 * Math.Min(slot.Height, rows[^1][0].Height))
                rows[^1].Add(slot);
            else
                rows.Add([slot]);
        }
        // Each row is read left to right, and ties are broken by Id.
        return rows.SelectMany(row => row.OrderBy(slot => slot.CenterX).ThenBy(slot => slot.Id, StringComparer.Ordinal)).ToList();
    }
    public static List<string> NaturalSorted(IReadOnlyList<string> names)
    {
        var values = names.ToList();
        values.Sort((a, b) =>
        {
            var result = NaturalCompare(a, b);
            // The ordinal fallback keeps ties deterministic. "a01" and "a1" compare equal
            // naturally, and ordinal order then puts "a01" first.
            return result == 0 ? string.CompareOrdinal(a, b) : result;
        });
        return values;
    }
    private static List<(bool Numeric, string Text)> Tokens(string value)
    {
        var tokens = new List<(bool, string)>();
        var builder = new StringBuilder();
        var numeric = false;
        // Lowercasing makes the comparison case-insensitive. Runs of ASCII digits are split from
        // other text, so "img10.png" becomes "img", "10" and ".png".
        foreach (var raw in value.ToLowerInvariant())
        {
            var current = raw >= '0' && raw <= '9';
            if (builder.Length > 0 && current != numeric)
            {
                tokens.Add((numeric, builder.ToString()));
                builder.Clear();
            }
            numeric = current;
            builder.Append(raw);
        }
        if (builder.Length > 0) tokens.Add((numeric, builder.ToString()));
        return tokens;
    }
    private static int NaturalCompare(string lhs, string rhs)
    {
        var a = Tokens(lhs);
        var b = Tokens(rhs);
        for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
        {
            (bool numeric, string text) = a[i];
            (bool otherNumeric, string otherText) = b[i];
            if (numeric && otherNumeric)
            {
                // Numbers are compared without parsing, so long digit runs cannot overflow. After
                // leading zeros are trimmed, a shorter run is smaller, which puts "9" before "10".
                // Runs of equal length are then compared ordinally.
                var left = text.TrimStart('0');
                var right = otherText.TrimStart('0');
                if (left.Length != right.Length)
                    return left.Length < right.Length ? -1 : 1;
                var compared = string.CompareOrdinal(left, right);
                if (compared != 0) return compared < 0 ? -1 : 1;
            }
            else
            {
                // A text token is compared ordinally against any token, which places digits before
                // letters.
                var compared = string.CompareOrdinal(text, otherText);
                if (compared != 0) return compared < 0 ? -1 : 1;
            }
        }
        // When all shared tokens match, the name with fewer tokens sorts first.
        if (a.Count != b.Count) return a.Count < b.Count ? -1 : 1;
        return 0;
    }
    public static SlotFitResult FitImage(double slotWidth, double slotHeight, double pixelWidth, double pixelHeight, Fit mode)
    {
        // fill is the larger scale, which covers the slot, and whole is the smaller one, which
        // fits inside it. For a 100x50 slot and a 200x200 image, fill is 0.5 and whole is 0.25.
        var fill = Math.Max(slotWidth / pixelWidth, slotHeight / pixelHeight);
        var whole = Math.Min(slotWidth / pixelWidth, slotHeight / pixelHeight);
        if (mode == Fit.Fill)
        {
            var width = pixelWidth * fill;
            var height = pixelHeight * fill;
            // Continuing that example, Fill draws the image at 100x100, so VisibleFraction is
            // 5000/10000 = 0.5.
            return new SlotFitResult(Fit.Fill, width, height, Math.Min(1, slotWidth * slotHeight / (width * height)), 1);
        }
        // FitWhole draws the image at 50x50, and RasterScale is whole/fill = 0.5.
        return new SlotFitResult(Fit.FitWhole, pixelWidth * whole, pixelHeight * whole, 1, whole / fill);
    }
    public static (int Charged, int Free) FreeTierAllowance(int? remaining, int sheets)
    {
        // A null remaining charges every sheet. Otherwise a remaining of 3 with 5 sheets gives (3,
        // 2), and a negative remaining charges nothing.
        var charged = remaining is { } value ? Math.Min(sheets, Math.Max(0, value)) : sheets;
        return (charged, sheets - charged);
    }
    public static int PrintJobsRequired(IEnumerable<int> quantities) =>
        quantities.Sum(quantity => ((Math.Max(0, quantity) + MaxCopies - 1) / MaxCopies));
    public static (double Width, double Height) LayoutSize(
        double pixelWidth,
        double pixelHeight,
        double sheetWidth,
        double sheetHeight,
        double printerDpi,
        double pixelsPerInch,
        double maxStickerSizeMm)
    {
        // The DPI is floored at 1 so the divisions below never divide by zero.
        var effectiveDpi = Math.Max(printerDpi, 1);
        var width = pixelWidth / effectiveDpi * pixelsPerInch;
        var height = pixelHeight / effectiveDpi * pixelsPerInch;
        // A smaller side under 20 is scaled up to 20 with the aspect kept, so 10x40 becomes 20x80.
        // The Math.Max keeps the divisor at least 1.
        if (Math.Min(width, height) < 20)
        {
            var scale = 20 / Math.Max(1, Math.Min(width, height));
            width *= scale;
            height *= scale;
        }
        if (width > 0 && height > 0)
        {
            // The size only ever shrinks to fit the sheet and is never enlarged.
            var fit = Math.Min(1, Math.Min(sheetWidth / width, sheetHeight / height));
            width *= fit;
            height *= fit;
        }
        width = Math.Round(width, MidpointRounding.AwayFromZero);
        height = Math.Round(height, MidpointRounding.AwayFromZero);
        if (maxStickerSizeMm > 0)
        {
            // Converts millimetres to the same units through pixelsPerInch / 25.4, so 50 mm at 254
            // gives 500. This scaling runs after rounding, so the result may be fractional.
            var limit = maxStickerSizeMm * pixelsPerInch / 25.4;
            var longest = Math.Max(width, height);
            if (longest > limit)
            {
                var scale = limit / longest;
                width *= scale;
                height *= scale;
            }
        }
        return (width, height);
    }
    internal sealed record Slot(string Id, double CenterX, double CenterY, double Width, double Height);
    internal sealed record Assignment(string Slot, string Image);
    internal sealed record Sheet(int Copies, IReadOnlyList<Assignment> Assignments);
    internal sealed record TemplatePlan(IReadOnlyList<string> ImageOrder, IReadOnlyList<string> SlotOrder, IReadOnlyList<Sheet> Sheets);
    internal sealed record SlotFitResult(Fit Mode, double DrawnWidth, double DrawnHeight, double VisibleFraction, double RasterScale);
}
