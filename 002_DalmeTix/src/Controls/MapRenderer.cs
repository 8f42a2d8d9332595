/*
 * Draws a set of municipality polygons as one country shape, with a central disc and eight
 * triangular rays clipped to that shape, and highlights a selected and a hovered municipality on
 * top. Draw calls EnsureGeometry, which rebuilds every cached geometry only when the canvas size
 * changes by 0.1 pixel or more. The geometry lists, center and sunRadius are therefore shared
 * state that is filled only after a Draw. FindMunicipality hit-tests against those same cached
 * geometries, so it returns -1 until Draw has run. In preview mode only the municipality named
 * municipalityName is laid out and fitted to the canvas, and it is drawn with an outline instead
 * of inner borders and highlights.
 */
using DalmeTix.Services;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace DalmeTix.Controls;

/// <summary>
/// Owns every CanvasGeometry it creates; Dispose releases them and resets the cached size, so the
/// next Draw rebuilds them.
/// </summary>
internal sealed class MapRenderer : IDisposable
{
    private static readonly Color Background = Color.FromArgb(255, 38, 34, 34);
    private static readonly Color Sun = Color.FromArgb(255, 43, 39, 34);
    private readonly List<CanvasGeometry> municipalityGeometries = [];
    private readonly List<CanvasGeometry> rays = [];
    private readonly CanvasStrokeStyle referenceStroke = new() { StartCap = CanvasCapStyle.Flat, EndCap = CanvasCapStyle.Flat, LineJoin = CanvasLineJoin.Miter, MiterLimit = 10 };
    private readonly CanvasStrokeStyle outerStroke = new() { StartCap = CanvasCapStyle.Flat, EndCap = CanvasCapStyle.Flat, LineJoin = CanvasLineJoin.Round };
    private MapData data;
    private bool preview;
    private string municipalityName;
    private CanvasGeometry country;
    private CanvasGeometry countryBorder, fillBorders, sunBorders;
    /// <summary>
    /// -1 marks that no layout is cached yet.
    /// </summary>
    private double cachedWidth = -1, cachedHeight = -1;
    private Vector2 center;
    private float sunRadius;
    public MapRenderer(MapData data, bool preview, string municipalityName = "Кичево")
    { this.data = data; this.preview = preview; this.municipalityName = municipalityName; }
    /// <summary>
    /// Pixel rectangle that the source box maps to after scaling: the chosen municipality's extent
    /// in preview, otherwise data.Bounds.
    /// </summary>
    public Rect DisplayBounds { get; private set; }

    public void Draw(ICanvasResourceCreator resources, CanvasDrawingSession drawing, double width, double height, string selectedName = null, int hovered = -1, double hoverOpacity = 0)
    {
        // Preview scaling subtracts a 36-pixel margin, so at these sizes it would give a zero or
        // negative scale.
        if (width <= 36 || height <= 36) return;
        EnsureGeometry(resources, width, height);
        if (country is null) return;
        drawing.FillGeometry(country, Background);
        // Clips the rays and inner borders to the country fill, so the parts of the rays that
        // extend past the border are cut off.
        using (var clip = drawing.CreateLayer(1, country))
        {
            foreach (var ray in rays) drawing.FillGeometry(ray, Sun);
            if (!preview)
            {
                drawing.DrawGeometry(fillBorders, Color.FromArgb(230, 48, 44, 44), .9f, referenceStroke);
                drawing.DrawGeometry(sunBorders, Color.FromArgb(230, 53, 49, 44), .9f, referenceStroke);
            }
        }
        // Drawn after the layer: a Background ring 15 pixels wide around a Sun-coloured core. For
        // example, a radius of 40 leaves a 25-pixel core, and Math.Max keeps the core at least 1
        // pixel.
        drawing.FillCircle(center, sunRadius, Background);
        drawing.FillCircle(center, Math.Max(1, sunRadius - 15), Sun);
        if (preview) { drawing.DrawGeometry(country, Color.FromArgb(150, 240, 224, 96), 2.2f, referenceStroke); return; }
        // A null or unknown name gives -1, so nothing is highlighted. Outside preview the indices
        // match municipalityGeometries, because both follow the order of data.Municipalities.
        var index = data.Municipalities.FindIndex(m => m.Name == selectedName);
        if (index >= 0)
        {
            drawing.FillGeometry(municipalityGeometries[index], Color.FromArgb(88, 74, 36, 36));
            drawing.DrawGeometry(municipalityGeometries[index], Color.FromArgb(255, 240, 224, 96), 2, referenceStroke);
        }
        // hovered must index municipalityGeometries, as a FindMunicipality result does; the
        // layer's opacity fades the whole highlight.
        if (hovered >= 0 && hoverOpacity > 0)
        {
            using var hover = drawing.CreateLayer((float)hoverOpacity);
            drawing.FillGeometry(municipalityGeometries[hovered], Color.FromArgb(60, 240, 224, 96));
            drawing.DrawGeometry(municipalityGeometries[hovered], Color.FromArgb(255, 240, 224, 96), 1.7f, referenceStroke);
        }
        // The country outline is drawn last so that it sits above the highlights.
        drawing.DrawGeometry(countryBorder, Color.FromArgb(255, 190, 180, 100), 1.8f, outerStroke);
    }

    public int FindMunicipality(Point point)
    {
        // Point must be in the same pixel space as Draw; where polygons overlap, the highest index
        // wins.
        for (int i = municipalityGeometries.Count - 1; i >= 0; --i)
            if (municipalityGeometries[i].FillContainsPoint(new((float)point.X, (float)point.Y))) return i;
        return -1;
    }
    private void EnsureGeometry(ICanvasResourceCreator resources, double width, double height)

    {
        // The 0.1 tolerance avoids rebuilding for tiny floating-point size changes.
        if (country is not null && Math.Abs(cachedWidth - width) < .1 && Math.Abs(cachedHeight - height) < .1) return;
        Dispose(); cachedWidth = width; cachedHeight = height;
        var visible = preview ? data.Municipalities.Where(m => m.Name == municipalityName).ToList() : data.Municipalities;
        var allPoints = visible.SelectMany(m => m.Rings).SelectMany(r => r).ToList();
        Rect box = preview ? new(allPoints.Min(p => p.X), allPoints.Min(p => p.Y), allPoints.Max(p => p.X) - allPoints.Min(p => p.X), allPoints.Max(p => p.Y) - allPoints.Min(p => p.Y)) : data.Bounds;
        // Width is divided by 0.8 because x is later squeezed to 0.8 of the scale. Example: an
        // 800x600 canvas with a 100x100 box gives min(10, 6) times 0.9, which is 5.4. Preview uses
        // the 36-pixel margin instead of the 0.9 factor.
        double scale = preview ? Math.Min((width - 36) / (box.Width * .8), (height - 36) / box.Height) : Math.Min(width / (box.Width * .8), height / box.Height) * .9;
        // Centers the scaled box. Continuing the example, scaleX is 4.32 and left is (800-432)/2 -
        // box.X*4.32, which is 184 - box.X*4.32.
        double scaleX = scale * .8, scaleY = scale, left = (width - box.Width * scaleX) / 2 - box.X * scaleX, top = (height - box.Height * scaleY) / 2 - box.Y * scaleY;
        DisplayBounds = new(box.X * scaleX + left, box.Y * scaleY + top, box.Width * scaleX, box.Height * scaleY);
        Point P(Point p) => new(p.X * scaleX + left, p.Y * scaleY + top);
        var rings = visible.Select(m => m.Rings.Select(r => r.Select(P).ToList()).ToList()).ToList();
        foreach (var municipality in rings)
            municipalityGeometries.Add(Geometry(resources, municipality));
        // Every ring goes into one winding-filled path, so the country is the union of all
        // municipalities.
        country = Geometry(resources, rings.SelectMany(r => r));
        var b = country.ComputeBounds();
        // The sun's radius is one seventh of the shorter side of the country bounds; for example,
        // 420x280 gives 40.
        center = new((float)(b.X + b.Width / 2), (float)(b.Y + b.Height / 2)); sunRadius = (float)(Math.Min(b.Width, b.Height) / 7);
        // Each ray is five radii long, with a half-width of radius/1.4, so a radius of 40 gives
        // 200 and about 28.6.
        double length = sunRadius * 5, width2 = sunRadius / 1.4;
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            // Each ray is a triangle with its apex at the center and its base at distance length
            // along angle a, offset by plus and minus width2 perpendicular to it, at 45-degree
            // steps.
            rays.Add(Geometry(resources, [new() { new(center.X, center.Y), new(center.X + length * Math.Cos(a) + width2 * Math.Cos(a + Math.PI / 2), center.Y + length * Math.Sin(a) + width2 * Math.Sin(a + Math.PI / 2)), new(center.X + length * Math.Cos(a) - width2 * Math.Cos(a + Math.PI / 2), center.Y + length * Math.Sin(a) - width2 * Math.Sin(a + Math.PI / 2)) }]));
        }
        if (preview) return;
        countryBorder = country.Outline();
        using var fills = new CanvasPathBuilder(resources); using var suns = new CanvasPathBuilder(resources);
        // Each edge is sorted by whether its midpoint lies on the sun core or a ray, so that
        // borders over the sun and over the background get different colours.
        foreach (var ring in rings.SelectMany(r => r))
        {
            for (int i = 1; i < ring.Count; i++)
            {
                var mid = new Point((ring[i-1].X+ring[i].X)/2, (ring[i-1].Y+ring[i].Y)/2);
                var target = IsOnFlagSun(mid, center, sunRadius, length, width2) ? suns : fills;
                // Open one-segment figures that do not affect fills make a path that is only
                // stroked.
                target.BeginFigure((float)ring[i-1].X, (float)ring[i-1].Y, CanvasFigureFill.DoesNotAffectFills); target.AddLine((float)ring[i].X, (float)ring[i].Y); target.EndFigure(CanvasFigureLoop.Open);
            }
        }
        fillBorders = CanvasGeometry.CreatePath(fills); sunBorders = CanvasGeometry.CreatePath(suns);
    }

    private static CanvasGeometry Geometry(ICanvasResourceCreator resources, IEnumerable<List<Point>> rings, bool closed = true)
    {
        using var builder = new CanvasPathBuilder(resources);
        // Winding fill keeps overlapping rings filled rather than letting them cancel out as
        // even-odd would.
        builder.SetFilledRegionDetermination(CanvasFilledRegionDetermination.Winding);
        foreach (var ring in rings.Where(r => r.Count >= 2))
        {
            builder.BeginFigure((float)ring[0].X, (float)ring[0].Y, closed ? CanvasFigureFill.Default : CanvasFigureFill.DoesNotAffectFills);
            builder.SetSegmentOptions(CanvasFigureSegmentOptions.ForceRoundLineJoin);
            foreach (var p in ring.Skip(1)) builder.AddLine((float)p.X, (float)p.Y);
            builder.EndFigure(closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
        }
        return CanvasGeometry.CreatePath(builder);
    }
    private static bool IsOnFlagSun(Point point, Vector2 center, double radius, double rayLength, double rayWidth)
    {
        double dx = point.X - center.X, dy = point.Y - center.Y;
        // Uses the same core radius as Draw: radius minus 15, at least 1.
        if (Math.Sqrt(dx*dx+dy*dy) <= Math.Max(1, radius - 15)) return true;
        for (int i = 0; i < 8; i++)
        {
            // along is the projection of the offset onto the ray direction; points behind the
            // center or past the tip are skipped.
            double a = i * Math.PI / 4,along=dx*Math.Cos(a)+dy*Math.Sin(a);
            if (along<0||along>rayLength) continue;
            double ortho=Math.Abs(dx*Math.Cos(a+Math.PI/2)+dy*Math.Sin(a+Math.PI/2));
            // The allowed width grows linearly from zero at the center to rayWidth at the tip,
            // matching the drawn triangle. Halfway along the ray, ortho may be up to half of
            // rayWidth.
            if (ortho<=rayWidth*Math.Max(0,along/rayLength)) return true;
        }
        return false;
    }
    /// <summary>
    /// True for fewer than two points, or for points inside a 4-pixel box whose polyline length is
    /// under 6.
    /// </summary>
    private static bool IsTinyArc(List<Point> points)
    {
        if (points.Count < 2) return true;
        if (points.Max(p => p.X) - points.Min(p => p.X) > 4 || points.Max(p => p.Y) - points.Min(p => p.Y) > 4) return false; double length = 0;
        for (int i = 1; i < points.Count; i++) length += Math.Sqrt(Math.Pow(points[i].X - points[i-1].X, 2) + Math.Pow(points[i].Y - points[i-1].Y, 2));
        return length < 6;
    }
    /// <summary>
    /// Also called by EnsureGeometry before each rebuild; resetting the cached size forces the next
    /// Draw to recreate everything.
    /// </summary>
    public void Dispose()
    { foreach (var geometry in municipalityGeometries) geometry.Dispose(); municipalityGeometries.Clear(); foreach (var ray in rays) ray.Dispose(); rays.Clear(); country?.Dispose(); country = null; countryBorder?.Dispose(); countryBorder = null; fillBorders?.Dispose(); fillBorders = null; sunBorders?.Dispose(); sunBorders = null; cachedWidth = cachedHeight = -1; }
}
