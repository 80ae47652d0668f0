/*
 * Supports the main window's cut-path node editing. Static helpers copy an editable cut path into
 * a core path to measure its normalized bounds, and remap every node and handle from one bounds
 * rectangle to another. Other helpers build path strings inside the unit square for rectangle,
 * ellipse, polygon, star and heart cut shapes. The overlay methods build a XAML canvas on a
 * placement's grid holding the layer outline, a dashed box around the nodes, handle lines and
 * dots, and node dots that carry their node item in Tag and are wired to the pointer handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using BriroLia.Models;
using BriroLia.NativeCore;
using BriroLia.Views;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the editable path into a CutPathCore and measures it with LocalBounds(1, 1). A
        /// path with zero width or height, such as nodes all on one horizontal line, returns null.
        /// Otherwise 0.5 is added to X and Y, so a local X of -0.2 is returned as 0.3.
        /// </summary>
        private static NormalizedBounds? NormalizedPathBounds(EditableCutPath path)
        {
            // Each subpath and node is copied one to one, and absent handles stay null.
            CutPathCore core = new()
            {
                Subpaths = path.Subpaths.Select(subpath => new SubpathCore
                {
                    Closed = subpath.Closed,
                    Nodes = subpath.Nodes.Select(node => new CutNodeCore
                    {
                        Point = new Pt(node.P.X, node.P.Y),
                        InHandle = node.I is null ? null : new Pt(node.I.X, node.I.Y),
                        OutHandle = node.O is null ? null : new Pt(node.O.X, node.O.Y),
                    }).ToList(),
                }).ToList(),
            };
            RectD bounds = core.LocalBounds(1, 1);
            return bounds.Width > 0 && bounds.Height > 0
                ? new NormalizedBounds(bounds.X + 0.5, bounds.Y + 0.5, bounds.Width, bounds.Height)
                : null;
        }

        private static void TransformCutPath(EditableCutPath path, NormalizedBounds from, NormalizedBounds to)
        {
            // Maps a point proportionally between the two rectangles. With from X 0 and width 0.5,
            // and to X 0.2 and width 1, a point at X 0.25 goes to 0.2 + 0.25 / 0.5 * 1 = 0.7.
            PathPoint Transform(PathPoint point) => new(
                to.X + ((point.X - from.X) / from.Width * to.Width),
                to.Y + ((point.Y - from.Y) / from.Height * to.Height));

            // A zero source width or height would divide by zero and give infinite or NaN
            // coordinates, so the path is left unchanged.
            if (from.Width <= 0 || from.Height <= 0)
            {
                return;
            }

            foreach (EditableSubpath subpath in path.Subpaths)
            {
                foreach (EditableCutNode node in subpath.Nodes)
                {
                    node.P = Transform(node.P);
                    // Handles use the same mapping as their node, so curves keep their shape while
                    // they scale and move with it.
                    if (node.I is not null) node.I = Transform(node.I);
                    if (node.O is not null) node.O = Transform(node.O);
                }
            }
        }

        private static string NextCutLayerName(StickerItem sticker)
        {
            // The number is one past the current layer count, so a sticker with two cut layers
            // proposes "Cut 3".
            return L10n.Text("CutLayer.nextName", "Cut {number}", ("number", sticker.CutLayers.Count + 1));
        }

        private static string CreateRectanglePath()
        {
            // A closed square spanning the full unit square, from 0 to 1 on both axes.
            return "M 0 0 L 1 0 L 1 1 L 0 1 Z";
        }

        private static string CreateEllipsePath()
        {
            // k scales the control-point offsets. With it, 0.5 + 0.5 * k is about 0.776 and 0.5 -
            // 0.5 * k is about 0.224.
            double k = 0.5522847498;
            // Four cubic segments start at the right midpoint (1, 0.5) and pass through the
            // bottom, left and top midpoints before closing.
            return
                $"M 1 0.5 C 1 {Fmt(0.5 + 0.5 * k)} {Fmt(0.5 + 0.5 * k)} 1 0.5 1 C {Fmt(0.5 - 0.5 * k)} 1 0 {Fmt(0.5 + 0.5 * k)} 0 0.5 C 0 {Fmt(0.5 - 0.5 * k)} {Fmt(0.5 - 0.5 * k)} 0 0.5 0 C {Fmt(0.5 + 0.5 * k)} 0 1 {Fmt(0.5 - 0.5 * k)} 1 0.5 Z";
        }

        private static string CreateShapePath(CutShapeDto shape)
        {
            // Any other Kind, including null, builds a star from Points and InnerRatio.
            return shape.Kind switch
            {
                "polygon" => CreateRegularPolygonPath(shape.Sides),
                "heart" => CreateHeartPath(),
                _ => CreateStarPath(shape.Points, shape.InnerRatio),
            };
        }

        private static string CreateRegularPolygonPath(int sides)
        {
            // The side count is clamped to 3 through 24. A radius of 0.48 around the centre leaves
            // a 0.02 margin inside the unit square.
            int count = Math.Clamp(sides, 3, 24);
            const double cx = 0.5, cy = 0.5, outer = 0.48;
            var parts = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // The first vertex is at angle -π/2, which puts it at (0.5, 0.02). With four sides
                // the vertices are (0.5, 0.02), (0.98, 0.5), (0.5, 0.98) and (0.02, 0.5).
                double angle = -Math.PI / 2 + i * 2 * Math.PI / count;
                double x = cx + Math.Cos(angle) * outer, y = cy + Math.Sin(angle) * outer;
                parts.Add($"{(i == 0 ? "M" : "L")} {Fmt(x)} {Fmt(y)}");
            }
            parts.Add("Z");
            return string.Join(" ", parts);
        }

        private static string CreateStarPath(int points, double innerRatio)
        {
            // The point count is clamped to 3 through 24, and the inner ratio to 0.1 through 0.9.
            int p = Math.Clamp(points, 3, 24); double inner = Math.Clamp(innerRatio, 0.1, 0.9);
            const double cx = 0.5, cy = 0.5, outer = 0.48;
            var parts = new List<string>();
            for (int i = 0; i < p * 2; i++)
            {
                // The loop makes 2p vertices spaced π/p apart, alternating between the outer
                // radius and the outer radius times inner. With p = 5 and inner = 0.5 there are
                // ten vertices 36° apart, and the inner ones sit at radius 0.24.
                double angle = -Math.PI / 2 + i * Math.PI / p, r = i % 2 == 0 ? outer : outer * inner;
                double x = cx + Math.Cos(angle) * r, y = cy + Math.Sin(angle) * r;
                parts.Add($"{(i == 0 ? "M" : "L")} {Fmt(x)} {Fmt(y)}");
            }
            parts.Add("Z");
            return string.Join(" ", parts);
        }

        private static string CreateHeartPath()
        {
            // A fixed heart with its tip at (0.5, 0.9). Its two lobes meet at (0.5, 0.28).
            return "M 0.5 0.9 " +
                   "C 0.18 0.66 0.05 0.44 0.16 0.25 " +
                   "C 0.27 0.07 0.43 0.12 0.5 0.28 " +
                   "C 0.57 0.12 0.73 0.07 0.84 0.25 " +
                   "C 0.95 0.44 0.82 0.66 0.5 0.9 Z";
        }

        private static bool IsDuplicateSticker(StickerItem sticker, StickerItem existing)
        {
            // A matching Id counts as a duplicate without further checks.
            if (sticker.Id == existing.Id)
            {
                return true;
            }

            // When SourceFileName is null, the file name part of FilePath is used instead.
            var candidateName = sticker.SourceFileName ?? System.IO.Path.GetFileName(sticker.FilePath);
            var existingName = existing.SourceFileName ?? System.IO.Path.GetFileName(existing.FilePath);
            // The second rule needs a non-blank name that matches ignoring case and a non-empty
            // SourceHash that is equal on both. A sticker without a hash therefore matches only by
            // Id.
            return !string.IsNullOrWhiteSpace(candidateName) &&
                   candidateName.Equals(existingName, StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(sticker.SourceHash) &&
                   sticker.SourceHash == existing.SourceHash;
        }

        private void RemoveEmptyLibraryGroups()
        {
            // ToList takes a snapshot first, because removing groups while the Where query still
            // enumerates LibraryGroups would change the collection mid-enumeration.
            foreach (var group in State.LibraryGroups.Where(group => group.Stickers.Count == 0).ToList())
            {
                State.LibraryGroups.Remove(group);
            }
        }

        /// <summary>
        /// Redraws the sheet canvas and also refreshes the inspector panels and command states.
        /// RenderNodeEditor below only redraws.
        /// </summary>
        private void RenderPlacements()
        {
            SheetCanvasControl?.Invalidate();
            UpdateInspectorPanels();
            UpdateCommandStates();
        }

        private void RenderNodeEditor()
        {
            SheetCanvasControl?.Invalidate();
        }

        private void AddPlacementLocalNodeEditor(Grid root, PlacementItem placement, double w, double h)
        {
            // Node coordinates are normalized. Selected nodes take priority; otherwise every node
            // of the editable cut layer is shown.
            var nodes = State.SelectedCutPathNodes.Count > 0
                ? State.SelectedCutPathNodes.ToList()
                : BuildCutPathNodeItems(ResolveEditableCutLayer(false));

            // With no nodes, no overlay is added. This also keeps AddLocalEditBoundingBox from
            // calling Min and Max on an empty collection.
            if (nodes.Count == 0)
            {
                return;
            }

            var overlay = new Canvas { Width = w, Height = h };
            overlay.IsHitTestVisible = true;
            // The z-index of 100 draws the overlay above siblings in root that have a lower
            // z-index.
            Canvas.SetZIndex(overlay, 100);

            AddLocalEditPathOutline(overlay, w, h, ResolveEditableCutLayer(false));
            AddLocalEditBoundingBox(overlay, w, h, nodes);

            foreach (var node in nodes)
            {
                // Converts the normalized node position into pixels of the w by h placement area.
                double nx = node.X * w, ny = node.Y * h;

                // Handle lines are added before the node dots, so the dots draw on top of them.
                AddLocalHandleLine(overlay, w, h, nx, ny, node.InHandleX, node.InHandleY);
                AddLocalHandleLine(overlay, w, h, nx, ny, node.OutHandleX, node.OutHandleY);

                AddLocalHandleDot(overlay, w, h, node.InHandleX, node.InHandleY, 7);
                AddLocalHandleDot(overlay, w, h, node.OutHandleX, node.OutHandleY, 7);

                // Only node dots take hit tests. Tag lets the pointer handlers find the node that
                // was grabbed.
                var dot = new Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 246, 0, 195)),
                    StrokeThickness = 2.5,
                    IsHitTestVisible = true,
                    Tag = node
                };
                dot.PointerPressed += NodeDot_PointerPressed;
                dot.PointerMoved += NodeDot_PointerMoved;
                dot.PointerReleased += NodeDot_PointerReleased;
                // Subtracting half of the 16-pixel size centres the dot on the node.
                Canvas.SetLeft(dot, nx - 8);
                Canvas.SetTop(dot, ny - 8);
                overlay.Children.Add(dot);
            }

            root.Children.Add(overlay);
        }

        private static void AddLocalEditPathOutline(Canvas overlay, double w, double h, CutLayerDto layer)
        {
            // Rectangle layers get a plain full-size rectangle and skip path parsing.
            if (IsRectangleLayer(layer))
            {
                overlay.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = w,
                    Height = h,
                    Stroke = new SolidColorBrush(EditNodeColor),
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(Colors.Transparent),
                    IsHitTestVisible = false
                });
                return;
            }

            var pathData = EffectivePathData(layer);
            if (string.IsNullOrWhiteSpace(pathData)) return;

            // TryLoadPathGeometry is tried only when BuildCutGeometry returns null. If both fail,
            // no outline is drawn.
            var geom = BuildCutGeometry(pathData) ?? TryLoadPathGeometry(pathData);
            if (geom == null) return;
            // Stretch.Fill scales the geometry's extent to exactly w by h.
            overlay.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Width = w,
                Height = h,
                Data = geom,
                Stroke = new SolidColorBrush(EditNodeColor),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                IsHitTestVisible = false
            });
        }

        private static void AddLocalHandleLine(Canvas overlay, double w, double h, double nodeCx, double nodeCy, double hx, double hy)
        {
            // A handle at exactly (0, 0) counts as absent and draws nothing.
            if (hx == 0 && hy == 0) return;
            overlay.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = nodeCx, Y1 = nodeCy, X2 = hx * w, Y2 = hy * h,
                Stroke = new SolidColorBrush(ColorHelper.FromArgb(150, 0, 229, 255)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            });
        }

        private static void AddLocalHandleDot(Canvas overlay, double w, double h, double hx, double hy, double size)
        {
            if (hx == 0 && hy == 0) return;
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Colors.White),
                Stroke = new SolidColorBrush(EditNodeColor),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            // Offsetting by half the size centres the dot on the handle's pixel position.
            Canvas.SetLeft(dot, hx * w - size / 2);
            Canvas.SetTop(dot, hy * h - size / 2);
            overlay.Children.Add(dot);
        }

        /// <summary>Dashed bounding box, with a small square at each corner, around the nodes and their handles.</summary>
        private static void AddLocalEditBoundingBox(Canvas overlay, double w, double h, IReadOnlyCollection<CutPathNodeItem> nodes)
        {
            // A handle that is null falls back to its node coordinate, so it does not widen the
            // box. The nodes collection must not be empty, because Min and Max throw on an empty
            // sequence.
            double minX = nodes.Min(n => new[] { n.X, n.InX ?? n.X, n.OutX ?? n.X }.Min());
            double minY = nodes.Min(n => new[] { n.Y, n.InY ?? n.Y, n.OutY ?? n.Y }.Min());
            double maxX = nodes.Max(n => new[] { n.X, n.InX ?? n.X, n.OutX ?? n.X }.Max());
            double maxY = nodes.Max(n => new[] { n.Y, n.InY ?? n.Y, n.OutY ?? n.Y }.Max());
            // The box is padded by 6 pixels on each side, and Math.Max keeps it at least 1 pixel
            // across. With minX 0.2, maxX 0.6 and w 200, x is 34 and width is 92.
            double x = minX * w - 6, y = minY * h - 6;
            double width = Math.Max(1, (maxX - minX) * w + 12), height = Math.Max(1, (maxY - minY) * h + 12);

            var accent = new SolidColorBrush(HandleAccent);
            var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = width, Height = height,
                Stroke = accent, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Colors.Transparent),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            overlay.Children.Add(rect);

            // Corner squares go clockwise from the top-left. Each 9-pixel square is centred on its
            // corner by subtracting 4.5.
            foreach (var (cx, cy) in new[] { (x, y), (x + width, y), (x + width, y + height), (x, y + height) })
            {
                var q = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 9, Height = 9, Fill = new SolidColorBrush(Colors.White), Stroke = accent, StrokeThickness = 1.5, IsHitTestVisible = false };
                Canvas.SetLeft(q, cx - 4.5);
                Canvas.SetTop(q, cy - 4.5);
                overlay.Children.Add(q);
            }
        }

        private void RenderEditNodeCountBadge(int count, double ox, double oy)
        {
            var badge = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(230, 14, 10, 20)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 3, 6, 3),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = L10n.Text("Canvas.nodeCount", "{count} nodes", ("count", count)),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 10,
                    FontFamily = new FontFamily("Consolas")
                }
            };
            // The badge sits 8 pixels right of and below (ox, oy) but is clamped to zero, so an ox
            // of -20 places it at left 0.
            Canvas.SetLeft(badge, Math.Max(0, ox + 8));
            Canvas.SetTop(badge, Math.Max(0, oy + 8));
            // The badge goes onto NodeEditorLayer, not onto a placement grid like the overlay.
            NodeEditorLayer.Children.Add(badge);
        }
    }
}
