/*
 * Tests that drive JobController.PrintAsync against a PrinterStandIn over its "usb" and "ble"
 * transports. They check which JSON requests reach the printer, which bytes are uploaded and in
 * what order, and what progress the controller reports. PrintRun builds a controller whose
 * callbacks record every progress report and log line. Its static helpers make repeatable payloads
 * and pick out the one request sent for a method. The ending tests cover cancellation (including
 * during a status request, through CancelledMidRequest wrapping the printer), refusals before any
 * upload, an oversized JPEG, a fatal alert and a job the printer itself cancels.
 * AppPreferences.SavePrintDebugFiles is process-wide static state, so the test that sets it resets
 * it in a finally block.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLia.Device;
using BriroLia.Stubs.Printer;

namespace BriroLia.Tests;

/// <summary>Runs JobController against the printer stand-in, as MainWindow.RunPrintJobAsync does,
/// and records what it reports.</summary>
internal sealed class PrintRun
{
    /// <summary>
    /// Every report in arrival order, including ones with no progress value; AssertProgressedToDone
    /// treats the last entry as the final state.
    /// </summary>
    public readonly List<(string Phase, double? Progress, string Message)> Progress = new();
    public readonly List<string> Log = new();
    public readonly JobController Controller;

    /// <summary>
    /// The callbacks handed to the controller are what fill Progress and Log, so nothing is
    /// recorded unless the controller calls them.
    /// </summary>
    public PrintRun(int copies = 1) =>
        Controller = new JobController(InlineDispatcherQueue.Instance, copies,
            (phase, progress, message) => Progress.Add((phase, progress, message)), Log.Add);

    /// <summary>
    /// A repeatable payload: byte i is i * 7 + seed, keeping only the low 8 bits in C#'s default
    /// unchecked context, so seed 1 gives 1, 8, 15, … and i = 37 gives 260, stored as 4.
    /// </summary>
    public static byte[] Bytes(int length, byte seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

    /// <summary>
    /// Single throws if the method was sent zero times or more than once, so every lookup also
    /// asserts that exactly one such request went out.
    /// </summary>
    public static JsonObject Request(PrinterStandIn printer, string method) =>
        printer.Requests.Single(r => (string)r["method"]! == method);

    public void AssertProgressedToDone()
    {
        // Reports with a null progress are phase or message updates only and are left out of the
        // ordering check.
        var values = Progress.Where(p => p.Progress.HasValue).Select(p => p.Progress!.Value).ToList();
        Assert.Equal(values.OrderBy(v => v), values); // the bar only moves forward
        // These are lower bounds, not exact values: upload must reach at least 0.549 and print
        // must pass 0.57 somewhere in the run.
        Assert.Contains(Progress, p => p.Phase == "upload" && p.Progress >= 0.549);
        Assert.Contains(Progress, p => p.Phase == "print" && p.Progress > 0.57);
        Assert.Equal(("done", (double?)1.0), (Progress[^1].Phase, Progress[^1].Progress));
    }
}

public class UsbPrintOnlyJobTests
{
    [Fact]
    public async Task PrintOnlyJobOverUsbIsConfirmedAndReachesDone()
    {
        var printer = new PrinterStandIn("usb");
        var run = new PrintRun();
        var jpg = PrintRun.Bytes(50_000, 1);

        // The static readiness wait runs before the job, as a caller would run it between jobs.
        await JobController.WaitUntilReadyForNextJobAsync(printer, CancellationToken.None);
        // Passing null for the cut file makes this a print-only job.
        string jobId = await run.Controller.PrintAsync(printer, jpg, null!, 6.0);

        Assert.Equal("101", jobId);
        var create = PrintRun.Request(printer, "print-job")["params"]!;
        // A print-only job's create request carries media-size 5012, media-type 2010 and job-type
        // 0, along with the JPEG's byte count.
        Assert.Equal((5012, 2010, 0, jpg.Length), ((int)create["media-size"]!, (int)create["media-type"]!, (int)create["job-type"]!, (int)create["file-size"]!));
        // Over USB a print-only job is confirmed with confirm_job for the id the printer returned;
        // the combo job below sends no confirm.
        Assert.Equal(101, (int)PrintRun.Request(printer, "confirm_job")["params"]!["job-id"]!);
        Assert.Equal(jpg, Assert.Single(printer.Uploads).Data);
        run.AssertProgressedToDone();
    }
}

public class UsbPrintAndCutJobTests
{
    [Fact]
    public async Task PrintAndCutJobOverUsbUploadsPltThenJpgAndReachesDone()
    {
        var printer = new PrinterStandIn("usb");
        var run = new PrintRun();
        var jpg = PrintRun.Bytes(30_000, 1);
        var plt = System.Text.Encoding.ASCII.GetBytes("IN VER0.1.0 KP42 U6312,400 D6312,800 U6476,0 @");
        // Static preference shared by every test in the process, so it is turned off again in
        // finally even if the job throws.
        AppPreferences.SavePrintDebugFiles = true;
        try
        {
            await run.Controller.PrintAsync(printer, jpg, plt, 7.0, default, "<svg/>", 42, 53, "{\"knifePressure\":42}");
        }
        finally
        {
            AppPreferences.SavePrintDebugFiles = false;
        }

        // A combo-job's params is an array of sub-requests, here the print part followed by the
        // cut part.
        var combo = PrintRun.Request(printer, "combo-job")["params"]!.AsArray();
        Assert.Equal(new[] { "print-job", "cut-job" }, combo.Select(part => (string)part!["method"]!));
        Assert.Equal((5013, 2030, 600), ((int)combo[0]!["params"]!["media-size"]!, (int)combo[0]!["params"]!["media-type"]!, (int)combo[0]!["params"]!["job-type"]!));
        Assert.Equal(plt.Length, (int)combo[1]!["params"]!["file-size"]!);
        Assert.DoesNotContain("confirm_job", printer.Methods);
        // Over USB the two files go up as separate uploads, cut file first and then the JPEG.
        Assert.Equal(new[] { plt, jpg }, printer.Uploads.Select(u => u.Data));
        Assert.Contains(run.Progress, p => p.Phase == "cut");
        run.AssertProgressedToDone();

        // The debug archive the preference asks for holds the request's files and settings.
        string saved = Directory.GetDirectories(PrintDebugArchive.Root).Single(d => run.Log.Any(l => l.Contains(d)));
        Assert.Equal(plt, File.ReadAllBytes(Path.Combine(saved, "cut.plt")));
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(saved, "settings.json")));
        // The settings JSON passed to PrintAsync ends up under "effective" in the saved
        // settings.json.
        Assert.Equal(42, settings.RootElement.GetProperty("effective").GetProperty("knifePressure").GetInt32());
    }
}

public class BlePrintAndCutJobTests
{
    [Fact]
    public async Task PrintAndCutJobOverBleSendsOneComboUploadAndReachesDone()
    {
        var printer = new PrinterStandIn("ble");
        var run = new PrintRun();
        var jpg = PrintRun.Bytes(20_000, 1);
        var plt = PrintRun.Bytes(5_000, 2);

        await run.Controller.PrintAsync(printer, jpg, plt, 6.0);

        var request = PrintRun.Request(printer, "combo-job");
        Assert.Equal(1, (int)request["spec-type"]!);
        var parts = request["params"]!.AsArray();
        // Over BLE the parts are named p.jpg and c.plt, and the print part carries channel 528.
        Assert.Equal(("p.jpg", jpg.Length, 528), ((string)parts[0]!["params"]!["document-name"]!, (int)parts[0]!["params"]!["file-size"]!, (int)parts[0]!["params"]!["channel"]!));
        Assert.Equal(("c.plt", plt.Length), ((string)parts[1]!["params"]!["document-name"]!, (int)parts[1]!["params"]!["file-size"]!));
        // BLE sends both files as one upload: the cut bytes followed directly by the JPEG bytes.
        Assert.Equal(plt.Concat(jpg), Assert.Single(printer.Uploads).Data);
        run.AssertProgressedToDone();
    }
}

public class PrintJobEndingTests
{
    [Fact]
    public async Task CancellingAJobSendsCancelJobForItsId()
    {
        var printer = new PrinterStandIn("ble");
        var run = new PrintRun();
        // Cancels as soon as the printer has the job, so the controller already holds a job id to
        // cancel.
        printer.JobReceived += _ => run.Controller.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => run.Controller.PrintAsync(printer, PrintRun.Bytes(10_000, 1), null!, 6.0));

        // A BLE print-only job uses the print_job method with a file_name field, unlike the
        // hyphenated print-job request seen over USB.
        Assert.Equal("p.jpg", (string)PrintRun.Request(printer, "print_job")["params"]!["file_name"]!);
        Assert.Equal("cancel-job", printer.Methods.Last());
        // cancel-job's params is an array whose first element is the job id, 101 here.
        Assert.Equal(101, (int)printer.Requests[^1]["params"]![0]!);
    }

    /// <summary>Forwards to the stand-in; once armed, the next request for the method is cut off
    /// by the user's cancel, as a transport's request is when its token fires mid-flight.</summary>
    private sealed class CancelledMidRequest(PrinterStandIn printer, string method, Action cancel) : IDevice
    {
        /// <summary>
        /// One-shot switch: the JobReceived handler sets it, and SendCommandAsync clears it before
        /// cancelling, so only one request is cut off.
        /// </summary>
        public bool Armed;
        public string DisplayName => printer.DisplayName;
        public string TransportType => printer.TransportType;
        public string? Serial => printer.Serial;
        public bool UsesCompactBluetoothJobs => printer.UsesCompactBluetoothJobs;

        public Task<string> SendCommandAsync(string name, object? parameters, CancellationToken ct = default,
            IReadOnlyDictionary<string, object>? extra = null)
        {
            // Anything sent while unarmed, or for any other method, reaches the printer unchanged.
            if (!Armed || name != method) return printer.SendCommandAsync(name, parameters, ct, extra);
            Armed = false;
            cancel();
            // TaskCanceledException derives from OperationCanceledException, which is what the
            // test then expects PrintAsync to throw.
            return Task.FromException<string>(new TaskCanceledException());
        }

        public Task UploadDataAsync(byte[] data, uint jobId, Action<double>? progress = null, CancellationToken ct = default) =>
            printer.UploadDataAsync(data, jobId, progress, ct);

        public ValueTask DisposeAsync() => printer.DisposeAsync();
    }

    [Theory]
    [InlineData("get-prop")]
    [InlineData("get-job-info")]
    public async Task CancellingDuringAStatusRequestStillCancelsThePrinterJob(string method)
    {
        var printer = new PrinterStandIn("usb");
        var run = new PrintRun();
        var device = new CancelledMidRequest(printer, method, run.Controller.Cancel);
        // Arms only after the job exists, so the first status request after job creation is the
        // one that fails.
        printer.JobReceived += _ => device.Armed = true;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => run.Controller.PrintAsync(device, PrintRun.Bytes(10_000, 1), null!, 6.0));

        // The cancel-job still goes through, because the wrapper forwards every later request to
        // the real printer.
        Assert.Equal("cancel-job", printer.Methods.Last());
    }

    [Theory]
    [InlineData(40, "0", "busy")]
    [InlineData(60, "8105", "Ribbon jam")]
    public async Task BusyOrFailedPrinterIsRefusedBeforeAnyUpload(int state, string alerts, string reason)
    {
        // State 40 with alerts "0" must be refused as busy; state 60 with alert 8105 must be
        // refused with the alert text "Ribbon jam".
        var printer = new PrinterStandIn("usb") { IdleState = state, Alerts = alerts };

        var error = await Assert.ThrowsAsync<JobException>(
            () => new PrintRun().Controller.PrintAsync(printer, PrintRun.Bytes(1000, 1), PrintRun.Bytes(100, 2), 6.0));

        Assert.Contains(reason, error.Message);
        // Only the state query was sent, so the refusal comes before any job is created.
        Assert.Equal(new[] { "get-prop" }, printer.Methods);
        Assert.Empty(printer.Uploads);
    }

    [Fact]
    public async Task JpegOverOneMebibyteIsRefusedBeforeAnyCommand()
    {
        var printer = new PrinterStandIn("usb");

        await Assert.ThrowsAsync<JobException>(
            () => new PrintRun().Controller.PrintAsync(printer, new byte[1_048_577], null!, 6.0));

        Assert.Empty(printer.Requests);
    }

    [Fact]
    public async Task FatalAlertDuringTheJobFailsIt()
    {
        // The job ends in error with alert 8401, which must reach both the exception message and
        // the log as a "blade holder" printer alert.
        var printer = new PrinterStandIn("usb") { JobEnding = PrinterStandIn.Ending.Error, ErrorAlert = 8401 };
        var run = new PrintRun();

        var error = await Assert.ThrowsAsync<JobException>(
            () => run.Controller.PrintAsync(printer, PrintRun.Bytes(1000, 1), PrintRun.Bytes(100, 2), 6.0));

        Assert.Contains("blade holder", error.Message);
        Assert.Contains(run.Log, l => l.Contains("Printer alert") && l.Contains("blade holder"));
    }

    [Fact]
    public async Task JobThePrinterCancelsEndsAsCancelled()
    {
        var printer = new PrinterStandIn("usb") { JobEnding = PrinterStandIn.Ending.CancelledByPrinter };

        // ThrowsAsync needs this exact type, so a plain OperationCanceledException from the user
        // cancel path would not pass.
        await Assert.ThrowsAsync<JobCancelledException>(
            () => new PrintRun().Controller.PrintAsync(printer, PrintRun.Bytes(1000, 1), null!, 6.0));
    }
}
