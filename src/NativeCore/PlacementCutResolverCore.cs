/*
 * Turns a JSON description of a placement and its cut layers into JSON listing the cut paths to
 * output, or returns null if the input cannot be read or any step throws. ResolveLayer resolves
 * each visible layer with a path, rounding its corners and then applying the cut margin.
 * PeelTabLayerId picks at most one perf-cut layer, and that layer's output becomes a perf path
 * plus a separate chord from PeelTabGeometryCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroLia.NativeCore;

/// <summary>
/// Resolves a placement's cut layers into the output cut paths: corner
/// rounding, cut margin and an optional peel tab on one perf-cut layer.
/// Coordinates are layer-local millimetres.
/// </summary>
internal static class PlacementCutResolverCore
{
    /// <summary>
    /// Missing JSON fields keep these defaults: enabled, 6 mm radius, zero offset.
    /// </summary>
    internal sealed class PeelTabInput
    {
        public bool Enabled { get; set; } = true;
        public double RadiusMM { get; set; } = 6;
        public double LateralOffsetMM { get; set; }
    }

    private sealed class ResolveInput
    {
        public Guid PlacementID { get; set; }
        public Guid StickerID { get; set; }
        public double WidthMM { get; set; }
        public double HeightMM { get; set; }
        public PeelTabInput? PeelTab { get; set; }
        public Guid? PeelTabLayerID { get; set; }
        public List<CutLayerInput> CutLayers { get; set; } = new();
    }

    private sealed class CutLayerInput
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "Cut";
        public bool Visible { get; set; } = true;
        public CutPathCore? Path { get; set; }
        public string Kind { get; set; } = "rectangle";
        public bool PerfCut { get; set; }
        public bool DieCut { get; set; }
        public double CutMarginMM { get; set; }
        public bool AppliesCutMargin { get; set; }
        public double CornerRadiusMM { get; set; }
    }

    private sealed class ResolvedCutOutput
    {
        public ResolvedCutOutput(bool perfCut, bool dieCut, string name, Guid? sourceLayerId, CutPathCore path)
        {
            PerfCut = perfCut;
            DieCut = dieCut;
            Name = name;
            SourceLayerId = sourceLayerId;
            Path = path;
        }

        public bool PerfCut { get; }
        public bool DieCut { get; }
        public string Name { get; }
        /// <summary>
        /// Pins the JSON name, since camel-case naming alone would write sourceLayerId.
        /// </summary>
        [JsonPropertyName("sourceLayerID")]
        public Guid? SourceLayerId { get; }
        public CutPathCore Path { get; }
    }

    public static string? Resolve(string inputJson)
    {
        try
        {
            var input = JsonSerializer.Deserialize<ResolveInput>(inputJson, CoreJson.Camel);
            if (input == null)
            {
                return null;
            }

            var resolved = input.CutLayers
                .Where(l => l.Visible && l.Path != null)
                .Select(layer => (Layer: layer, Path: ResolveLayer(layer, input.WidthMM, input.HeightMM)))
                .ToList();
            var peelTabLayerId = PeelTabLayerId(resolved, input.PeelTabLayerID);
            // The placement must also exceed 1 mm in both directions; at 0.5 mm wide, every layer
            // is emitted unchanged.
            var applyPeelTab = input.PeelTab is { Enabled: true } &&
                peelTabLayerId != null &&
                input.WidthMM > 1 &&
                input.HeightMM > 1;

            var outputs = new List<ResolvedCutOutput>();
            foreach (var (layer, layerPath) in resolved)
            {
                if (applyPeelTab && layer.Id == peelTabLayerId)
                {
                    var tab = input.PeelTab!;
                    var peelTab = PeelTabGeometryCore.Resolve(layerPath, input.WidthMM, input.HeightMM, tab.RadiusMM, tab.LateralOffsetMM);
                    // If the tab geometry cannot be built, the layer falls through to its ordinary
                    // output below.
                    if (peelTab != null)
                    {
                        outputs.Add(new ResolvedCutOutput(true, false, layer.Name, layer.Id, peelTab.PerfPath));
                        // The chord is neither perf nor die cut and has no source layer.
                        outputs.Add(new ResolvedCutOutput(false, false, "Peel tab chord", null, peelTab.KissChord));
                        continue;
                    }
                }

                // The first flag is also set for die cuts, so a die-cut layer comes out as (true,
                // true) and a perf-only layer as (true, false).
                outputs.Add(new ResolvedCutOutput(layer.PerfCut || layer.DieCut, layer.DieCut, layer.Name, layer.Id, layerPath));
            }

            return JsonSerializer.Serialize(outputs, CoreJson.Camel);
        }
        catch
        {
            return null;
        }
    }

    private static CutPathCore ResolveLayer(CutLayerInput layer, double widthMm, double heightMm)
    {
        var path = layer.Path?.Clone() ?? CutPathCore.BoundingBox();
        // Values within 1e-9 of zero count as unset, while negative values still apply.
        if (Math.Abs(layer.CornerRadiusMM) > 1e-9)
        {
            var rounded = path.RoundedCorners(layer.CornerRadiusMM, widthMm, heightMm);
            // A rounding or offset result that is not drawable and finite is dropped, and the
            // previous path is kept.
            if (rounded.IsDrawableFinite)
            {
                path = rounded;
            }
        }

        if (Math.Abs(layer.CutMarginMM) > 1e-9)
        {
            var expanded = path.OffsetBy(layer.CutMarginMM, widthMm, heightMm);
            // An offset that leaves no subpaths is returned as an empty path rather than falling
            // back to the bounding box.
            if (expanded != null && expanded.Subpaths != null && expanded.Subpaths.Count == 0)
            {
                return expanded;
            }
            if (expanded is { IsDrawableFinite: true })
            {
                path = expanded;
            }
        }

        // Whichever step produced it, an undrawable final path is replaced by the bounding box.
        return path.IsDrawableFinite ? path : CutPathCore.BoundingBox();
    }

    private static Guid? PeelTabLayerId(List<(CutLayerInput Layer, CutPathCore Path)> resolved, Guid? preferred)
    {
        // Only perf-cut, non-die-cut layers whose resolved path has exactly one subpath qualify.
        var candidates = resolved
            .Where(entry => entry.Layer.PerfCut && !entry.Layer.DieCut && entry.Path.Subpaths.Count == 1)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }
        if (preferred != null)
        {
            var pref = preferred.Value;
            // A preferred id that is not a candidate gives null, with no fallback to another
            // layer.
            return candidates.Any(entry => entry.Layer.Id == pref) ? pref : (Guid?)null;
        }
        // Without a preference, the candidate with the largest LocalBounds(1, 1) area wins.
        return candidates
            .MaxBy(entry => entry.Path.LocalBounds(1, 1).Area)
            .Layer.Id;
    }
}
