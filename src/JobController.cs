/*
 * Runs one print or print-and-cut job on a printer through an IDevice and reports its progress.
 * PrintAsync may first archive debug files, then RunJobAsync checks printer state, builds and
 * sends the create request, uploads the cut path and image, and hands off to PollUntilDoneAsync.
 * That loop alternates printer-state and job-info queries until the job completes, fails or is
 * cancelled. Progress, log lines and per-sheet completion go to the caller's callbacks through the
 * DispatcherQueue. The linked token source and the active job id are per-job instance state shared
 * by PrintAsync, Cancel and the printer-side cancel request, while static helpers parse replies
 * and map alert codes to messages.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using BriroLia.Device;

namespace BriroLia;

/// <summary>
/// Instance fields hold the state of the one job PrintAsync is running; the static members work
/// only on their arguments and the code tables, and the internal ones are reachable from other
/// classes in the assembly.
/// </summary>
internal sealed class JobController
{
    /// <summary>
    /// Every callback is posted through this queue rather than invoked directly; the calls use ?.
    /// so a null queue drops progress, logs and sheet events without error.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Clamped in the constructor to 1..99, so 0 becomes 1 and 150 becomes 99; the same value goes
    /// into the create request and is the fallback copy count while polling.
    /// </summary>
    private readonly int _copies;
    /// <summary>
    /// Receives phase name, progress fraction and message; the fraction is null only for the
    /// "action" phase raised when the printer pauses on a recoverable alert.
    /// </summary>
    private readonly Action<string, double?, string> _onProgress;
    private readonly Action<string> _onLog;
    /// <summary>
    /// Receives (completed sheet, total sheets) and is only raised for jobs with more than one
    /// sheet.
    /// </summary>
    private readonly Action<int, int> _onSheetComplete;
    /// <summary>
    /// Exists only while PrintAsync runs; it is created at the start and disposed and cleared in
    /// its finally block, so Cancel outside a job does nothing.
    /// </summary>
    private CancellationTokenSource? _jobCts;
    /// <summary>
    /// Zero means no printer-side job exists yet; it is set once the create response yields an id
    /// and read by TryCancelPrinterJobAsync to decide whether a cancel-job request is worth
    /// sending.
    /// </summary>
    private uint _activeJobId;

    /// <summary>
    /// Short forwarder to L10n.Text that keeps the many localized message lookups in this class
    /// compact.
    /// </summary>
    private static string T(string key, string fallback, params (string, object)[] replacements)
    {
        return L10n.Text(key, fallback, replacements);
    }

    public JobController(
        DispatcherQueue dispatcher,
        int copies,
        Action<string, double?, string> onProgress,
        Action<string> onLog,
        Action<int, int>? onSheetComplete = null)
    {
        _dispatcher = dispatcher;
        // Bounds the copy count before it reaches the request builder; see the field for the
        // worked range.
        _copies = Math.Clamp(copies, 1, 99);
        _onProgress = onProgress;
        _onLog = onLog;
        _onSheetComplete = onSheetComplete;
    }

    /// <summary>
    /// Returns the printer's job id as a string when the job is confirmed complete. An empty or
    /// null pltBytes makes it a print-only job. The debug arguments are used only for the debug
    /// archive and never reach the printer.
    /// </summary>
    public async Task<string> PrintAsync(
        IDevice device,
        byte[] jpgBytes,
        byte[] pltBytes,
        double sheetHeightInches,
        CancellationToken externalCt = default,
        string? debugCutSvg = null,
        int debugKissPressure = 0,
        int debugPerfPressure = 0,
        string? debugSettingsJson = null)
    {
        // Linking means both Cancel() and the caller's token stop the same job; ct is what every
        // downstream await observes.
        _jobCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var ct = _jobCts.Token;
        // Cleared before the job is created so a cancellation during preflight or creation sends
        // no cancel-job for an id left over from an earlier job.
        _activeJobId = 0;

        try
        {
            // Debug archiving is best effort: a failure is logged and the print continues.
            if (AppPreferences.SavePrintDebugFiles)
            {
                try
                {
                    var savedDirectory = PrintDebugArchive.Save(
                        jpgBytes,
                        pltBytes,
                        sheetHeightInches,
                        _copies,
                        debugCutSvg,
                        debugKissPressure,
                        debugPerfPressure,
                        effectiveSettingsJson: debugSettingsJson);
                    EmitLog(T("Print.debugSaved", "Print debug files saved to {path}.", ("path", savedDirectory)));
                }
                catch (Exception debugEx)
                {
                    EmitLog(T("Print.debugSaveFailed", "Could not save print debug files: {error}", ("error", debugEx.Message)));
                }
            }

            // All printer traffic happens inside RunJobAsync, so any cancellation from preflight
            // through polling reaches the catch below.
            return await RunJobAsync(device, jpgBytes, pltBytes, sheetHeightInches, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter only matches cancellations of this job's token; other
            // OperationCanceledExceptions propagate without a cancel-job. After the best-effort
            // request the original exception is rethrown unchanged.
            await TryCancelPrinterJobAsync(device);
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation, so a later Cancel call finds no token and
            // a later cancel path sees no job id.
            _activeJobId = 0;
            _jobCts.Dispose();
            _jobCts = null;
        }
    }

    /// <summary>
    /// Only signals the token; the cancel-job request to the printer is sent from PrintAsync's
    /// catch once an awaited call observes the cancellation.
    /// </summary>
    public void Cancel() => _jobCts?.Cancel();

    /// <summary>
    /// Best-effort printer-side cancel: it returns quietly when no job was created, and logs rather
    /// than throws on failure so the caller's rethrow of the original cancellation is not replaced.
    /// </summary>
    private async Task TryCancelPrinterJobAsync(IDevice device)
    {
        var jobId = _activeJobId;
        if (jobId == 0)
        {
            return;
        }

        // The compact Bluetooth transport takes a positional array holding the id, other
        // transports a named "job-id" map; confirm_job below uses the same two shapes.
        object parameters = device.UsesCompactBluetoothJobs ? new[] { jobId } : new Dictionary<string, object>
        {
            ["job-id"] = jobId
        };

        // The job token is already cancelled at this point and would abort the request at once, so
        // the request gets its own 10-second limit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await device.SendCommandAsync("cancel-job", parameters, timeout.Token);
            EmitLog(T("Job.cancelSent", "Sent cancellation request for job ID {id}.", ("id", jobId)));
        }
        catch (Exception ex)
        {
            EmitLog(T("Job.cancelFailed", "Cancellation request failed for job ID {id}: {error}", ("id", jobId), ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Polls every 2 seconds until the printer reports state 20 or 30 on two consecutive polls.
    /// While in state 60 it logs a waiting reason, but only when the text changes. Three
    /// consecutive failed polls throw PrinterConnectionLostException, and cancellation throws
    /// OperationCanceledException.
    /// </summary>
    public static async Task WaitUntilReadyForNextJobAsync(
        IDevice device,
        CancellationToken ct,
        Action<string>? onLog = null)
    {
        // Worked sequence: states 20, 40, 20, 30 give counts 1, 0, 1, 2, so the method returns on
        // the fourth poll.
        var consecutiveIdlePolls = 0;
        var consecutiveErrors = 0;
        string? lastWaitingMessage = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var propResponse = await device.SendCommandAsync(
                    "get-prop",
                    new[] { "printer-state", "printer-sub-state", "printer-state-alerts" },
                    ct);

                // The counter tracks failed sends and resets as soon as the device answers, before
                // the reply is parsed.
                consecutiveErrors = 0;
                using var doc = JsonDocument.Parse(propResponse);
                var result = GetResultArray(doc.RootElement);
                var pState = GetProp(result, 0);
                // A missing sub-state reads as "0" and missing alerts as empty, so the lookups
                // below get valid input.
                var pSubState = GetProp(result, 1) ?? "0";
                var alerts = GetProp(result, 2) ?? "";

                // Both 20 and 30 count as ready, and one such reading alone is not enough; any
                // other state resets the streak.
                if (pState == "20" || pState == "30")
                {
                    if (++consecutiveIdlePolls >= 2)
                    {
                        return;
                    }
                }
                else
                {
                    consecutiveIdlePolls = 0;

                    // Only state 60 produces a log line; other non-ready states are waited out
                    // silently.
                    if (pState == "60")
                    {
                        // The reason prefers known alert texts, then a known sub-state text, and
                        // falls back to the raw state, sub-state and alert values.
                        var waitReason = DescribeAlerts(ExtractAlertCodes(alerts))
                            ?? DescribeSubState(ParseInt(pSubState))
                            ?? $"state={pState} sub={pSubState} alerts={alerts}";
                        var waitingMessage = T("Job.waitingForPrinterReady", "Waiting for printer to become ready: {error}", ("error", waitReason));
                        // Without this check the same message would be logged on every 2-second
                        // poll.
                        if (waitingMessage != lastWaitingMessage)
                        {
                            onLog?.Invoke(waitingMessage);
                            lastWaitingMessage = waitingMessage;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only this method's own cancellation escapes; an OperationCanceledException
                // raised by the device for other reasons falls through to the general handler and
                // counts as an error.
                throw;
            }
            catch (Exception ex)
            {
                // An error breaks the idle streak, so readiness again needs two good polls in a
                // row.
                consecutiveIdlePolls = 0;
                var waitingMessage = T("Job.waitingForPrinterReady", "Waiting for printer to become ready: {error}", ("error", ex.Message));
                if (waitingMessage != lastWaitingMessage)
                {
                    onLog?.Invoke(waitingMessage);
                    lastWaitingMessage = waitingMessage;
                }
                // The third consecutive failure ends the wait, with the last exception kept as the
                // inner exception.
                if (++consecutiveErrors >= 3)
                {
                    throw new PrinterConnectionLostException(ex);
                }
            }

            // The delay observes ct, so cancellation during the wait throws from here.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }

        // Reached only when the loop condition sees cancellation, so the method never returns
        // normally without two ready polls.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Validates the image, runs preflight, creates the job, uploads data, confirms print-only jobs
    /// and then polls. Progress moves through fixed bands: 0.05 to 0.25 for the cut path, 0.25 to
    /// 0.55 for the image, 0.57 at print start, and PollUntilDoneAsync takes it from there.
    /// </summary>
    private async Task<string> RunJobAsync(IDevice device, byte[] jpgBytes, byte[] pltBytes, double sheetHeightInches, CancellationToken ct)
    {
        // This flag selects media type, job type, request shape, upload path and whether
        // confirm_job is sent.
        var printOnly = pltBytes == null || pltBytes.Length == 0;

        // The 1 MiB (1,048,576 byte) limit is checked before any printer traffic, so an oversized
        // image fails without creating a job.
        if (jpgBytes.Length > 1_048_576)
            throw new JobException(T("Job.jpgTooLarge", "Rendered JPG exceeds 1 MiB - reduce sticker count or sheet size."));

        // Below, sheet height is converted to millimetres and compared with 165: 6.0 in is 152.4
        // mm and picks 5012, while 7.0 in is 177.8 mm and picks 5013.
        Emit("prepare", 0, T("Job.preparing", "Preparing job..."));

        // Preflight: check printer state before creating a job
        await PreflightAsync(device, ct);

        // Determine paper size code: 4x6 = 5012, 5x7 = 5013
        // Media type: print-only = 2010, print and cut = 2030
        var mediaSize = sheetHeightInches * 25.4 <= 165 ? 5012 : 5013;
        var mediaType = printOnly ? 2010 : 2030;
        var jobType = printOnly ? 0 : 600; // StandardWithoutSetContinuousCutting (0) for print-only; Standard (600) for cut path

        // The clamped copy count is read once so the create request and the polling loop agree on
        // it.
        var copies = _copies;

        // Only the compact Bluetooth combo request comes back with non-null options;
        // pltBytes?.Length ?? 0 sends size 0 for print-only jobs.
        var (createMethod, createParams, createOpts) = BuildJobRequest(device, printOnly, jpgBytes.Length, pltBytes?.Length ?? 0, mediaSize, mediaType, jobType, copies);

        EmitLog(T("Job.creatingMethod", "Creating {method}...", ("method", createMethod)));
        // The raw JSON reply is kept as a string because the rejection check and the id extraction
        // parse it separately.
        var createResponse = await device.SendCommandAsync(createMethod, createParams, ct, createOpts);

        // Check for rejection in the create response
        if (TryGetRejection(createResponse, out var rejection))
            throw new JobException(rejection!);

        // The rejection check runs first; it treats any reply carrying a job id as success, so it
        // cannot be confused by a valid create response.
        if (!TryExtractJobId(createResponse, out var jobId))
            throw new JobException(T("Job.noJobId", "No job_id in {method} response", ("method", createMethod)));

        // From here on, a cancellation also sends cancel-job for this id.
        _activeJobId = jobId;
        EmitLog(T("Job.created", "Job created (id: {id})", ("id", jobId)));
        Emit("upload", 0.05, T("Job.uploading", "Uploading..."));

        // Upload files (concatenated when the transport supports a single job PLT + JPG)
        if (device.UsesCompactBluetoothJobs && !printOnly && pltBytes.Length > 0)
        {
            // The compact Bluetooth path sends one buffer with the PLT bytes first and the JPG
            // bytes right after, uploaded under the single job id.
            var concat = new byte[pltBytes.Length + jpgBytes.Length];
            Buffer.BlockCopy(pltBytes, 0, concat, 0, pltBytes.Length);
            Buffer.BlockCopy(jpgBytes, 0, concat, pltBytes.Length, jpgBytes.Length);
            // Share of the combined buffer taken by the cut path. With a 20,000-byte PLT and a
            // 180,000-byte JPG it is 0.1: overall 0.05 maps to 0.05 + 0.5 × 0.20 = 0.15, and
            // overall 0.55 maps to 0.25 + ((0.55 − 0.1) / 0.9) × 0.30 = 0.40.
            var pltFraction = (double)pltBytes.Length / concat.Length;

            EmitLog(T("Job.uploadingPlt", "Uploading PLT: {bytes} bytes{suffix}", ("bytes", pltBytes.Length), ("suffix", WriteSizeSuffix(device))));
            EmitLog(T("Job.uploadingJpg", "Uploading JPG: {bytes} bytes{suffix}", ("bytes", jpgBytes.Length), ("suffix", WriteSizeSuffix(device))));
            var uploadSw = Stopwatch.StartNew();
            await device.UploadDataAsync(
                concat,
                jobId,
                frac =>
                {
                    // Callback fractions up to the PLT share fill the cut-path band; the rest is
                    // rescaled to 0..1 and fills the image band, so the bar reads the same as with
                    // two separate uploads.
                    if (frac <= pltFraction)
                    {
                        var localFrac = pltFraction > 0 ? frac / pltFraction : 1;
                        Emit("upload", 0.05 + localFrac * 0.20, T("Job.uploadingCutPath", "Uploading cut path..."));
                    }
                    else
                    {
                        var localFrac = (frac - pltFraction) / (1 - pltFraction);
                        Emit("upload", 0.25 + localFrac * 0.30, T("Job.uploadingPrintImage", "Uploading print image..."));
                    }
                },
                ct);
            // ThroughputLine stops the stopwatch itself and reports the combined size.
            EmitLog(ThroughputLine("PLT + JPG", concat.Length, uploadSw));
        }
        else
        {
            // On other transports, or with no cut path, the files go as separate uploads to the
            // same job id: the cut path first, then the image.
            if (!printOnly && pltBytes.Length > 0)
            {
                EmitLog(T("Job.uploadingPlt", "Uploading PLT: {bytes} bytes{suffix}", ("bytes", pltBytes.Length), ("suffix", WriteSizeSuffix(device))));
                var uploadSw = Stopwatch.StartNew();
                await device.UploadDataAsync(
                    pltBytes,
                    jobId,
                    frac => Emit("upload", 0.05 + frac * 0.20, T("Job.uploadingCutPath", "Uploading cut path...")),
                    ct);
                EmitLog(ThroughputLine("PLT", pltBytes.Length, uploadSw));
            }

            EmitLog(T("Job.uploadingJpg", "Uploading JPG: {bytes} bytes{suffix}", ("bytes", jpgBytes.Length), ("suffix", WriteSizeSuffix(device))));
            var uploadJpgSw = Stopwatch.StartNew();
            await device.UploadDataAsync(
                jpgBytes,
                jobId,
                frac => Emit("upload", 0.25 + frac * 0.30, T("Job.uploadingPrintImage", "Uploading print image...")),
                ct);
            EmitLog(ThroughputLine("JPG", jpgBytes.Length, uploadJpgSw));
        }
        // 0.57 is the baseline that PhaseFromSubState and CopyProgress.Apply build on for the
        // print and cut phases.
        Emit("print", 0.57, T("Print.printingProgress", "Printing..."));

        // Confirm print-only jobs
        if (printOnly)
        {
            // Only print-only jobs are confirmed here; combo jobs go straight to polling after the
            // uploads.
            object confirmParams = device.UsesCompactBluetoothJobs
                ? new[] { jobId }
                : new Dictionary<string, object> { ["job-id"] = jobId };
            await device.SendCommandAsync("confirm_job", confirmParams, ct);
        }

        // Poll until done
        return await PollUntilDoneAsync(device, jobId, copies, printOnly, ct);
    }

    /// <summary>
    /// Reads printer state once before a job is created. State 40 (busy) and state 60 throw
    /// JobException with a user-facing message, and every other state lets the job proceed.
    /// </summary>
    private async Task PreflightAsync(IDevice device, CancellationToken ct)
    {
        var response = await device.SendCommandAsync("get-prop",
            new[] { "printer-state", "printer-sub-state", "printer-state-alerts" }, ct);
        using var doc = JsonDocument.Parse(response);
        var result = GetResultArray(doc.RootElement);
        var pState = GetProp(result, 0); // printer-state
        var pSubState = ParseInt(GetProp(result, 1)); // printer-sub-state
        var alerts = GetProp(result, 2) ?? "";

        if (pState == "40")
            throw new JobException(T("Job.printerBusy", "Printer is busy. Wait for the current job to finish before starting a new one."));

        if (pState == "60") // Error / Needs Handling
        {
            var alertCodes = ExtractAlertCodes(alerts);
            // Recoverable needs at least one code with every code in RecoverableCodes. State 60
            // with an empty alert list therefore takes the hard-error branch.
            var recoverable = alertCodes.Count > 0 && IsAllRecoverable(alertCodes);
            if (recoverable)
            {
                // Even a recoverable pause stops the job before it is created; the message prefers
                // the alert texts and otherwise reports a paused printer with the raw values.
                throw new JobException(
                    DescribeAlerts(alertCodes)
                    ?? L10n.Text("Job.printerPaused", "Printer is paused (state=60 sub={subState} alerts={alerts}).", ("subState", pSubState), ("alerts", alerts)));
            }

            // Hard-error text is chosen in order: known alert texts, a known sub-state text, then
            // a generic message asking for a power cycle.
            throw new JobException(
                DescribeAlerts(alertCodes)
                ?? DescribeSubState(pSubState)
                ?? L10n.Text("Job.printerErrorState", "Printer is in an error state (state=60 sub={subState} alerts={alerts}). Power off and on, then retry.", ("subState", pSubState), ("alerts", alerts)));
        }
    }

    /// <summary>
    /// Polls once a second until the job finishes, fails or is cancelled. Each pass reads printer
    /// state and alerts first, failing on fatal alerts and pausing on recoverable ones. It then
    /// updates print or cut progress, reads job-info for copy and cut counts, checks for
    /// cancellation, rejection and completion, and succeeds only after job-state 9 is followed by
    /// three idle polls.
    /// </summary>
    private async Task<string> PollUntilDoneAsync(IDevice device, uint jobId, int requestedCopies, bool printOnly, CancellationToken ct)
    {
        // seenBusy and idlePolls detect a printer that was working and then went idle; idlePolls
        // only counts after busy has been seen and resets whenever the printer is busy again.
        bool seenBusy = false;
        int idlePolls = 0;
        // True while recoverable alerts are active; it relaxes the get-prop miss limit and
        // triggers the cleared-alert reset once the alerts go away.
        bool inAlertState = false;

        // Set once cutting is detected from a cut sub-state or job-info cut counts, and reset when
        // the next sheet starts printing.
        bool cutStarted = false;
        // completionReported latches on the first job-state 9; completionIdlePolls then counts
        // idle printer-state polls toward the three required to finish.
        bool completionReported = false;
        int completionIdlePolls = 0;
        // Persist the last-known active cut phase/progress so polls that
        // return a transient lower-priority sub-state (e.g. 3026 eject,
        // 3030 generic "cutting") while the device is still actively
        // cutting don't run the bar backwards (87% -> 80% -> ...).
        int lastCutProgress = 0;
        // lastCutContours and lastCopyProgress are the last values seen, used when the
        // printer-state branch computes a phase before job-info has been read on this pass.
        int lastCutContours = 0;
        // Starts at sheet 1 of the requested copies, so a first sheet is reported as "Copy 1/N"
        // even before job-info arrives.
        CopyProgress lastCopyProgress = CopyProgress.FromCopies(requestedCopies);
        // Separate miss counters for the two queries; each resets on its own successful reply.
        int missedPropPolls = 0;
        int missedJobPolls = 0;
        // Monotonic high-water mark across the whole polling run. Even when
        // the printer's own state jumps backward (multi-phase print/cut
        // chain, sub-state oscillation, late reconnect), the bar and the "N%"
        // label only ever advance. Progress regressions are a UI artifact,
        // not necessarily a physical one - the actual prints keep going.
        double progressHwm = 0;
        // Each alert code is logged once per alert episode; the set is cleared when the alerts
        // clear, so a returning code is announced again.
        var announcedCodes = new HashSet<int>();
        bool cutAnnounced = false;
        // Highest sheet number already reported, so page changes and the final job-state 9 never
        // report a sheet twice.
        int lastSheetCompletionEmitted = 0;

        EmitLog(L10n.Text("Job.polling", "Polling job status for job-id={id}", ("id", jobId)));

        while (!ct.IsCancellationRequested)
        {
            // The wait comes first, so the first query is sent one second after the uploads or
            // confirm_job.
            await Task.Delay(1000, ct);

            string propResponse;
            try
            {
                propResponse = await device.SendCommandAsync("get-prop",
                    new[] { "printer-state", "printer-sub-state", "printer-state-alerts" }, ct);
                missedPropPolls = 0;
            }
            catch (Exception ex) when (IsTimeout(ex) && !ct.IsCancellationRequested)
            {
                // Firmware occasionally stops answering get-prop briefly while
                // still printing. Treat 1-2 misses as transient and keep polling,
                // allow more misses while the printer is in alert state, and
                // fail once it stays unreachable.
                if (++missedPropPolls < 3 || (inAlertState && missedPropPolls < 10))
                {
                    // A miss skips the whole pass, including job-info. Normally misses 1 and 2
                    // continue and the third throws; during an alert, misses 1 to 9 continue and
                    // the tenth throws.
                    continue;
                }
                throw new JobException(T("Job.printerStoppedDuringPoll", "Printer stopped responding during poll."));
            }

            using var propDoc = JsonDocument.Parse(propResponse);
            var propResult = GetResultArray(propDoc.RootElement);
            var pState = GetProp(propResult, 0);
            var pSubState = ParseInt(GetProp(propResult, 1));
            var alerts = GetProp(propResult, 2) ?? "";
            var alertCodes = ExtractAlertCodes(alerts);
            // Classification: no codes is neither recoverable nor fatal; all codes recoverable
            // means wait; any code outside RecoverableCodes makes the whole set fatal.
            bool recoverable = alertCodes.Count > 0 && IsAllRecoverable(alertCodes);
            bool fatal = alertCodes.Count > 0 && !recoverable;

            // Announce every alert code we haven't seen yet (even ones that are
            // accompanying or recovering some other alert); decode known codes.
            foreach (var code in alertCodes)
            {
                // HashSet.Add returns false for a code already announced in this episode, which
                // skips it.
                if (announcedCodes.Add(code))
                {
                    // Codes in RecoverableCodes get the action-required prefix and all others the
                    // alert prefix; codes missing from ErrorCodeMap are still logged with their
                    // number.
                    var prefix = RecoverableCodes.Contains(code)
                        ? T("Job.actionRequiredPrefix", "ACTION REQUIRED")
                        : T("Job.printerAlertPrefix", "Printer alert");
                    var msg = ErrorCodeMap.TryGetValue(code, out var codeInfo)
                        ? T(codeInfo.Key, codeInfo.Fallback)
                        : L10n.Text("Job.unknownAlertCode", "Unknown alert code {code}.", ("code", code));
                    EmitLog(prefix + ": " + msg);
                }
            }

            // A fatal alert ends the job whatever the printer-state says, before progress or
            // job-info are considered.
            if (fatal)
            {
                var detail = DescribeAlerts(alertCodes)
                    ?? L10n.Text("Job.printerEnteredErrorState", "Printer entered error state (sub={subState} alerts={alerts}).", ("subState", pSubState), ("alerts", alerts));
                EmitLog(L10n.Text("Job.errorLog", "ERROR: {message}", ("message", detail)));
                throw new JobException(detail);
            }

            // On entering the alert state, an "action" progress with no fraction is emitted once;
            // every paused pass then skips job-info, so progress and completion are frozen until
            // the alerts clear.
            if (recoverable)
            {
                if (!inAlertState)
                {
                    inAlertState = true;
                    var msg = DescribeAlerts(alertCodes)
                        ?? L10n.Text("Job.actionRequired", "Printer paused - action required (sub={subState}).", ("subState", pSubState));
                    Emit("action", null, msg);
                    EmitLog(L10n.Text("Job.actionLog", "ACTION REQUIRED: {message}", ("message", msg)));
                }
                // Keep polling - the printer will resume once the issue is cleared
                continue;
            }

            // Reached for state 60 with no alert codes, since any codes were handled above as
            // fatal or recoverable; the message falls back to the sub-state map.
            if (pState == "60") // Error / Needs Handling (not recoverable, checked above)
            {
                var errorMsg = DescribeAlerts(alertCodes)
                    ?? DescribeSubState(pSubState)
                    ?? L10n.Text("Job.printerEnteredErrorState", "Printer entered error state (sub={subState} alerts={alerts}).", ("subState", pSubState), ("alerts", alerts));
                EmitLog(L10n.Text("Job.errorLog", "ERROR: {message}", ("message", errorMsg)));
                throw new JobException(errorMsg);
            }

            // First normal pass after a pause: leave alert mode and forget announced codes.
            if (inAlertState)
            {
                inAlertState = false;
                announcedCodes.Clear();
                EmitLog(T("Job.alertCleared", "Printer alert cleared; resuming status polling."));
            }

            // Busy resets both idle counters, so completion and unconfirmed-completion checks need
            // three idle polls in an unbroken run.
            if (pState == "40") // Busy / Printing
            {
                seenBusy = true;
                idlePolls = 0;
                completionIdlePolls = 0;

                // The reset must come before the cut check below, or the next sheet's print
                // progress would stay hidden behind stale cut state.
                if (IsPrintSubState(pSubState) && cutStarted)
                {
                    // A print phase following a cut means the printer is
                    // printing the next sheet, so the cut-phase sticky state
                    // must reset BEFORE refreshing the visible phase.
                    cutStarted = false;
                    lastCutProgress = 0;
                    lastCutContours = 0;
                    cutAnnounced = false;
                }

                if (IsCutSubState(pSubState))
                {
                    cutStarted = true;
                    if (!cutAnnounced)
                    {
                        cutAnnounced = true;
                        EmitLog(L10n.Text("Job.cutTrackingFromSubState", "Cut tracking started from printer-sub-state={subState}", ("subState", pSubState)));
                    }
                }

                // Before cutting, every busy sub-state drives progress here. Once cutting has
                // started, only 3028, 3029 and 3031 do; other cut progress comes from the job-info
                // branch, which has live contour counts.
                if (!cutStarted || pSubState == 3028 || pSubState == 3029 || pSubState == 3031)
                {
                    var (phase, phaseMsg, phaseProgress) = PhaseFromSubState(
                        pSubState, lastCutProgress, lastCutContours, cutStarted, lastCopyProgress);
                    // EmitClamped raises the high-water mark, so a lower phase value never moves
                    // the bar back.
                    EmitClamped(ref progressHwm, phase, phaseProgress, phaseMsg);
                }
            }
            else if (pState == "20") // Idle
            {
                // Idle polls only count toward the unconfirmed-completion checks after the printer
                // has been busy for this job.
                if (seenBusy)
                    idlePolls++;

                if (completionReported)
                    completionIdlePolls++;
            }

            string jobInfoResponse;
            try
            {
                // Unlike create, confirm and cancel, this request always sends the named "job-id"
                // form, whatever the transport.
                jobInfoResponse = await device.SendCommandAsync("get-job-info",
                    new Dictionary<string, object> { ["job-id"] = jobId }, ct);
                missedJobPolls = 0;
            }
            catch (Exception ex) when (IsTimeout(ex) && !ct.IsCancellationRequested)
            {
                // The miss is counted before the printer-state checks below.
                missedJobPolls++;
                // A printer that is still busy keeps the job alive however many job-info queries
                // are missed.
                if (pState == "40") // Busy/Printing
                {
                    seenBusy = true;
                    idlePolls = 0;
                    continue;
                }
                // Printer idle for three polls after being busy, with job-info unavailable:
                // completion cannot be confirmed.
                if (pState == "20" && seenBusy && idlePolls >= 3)
                {
                    throw new JobException(UnconfirmedCompletion(jobId));
                }
                // Otherwise two misses are tolerated and the third throws.
                if (missedJobPolls < 3)
                {
                    continue;
                }
                throw new JobException(T("Job.printerStoppedDuringJobPoll", "Printer stopped responding during job poll."));
            }

            using var jobDoc = JsonDocument.Parse(jobInfoResponse);
            // Returns null when the reply has no usable object under "result".
            var info = ExtractJobInfo(jobDoc.RootElement);

            // Without job-info only printer-state can end the job, through the
            // unconfirmed-completion check.
            if (info == null)
            {
                // No job-info returned; rely on printer-state only
                if (pState == "20" && seenBusy && idlePolls >= 3)
                {
                    throw new JobException(UnconfirmedCompletion(jobId));
                }
                continue;
            }

            var jobState = JsonDictionaryExtensions.TryGetInt(info, "job-state");
            var jobSubState = JsonDictionaryExtensions.TryGetInt(info, "job-sub-state");
            var cuttingProgress = JsonDictionaryExtensions.TryGetInt(info, "cutting-progress");
            var cutContours = JsonDictionaryExtensions.TryGetInt(info, "cut-contours");
            // transfer-status is read as nullable so a missing field never equals 3 below.
            var transferStatus = JsonDictionaryExtensions.TryGetNullableInt(info, "transfer-status");
            // Built from this reply's page fields, with the requested copy count as the last
            // fallback.
            var copyProgress = CopyProgress.FromInfo(info, requestedCopies);

            // A page advance means the previous sheet is done. Cut tracking resets for the new
            // sheet, and for multi-sheet jobs the finished sheet is reported: moving from page 1
            // to page 2 of 3 reports (1, 3).
            if (copyProgress.CurrentPage > lastCopyProgress.CurrentPage)
            {
                cutStarted = false;
                lastCutProgress = 0;
                lastCutContours = 0;
                cutAnnounced = false;
                var completedSheet = copyProgress.CurrentPage - 1;
                if (copyProgress.TotalPages > 1 && completedSheet > lastSheetCompletionEmitted)
                {
                    lastSheetCompletionEmitted = completedSheet;
                    EmitSheetComplete(completedSheet, copyProgress.TotalPages);
                }
            }
            // Stored so the printer-state branch on the next pass shows the right copy prefix.
            lastCopyProgress = copyProgress;

            // The job counts as cutting if either the live printer sub-state or job-info's
            // sub-state is in 3028..3031.
            bool jobInCutPhase = IsCutSubState(pSubState) || IsCutSubState(jobSubState);

            // Single-copy jobs take the cut counters whenever they are non-zero; multi-copy jobs
            // take them only during a cut sub-state.
            if (cutContours > 0 && (requestedCopies == 1 || jobInCutPhase))
            {
                lastCutProgress = cuttingProgress;
                lastCutContours = cutContours;
                cutStarted = true;
                if (!cutAnnounced)
                {
                    cutAnnounced = true;
                    EmitLog(L10n.Text("Job.cutTrackingFromJobInfo", "Cut tracking started from job-info cut={progress}/{contours}", ("progress", cuttingProgress), ("contours", cutContours)));
                }
            }

            // The same detection as in the busy branch, repeated here because that branch only
            // runs when printer-state is 40.
            if (IsCutSubState(pSubState))
            {
                cutStarted = true;
                if (!cutAnnounced)
                {
                    cutAnnounced = true;
                    EmitLog(L10n.Text("Job.cutTrackingFromSubState", "Cut tracking started from printer-sub-state={subState}", ("subState", pSubState)));
                }
            }

            // Job-state 8, or 7 with sub-state 7000, ends as cancelled; this runs before the
            // state-7 rejection check, so that pair is never reported as a rejection.
            if (jobState == 8 || (jobState == 7 && jobSubState == 7000))
                throw new JobCancelledException();

            // Job-info may return stale sub-states (e.g. 3030 "unknown progress")
            // throughout a cut, causing the bar to rewind. Prefer the live
            // printer-sub-state when it identifies the cut, and otherwise
            // default to the cut phase once cutting has been seen, so the
            // displayed progress can only move forward.
            var effectiveSubState = IsCutSubState(pSubState)
                ? pSubState
                : IsCutSubState(jobSubState) ? jobSubState : cutStarted ? 3030 : pSubState;

            // Job-state 9 emits no progress here; the bar only reaches 1.0 through FinishJob once
            // the printer has been idle.
            if (jobState != 9) // Not in completion state
            {
                // Cut counts are passed only after cutting has been seen; otherwise zero contours
                // keep the job-state-3 path on the print table.
                var (phase, phaseMsg, phaseProgress) = PhaseFromJobState(
                    jobState, effectiveSubState,
                    cutStarted ? cuttingProgress : 0, cutStarted ? cutContours : 0,
                    lastCopyProgress);
                EmitClamped(ref progressHwm, phase, phaseProgress, phaseMsg);
            }

            // transfer-status 3 fails the job unless job-state is 1.
            if (transferStatus == 3 && jobState != 1)
                throw new JobException(T("Job.transferFailed", "Job transfer failed (transfer-status=3)."));

            // jobState=9 (complete). Cut/Combo jobs can briefly return this state before
            // post-cut ejection has physically finished, so do not turn that into UI 100%
            // until the printer returns idle.
            if (jobState == 9)
            {
                // Latches once, so the log line appears only on the first job-state 9 and later
                // passes only add idle polls.
                if (!completionReported)
                {
                    completionReported = true;
                    EmitLog(L10n.Text("Job.reportedComplete", "Job reported complete via job-state=9 for job-id={id}", ("id", jobId)));
                }

                // Reports the last sheet on completion if page advances did not already; with 3
                // copies and sheet 2 last reported, this emits (3, 3).
                if (copyProgress.TotalPages > 1 && lastSheetCompletionEmitted < copyProgress.TotalPages)
                {
                    lastSheetCompletionEmitted = copyProgress.TotalPages;
                    EmitSheetComplete(copyProgress.TotalPages, copyProgress.TotalPages);
                }
            }

            // Job rejected after acceptance
            if (jobState == 7)
            {
                // The detail prefers alert texts, then the sub-state map; with neither, the
                // message carries no detail suffix.
                var rejectDetail = DescribeAlerts(alertCodes) ?? DescribeSubState(jobSubState) ?? "";
                throw new JobException(L10n.Text("Job.rejectedState", "Printer rejected job (state=7 sub={subState}){detail}.", ("subState", jobSubState), ("detail", rejectDetail.Length > 0 ? L10n.Text("Job.rejectionDetailSeparator", " - {detail}", ("detail", rejectDetail)) : "")));
            }

            // Success needs job-state 9 already seen, the printer idle now, and at least three
            // idle polls since then. CompletionIsConfirmed also requires print-only or an observed
            // cut, so a combo job that never showed cutting ends as unconfirmed.
            if (completionReported && pState == "20" && completionIdlePolls >= 3)
            {
                if (!CompletionIsConfirmed(printOnly, cutStarted, completionReported, completionIdlePolls))
                {
                    throw new JobException(UnconfirmedCompletion(jobId));
                }
                return FinishJob(jobId);
            }

            // This busy handling covers passes where printer-state is 40 but the earlier busy
            // branch was skipped by a continue in an earlier pass.
            if (pState == "40") // Busy
            {
                seenBusy = true;
                idlePolls = 0;
            }
            else if (pState == "20" && !completionReported && seenBusy && idlePolls >= 3)
            {
                // Idle without a completion report after being busy - completion is unconfirmed
                throw new JobException(UnconfirmedCompletion(jobId));
            }
        }

        // Reached only when the loop sees the token cancelled between passes; cancellation during
        // an await throws from that await instead.
        throw new JobCancelledException();
    }

    /// <summary>
    /// Posts the final "done" at 1.0 straight to the dispatcher, bypassing Emit's deduplication and
    /// the high-water mark, and returns the id that PrintAsync hands back.
    /// </summary>
    private string FinishJob(uint jobId)
    {
        EmitLog(L10n.Text("Job.completeForId", "Job complete for job-id={id}", ("id", jobId)));
        _dispatcher?.TryEnqueue(() =>
        {
            _onProgress("done", 1.0, T("Print.complete", "Complete"));
        });
        return jobId.ToString();
    }

    /// <summary>
    /// Shared message for every path where the printer went idle without a confirmed completion.
    /// </summary>
    private static string UnconfirmedCompletion(uint jobId)
    {
        return L10n.Text("Print.unconfirmedCompletion", "Printer returned to idle without confirming job completion (job-id={jobID}).", ("jobID", jobId));
    }

    /// <summary>
    /// Builds one of four requests. The compact Bluetooth transport uses "print_job" with
    /// underscore keys for print-only jobs, or "combo-job" with print and cut parts plus a
    /// spec-type option. Other transports use "print-job" with hyphenated keys, or "combo-job"
    /// wrapping those keys with a cut part. The file sizes must match the bytes uploaded
    /// afterwards.
    /// </summary>
    private static (string MethodName, object Parameters, IReadOnlyDictionary<string, object>? Options) BuildJobRequest(IDevice device, bool printOnly, int jpgLength, int pltLength, int mediaSize, int mediaType, int jobType, int copies)
    {
        if (device.UsesCompactBluetoothJobs)
        {
            if (printOnly)
            {
                // send_time is the Unix time in seconds when the request is built.
                var printParams = new Dictionary<string, object>
                {
                    ["file_size"] = jpgLength,
                    ["file_name"] = "p.jpg",
                    ["copies"] = copies,
                    ["file_type"] = 11,
                    ["job_type"] = 0,
                    ["channel"] = 528,
                    ["media_type"] = mediaType,
                    ["media_size"] = mediaSize,
                    ["picture_size"] = jpgLength,
                    ["send_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["os"] = "m_",
                };
                return ("print_job", printParams, null);
            }

            // The print part carries the requested copies while the cut part below is fixed at one
            // copy; both share the job type, media size and media type.
            var printPart = new Dictionary<string, object>
            {
                ["id"] = 0,
                ["method"] = "print-job",
                ["spec-type"] = 0,
                ["params"] = new Dictionary<string, object>
                {
                    ["channel"] = 528,
                    ["copies"] = copies,
                    ["document-format"] = 9,
                    ["document-name"] = "p.jpg",
                    ["file-size"] = jpgLength,
                    ["job-type"] = jobType,
                    ["media-size"] = mediaSize,
                    ["media-type"] = mediaType,
                },
            };
            var cut = new Dictionary<string, object>
            {
                ["id"] = 0,
                ["method"] = "cut-job",
                ["spec-type"] = 0,
                ["params"] = new Dictionary<string, object>
                {
                    ["channel"] = 528,
                    ["copies"] = 1,
                    ["document-format"] = 18,
                    ["document-name"] = "c.plt",
                    ["file-size"] = pltLength,
                    ["job-type"] = jobType,
                    ["media-size"] = mediaSize,
                    ["media-type"] = mediaType,
                },
            };
            // spec-type 1 is sent as a request option, separate from the per-part spec-type 0
            // values.
            return ("combo-job", new object[] { printPart, cut }, new Dictionary<string, object> { ["spec-type"] = 1 });
        }

        const string uuid = "f45d69a1da22727c26aa863ea657de8b32a501f2";
        const string hashValue = "26b8714aea78792854637621ad5cf1c4ed31ad1f";
        // One 32-character lowercase hex name (the "N" GUID format) is shared by the .jpg and .plt
        // documents, so both parts of a combo job carry the same base name.
        var docName = Guid.NewGuid().ToString("N").ToLowerInvariant();

        var usbPrintParams = new Dictionary<string, object>
        {
            ["uuid"] = uuid,
            ["job-url"] = "",
            ["print-quality"] = 4,
            ["copies"] = copies,
            ["document-name"] = docName + ".jpg",
            ["file-size"] = jpgLength,
            ["document-format"] = 9,
            ["hash-method"] = 1,
            ["hash-value"] = hashValue,
            ["media-size"] = mediaSize,
            ["media-type"] = mediaType,
            ["user-account"] = "12345678",
            ["job-type"] = jobType,
            ["channel"] = 14864,
            ["timeout"] = 180
        };

        // This wrapper is only used for combo jobs; print-only jobs send the inner map directly.
        var comboParams = new Dictionary<string, object>
        {
            ["method"] = "print-job",
            ["params"] = usbPrintParams
        };

        if (printOnly)
        {
            return ("print-job", usbPrintParams, null);
        }

        // The cut part carries only file and hash fields; copies and media come from the print
        // part.
        var cutParams = new Dictionary<string, object>
        {
            ["method"] = "cut-job",
            ["params"] = new Dictionary<string, object>
            {
                ["file-size"] = pltLength,
                ["document-format"] = 18,
                ["document-name"] = docName + ".plt",
                ["job-url"] = "",
                ["hash-method"] = 1,
                ["hash-value"] = hashValue,
                ["timeout"] = 100
            }
        };

        return ("combo-job", new object[] { comboParams, cutParams }, null);
    }

    /// <summary>
    /// Job-states 1 and 2 show fixed initializing progress, 3 delegates to the sub-state table, 9
    /// is done at 1.0, and anything else shows processing at 0.60. Only the state-3 path goes
    /// through the copy scaling.
    /// </summary>
    private static (string Phase, string Message, double Progress) PhaseFromJobState(int jobState, int subState, int cutProgress, int cutContours, CopyProgress copyProgress)
    {
        var result = jobState switch
        {
            1 or 2 => ("prepare", T("Print.initializing", "Initializing..."), 0.57),
            3 => PhaseFromSubState(subState, cutProgress, cutContours, cutContours > 0, copyProgress),
            9 => ("done", T("Print.complete", "Complete"), 1.0),
            _ => ("print", T("Print.processing", "Processing..."), 0.60),
        };
        return result;
    }

    private static (string Phase, string Message, double Progress) PhaseFromSubState(int subState, int cutProgress, int cutContours, bool cutStarted, CopyProgress copyProgress)
    {
        // Cut sub-states (3028-3031) or active cutting progress data
        if (subState is >= 3028 and <= 3031 || cutContours > 0)
        {
            // Fraction of contours cut so far: 3 of 10 gives 0.3, so generic cutting shows 0.79 +
            // 0.3 × 0.18 = 0.844; the cut band runs from 0.79 to 0.97.
            double localCutFrac = cutContours > 0 ? (double)cutProgress / cutContours : 0;
            // Positioning, homing and ejecting use fixed values; otherwise the count label clamps
            // the current contour into 1..total, so 0 of 10 reads "1 of 10" and 12 of 10 reads "10
            // of 10".
            var result = subState switch
            {
                3028 => ("cut", T("Print.positioningCutter", "Positioning cutter..."), 0.77),
                3029 => ("cut", T("Print.homingCutter", "Homing cutter..."), 0.78),
                3031 => ("cut", T("Print.ejecting", "Ejecting..."), 0.97),
                _ when cutContours > 1 => ("cut", L10n.Text("Job.cuttingCount", "Cutting {current} of {total}...", ("current", Math.Clamp(Math.Max(cutProgress, 1), 1, cutContours)), ("total", cutContours)), 0.79 + localCutFrac * 0.18),
                _ => ("cut", T("Print.cuttingProgressLabel", "Cutting..."), 0.79 + localCutFrac * 0.18),
            };
            // Rescales this per-sheet value into the whole job when there is more than one copy.
            return copyProgress.Apply(result);
        }

        // The print-phase values stay between 0.55 and 0.75, below the cut band. The 0.55 of 3002
        // sits under the 0.57 baseline and cannot pull the bar back, since callers clamp to the
        // high-water mark.
        var printPhase = subState switch
        {
            1000 => ("print", T("Print.initializing", "Initializing..."), 0.57),
            1001 => ("print", T("Print.warmingUp", "Warming up..."), 0.57),
            2000 => ("print", T("Print.idle", "Idle"), 0.57),
            2001 => ("print", T("Print.primingPrintHead", "Preparing print head..."), 0.57),
            2002 => ("print", T("Print.lowPower", "Low power mode..."), 0.57),
            3002 => ("print", T("Print.transferringFile", "Transferring file..."), 0.55),
            3005 => ("print", T("Print.nozzleCleaning", "Cleaning print head..."), 0.60),
            3006 => ("print", T("Print.cancelling", "Cancelling..."), 0.60),
            3007 => ("print", T("Print.updatingFirmware", "Updating firmware..."), 0.57),
            3008 => ("print", T("Print.calibrating", "Calibrating..."), 0.57),
            3009 => ("print", T("Print.semiAutoPrinting", "Semi-auto printing..."), 0.60),
            3010 => ("print", T("Print.scanRequired", "Scan required..."), 0.60),
            3011 => ("print", T("Print.semiAutoScanning", "Semi-auto scanning..."), 0.60),
            3012 => ("print", T("Print.waitingToScan", "Waiting to scan..."), 0.60),
            3013 => ("print", T("Print.waitingToCopy", "Waiting to copy..."), 0.60),
            3014 => ("print", T("Print.rendering", "Rendering..."), 0.57),
            3015 => ("print", T("Print.initializing", "Initializing..."), 0.57),
            3016 => ("print", T("Print.decoding", "Decoding..."), 0.58),
            3017 => ("print", T("Print.loadingPaper", "Loading paper..."), 0.59),
            3018 => ("print", T("Print.printingYellow", "Printing Yellow..."), 0.62),
            3019 => ("print", T("Print.printingMagenta", "Printing Magenta..."), 0.66),
            3020 => ("print", T("Print.printingCyan", "Printing Cyan..."), 0.70),
            3021 => ("print", T("Job.printingOvercoat", "Printing Overcoat..."), 0.73),
            3022 => ("print", T("Print.preheating", "Preheating..."), 0.57),
            3023 => ("print", T("Print.coolingDown", "Cooling down..."), 0.74),
            3024 => ("print", T("Print.cleaning", "Cleaning..."), 0.74),
            3025 => ("print", T("Job.feedingPaper", "Feeding paper..."), 0.63),
            3026 => ("print", T("Print.ejectingPaper", "Ejecting paper..."), 0.75),
            3027 => ("print", T("Print.smartSheet", "Smart sheet..."), 0.74),
            >= 4001 and <= 4003 => ("print", T("Print.sleeping", "Printer is asleep..."), 0.60),
            4004 => ("print", T("Print.wakingUp", "Waking up..."), 0.57),
            5001 or 5003 => ("print", T("Print.shuttingDown", "Printer is shutting down..."), 0.60),
            5002 => ("print", T("Print.printerOff", "Printer off..."), 0.60),
            6000 => ("print", T("Print.printerErrorStatus", "Printer error..."), 0.60),
            _ => ("print", T("Print.printingProgress", "Printing..."), 0.60),
        };
        return copyProgress.Apply(printPhase);
    }

    /// <summary>
    /// Copy position within a multi-copy job. The constructor keeps TotalPages at 1 or more and
    /// CompletedPages in 0..TotalPages−1, so CurrentPage always lies in 1..TotalPages.
    /// </summary>
    private readonly struct CopyProgress
    {
        private CopyProgress(int completedPages, int totalPages)
        {
            TotalPages = Math.Max(1, totalPages);
            // A completed count at or past the total is capped at the last sheet: 5 completed of 3
            // becomes 2, and negative values become 0.
            CompletedPages = Math.Clamp(completedPages, 0, Math.Max(0, TotalPages - 1));
        }

        public int CompletedPages { get; }

        public int TotalPages { get; }

        public int CurrentPage => Math.Clamp(CompletedPages + 1, 1, Math.Max(1, TotalPages));

        public static CopyProgress FromCopies(int copies)
        {
            return new CopyProgress(0, copies);
        }

        /// <summary>
        /// Tries the "a/b" string form of printing-page-number, then of copies. Failing both, it
        /// uses the integer fields, with the total taken from total-pages, then copies, then the
        /// requested count.
        /// </summary>
        public static CopyProgress FromInfo(Dictionary<string, JsonElement> info, int fallbackCopies)
        {
            if (TryGetFraction(info, "printing-page-number", out var currentPage, out var totalPages) ||
                TryGetFraction(info, "copies", out currentPage, out totalPages))
            {
                // "2/3" means sheet 2 of 3 is in progress, so 1 sheet is complete.
                return new CopyProgress(currentPage - 1, totalPages);
            }

            var totalPagesFromInfo = JsonDictionaryExtensions.TryGetInt(info, "total-pages");
            var copiesFromInfo = JsonDictionaryExtensions.TryGetInt(info, "copies");
            // Only positive values are accepted at each step, and the result is never below 1.
            var fallback = Math.Max(1, totalPagesFromInfo > 0 ? totalPagesFromInfo : copiesFromInfo > 0 ? copiesFromInfo : fallbackCopies);
            var printingPageNumber = JsonDictionaryExtensions.TryGetInt(info, "printing-page-number");
            // A page number of 0 is raised to 1, which means no sheets complete yet.
            return new CopyProgress(Math.Max(1, printingPageNumber) - 1, fallback);
        }

        /// <summary>
        /// Maps one sheet's progress into its share of the whole job and prefixes the message with
        /// the copy number. With 3 copies, sheet 1 at 0.97 gives local 1.0, job fraction 1/3, and
        /// overall 0.57 + 0.333 × 0.40 ≈ 0.703, shown as "Copy 1/3: ...".
        /// </summary>
        public (string Phase, string Message, double Progress) Apply((string Phase, string Message, double Progress) result)
        {
            // Single-sheet jobs and phases other than print and cut pass through unchanged.
            if (TotalPages <= 1 || result.Phase is not "print" and not "cut")
            {
                return result;
            }

            var localProgress = Math.Clamp((result.Progress - 0.57) / 0.40, 0, 1);
            var copyProgress = ((double)CompletedPages + localProgress) / TotalPages;
            var overall = 0.57 + copyProgress * 0.40;
            return (result.Phase, L10n.Text("Job.copyProgress", "Copy {current}/{total}: {message}", ("current", CurrentPage), ("total", TotalPages), ("message", result.Message)), overall);
        }

        /// <summary>
        /// Accepts only JSON strings of the form "current/total" with a positive total: "2/3"
        /// parses, while "3", "2/0" and a numeric value fail. Splitting into at most two parts
        /// turns "1/2/3" into "1" and "2/3", and the second does not parse.
        /// </summary>
        private static bool TryGetFraction(Dictionary<string, JsonElement> info, string key, out int current, out int total)
        {
            current = 0;
            total = 0;
            if (!info.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var parts = (value.GetString() ?? "").Split('/', 2);
            return parts.Length == 2 &&
                   int.TryParse(parts[0].Trim(), out current) &&
                   int.TryParse(parts[1].Trim(), out total) &&
                   total > 0;
        }
    }

    /// <summary>
    /// Copies the "result" array into an indexable array; a missing or non-array result gives null,
    /// which GetProp treats as no values. The elements belong to the JsonDocument, so callers read
    /// them before the document is disposed.
    /// </summary>
    private static JsonElement[]? GetResultArray(JsonElement root)
    {
        if (!root.TryGetProperty("result", out var result)) return null;
        if (result.ValueKind == JsonValueKind.Array)
        {
            var arr = new JsonElement[result.GetArrayLength()];
            var i = 0;
            foreach (var el in result.EnumerateArray()) arr[i++] = el;
            return arr;
        }
        return null;
    }

    /// <summary>
    /// String values are unwrapped; other kinds return their raw JSON text, so a number 40 becomes
    /// "40" and compares equal to the string checks. An index past the end, or a null array, gives
    /// null.
    /// </summary>
    private static string? GetProp(JsonElement[]? arr, int index)
    {
        if (arr == null || index >= arr.Length) return null;
        return arr[index].ValueKind == JsonValueKind.String ? arr[index].GetString() : arr[index].ToString();
    }

    /// <summary>
    /// Normalizes result.info into a mutable dictionary, unwrapping the
    /// {"info": {...}} wrapper used by some firmware versions.
    /// </summary>
    private static Dictionary<string, JsonElement>? ExtractJobInfo(JsonElement root)
    {
        if (!root.TryGetProperty("result", out var result))
            return null;

        JsonElement obj;
        // A result array contributes only its first element; an empty array means no job info.
        if (result.ValueKind == JsonValueKind.Array)
        {
            if (result.GetArrayLength() == 0)
                return null;
            obj = result[0];
        }
        else
        {
            obj = result;
        }

        if (obj.ValueKind != JsonValueKind.Object)
            return null;

        // Unwraps one level of "info" when it holds an object; otherwise the object's own
        // properties are used.
        if (obj.TryGetProperty("info", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
            obj = wrapped;

        var info = new Dictionary<string, JsonElement>();
        foreach (var prop in obj.EnumerateObject())
            info[prop.Name] = prop.Value;
        return info;
    }

    /// <summary>
    /// Looks for "job_id" anywhere in the reply first, then "job-id", and accepts only positive
    /// values. Any parse exception gives false, which the caller reports as a missing job id.
    /// </summary>
    private static bool TryExtractJobId(string json, out uint jobId)
    {
        jobId = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // job_id may be at root.result or deeper
            var root = doc.RootElement;
            foreach (var key in new[] { "job_id", "job-id" })
            {
                // TryFindInt stops at the first match in traversal order, so a zero found first
                // for a key is not followed by a deeper search for that key.
                if (TryFindInt(root, key, out var val) && val > 0)
                {
                    jobId = (uint)val;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Depth-first search: an object's own property is checked before its children, children in
    /// document order. Numbers go through GetInt32, which throws for values outside Int32 or with
    /// fractions; TryExtractJobId catches that.
    /// </summary>
    private static bool TryFindInt(JsonElement el, string key, out int value)
    {
        value = 0;
        if (el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty(key, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.Number) { value = prop.GetInt32(); return true; }
                if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out value)) return true;
            }
            foreach (var child in el.EnumerateObject())
                if (TryFindInt(child.Value, key, out value)) return true;
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in el.EnumerateArray())
                if (TryFindInt(child, key, out value)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true only for a result object that has an "error-code" and no job id, and builds a
    /// localized message from the code; unparsable JSON gives false.
    /// </summary>
    private static bool TryGetRejection(string json, out string? message)
    {
        message = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only an explicit "error-code" counts as a rejection. A
            // well-formed success response also carries job_id plus other
            // non-zero metadata fields, and treating any of those as a
            // rejection would surface a false failure to the user.
            if (!root.TryGetProperty("result", out var result)) return false;
            // The same first-element rule as ExtractJobInfo, except that an empty array is kept as
            // the result and then fails the object check.
            var obj = result.ValueKind == JsonValueKind.Array && result.GetArrayLength() > 0
                ? result[0]
                : result;
            if (obj.ValueKind != JsonValueKind.Object) return false;
            if (obj.TryGetProperty("job_id", out _)) return false;
            if (obj.TryGetProperty("job-id", out _)) return false;
            if (!obj.TryGetProperty("error-code", out var errProp)) return false;

            // The code is read from a number or a numeric string; anything else becomes −1, which
            // has no map entry and yields the generic message with code −1.
            var code = errProp.ValueKind == JsonValueKind.Number
                ? errProp.GetInt32()
                : errProp.ValueKind == JsonValueKind.String && int.TryParse(errProp.GetString(), out var parsedCode) ? parsedCode : -1;
            message = ErrorCodeMap.TryGetValue(code, out var info)
                ? L10n.Text("Job.rejectedCodeWithMessage", "Printer rejected job (code {code}): {message}", ("code", code), ("message", T(info.Key, info.Fallback)))
                : L10n.Text("Job.rejectedCode", "Printer rejected job (code {code}).", ("code", code));
            return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Alert codes that pause the job instead of failing it: preflight still refuses to start, but
    /// during polling the loop waits for them to clear. Each of these codes also has a text in
    /// ErrorCodeMap.
    /// </summary>
    private static readonly HashSet<int> RecoverableCodes =
    [
        5001, // PAPER_EMPTY
        5306, // NO_PAPER
        5401, // PAPERCASE_EMPTY
        5402, // NO_PICKUP_PAPER
        5417, // PAPER_REMAIN_DETECTED_BEFORE_PICKUP
        5418, // PAPER_REMAIN_DETECTED_AFTER_EXIT
        5419, // PAPER_JAM_DETECTED_AT_CHECK_POINT
        5420, // PAPERPICKUPJAM
        5506, // COMERROR_SENSOR_COVER_OPEN
        8101, // RIBBON_EMPTY
        8102, // NO_RIBBON
        8104, // INVALID_RIBBON_TYPE
        8106, // RIBBON_INIT_ERROR
    ];

    /// <summary>
    /// Localization key and English fallback text for each alert or rejection code; it serves alert
    /// announcements, DescribeAlerts and create-response rejections.
    /// </summary>
    internal static readonly Dictionary<int, (string Key, string Fallback)> ErrorCodeMap = new()
    {
        // Paper / media handling
        [5001] = ("PixCutError.codeMap.5001", "Paper is empty - load a new sheet and wait for the printer to resume."),
        [5002] = ("PixCutError.codeMap.5002", "Paper is installed but the printer cannot identify its size - check the tray and media."),
        [5003] = ("PixCutError.codeMap.5003", "Printer detected 4x6 media when this job expects different stock."),
        [5004] = ("PixCutError.codeMap.5004", "Printer detected 5x7 media when this job expects different stock."),
        [5005] = ("PixCutError.codeMap.5005", "Printer detected A4 media when this job expects different stock."),
        [5199] = ("PixCutError.codeMap.5199", "Ribbon or paper feed jam, or the paper isn't loaded correctly - power off the printer, clear any jammed ribbon or paper, reload the paper, then retry."),
        [5301] = ("PixCutError.codeMap.5301", "Paper feeder alignment error - remove and reinsert the paper tray, then retry."),
        [5302] = ("PixCutError.codeMap.5302", "Paper feeder alignment error - remove and reinsert the paper tray, then retry."),
        [5303] = ("PixCutError.codeMap.5303", "Paper feeder alignment error - remove and reinsert the paper tray, then retry."),
        [5304] = ("PixCutError.codeMap.5304", "Paper mismatch - load the correct media for this job."),
        [5305] = ("PixCutError.codeMap.5305", "Paper tray position fault - reseat the tray and retry."),
        [5306] = ("PixCutError.codeMap.5306", "No paper/media cartridge installed - insert the paper cartridge and retry."),
        [5401] = ("PixCutError.codeMap.5401", "Paper cartridge is out of paper - refill or replace the paper cassette and retry."),
        [5402] = ("PixCutError.codeMap.5402", "Paper was not picked up - reload the paper; if the printer doesn't resume, start the print again."),
        [5403] = ("PixCutError.codeMap.5403", "Paper jam, or the paper isn't loaded correctly - power off the printer, clear the feed path, reload the paper, then retry."),
        [5404] = ("PixCutError.codeMap.5404", "Paper is too short for this job - remove it and load the correct media."),
        [5405] = ("PixCutError.codeMap.5405", "Paper was not picked from the bypass path - reload the media and retry."),
        [5406] = ("PixCutError.codeMap.5406", "Paper jam at the registration sensor - power off the printer and clear the jam."),
        [5407] = ("PixCutError.codeMap.5407", "Paper jam before the exit sensor - power off the printer and clear the jam."),
        [5408] = ("PixCutError.codeMap.5408", "Paper jam at the exit sensor - power off the printer and clear the jam."),
        [5409] = ("PixCutError.codeMap.5409", "Paper jam in the fuser path - power off the printer and clear the jam."),
        [5410] = ("PixCutError.codeMap.5410", "Paper was not picked for duplex handling - reload the media and retry."),
        [5411] = ("PixCutError.codeMap.5411", "Paper jam at the relay sensor - power off the printer and clear the jam."),
        [5412] = ("PixCutError.codeMap.5412", "Paper jam before the registration sensor - power off the printer and clear the jam."),
        [5413] = ("PixCutError.codeMap.5413", "Bypass tray is out of paper - load media and retry."),
        [5414] = ("PixCutError.codeMap.5414", "Media size mismatch - wrong paper stock loaded for this job type. Open the bottom panel to remove the paper, then power cycle and retry with the correct stock."),
        [5415] = ("PixCutError.codeMap.5415", "Paper kick failed - remove and reload the media, then retry."),
        [5416] = ("PixCutError.codeMap.5416", "Paper mismatch - load the correct media for this job."),
        [5417] = ("PixCutError.codeMap.5417", "Printer is waiting for paper removal - remove the sheet and wait for it to resume."),
        [5418] = ("PixCutError.codeMap.5418", "Printer is waiting for paper removal - remove the sheet and wait for it to resume."),
        [5419] = ("PixCutError.codeMap.5419", "Paper was removed during the job - reload media and retry if the printer does not resume."),
        [5420] = ("PixCutError.codeMap.5420", "Paper pickup jam - clear the feed path and reload the media."),
        [5506] = ("PixCutError.codeMap.5506", "Printer cover is open - close it and wait for the printer to resume."),
        [6002] = ("PixCutError.codeMap.6002", "Printer system error - power-cycle the printer and retry."),

        // Printer battery / cartridge interface
        [7305] = ("PixCutError.codeMap.7305", "Printer battery is very low - connect power before retrying."),
        [7306] = ("PixCutError.codeMap.7306", "Printer battery charge is very low - connect power before retrying."),

        // Print job rejected
        [8001] = ("PixCutError.codeMap.8001", "Printer rejected an invalid print-job request."),
        [8002] = ("PixCutError.codeMap.8002", "Print job data is too long for the printer - simplify the design or use fewer stickers, then retry."),
        [8003] = ("PixCutError.codeMap.8003", "Printer ran out of memory processing the job - power the printer off and on, then retry; simplify the design if it happens again."),
        [8004] = ("PixCutError.codeMap.8004", "Printer reported an internal job error - power the printer off and on, then retry."),
        [8005] = ("PixCutError.codeMap.8005", "Printer couldn't find the print job - retry the print."),
        [8006] = ("PixCutError.codeMap.8006", "Printer is still processing the previous job. Wait a few seconds for it to finish cancelling or resetting, then try again."),
        [8007] = ("PixCutError.codeMap.8007", "Printer's job queue is empty - retry the print."),
        [8008] = ("PixCutError.codeMap.8008", "File size of job is too large as submitted."),
        [8009] = ("PixCutError.codeMap.8009", "Print data transfer failed - check the USB cable or Bluetooth connection, then retry."),
        [8011] = ("PixCutError.codeMap.8011", "Printer is busy or in an error state and rejected the job - wait a moment and retry; if it keeps happening, power the printer off and back on."),
        [8012] = ("PixCutError.codeMap.8012", "Printer couldn't read the job request - retry the print."),
        [8013] = ("PixCutError.codeMap.8013", "Print job timed out on the printer - retry the print."),

        // Ink / ribbon handling
        [8101] = ("PixCutError.codeMap.8101", "Ink/ribbon cartridge empty - replace the cartridge."),
        [8102] = ("PixCutError.codeMap.8102", "No ink ribbon installed - insert a ribbon cartridge and retry."),
        [8103] = ("PixCutError.codeMap.8103", "Ink cartridge not detected properly (can follow a ribbon jam) - power the printer off and on, clear any jammed ribbon, then remove and reinstall the ink cartridge before retrying."),
        [8104] = ("PixCutError.codeMap.8104", "Invalid ribbon type - install the correct ribbon cartridge."),
        [8105] = ("PixCutError.codeMap.8105", "Ribbon jam - power the printer off and on, clear the ribbon path, then remove and reinstall the ink cartridge before retrying."),
        [8106] = ("PixCutError.codeMap.8106", "Ribbon initialization error - reseat or replace the ribbon cartridge."),
        [8123] = ("PixCutError.codeMap.8123", "Ink cartridge not recognized (its chip was rejected) - install a genuine, compatible ink cartridge."),
        [8125] = ("PixCutError.codeMap.8125", "Ink cartridge has reached its print limit - replace the ink cartridge."),
        [8199] = ("PixCutError.codeMap.8199", "Ink cartridge error - power the printer off and on, then remove and reinstall the ink cartridge."),

        // Cut job validation / execution
        [8301] = ("PixCutError.codeMap.8301", "Cut path is outside the printer's cut range - reduce or move the cut path and retry."),
        [8302] = ("PixCutError.codeMap.8302", "Printer rejected the PLT cut data - simplify the cut path and retry."),
        [8303] = ("PixCutError.codeMap.8303", "Printer timed out while processing PLT cut data - simplify the cut path and retry."),
        [8401] = ("PixCutError.codeMap.8401", "Paper or an object is blocking the blade holder - power off the printer, open the protective cover, and clear the area around the blade holder."),
        [8402] = ("PixCutError.codeMap.8402", "Paper jammed while the cutter was starting up - open the bottom cover, remove the paper, and reload the correct paper size."),
        [8403] = ("PixCutError.codeMap.8403", "Paper was left in the cutter when it started up - open the bottom cover, remove the paper, and reload the correct paper size."),
        [8404] = ("PixCutError.codeMap.8404", "Cutter couldn't return to its home position, possibly due to jammed paper - open the protective cover, remove the paper, and reload the correct paper size."),
        [8405] = ("PixCutError.codeMap.8405", "Paper handoff to the cutter failed - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8406] = ("PixCutError.codeMap.8406", "Cutter couldn't pick up the paper - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8407] = ("PixCutError.codeMap.8407", "Cutter couldn't pick up the paper - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8408] = ("PixCutError.codeMap.8408", "Cutter couldn't find its home position - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8409] = ("PixCutError.codeMap.8409", "Cutter feed motor stalled - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8410] = ("PixCutError.codeMap.8410", "Cutter carriage motor stalled - restart the printer to clear it automatically; if that doesn't work, open the protective cover and check for jammed paper."),
        [8411] = ("PixCutError.codeMap.8411", "Cutter couldn't eject the paper - open the protective cover, remove the paper, and reload the correct paper size."),
        [8412] = ("PixCutError.codeMap.8412", "Cutter sensor jam - open the protective cover, remove the paper, and reload the correct paper size."),
        [8413] = ("PixCutError.codeMap.8413", "Cutter motor stalled - open the protective cover, remove the paper, and reload the correct paper size."),

        // Firmware updates
        [8601] = ("PixCutError.codeMap.8601", "Firmware update failed its integrity check - retry the update."),
        [8602] = ("PixCutError.codeMap.8602", "Firmware update rejected - it's older than the firmware already installed."),

        // Paper tray interface
        [9002] = ("PixCutError.codeMap.9002", "Paper tray battery is very low - connect power before retrying."),
        [9003] = ("PixCutError.codeMap.9003", "Paper tray battery charge is very low - connect power before retrying."),
        [9004] = ("PixCutError.codeMap.9004", "Paper tray battery temperature is high - let the printer cool before retrying."),
        [9005] = ("PixCutError.codeMap.9005", "Paper tray battery temperature is low - let the printer warm up before retrying."),
    };

    /// <summary>
    /// Sub-state texts used only through DescribeSubState, which callers consult after the alert
    /// texts.
    /// </summary>
    internal static readonly Dictionary<int, (string Key, string Fallback)> ErrorSubStateMap = new()
    {
        [5000] = ("PixCutError.subStateMap.5000", "Printer mechanism jam or internal fault - power off the printer and clear any jammed paper or ribbon before retrying."),
        [6000] = ("PixCutError.subStateMap.6000", "Printer entered a hardware error state - power off the printer and clear any jammed paper or ribbon before retrying."),
    };

    /// <summary>
    /// Splits on colons, spaces, semicolons and commas and keeps positive integers in order,
    /// duplicates included. "5001:0, 8101" gives [5001, 8101]: the 0 and any non-numeric tokens are
    /// dropped.
    /// </summary>
    private static List<int> ExtractAlertCodes(string alerts)
    {
        var codes = new List<int>();
        foreach (var part in alerts.Split([':', ' ', ';', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(part, out var code) && code > 0)
                codes.Add(code);
        }
        return codes;
    }

    /// <summary>
    /// Joins the texts of known codes with spaces, skipping unknown codes; it returns null when
    /// none are known so callers can fall back. A repeated code repeats its text.
    /// </summary>
    private static string? DescribeAlerts(List<int> codes)
    {
        var parts = new List<string>();
        foreach (var code in codes)
        {
            if (ErrorCodeMap.TryGetValue(code, out var info))
                parts.Add(T(info.Key, info.Fallback));
        }
        return parts.Count > 0 ? string.Join(" ", parts) : null;
    }

    private static string? DescribeSubState(int subState)
    {
        return ErrorSubStateMap.TryGetValue(subState, out var info)
            ? T(info.Key, info.Fallback)
            : null;
    }

    /// <summary>
    /// Returns true for an empty list, which is why every caller first checks that at least one
    /// code exists.
    /// </summary>
    private static bool IsAllRecoverable(List<int> codes)
    {
        foreach (var code in codes)
            if (!RecoverableCodes.Contains(code))
                return false;
        return true;
    }

    /// <summary>
    /// Returns true when the alerts string contains at least one code that is not
    /// recoverable through normal user action (i.e. a hard error).
    /// </summary>
    internal static bool HasNonRecoverableAlerts(string alerts)
    {
        var codes = ExtractAlertCodes(alerts);
        return codes.Count > 0 && !IsAllRecoverable(codes);
    }

    /// <summary>
    /// Returns true if the alerts string contains at least one non-zero alert code.
    /// </summary>
    internal static bool HasAlerts(string alerts)
    {
        return ExtractAlertCodes(alerts).Count > 0;
    }

    /// <summary>
    /// Besides the reported completion and three idle polls, a combo job must have shown cutting; a
    /// print-only job needs no cut.
    /// </summary>
    internal static bool CompletionIsConfirmed(bool printOnly, bool cutStarted, bool completionReported, int idlePolls)
    {
        return completionReported && idlePolls >= 3 && (printOnly || cutStarted);
    }

    /// <summary>
    /// 3028..3031 are the cut sub-states and 3014..3027 the print sub-states; PhaseFromSubState
    /// uses the same cut range.
    /// </summary>
    private static bool IsCutSubState(int s) => s is >= 3028 and <= 3031;
    private static bool IsPrintSubState(int s) => s is >= 3014 and <= 3027;

    /// <summary>
    /// Null or non-numeric text maps to 0, which matches no sub-state entry.
    /// </summary>
    private static int ParseInt(string? s) => s != null && int.TryParse(s, out var v) ? v : 0;

    /// <summary>
    /// Any TaskCanceledException or any message containing "timeout" counts; poll callers also
    /// require that the job token is not cancelled, so a user cancel is not mistaken for a timeout.
    /// </summary>
    private static bool IsTimeout(Exception ex)
    {
        return ex is TaskCanceledException || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops an emission identical to the previous one once progress is rounded to whole percent:
    /// 0.149 and 0.151 both give 15, so the second is skipped if phase and message also match. A
    /// null progress gives an empty middle field.
    /// </summary>
    private void Emit(string phase, double? progress, string message)
    {
        var key = $"{phase}|{(progress.HasValue ? Math.Round(progress.Value * 100).ToString() : "")}|{message}";
        if (key == _lastEmitKey) return;
        _lastEmitKey = key;
        _dispatcher?.TryEnqueue(() => _onProgress(phase, progress, message));
    }

    /// <summary>
    /// Holds only the most recent key, so a value that returns after a different one is emitted
    /// again.
    /// </summary>
    private string? _lastEmitKey;

    /// <summary>
    /// Raises the high-water mark and emits that instead of the raw value, so a phase reporting
    /// 0.80 after 0.87 still shows 0.87 with the new message.
    /// </summary>
    private void EmitClamped(ref double hwm, string phase, double progress, string message)
    {
        hwm = Math.Max(hwm, progress);
        Emit(phase, hwm, message);
    }

    private void EmitLog(string message)
    {
        // Log lines are not deduplicated; callers that need that, such as the wait loop, compare
        // messages themselves.
        _dispatcher?.TryEnqueue(() => _onLog(message));
    }

    private void EmitSheetComplete(int completedSheet, int totalSheets)
    {
        // Nothing is reported without a callback, for single-sheet jobs, or for sheet numbers
        // below 1.
        if (_onSheetComplete == null || totalSheets <= 1 || completedSheet <= 0)
        {
            return;
        }

        _dispatcher?.TryEnqueue(() => _onSheetComplete(completedSheet, totalSheets));
    }

    /// <summary>
    /// Adds the negotiated write size to upload log lines when the device reports one, and nothing
    /// otherwise.
    /// </summary>
    private static string WriteSizeSuffix(IDevice device)
    {
        return device.NegotiatedWriteSize is int s ? $" (write size {s} bytes)" : "";
    }

    /// <summary>
    /// Stops the stopwatch and reports KB/s as bytes/1024 per second: 204,800 bytes in 2 seconds
    /// gives 100.0 KB/s; zero elapsed time reports 0.0 instead of dividing by zero.
    /// </summary>
    private static string ThroughputLine(string label, int bytes, Stopwatch sw)
    {
        sw.Stop();
        var kbps = sw.Elapsed.TotalSeconds > 0 ? (bytes / 1024.0) / sw.Elapsed.TotalSeconds : 0.0;
        return L10n.Text("Job.uploadDone", "{label} upload done: {bytes} bytes in {milliseconds}ms ({kbps} KB/s)", ("label", label), ("bytes", bytes), ("milliseconds", sw.ElapsedMilliseconds), ("kbps", kbps.ToString("F1", System.Globalization.CultureInfo.CurrentCulture)));
    }
}

