/*
 * Shows a map through a MapRenderer that is created once for each view, drawn on a Win2D canvas
 * that ignores pointer input. The canvas is attached in the constructor and again on Loaded.
 * Unloaded disposes the renderer and drops the canvas, so a later Loaded builds a new canvas.
 */
using Windows.Foundation;
using Windows.UI;
using DalmeTix.Services;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

public sealed class MunicipalityPreviewView : UserControl
{
    private readonly MapRenderer renderer;
    private CanvasControl? canvas;

    public MunicipalityPreviewView(MapData map, string municipalityName = "Кичево")
    {
        renderer = new MapRenderer(map, true, municipalityName);
        Loaded += (_, _) => AttachCanvas();
        Unloaded += (_, _) =>
        {
            renderer.Dispose();
            canvas?.RemoveFromVisualTree();
            canvas = null;
            Content = null;
        };
        AttachCanvas();
    }

    private void AttachCanvas()
    {
        // The null check stops the constructor call and the Loaded call from creating two
        // canvases.
        if (canvas != null) return;
        canvas = new CanvasControl
        {
            ClearColor = Microsoft.UI.Colors.Transparent,
            IsHitTestVisible = false,
        };
        canvas.CreateResources += (_, _) => renderer.Dispose();
        // Width and height are read from the canvas at each draw, so the renderer always gets the
        // control's current size.
        canvas.Draw += (sender, args) => renderer.Draw(sender, args.DrawingSession, sender.ActualWidth, sender.ActualHeight);
        Content = canvas;
    }
}
