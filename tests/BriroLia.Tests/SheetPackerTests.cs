/*
 * Checks the sheet packer through Core.TryPackSheet, which takes a JSON request and returns a JSON
 * array of placed rectangles, or null. One test packs six 72-point squares onto a 288 by 432 point
 * sheet. It then checks that every returned rectangle carries the request's placement and sticker
 * IDs, stays inside the margin plus clearance, and overlaps no other rectangle. The other test
 * shows that a request the packer itself rejects gives null with no error, while a request that
 * throws leaves a message in Core.LastLoadError.
 */
using System.Text.Json;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

[Collection("Core")] // Core.LastLoadError is shared by every Core.Try* call
public class SheetPackerTests
{
    [Fact]
    public void PackedItemsFitInsideTheMarginAndDoNotOverlap()
    {
        var sticker = Guid.NewGuid();
        var placement = Guid.NewGuid();
        string request = JsonSerializer.Serialize(new
        {
            sheetWidthPt = 288.0,
            sheetHeightPt = 432.0,
            gapPt = 4.0,
            marginPt = 8.0,
            items = new[] { new { placementID = placement, stickerID = sticker, widthPt = 72.0, heightPt = 72.0, quantity = 6 } }
        });

        string? reply = Core.TryPackSheet(request);

        Assert.NotNull(reply);
        var rects = JsonDocument.Parse(reply!).RootElement.EnumerateArray().Select(p =>
        {
            Assert.Equal(placement, p.GetProperty("placementID").GetGuid());
            Assert.Equal(sticker, p.GetProperty("stickerID").GetGuid());
            return new RectD(p.GetProperty("originX").GetDouble(), p.GetProperty("originY").GetDouble(),
                p.GetProperty("width").GetDouble(), p.GetProperty("height").GetDouble());
        }).ToList();
        Assert.Equal(6, rects.Count);
        // The 8 point margin plus 1 point of clearance on each side puts the usable box at 9,9
        // with size 270 by 414.
        var inner = new RectD(9, 9, 288 - 18, 432 - 18); // margin + EdgeClearance
        Assert.All(rects, r => Assert.True(inner.Contains(r), $"{r} leaves the sheet's margin"));
        // Each unordered pair is tested once, which is fifteen pairs for six rectangles.
        for (int i = 0; i < rects.Count; i++)
            for (int j = i + 1; j < rects.Count; j++)
                Assert.False(rects[i].Intersects(rects[j]), $"{rects[i]} overlaps {rects[j]}");
    }

    [Fact]
    public void ABadRequestGivesNullAndOnlyAThrowSetsLastLoadError()
    {
        // No "items": the packer itself answers null, which is no error.
        Assert.Null(Core.TryPackSheet("""{"sheetWidthPt":288,"sheetHeightPt":432}"""));
        // A null reply with no error here tells a rejected request apart from a thrown one.
        Assert.Null(Core.LastLoadError);

        // No sheet size: GetProperty throws, and the wrapper keeps the message.
        Assert.Null(Core.TryPackSheet($$"""{"items":[{"stickerID":"{{Guid.NewGuid()}}","widthPt":72,"heightPt":72,"quantity":1}]}"""));
        Assert.NotNull(Core.LastLoadError);
    }
}
