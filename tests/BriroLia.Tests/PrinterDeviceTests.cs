/*
 * Tests the printer device layer: BLE frame building and parsing, splitting a file into numbered
 * subpackages, reassembling multipart replies, repairing a truncated JSON reply, choosing which
 * USB functions need setup, the known-printers file, and calibration commands sent through
 * DeviceManager to a PrinterStandIn. Private members of BleTransport, DeviceManager and
 * KnownPrinterStore are reached by reflection. The calibration tests trust a serial in
 * KnownPrinterStore.Shared, which writes the same known-printers.json that the store tests delete
 * and rewrite, so both classes share the KnownPrinters collection.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using BriroLia.Calibration;
using BriroLia.Device;
using BriroLia.Models;
using BriroLia.Stubs.Printer;

namespace BriroLia.Tests;

public class BleFramingTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Calls the private TryParseFrame(buffer, frame, consumed). The frame and the consumed count
    /// come back through the args array.
    /// </summary>
    private static (bool Ok, object Frame, int Consumed) Parse(List<byte> buffer)
    {
        var args = new object?[] { buffer, null, 0 };
        bool ok = (bool)typeof(BleTransport).GetMethod("TryParseFrame", Private)!.Invoke(null, args)!;
        return (ok, args[1]!, (int)args[2]!);
    }

    /// <summary>
    /// Reads a public field of the frame by name, since the frame's type is private.
    /// </summary>
    private static T Field<T>(object frame, string name) => (T)frame.GetType().GetField(name)!.GetValue(frame)!;

    [Fact]
    public void CommandFrameCarriesHeaderAndChecksumAndParsesBackFromSplitNotifications()
    {
        var body = Encoding.UTF8.GetBytes("{\"id\":7,\"method\":\"get-prop\",\"params\":[\"model\"]}");
        var packet = BleTransport.BuildJsonPacket(body, 7);
        var next = BleTransport.BuildJsonPacket(Encoding.UTF8.GetBytes("{\"id\":8}"), 8);

        // The 20-byte header starts with 0x7E, holds the serial 7 little-endian in bytes 10..13,
        // and the body length in bytes 18..19.
        Assert.Equal(new byte[] { 0x7E, 0x64, 0, 1, 6, 3, 0, 0, 0, 0, 7, 0, 0, 0, 1, 0, 1, 0, (byte)body.Length, 0 }, packet[..20]);
        Assert.Equal(body, packet[20..^2]);
        // The checksum is the low byte of the sum of every byte between the start byte and the
        // checksum.
        Assert.Equal((byte)packet[1..^2].Sum(b => b), packet[^2]);
        Assert.Equal(0x7E, packet[^1]);

        // The first notification holds part of the JSON: no frame yet.
        var buffer = new List<byte>(packet[..40]);
        Assert.False(Parse(buffer).Ok);
        buffer.AddRange(packet[40..]);
        buffer.AddRange(next);
        // With the rest of the packet and a second packet appended, one frame parses. consumed
        // covers only the first packet.
        var (ok, frame, consumed) = Parse(buffer);
        Assert.True(ok);
        Assert.Equal((packet.Length, 7u), (consumed, Field<uint>(frame, "Serial")));
        Assert.Equal(body, Field<byte[]>(frame, "Body"));
        // Dropping the consumed bytes leaves the second packet, serial 8, ready to parse.
        buffer.RemoveRange(0, consumed);
        Assert.Equal(8u, Field<uint>(Parse(buffer).Frame, "Serial"));
    }

    [Fact]
    public void DataIsSentAsNumberedSubpackagesThatReassembleInOrder()
    {
        var data = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();
        // The given number is written little-endian into the first four body bytes of every
        // subpackage; 64 is the write size.
        var packets = BleTransport.DataPackets(data, 0x0A0B0C0D, 64).ToList();

        // Each write is 64 = 20 header + 4 id + 38 data + 2 trailer bytes. 500 bytes at 38 per
        // write need 14 packets.
        Assert.Equal(14, packets.Count); // 38 file bytes per 64-byte write
        // Off on the last packet equals the data's full length.
        Assert.Equal(data.Length, packets[^1].Off);
        var frames = packets.Select(p =>
        {
            // Byte 19 is the high byte of a little-endian 16-bit field, so bit 13 of that field
            // shows up as 0x20 in it.
            Assert.Equal(0x20, p.Packet[19] & 0x20); // bit 13: subpackage
            var parsed = Parse(new List<byte>(p.Packet));
            Assert.True(parsed.Ok);
            return parsed.Frame;
        }).ToList();
        for (int i = 0; i < frames.Count; i++)
            Assert.Equal((14, i + 1, (uint)(i + 1)), (Field<int>(frames[i], "PackageTotal"), Field<int>(frames[i], "PackageNumber"), Field<uint>(frames[i], "Serial")));
        Assert.All(frames, f => Assert.Equal(new byte[] { 0x0D, 0x0C, 0x0B, 0x0A }, Field<byte[]>(f, "Body")[..4]));
        // Dropping the 4-byte id from each body and joining the rest gives back the data.
        Assert.Equal(data, frames.SelectMany(f => Field<byte[]>(f, "Body")[4..]));

        // A multipart reply completes only when every part is in, whatever their order.
        var type = typeof(BleTransport).GetNestedType("PendingMultipart", BindingFlags.NonPublic)!;
        // PendingMultipart is created expecting 14 parts.
        var pending = Activator.CreateInstance(type, 14)!;
        // Adds every frame except the last, in reverse order, so 13 of the 14 parts are in.
        foreach (var frame in frames.AsEnumerable().Reverse().Skip(1))
            type.GetMethod("Add")!.Invoke(pending, new[] { frame });
        Assert.False((bool)type.GetProperty("IsComplete")!.GetValue(pending)!);
        type.GetMethod("Add")!.Invoke(pending, new[] { frames[^1] });
        // Assemble joins the bodies in package order, each with its 4-byte id still in place.
        Assert.Equal(frames.SelectMany(f => Field<byte[]>(f, "Body")), (byte[])type.GetMethod("Assemble")!.Invoke(pending, null)!);
    }

    [Fact]
    public void TruncatedReplyIsClosedAroundWhatArrived()
    {
        var body = Encoding.UTF8.GetBytes("{\"id\":42,\"result\":[20,2000,0]}");
        // Cuts off the trailer and the body's last four bytes ",0]}", so the JSON ends at
        // [20,2000.
        var truncated = new List<byte>(BleTransport.BuildJsonPacket(body, 42)[..(20 + body.Length - 4)]);

        Assert.False(Parse(truncated).Ok);
        // The arguments are the bytes, the expected id 42, and the slot that receives the repaired
        // body.
        var args = new object?[] { truncated, 42, null };
        Assert.True((bool)typeof(BleTransport).GetMethod("TryRepairPartialJsonBody", Private)!.Invoke(null, args)!);
        using var repaired = JsonDocument.Parse((byte[])args[2]!);
        Assert.Equal(42, repaired.RootElement.GetProperty("id").GetInt32());
        // The repair closes the array and object after 2000.
        Assert.Equal(new[] { 20, 2000 }, repaired.RootElement.GetProperty("result").EnumerateArray().Select(e => e.GetInt32()));
    }
}

public class UsbInterfaceSetupTests
{
    [Fact]
    public void OnlyUnregisteredJsonAndDataFunctionsOfThePrintersNeedSetup()
    {
        // MI_02 and MI_03 functions of two known devices (one written in lower case), a device
        // without an MI part, an MI_00 function, and a device with another vendor id.
        string[] ids =
        {
            @"USB\VID_20D3&PID_2001&MI_02\7&1A2B&0&0002",
            @"USB\VID_20D3&PID_2001&MI_03\7&1A2B&0&0003",
            @"USB\VID_20D3&PID_2001&MI_00\7&1A2B&0&0000",
            @"usb\vid_302c&pid_3101&mi_03\7&3C4D&0&0003",
            @"USB\VID_20D3&PID_2001\GMN0001234",
            @"USB\VID_1234&PID_2001&MI_02\7&5E6F&0&0002",
        };
        // Only the data interface of the second id counts as registered already.
        var registered = new HashSet<(string, Guid)> { (ids[1], UsbTransport.DataInterfaceGuid) };

        // The callback says whether an (id, interface GUID) pair is registered.
        var pending = UsbInterfaceSetup.FunctionsNeedingSetup(ids, (id, guid) => registered.Contains((id, guid)));

        // MI_02 needs the JSON interface and MI_03 the data interface. The results keep the
        // input's order.
        Assert.Equal(new[] { (ids[0], UsbTransport.JsonInterfaceGuid), (ids[3], UsbTransport.DataInterfaceGuid) }, pending);
    }
}

// One collection: the calibration tests trust their printer in the shared store, which writes the
// file these tests read.
[Collection("KnownPrinters")]
public class KnownPrinterStoreTests
{
    /// <summary>
    /// The same file that KnownPrinterStore.Shared writes.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "known-printers.json");

    // A new instance reads the file again, as the next start of the app does.
    private static KnownPrinterStore Reopened() => (KnownPrinterStore)Activator.CreateInstance(typeof(KnownPrinterStore), nonPublic: true)!;

    [Fact]
    public void TrustNamesAndModePersistTrimmedAndCaseInsensitive()
    {
        // Deleting the file makes the store start empty.
        if (File.Exists(StorePath)) File.Delete(StorePath);
        var store = Reopened();
        int changes = 0;
        store.Changed += () => changes++;

        store.Trust(" GMN0001234 ");
        store.Trust("gmn0001234");
        store.SetDisplayName("GMN0001234", " Desk ");
        store.SetDisplayName("gmn0001234", "Desk");
        store.TrustedOnlyMode = false;

        // Three changes: the first Trust, the first SetDisplayName, and the mode switch. The
        // repeats differ only in case or spaces, so they raise no Changed.
        Assert.Equal(3, changes);
        var reopened = Reopened();
        Assert.True(reopened.IsTrusted("gmn0001234"));
        Assert.Equal("Desk", reopened.GetDisplayName(" GMN0001234"));
        Assert.False(reopened.TrustedOnlyMode);
        reopened.Revoke("GMN0001234 ");
        // A blank display name removes the name.
        reopened.SetDisplayName("GMN0001234", "  ");
        // The revoke and the name removal are both saved to the file.
        Assert.False(Reopened().IsTrusted("GMN0001234"));
        Assert.Null(Reopened().GetDisplayName("GMN0001234"));
    }

    [Fact]
    public void LegacyArrayFileIsReadAndRewrittenAsAnObject()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // The older format is a bare JSON array of serials. The blank entry is dropped on reading.
        File.WriteAllText(StorePath, "[\"AB12\", \" \"]");

        var store = Reopened();
        Assert.Equal(new[] { "AB12" }, store.TrustedSerials());
        Assert.True(store.IsTrusted("ab12"));
        // A file in the older format reads with trusted-only mode on.
        Assert.True(store.TrustedOnlyMode);
        // This change saves the file in the object form, with trustedSerials and trustedOnlyMode.
        store.Trust("CD34");

        using var saved = JsonDocument.Parse(File.ReadAllText(StorePath));
        Assert.Equal(new[] { "AB12", "CD34" }, saved.RootElement.GetProperty("trustedSerials").EnumerateArray().Select(e => e.GetString()).Order());
        Assert.True(saved.RootElement.GetProperty("trustedOnlyMode").GetBoolean());
    }
}

[Collection("KnownPrinters")]
public class CalibrationCommandTests
{
    /// <summary>A DeviceManager holding the stand-in as the USB poll leaves a printer that answered
    /// get-prop: an entry under its target id. The serial is trusted, so it is a print target.</summary>
    private static (DeviceManager Manager, AppState State) Connected(PrinterStandIn printer)
    {
        // The inline dispatcher queue runs the manager's callbacks at once, on the test's thread.
        var state = new AppState();
        var manager = new DeviceManager(InlineDispatcherQueue.Instance, state);
        var usb = (System.Collections.IDictionary)typeof(DeviceManager)
            .GetField("_usbDevices", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager)!;
        // Puts the printer into the private _usbDevices map under port-1, with the target id that
        // UsbTargetId builds from the serial and the port.
        usb["port-1"] = new UsbEntry("port-1", DeviceManager.UsbTargetId(printer.Serial, "port-1"), printer);
        // Trusting the serial in the shared store is what makes it a print target.
        KnownPrinterStore.Shared.Trust(printer.Serial!);
        return (manager, state);
    }

    [Fact]
    public async Task ResetSetAndCancelAlignmentReachTheDefaultPrinter()
    {
        var printer = new PrinterStandIn("usb", "GMN0001234");
        var (manager, state) = Connected(printer);
        // The manager is disposed asynchronously when the test ends.
        await using var _ = manager;

        var target = CalibrationCommands.ResolveDefaultTarget(manager, state)!;
        await CalibrationCommands.ResetCalibrationAsync(manager, target);
        await CalibrationCommands.SetCalibrationAsync(manager, target, new CalibrationParams(0.15, 0.9901, -0.2, 1.002));
        await CalibrationCommands.CancelAlignmentAsync(manager, target);

        // The target id is usb: followed by the serial.
        Assert.Equal(("usb:GMN0001234", "StickerPix-1234"), (target.Id, target.Name));
        // Reset and set are each preceded by a get-prop, the idle check; cancel-alignment is sent
        // without one.
        Assert.Equal(new[] { "get-prop", "clean-cut-params", "get-prop", "set-cut-params", "cancel-alignment" }, printer.Methods);
        Assert.Equal("calibration", (string)PrintRun.Request(printer, "clean-cut-params")["params"]!["type"]!);
        // The four calibration values arrive unchanged, along with media-type 2030 and
        // paper-dynamic-offset-enable false.
        Assert.Equal((0.15, 0.9901, -0.2, 1.002, 2030, false),
            ((double)printer.Settings["carrier-offset-delta"]!, (double)printer.Settings["carrier-resolution-ratio"]!,
             (double)printer.Settings["paper-offset-delta"]!, (double)printer.Settings["paper-resolution-ratio"]!,
             (int)printer.Settings["media-type"]!, (bool)printer.Settings["paper-dynamic-offset-enable"]!));
        Assert.Equal(2, (int)PrintRun.Request(printer, "cancel-alignment")["params"]!["alignment-type"]!);
    }

    [Theory]
    [InlineData(40, 3018)]
    [InlineData(30, 1001)]
    public async Task SettingsChangeIsRefusedUnlessThePrinterIsIdle(int state, int subState)
    {
        // Each state and sub-state pair is one the commands treat as not idle.
        var printer = new PrinterStandIn("usb", "GMN0001234") { IdleState = state, IdleSubState = subState };
        var (manager, appState) = Connected(printer);
        await using var _ = manager;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            CalibrationCommands.ResetCalibrationAsync(manager, CalibrationCommands.ResolveDefaultTarget(manager, appState)!));

        Assert.Contains("must be idle", error.Message);
        // The refusal comes after the get-prop check, so no settings command is sent.
        Assert.Equal(new[] { "get-prop" }, printer.Methods);
    }

    [Fact]
    public async Task WizardPrintsTheSheetThenSendsTheMeasuredCorrection()
    {
        var printer = new PrinterStandIn("usb", "GMN0001234");
        var (manager, state) = Connected(printer);
        await using var _ = manager;
        var target = CalibrationCommands.ResolveDefaultTarget(manager, state)!;
        var model = new CalibrationWizardModel(42, 53, manager, InlineDispatcherQueue.Instance, target,
            Array.Empty<CustomMediaTypeItem>(), () => { }) { SkipPressureTests = true };
        // Completes on the first Changed after the step has left Printing, whether the print
        // succeeded or failed.
        var printed = new TaskCompletionSource();
        model.Changed += () => { if (model.Step != CalibrationStep.Printing) printed.TrySetResult(); };

        model.StartPrintAndCut();
        // Waits at most 60 s, so a stuck job fails the test instead of hanging it.
        await printed.Task.WaitAsync(TimeSpan.FromSeconds(60));

        // A successful print leaves the wizard at alignment input, with no error and full
        // progress.
        Assert.Equal((CalibrationStep.AlignmentInput, null, 1.0), (model.Step, model.ErrorMessage, model.JobProgress));
        Assert.Equal(new[] { "get-prop", "clean-cut-params", "get-prop" }, printer.Methods.Take(3)); // reset, then readiness
        // The first upload is the cut stream at kiss pressure 42. The second is the sheet image
        // from Assets.
        Assert.StartsWith("IN VER0.1.0 KP42", Encoding.ASCII.GetString(printer.Uploads[0].Data));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "calibration-sheet.jpg")), printer.Uploads[1].Data);

        // Readings of 5.3 for BX and DX give a carrier ratio other than 1.
        model.MeasuredBX = "5.3";
        model.MeasuredDX = "5.3";
        model.ComputeOffsets();
        await model.ConfirmAndSendAsync();

        Assert.Equal(CalibrationStep.Done, model.Step);
        var sent = model.ComputedResult!.Value;
        Assert.NotEqual(1.0, sent.CarrierResolutionRatio);
        // The sent ratio reaches the printer's settings, and the result is saved as the target's
        // last calibration.
        Assert.Equal(sent.CarrierResolutionRatio, (double)printer.Settings["carrier-resolution-ratio"]!);
        Assert.Equal(sent.PaperOffsetDelta, AppPreferences.GetLastCalibration(target.Id)!.PaperOffsetDelta);
    }
}
