// Stand-in for Win2D's Microsoft.Graphics.Canvas.Geometry (not served by the registry here): the path
// builder records line figures, and a geometry computes its bounds and fill hit tests from them.
using System.Numerics;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.Geometry;

public enum CanvasCapStyle { Flat, Square, Round, Triangle }
public enum CanvasLineJoin { Miter, Bevel, Round, MiterOrBevel }
public enum CanvasFigureLoop { Open, Closed }
public enum CanvasFigureFill { Default, DoesNotAffectFills }
public enum CanvasFilledRegionDetermination { Alternate, Winding }
[Flags] public enum CanvasFigureSegmentOptions { None = 0, ForceUnstroked = 1, ForceRoundLineJoin = 2 }

public sealed class CanvasStrokeStyle
{
    public CanvasCapStyle StartCap { get; set; }
    public CanvasCapStyle EndCap { get; set; }
    public CanvasLineJoin LineJoin { get; set; }
    public float MiterLimit { get; set; } = 10;
}

/// <summary>One figure: its points, whether it takes part in fills, and whether it is closed.</summary>
internal sealed record CanvasFigure(List<Vector2> Points, bool Fills, bool Closed);

/// <summary>
/// This stub never uses the resource creator; in Win2D the builder's path is created on that
/// creator's device.
/// </summary>
public sealed class CanvasPathBuilder(ICanvasResourceCreator resourceCreator) : IDisposable
{
    internal readonly List<CanvasFigure> Figures = [];
    internal CanvasFilledRegionDetermination FillRule { get; private set; }
    private List<Vector2>? points;
    private CanvasFigureFill fill;

    public void SetFilledRegionDetermination(CanvasFilledRegionDetermination rule) => FillRule = rule;
    /// <summary>
    /// This stub ignores segment options, so ForceUnstroked and ForceRoundLineJoin change nothing
    /// here; in Win2D they apply to the segments added after the call.
    /// </summary>
    public void SetSegmentOptions(CanvasFigureSegmentOptions options) { }
    public void BeginFigure(float x, float y, CanvasFigureFill figureFill)
    {
        points = [new(x, y)];
        fill = figureFill;
    }
    public void AddLine(float x, float y) => (points ?? throw new InvalidOperationException("BeginFigure first")).Add(new(x, y));
    public void EndFigure(CanvasFigureLoop loop)
    {
        Figures.Add(new(points ?? throw new InvalidOperationException("BeginFigure first"), fill == CanvasFigureFill.Default, loop == CanvasFigureLoop.Closed));
        points = null;
    }
    public void Dispose() { }
}

public sealed class CanvasGeometry : IDisposable
{
    private readonly List<CanvasFigure> figures;
    private readonly CanvasFilledRegionDetermination fillRule;

    private CanvasGeometry(List<CanvasFigure> figures, CanvasFilledRegionDetermination fillRule)
    {
        this.figures = figures;
        this.fillRule = fillRule;
    }

    public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new([.. pathBuilder.Figures], pathBuilder.FillRule);

    public Rect ComputeBounds()
    {
        var all = figures.SelectMany(f => f.Points).ToList();
        if (all.Count == 0) return Rect.Empty;
        float left = all.Min(p => p.X), top = all.Min(p => p.Y);
        return new Rect(left, top, all.Max(p => p.X) - left, all.Max(p => p.Y) - top);
    }

    /// <summary>The outline of the filled figures, as closed stroke figures.</summary>
    public CanvasGeometry Outline() => new([.. figures.Where(f => f.Fills).Select(f => f with { Closed = true })], fillRule);

    public bool FillContainsPoint(Vector2 point)
    {
        var winding = 0;
        foreach (var figure in figures.Where(f => f.Fills && f.Points.Count >= 3))
        {
            var first = figure.Points[^1];
            foreach (var second in figure.Points)
            {
                var cross = (second.X - first.X) * (point.Y - first.Y) - (second.Y - first.Y) * (point.X - first.X);
                if (first.Y <= point.Y && second.Y > point.Y && cross > 0) winding++;
                else if (first.Y > point.Y && second.Y <= point.Y && cross < 0) winding--;
                first = second;
            }
        }
        return fillRule == CanvasFilledRegionDetermination.Winding ? winding != 0 : winding % 2 != 0;
    }

    public void Dispose() { }
}
