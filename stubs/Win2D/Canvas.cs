// Stand-in for Win2D (Microsoft.Graphics.Canvas), which the NuGet registry here does not serve. Win2D is a
// renderer: this keeps only the members DalmeTix calls. The drawing session accepts the calls and draws
// nothing; geometry keeps the figures it is given, so bounds and hit tests are computed from them.
using Windows.Foundation;
using Windows.UI;
using System.Numerics;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;

namespace Microsoft.Graphics.Canvas;

/// <summary>Anything that device resources can be created from.</summary>
public interface ICanvasResourceCreator;

/// <summary>Accepts drawing calls; the stand-in paints nothing.</summary>
public sealed class CanvasDrawingSession : IDisposable
{
    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }
    public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth) { }
    public void DrawText(string text, Rect layoutRectangle, Color color, CanvasTextFormat format) { }
    public void DrawTextLayout(CanvasTextLayout layout, float x, float y, Color color) { }
    public void FillCircle(float x, float y, float radius, Color color) { }
    public void FillCircle(Vector2 center, float radius, Color color) { }
    public void FillGeometry(CanvasGeometry geometry, Color color) { }
    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public IDisposable CreateLayer(float opacity) => new CanvasActiveLayer();
    public IDisposable CreateLayer(float opacity, CanvasGeometry clipGeometry) => new CanvasActiveLayer();
    public void Dispose() { }
}

/// <summary>A layer pushed by CreateLayer; disposing pops it.</summary>
public sealed class CanvasActiveLayer : IDisposable
{
    public void Dispose() { }
}
