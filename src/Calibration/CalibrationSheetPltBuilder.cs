/*
 * Builds one space-separated plotter command string for cutting the calibration sheet. Build keeps
 * a token list and the last emitted pressure as local state. SetPressure and CutPolyline append to
 * that list, while DashedPolylineTokens returns its own tokens for Build to append. Shapes are
 * laid out in millimetres by the layout class, and every coordinate is converted to plotter units
 * by PltToken. Cuts go in a fixed order: corner arms, kiss icon outlines, perforated icon
 * outlines, vertical dash lines and horizontal dash lines, then a final pen-up move and
 * terminator.
 */
using BriroLia.Device;
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace BriroLia.Calibration
{
    public static class CalibrationSheetPltBuilder
    {
        /// <summary>
        /// Plotter units per millimetre: PltToken multiplies every mm value by this and rounds, so
        /// 2.5 mm becomes 100 units.
        /// </summary>
        private const double Scale = 40.0;
        /// <summary>
        /// Each rounded corner is approximated by this many chords, which gives 7 points per corner
        /// and 28 per rounded rectangle.
        /// </summary>
        private const int ArcSegmentsPerCorner = 6;

        /// <summary>
        /// With kissOnly, every shape is cut solid at the kiss pressure, per-letter deltas are
        /// ignored and perfDefaultPressure is never used; the kiss icon loop still clamps that
        /// pressure to 1–100.
        /// </summary>
        public static string Build(int kissDefaultPressure, int perfDefaultPressure, bool kissOnly = false)
        {
            // The list starts with the header tokens and the initial pressure, so currentKp starts
            // equal to it and the first later SetPressure with the same value adds nothing.
            var tokens = new List<string> { "IN", "VER0.1.0", $"KP{kissDefaultPressure}" };
            int currentKp = kissDefaultPressure;

            // Adds a KP token only when the pressure changes, so several shapes cut at one
            // pressure share one KP token ahead of them.
            void SetPressure(int kp)
            {
                if (currentKp == kp)
                    return;

                tokens.Add($"KP{kp}");
                currentKp = kp;
            }

            // Raises the pen to the first point, lowers it there, then cuts to each later point. A
            // closed shape repeats the first point so the outline ends where it began. An empty
            // list emits nothing.
            void CutPolyline(IReadOnlyList<Point> points, bool closed)
            {
                if (points.Count == 0)
                    return;

                Point start = points[0];
                tokens.Add(PltToken("U", start));
                tokens.Add(PltToken("D", start));
                for (int i = 1; i < points.Count; i++)
                    tokens.Add(PltToken("D", points[i]));
                if (closed)
                    tokens.Add(PltToken("D", start));
            }

            SetPressure(kissDefaultPressure);
            // The edge values are the sheet edges in mm: 101.6 across and 177.8 down. Each arm
            // is cut from the end nearest its edge toward the inside.
            foreach (var (arms, edgeY, edgeX) in new (CalibrationSheetLayout.CornerArms, double, double)[]
            {
                (CalibrationSheetLayout.CornerArmsA, 0, 0),
                (CalibrationSheetLayout.CornerArmsB, 0, CalibrationSheetLayout.WidthMm),
                (CalibrationSheetLayout.CornerArmsC, CalibrationSheetLayout.HeightMm, 0),
                (CalibrationSheetLayout.CornerArmsD, CalibrationSheetLayout.HeightMm, CalibrationSheetLayout.WidthMm),
            })
            {
                // Example: with VerticalY0 12, VerticalY1 2 and edge 0, the near end is 2, so the
                // arm is cut from Y 2 to Y 12.
                var (verticalNear, verticalFar) = OrderedOutsideIn(arms.VerticalY0, arms.VerticalY1, edgeY);
                CutPolyline(new[] { new Point(arms.VerticalX, verticalNear), new Point(arms.VerticalX, verticalFar) }, false);
                var (horizontalNear, horizontalFar) = OrderedOutsideIn(arms.HorizontalX0, arms.HorizontalX1, edgeX);
                CutPolyline(new[] { new Point(horizontalNear, arms.HorizontalY), new Point(horizontalFar, arms.HorizontalY) }, false);
            }

            foreach (char letter in CalibrationSheetLayout.Letters)
            {
                // The wizard's ChosenKissPressure uses the same delta lookup and 1–100 clamp, so a
                // letter picked on the printed sheet maps back to the pressure cut here. A letter
                // with no delta is cut at the default.
                int delta = kissOnly ? 0 : CalibrationSheetLayout.LetterPressureDelta.GetValueOrDefault(letter);
                SetPressure(Math.Clamp(kissDefaultPressure + delta, 1, 100));
                CutPolyline(RoundedRectPoints(
                    CalibrationSheetLayout.IconRectMm(CalibrationSheetLayout.KissColumnCenterXMm, letter),
                    CalibrationSheetLayout.IconCornerRadiusMm), true);
            }

            var dashGaps = CalibrationSheetLayout.PerfDashGapMm;
            double dashLength = CalibrationSheetLayout.PerfDashLengthMm;
            // Every perforated icon outline uses this one gap: the 'C' entry of PerfDashGapMm, or
            // 50/1000 mm when there is none. Only the dash lines below use per-letter gaps.
            double defaultGap = dashGaps.GetValueOrDefault('C', 50d / 1000d);
            foreach (char letter in CalibrationSheetLayout.Letters)
            {
                var points = RoundedRectPoints(
                    CalibrationSheetLayout.IconRectMm(CalibrationSheetLayout.PerfColumnCenterXMm, letter),
                    CalibrationSheetLayout.IconCornerRadiusMm);
                if (kissOnly)
                {
                    SetPressure(kissDefaultPressure);
                    CutPolyline(points, true);
                }
                else
                {
                    int delta = CalibrationSheetLayout.LetterPressureDelta.GetValueOrDefault(letter);
                    SetPressure(Math.Clamp(perfDefaultPressure + delta, 1, 100));
                    // The dashed outline starts at the same point as the kiss outline, and the
                    // dash pattern carries over the corners instead of restarting on each side.
                    tokens.AddRange(DashedPolylineTokens(points, true, dashLength, defaultGap));
                }
            }

            var verticalGaps = CalibrationSheetLayout.PerfDashVerticalGapMm;
            if (!kissOnly)
                SetPressure(Math.Clamp(perfDefaultPressure, 1, 100));
            foreach (char letter in CalibrationSheetLayout.Letters)
            {
                // GetValueOrDefault gives X 0 for a letter without an entry.
                double x = CalibrationSheetLayout.PerfDashLineXMm.GetValueOrDefault(letter);
                var points = new[]
                {
                    new Point(x, CalibrationSheetLayout.PerfDashLineY0Mm),
                    new Point(x, CalibrationSheetLayout.PerfDashLineY1Mm),
                };
                if (kissOnly)
                {
                    SetPressure(kissDefaultPressure);
                    CutPolyline(points, false);
                }
                else
                {
                    // Uses the letter's vertical gap, or the outline gap when the letter has no
                    // entry.
                    double gap = verticalGaps.GetValueOrDefault(letter, defaultGap);
                    tokens.AddRange(DashedPolylineTokens(points, false, CalibrationSheetLayout.PerfDashLengthMm, gap));
                }
            }

            var horizontalGaps = CalibrationSheetLayout.PerfDashGapMm;
            foreach (char letter in CalibrationSheetLayout.Letters)
            {
                double y = CalibrationSheetLayout.PerfDashHorizontalLineYMm.GetValueOrDefault(letter);
                var points = new[]
                {
                    new Point(CalibrationSheetLayout.PerfDashHorizontalLineX0Mm, y),
                    new Point(CalibrationSheetLayout.PerfDashHorizontalLineX1Mm, y),
                };
                if (kissOnly)
                {
                    SetPressure(kissDefaultPressure);
                    CutPolyline(points, false);
                }
                else
                {
                    double gap = horizontalGaps.GetValueOrDefault(letter, defaultGap);
                    tokens.AddRange(DashedPolylineTokens(points, false, CalibrationSheetLayout.PerfDashLengthMm, gap));
                }
            }

            // PltToken would give HeightMm × Scale as the first coordinate of the mm point (0, 0),
            // so this leaves the pen raised at the layout origin: 177.8 × 40 = 7112 gives U7112,0.
            int bottomDownUnits = (int)Math.Round(CalibrationSheetLayout.HeightMm * Scale);
            tokens.Add($"U{bottomDownUnits},0");
            tokens.Add("@");

            return string.Join(" ", tokens);
        }

        private static (double Near, double Far) OrderedOutsideIn(double a, double b, double edge)
        {
            // Returns the endpoint closer to the edge first and keeps the given order on a tie.
            // Example: a 10, b 2 and edge 0 give (2, 10).
            return Math.Abs(a - edge) <= Math.Abs(b - edge) ? (a, b) : (b, a);
        }

        private static string PltToken(string prefix, Point mm)
        {
            // The first number is the distance from the Y = HeightMm edge and the second is X,
            // both in plotter units. Example: the point (10, 20) mm gives (177.8 − 20) × 40 = 6312
            // and 10 × 40 = 400, which is D6312,400.
            int y = (int)Math.Round((CalibrationSheetLayout.HeightMm - mm.Y) * Scale);
            int x = (int)Math.Round(mm.X * Scale);
            return $"{prefix}{y},{x}";
        }

        private static Point[] RoundedRectPoints(CalibrationSheetLayout.RectMm rect, double cornerRadius, int segmentsPerCorner = ArcSegmentsPerCorner)
        {
            // The radius is capped at half the shorter side so opposite arcs cannot overlap; a 10
            // × 4 rectangle with radius 3 uses r = 2.
            double r = Math.Min(cornerRadius, Math.Min(rect.Width / 2, rect.Height / 2));
            // With Y growing downward, the corners run top-left, top-right, bottom-right,
            // bottom-left. Each arc sweeps a quarter turn from its start angle, so the top-left
            // arc goes from the left side (π) to the top side. The straight sides are the gaps
            // between one arc's last point and the next arc's first point.
            var corners = new[]
            {
                (new Point(rect.Left + r, rect.Top + r), Math.PI),
                (new Point(rect.Right - r, rect.Top + r), -Math.PI / 2),
                (new Point(rect.Right - r, rect.Bottom - r), 0),
                (new Point(rect.Left + r, rect.Bottom - r), Math.PI / 2),
            };
            var points = new List<Point>();
            foreach (var (center, startAngle) in corners)
            {
                // The bound is inclusive, so each arc includes both of its end points.
                for (int i = 0; i <= segmentsPerCorner; i++)
                {
                    double angle = startAngle + (Math.PI / 2) * i / segmentsPerCorner;
                    points.Add(new Point(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle)));
                }
            }
            return points.ToArray();
        }

        /// <summary>
        /// Walks the path while tracking how much of the current dash or gap is left. Each time
        /// that runs out inside a segment, it emits the split point and switches between D and U.
        /// Example: one 5 mm segment with dash 2 and gap 1 gives D at 2, U at 3 and D at 5, leaving
        /// 0 mm of dash for the next segment.
        /// </summary>
        private static List<string> DashedPolylineTokens(IReadOnlyList<Point> points, bool closed, double dashMm, double gapMm)
        {
            var tokens = new List<string>();
            if (points.Count == 0)
                return tokens;
            var path = new List<Point>(points);
            if (closed)
                path.Add(points[0]);
            if (path.Count < 2)
                return tokens;

            Point current = path[0];
            tokens.Add(PltToken("U", current));
            bool penDown = true;
            // The walk starts at the beginning of a full dash, with the pen treated as down.
            double remaining = dashMm;

            for (int i = 1; i < path.Count; i++)
            {
                Point next = path[i];
                Point segStart = current;
                double segRemaining = Distance(segStart, next);

                // The tolerance stops the loop on rounding residue instead of emitting an extra,
                // almost zero-length move.
                while (segRemaining > 1e-9)
                {
                    if (remaining >= segRemaining)
                    {
                        remaining -= segRemaining;
                        tokens.Add(PltToken(penDown ? "D" : "U", next));
                        segStart = next;
                        segRemaining = 0;
                    }
                    else
                    {
                        double ratio = remaining / segRemaining;
                        var split = new Point(
                            segStart.X + (next.X - segStart.X) * ratio,
                            segStart.Y + (next.Y - segStart.Y) * ratio);
                        tokens.Add(PltToken(penDown ? "D" : "U", split));
                        segRemaining -= remaining;
                        segStart = split;
                        penDown = !penDown;
                        // After the switch, a new dash follows a gap and a new gap follows a dash.
                        remaining = penDown ? dashMm : gapMm;
                    }
                }
                current = next;
            }

            return tokens;
        }

        private static double Distance(Point a, Point b) =>
            Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }
}
