/*
 * Tests for the static code behind App and MainWindow. They cover scanning launch arguments for a
 * document or an activation link, and draining opens stashed by a second instance, reached by
 * reflection on a private method. They also round-trip a session through Core.SessionWrite and
 * Core.SessionRead, and build a single-image PDF through a private builder, whose cross-reference
 * offsets are checked. Each test writes to its own new temporary directory.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

/// <summary>The jobs whose code sits in App and MainWindow, through the static code beneath them.</summary>
public class ProgramJobsTests
{
    [Fact]
    public void AFileOrAnActivationLinkGivenAtLaunchIsFound()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string doc = Path.Combine(dir, "Sheet one.BRIROLIA");
        File.WriteAllText(doc, "{}");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");

        // The .txt file, the missing .brirolia file and the executable are skipped; the quoted
        // path with an upper-case extension is what is returned.
        Assert.Equal(doc, App.FindOpenableFile(["BriroLia.exe", Path.Combine(dir, "notes.txt"), Path.Combine(dir, "gone.brirolia"), $"\"{doc}\""]));
        Assert.Null(App.FindOpenableFile(["BriroLia.exe"]));

        // A link with both key and email is accepted; the https link with the same query and the
        // brirolia link with only a key are both rejected.
        const string link = "brirolia://activate?key=FENRALIN-ABCD-EFGH-IJKL-MNOP&email=a%2Bb@x.example";
        Assert.Equal(link, App.FindLicenseActivationUrl(["BriroLia.exe", "https://activate?key=k&email=e", link]));
        Assert.Null(App.FindLicenseActivationUrl(["brirolia://activate?key=only-a-key"]));
    }

    [Fact]
    public void AnOpenStashedByASecondInstanceIsDrainedOnceWhileFresh()
    {
        string doc = Path.Combine(Directory.CreateTempSubdirectory().FullName, "d.brirolia");
        File.WriteAllText(doc, "{}");
        var drain = typeof(App).GetMethod("DrainPendingOpens", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The first drain clears anything another test left in the static stash.
        drain.Invoke(null, null);

        App.StashPendingOpen(doc);
        // The stashed path to a file that does not exist is dropped on draining, and a second
        // drain returns nothing.
        App.StashPendingOpen(Path.Combine(Path.GetDirectoryName(doc)!, "missing.brirolia"));
        Assert.Equal([doc], (List<string>)drain.Invoke(null, null)!);
        Assert.Empty((List<string>)drain.Invoke(null, null)!);
    }

    [Fact]
    public void ASavedDocumentReopensWithItsPlacementsAndSettings()
    {
        var state = new AppState { CutMarginMm = 1.5, PrintOnly = true };
        var sticker = new StickerItem { Name = "Star", FilePath = "star.png", WidthMm = 30, HeightMm = 20 };
        state.Stickers.Add(sticker);
        var placement = new PlacementItem { Name = "Star", FilePath = "star.png", StickerId = sticker.Id, X = 120, Y = 240, WidthMm = 30, HeightMm = 20, RotationDegrees = 90 };
        state.Placements.Add(placement);

        var saved = MainWindow.BuildSessionDto(state, "cHJldmlldw==", new SheetBackgroundDto { Color = "#FFFFFF" });
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "doc.brirolia");
        // SessionWrite returns 0 on success; the saved file is then read back through the native
        // core and deserialized with the same options.
        Assert.Equal(0, Core.SessionWrite(JsonSerializer.Serialize(saved, MainWindow.JsonOptions()), path));
        var reopened = JsonSerializer.Deserialize<SessionDto>(Core.MarshalAndFree(Core.SessionRead(path))!, MainWindow.JsonOptions())!;

        Assert.Equal(state.DocumentId, reopened.DocumentId);
        Assert.Equal(1.5, reopened.Settings.CutMarginMM);
        Assert.True(reopened.Settings.PrintOnly);
        var back = Assert.Single(reopened.Placements);
        // The DTO renames the fields: StickerId becomes StickerID, and X and Y become PositionX
        // and PositionY.
        Assert.Equal((placement.Id, sticker.Id, 120.0, 240.0, 90.0), (back.Id, back.StickerID, back.PositionX, back.PositionY, back.RotationDegrees));
    }

    [Fact]
    public void APdfExportEmbedsTheJpegWholeWithAnXrefThatPointsAtEachObject()
    {
        // The smallest JPEG header the size reader needs: SOI, an APP0 segment, then SOF0 (8 bit, 40 x 30).
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 30, 0x00, 40, 0x03, 0, 0, 0, 0, 0xFF, 0xD9];
        var build = typeof(MainWindow).GetMethod("BuildSingleImagePdf", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The arguments are the JPEG and the page width and height, which appear unchanged as the
        // MediaBox.
        byte[] pdf = (byte[])build.Invoke(null, [jpeg, 288.0, 432.0])!;
        string text = Encoding.Latin1.GetString(pdf);

        Assert.StartsWith("%PDF-1.4\n", text);
        Assert.Contains("/Width 40 /Height 30", text);
        Assert.Contains($"/Length {jpeg.Length} >>\nstream\n", text);
        Assert.Contains("/MediaBox [0 0 288 432]", text);
        // The bytes right after "stream\n" are the JPEG byte for byte.
        Assert.Equal(jpeg, pdf.Skip(text.IndexOf("stream\n", StringComparison.Ordinal) + 7).Take(jpeg.Length).ToArray());
        // Reads the number on the line after the last "startxref", which is the byte offset of the
        // xref table.
        var xref = text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0];
        // Six entries: the free entry 0 and objects 1 to 5.
        Assert.StartsWith("xref\n0 6\n", text[int.Parse(xref)..]);
        // Each following entry begins with a 10-digit offset, which must land exactly on that
        // object's "N 0 obj" header.
        var offsets = text[(int.Parse(xref) + 30)..].Split('\n').Take(5).Select(line => int.Parse(line[..10])).ToList();
        for (int id = 1; id <= 5; id++) Assert.StartsWith($"{id} 0 obj", text[offsets[id - 1]..]);
    }
}
