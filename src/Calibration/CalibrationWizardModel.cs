/*
 * Holds the state of a step-by-step calibration wizard and moves Step forward as the UI calls its
 * methods. After media selection sets the default pressures, a print run clears the printer's
 * stored calibration, renders the sheet and sends it as a job. The user then picks letters on the
 * printed sheet and types eight corner readings. ComputeOffsets turns the readings into a
 * correction, and ConfirmAndSendAsync sends it and saves the pressure and dash settings. The
 * cancel, failure and send paths share FirmwareCalibrationCleared and PreviousCalibration, so the
 * earlier calibration is re-sent only once per clearing.
 */
using Microsoft.UI.Dispatching;
using BriroLia.Device;
using BriroLia.Models;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace BriroLia.Calibration
{
    /// <summary>
    /// Printing jumps straight to AlignmentInput when SkipPressureTests is set, and
    /// SendingCalibration falls back to ConfirmSend on failure.
    /// </summary>
    public enum CalibrationStep
    {
        SelectMedia,
        Intro,
        Printing,
        KissPick,
        PerfPick,
        PerfDashPick,
        PerfDashHorizontalPick,
        AlignmentInput,
        ConfirmSend,
        SendingCalibration,
        Done
    }

    public sealed class CalibrationWizardModel
    {
        /// <summary>
        /// These are the same letters the PLT builder cuts, so the choices shown match the printed
        /// icons.
        /// </summary>
        public static readonly char[] Letters = CalibrationSheetLayout.Letters;

        private readonly DeviceManager _deviceManager;
        private readonly DispatcherQueue _dispatcher;
        private readonly PrintTarget _target;
        private readonly Action _saveCustomMediaTypes;
        /// <summary>
        /// Token source of the latest print run; it is replaced on each start, and the run's catch
        /// block compares against it to tell whether it is still the current run.
        /// </summary>
        private CancellationTokenSource? _printCts;

        public event Action? Changed;

        public CalibrationStep Step { get; private set; }

        public string? ErrorMessage { get; set; }

        public IReadOnlyList<CustomMediaTypeItem> AvailableMediaTypes { get; }

        public Guid? SelectedMediaId { get; set; }

        /// <summary>
        /// This is null when no id is selected or when the id is not among the cut-capable media
        /// kept by the constructor.
        /// </summary>
        public CustomMediaTypeItem? SelectedMediaType =>
            SelectedMediaId is { } id ? AvailableMediaTypes.FirstOrDefault(t => t.Id == id) : null;

        public bool SkipPressureTests { get; set; }

        public int KissDefaultPressure { get; set; }

        public int PerfDefaultPressure { get; set; }

        public char ChosenKissLetter { get; set; } = 'C';
        public char ChosenPerfLetter { get; set; } = 'C';
        public char ChosenPerfDashLetter { get; set; } = 'C';
        public char ChosenPerfDashHorizontalLetter { get; set; } = 'C';

        /// <summary>
        /// Uses the same formula as the PLT builder. Example: a default of 98 with a letter delta
        /// of +5 clamps to 100.
        /// </summary>
        public int ChosenKissPressure => Math.Clamp(
            KissDefaultPressure + CalibrationSheetLayout.LetterPressureDelta.GetValueOrDefault(ChosenKissLetter), 1, 100);

        public int ChosenPerfPressure => Math.Clamp(
            PerfDefaultPressure + CalibrationSheetLayout.LetterPressureDelta.GetValueOrDefault(ChosenPerfLetter), 1, 100);

        /// <summary>
        /// Both gap properties read the same tables the builder uses for the vertical and
        /// horizontal dash lines, keyed by the letter the user chose.
        /// </summary>
        public double ChosenPerfDashGapMm => CalibrationSheetLayout.PerfDashVerticalGapMm.GetValueOrDefault(ChosenPerfDashLetter, CalibrationSheetLayout.PerfDashVerticalGapMm['C']);
        public double ChosenPerfDashHorizontalGapMm => CalibrationSheetLayout.PerfDashGapMm.GetValueOrDefault(ChosenPerfDashHorizontalLetter, CalibrationSheetLayout.PerfDashGapMm['C']);

        /// <summary>
        /// This is true once a printer-level kiss modifier has been saved, for example by the
        /// profile branch of ConfirmAndSendAsync.
        /// </summary>
        public bool HasEstablishedPrinterOffset => AppPreferences.GetPrinterProfile(_target.Id).KissPressureModifier is not null;
        /// <summary>
        /// When this is true and no forced recalibration is asked for, the chosen pressures are
        /// saved to the media type instead of the printer profile.
        /// </summary>
        public bool ShowAxisChoice => SelectedMediaType is not null && HasEstablishedPrinterOffset;
        public bool ForceRecalibratePrinter { get; set; }

        public double JobProgress { get; private set; }

        public string JobStatusMessage { get; private set; } = "";

        /// <summary>
        /// The reading "5" means no deviation from nominal in TranslatedMeasurement, so untouched
        /// fields give the nominal corner positions.
        /// </summary>
        public string MeasuredAX { get; set; } = "5";
        public string MeasuredAY { get; set; } = "5";
        public string MeasuredBX { get; set; } = "5";
        public string MeasuredBY { get; set; } = "5";
        public string MeasuredCX { get; set; } = "5";
        public string MeasuredCY { get; set; } = "5";
        public string MeasuredDX { get; set; } = "5";
        public string MeasuredDY { get; set; } = "5";

        public CalibrationOffsetMath.Result? ComputedResult { get; private set; }

        /// <summary>
        /// Last calibration stored for this printer, or null if none was stored. Used to
        /// restore on cancel or failure so an aborted run doesn't leave the printer changed.
        /// </summary>
        public CalibrationParams? PreviousCalibration { get; private set; }
        /// <summary>
        /// True between Print & Cut's calibration reset and alignment send/cancel/failure.
        /// </summary>
        public bool FirmwareCalibrationCleared { get; private set; }

        public CalibrationWizardModel(
            int kissDefaultPressure,
            int perfDefaultPressure,
            DeviceManager deviceManager,
            DispatcherQueue dispatcher,
            PrintTarget target,
            IReadOnlyList<CustomMediaTypeItem> customMediaTypes,
            Action saveCustomMediaTypes)
        {
            KissDefaultPressure = kissDefaultPressure;
            PerfDefaultPressure = perfDefaultPressure;
            _deviceManager = deviceManager;
            _dispatcher = dispatcher;
            _target = target;
            _saveCustomMediaTypes = saveCustomMediaTypes;
            // Media that does not support cutting is filtered out here, which is why
            // SelectedMediaType can be null for an id that exists elsewhere.
            AvailableMediaTypes = customMediaTypes.Where(t => t.SupportsCut).ToList();
            // The stored calibration is captured before any reset, so it is the state to restore
            // if a run is abandoned.
            PreviousCalibration = AppPreferences.GetLastCalibration(target.Id);
        }

        public void ConfirmMediaSelection()
        {
            // SelectedMediaType may be null here. Math.Round uses banker's rounding by default, so
            // 42.5 becomes 42 and 43.5 becomes 44.
            var (kissPressure, perfPressure) = AppPreferences.ResolvedPressure(_target.Id, SelectedMediaType);
            KissDefaultPressure = (int)Math.Round(kissPressure);
            PerfDefaultPressure = (int)Math.Round(perfPressure);
            Step = CalibrationStep.Intro;
            RaiseChanged();
        }

        public void StartPrintAndCut()
        {
            // Cancels any earlier run first. The new source is stored before the run starts, so
            // the earlier run's catch sees that it is no longer current.
            _printCts?.Cancel();
            var cts = new CancellationTokenSource();
            _printCts = cts;
            _ = RunPrintAndCutAsync(cts.Token);
        }

        public void CancelPrinting()
        {
            _printCts?.Cancel();
            ErrorMessage = null;
            // The step changes to Intro right away, so the running task's catch sees Step !=
            // Printing and skips its own step change.
            if (FirmwareCalibrationCleared)
                _ = RestorePreviousCalibrationIfNeededAsync();
            Step = CalibrationStep.Intro;
            RaiseChanged();
        }

        private async Task RunPrintAndCutAsync(CancellationToken ct)
        {
            Step = CalibrationStep.Printing;
            ErrorMessage = null;
            JobProgress = 0;
            JobStatusMessage = "";
            // Each run resets all four letter choices to 'C', so picks from an earlier sheet are
            // not carried over.
            ChosenKissLetter = 'C';
            ChosenPerfLetter = 'C';
            ChosenPerfDashLetter = 'C';
            ChosenPerfDashHorizontalLetter = 'C';
            RaiseChanged();

            try
            {
                await CalibrationCommands.ResetCalibrationAsync(_deviceManager, _target, ct);
                // The flag is set only after the reset succeeds; if the reset itself throws, the
                // catch blocks have nothing to restore.
                FirmwareCalibrationCleared = true;

                var rendered = await CalibrationSheetRenderer.GenerateJpegAsync(KissDefaultPressure, PerfDefaultPressure, SkipPressureTests);
                // A null render result becomes an exception, so it goes through the same
                // restore-and-return-to-Intro path as other failures.
                if (rendered is not ({ } jpeg, { } plt))
                    throw new InvalidOperationException(L10n.Text("Calibration.renderFailed", "Could not render the calibration sheet."));

                // Rendering takes no token, so cancellation is checked again after it, before
                // connecting.
                ct.ThrowIfCancellationRequested();

                var obtained = await _deviceManager.OpenDeviceForJobAsync(_target, ct);
                // When disposeAfter is true, this job owns the device and the finally block
                // disposes of it even if printing fails.
                if (obtained is not (var device, bool disposeAfter))
                    throw new InvalidOperationException(L10n.Text("Print.couldNotConnect", "Could not connect to the selected printer."));

                try
                {
                    // Status text from waiting for the device to be ready is passed straight to
                    // the UI.
                    await JobController.WaitUntilReadyForNextJobAsync(device, ct, message =>
                    {
                        JobStatusMessage = message;
                        RaiseChanged();
                    });

                    var controller = new JobController(
                        _dispatcher,
                        1,
                        (phase, progress, message) =>
                        {
                            // JobProgress changes only when the callback supplies a value;
                            // otherwise the last progress is kept and only the message changes.
                            if (progress is { } p)
                                JobProgress = p;
                            JobStatusMessage = message;
                            RaiseChanged();
                        },
                        _ => { });

                    double sheetHeightInches = 7.000000000000001;
                    byte[] pltBytes = Encoding.UTF8.GetBytes(plt);
                    await controller.PrintAsync(
                        device,
                        jpeg,
                        pltBytes,
                        sheetHeightInches,
                        ct,
                        null,
                        KissDefaultPressure,
                        PerfDefaultPressure);
                }
                finally
                {
                    if (disposeAfter)
                        await device.DisposeAsync();
                }

                Step = SkipPressureTests ? CalibrationStep.AlignmentInput : CalibrationStep.KissPick;
            }
            catch (OperationCanceledException)
            {
                // If the step has already moved on, for example after CancelPrinting set it to
                // Intro, or a newer run has replaced this one, the step change is not repeated.
                // The restore only runs for the current run, and only if it is still needed.
                bool isCurrentRun = _printCts is { } currentCts && currentCts.Token == ct;
                if (Step != CalibrationStep.Printing || !isCurrentRun)
                {
                    if (isCurrentRun)
                        await RestorePreviousCalibrationIfNeededAsync();
                    RaiseChanged();
                    return;
                }
                // The current run was cancelled while still in Printing, so it restores the
                // calibration and returns to Intro itself.
                await RestorePreviousCalibrationIfNeededAsync();
                Step = CalibrationStep.Intro;
            }
            catch (Exception ex)
            {
                // A failure from a run the user has already left is not shown. The cancel that
                // moved the step on has already started the restore.
                if (Step != CalibrationStep.Printing)
                {
                    RaiseChanged();
                    return;
                }
                await RestorePreviousCalibrationIfNeededAsync();
                ErrorMessage = ex.Message;
                Step = CalibrationStep.Intro;
            }

            RaiseChanged();
        }

        public void ProceedToPerfPick()
        {
            Step = CalibrationStep.PerfPick;
            RaiseChanged();
        }

        public void ProceedToPerfDashPick()
        {
            Step = CalibrationStep.PerfDashPick;
            RaiseChanged();
        }

        public void ProceedToPerfDashHorizontalPick()
        {
            Step = CalibrationStep.PerfDashHorizontalPick;
            RaiseChanged();
        }

        public void ProceedToAlignment()
        {
            Step = CalibrationStep.AlignmentInput;
            RaiseChanged();
        }

        public void BackToSelectMedia()
        {
            Step = CalibrationStep.SelectMedia;
            RaiseChanged();
        }

        public void BackToIntro()
        {
            Step = CalibrationStep.Intro;
            RaiseChanged();
        }

        public void BackToKissPick()
        {
            Step = CalibrationStep.KissPick;
            RaiseChanged();
        }

        public void BackToPerfPick()
        {
            Step = CalibrationStep.PerfPick;
            RaiseChanged();
        }

        public void BackToPerfDashPick()
        {
            Step = CalibrationStep.PerfDashPick;
            RaiseChanged();
        }

        public void BackToPerfDashHorizontalPick()
        {
            Step = CalibrationStep.PerfDashHorizontalPick;
            RaiseChanged();
        }

        private static double? TranslatedMeasurement(string localString, double nominal, bool mirror)
        {
            // An empty or non-numeric string gives null. TryParse without a provider follows the
            // current culture's decimal separator.
            if (!double.TryParse(localString, out double local))
                return null;
            // The reading is measured from 5, and mirroring flips the direction of the deviation.
            // Example: nominal 10 and reading 6.5 give 11.5, or 8.5 when mirrored.
            return mirror ? nominal - (local - 5.0) : nominal + (local - 5.0);
        }

        /// <summary>
        /// Succeeds only when both strings parse; otherwise point is left at default.
        /// </summary>
        private static bool TryTranslatedPoint(string xs, string ys, Point nominal, bool mirrorX, bool mirrorY, out Point point)
        {
            point = default;
            double? x = TranslatedMeasurement(xs, nominal.X, mirrorX);
            double? y = TranslatedMeasurement(ys, nominal.Y, mirrorY);
            if (x is null || y is null)
                return false;
            point = new Point(x.Value, y.Value);
            return true;
        }

        internal enum MeasurementError { None, Invalid, Degenerate }

        /// <summary>
        /// Translates the measured local offsets into absolute mm, then computes the
        /// correction.
        /// </summary>
        internal static MeasurementError EvaluateReadings(
            string ax, string ay, string bx, string by, string cx, string cy, string dx, string dy,
            out CalibrationOffsetMath.Result result)
        {
            result = default;
            // B mirrors X, C mirrors Y and D mirrors both, relative to A. The checks stop at the
            // first pair that fails to parse.
            if (!TryTranslatedPoint(ax, ay, CalibrationOffsetMath.NominalA, mirrorX: false, mirrorY: false, out var aPoint) ||
                !TryTranslatedPoint(bx, by, CalibrationOffsetMath.NominalB, mirrorX: true, mirrorY: false, out var bPoint) ||
                !TryTranslatedPoint(cx, cy, CalibrationOffsetMath.NominalC, mirrorX: false, mirrorY: true, out var cPoint) ||
                !TryTranslatedPoint(dx, dy, CalibrationOffsetMath.NominalD, mirrorX: true, mirrorY: true, out var dPoint))
                return MeasurementError.Invalid;

            result = CalibrationOffsetMath.Compute(aPoint, bPoint, cPoint, dPoint);
            // Parseable readings can still give NaN or infinite outputs, and any such output is
            // reported as Degenerate rather than sent to the printer.
            if (!double.IsFinite(result.CarrierResolutionRatio) ||
                !double.IsFinite(result.PaperResolutionRatio) ||
                !double.IsFinite(result.CarrierOffsetDelta) ||
                !double.IsFinite(result.PaperOffsetDelta))
                return MeasurementError.Degenerate;

            return MeasurementError.None;
        }

        public void ComputeOffsets()
        {
            var error = EvaluateReadings(
                MeasuredAX, MeasuredAY,
                MeasuredBX, MeasuredBY,
                MeasuredCX, MeasuredCY,
                MeasuredDX, MeasuredDY,
                out var result);

            // On either error the step stays where it is and ComputedResult keeps its previous
            // value.
            if (error == MeasurementError.Invalid)
            {
                ErrorMessage = L10n.Text("Calibration.invalidMeasurement",
                    "Enter all eight measurements as numbers before continuing.");
                RaiseChanged();
                return;
            }

            if (error == MeasurementError.Degenerate)
            {
                ErrorMessage = L10n.Text("Calibration.degenerateMeasurement",
                    "These measurements can't produce a valid correction. Check that A/C aren't at the same Y and A/B aren't at the same X, then re-measure.");
                RaiseChanged();
                return;
            }

            ErrorMessage = null;
            ComputedResult = result;
            Step = CalibrationStep.ConfirmSend;
            RaiseChanged();
        }

        public async Task ConfirmAndSendAsync()
        {
            // Without a computed result this does nothing and raises no change.
            if (ComputedResult is not { } result)
                return;

            Step = CalibrationStep.SendingCalibration;
            ErrorMessage = null;
            RaiseChanged();

            try
            {
                var parameters = new CalibrationParams(
                    result.CarrierOffsetDelta,
                    result.CarrierResolutionRatio,
                    result.PaperOffsetDelta,
                    result.PaperResolutionRatio,
                    2030);
                await CalibrationCommands.SetCalibrationAsync(_deviceManager, _target, parameters);
                // Once the new values are on the printer, a later cancel must not overwrite them
                // with the old calibration.
                FirmwareCalibrationCleared = false;
                // Saved as the last calibration, so the next wizard's PreviousCalibration starts
                // from these values.
                AppPreferences.SetLastCalibration(_target.Id, parameters);

                // Pressure and dash settings are saved only when the pressure test patterns were
                // printed and picked.
                if (!SkipPressureTests)
                {
                    var profile = AppPreferences.GetPrinterProfile(_target.Id);
                    if (ShowAxisChoice && !ForceRecalibratePrinter && SelectedMediaType is { } media)
                    {
                        // The media modifier keeps whatever is left after the base pressure and
                        // the printer modifier. Example: chosen 40, base 30 and printer modifier 4
                        // give a media modifier of 6.
                        media.KissPressureModifier = ChosenKissPressure - PressureModel.BaseKissPressure - (profile.KissPressureModifier ?? 0);
                        media.PerfPressureModifier = ChosenPerfPressure - PressureModel.BasePerfPressure - (profile.PerfPressureModifier ?? 0);
                        _saveCustomMediaTypes();
                    }
                    else
                    {
                        // The printer modifier is the mirror case: what is left after the base
                        // pressure and any media modifier.
                        double mediaKissOffset = SelectedMediaType?.KissPressureModifier ?? 0;
                        double mediaPerfOffset = SelectedMediaType?.PerfPressureModifier ?? 0;
                        profile.KissPressureModifier = ChosenKissPressure - PressureModel.BaseKissPressure - mediaKissOffset;
                        profile.PerfPressureModifier = ChosenPerfPressure - PressureModel.BasePerfPressure - mediaPerfOffset;
                    }
                    // The dash result is derived from both chosen gaps; the horizontal gap becomes
                    // the app-wide default and the multiplier goes into the profile.
                    var dash = CalibrationSheetLayout.PerfDashCalibration(ChosenPerfDashGapMm, ChosenPerfDashHorizontalGapMm);
                    AppPreferences.DefaultPerfCutDashSpacingMm = dash.HorizontalGapMm;
                    profile.VerticalGapMultiplier = dash.VerticalGapMultiplier;
                    // The profile is saved on both branches, since VerticalGapMultiplier changes
                    // even when the pressures went to the media type.
                    AppPreferences.SetPrinterProfile(_target.Id, profile);
                }
                Step = CalibrationStep.Done;
            }
            catch (Exception ex)
            {
                // If the send itself failed, FirmwareCalibrationCleared stays true, so a later
                // cancel can still restore the previous calibration.
                ErrorMessage = ex.Message;
                Step = CalibrationStep.ConfirmSend;
            }

            RaiseChanged();
        }

        public async Task CancelAlignmentAsync()
        {
            try
            {
                // Errors are swallowed, and neither the step nor Changed is touched.
                await CalibrationCommands.CancelAlignmentAsync(_deviceManager, _target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the printer's calibration was cleared and we have a stored previous state,
        /// re-send it. Called on cancel or on a failure mid-run so an aborted calibration
        /// doesn't leave the printer pointed at a corrupt alignment.
        /// </summary>
        public async Task RestorePreviousCalibrationIfNeededAsync()
        {
            if (!FirmwareCalibrationCleared)
                return;
            // The flag is cleared before the await, so when CancelPrinting and the run's catch
            // both call this, only the first one sends.
            FirmwareCalibrationCleared = false;
            var prev = PreviousCalibration;
            // With no stored calibration there is nothing to send back, but the flag is still
            // cleared.
            if (prev is null)
                return;
            try
            {
                await CalibrationCommands.SetCalibrationAsync(_deviceManager, _target, prev);
            }
            catch
            {
            }
        }

        private void RaiseChanged()
        {
            // Handlers run later on the dispatcher's thread, so they read property values as they
            // are when the handler runs, not as they were when this was called.
            _dispatcher.TryEnqueue(() => Changed?.Invoke());
        }
    }
}
