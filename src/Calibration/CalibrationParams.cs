/*
 * Immutable record of carrier and paper offset deltas and resolution ratios, with media-type and
 * dynamic-offset defaults.
 */
namespace BriroLia.Calibration;

public sealed record CalibrationParams(
    double CarrierOffsetDelta,
    double CarrierResolutionRatio,
    double PaperOffsetDelta,
    double PaperResolutionRatio,
    int    MediaType                = 2030,
    bool   PaperDynamicOffsetEnable = false);
