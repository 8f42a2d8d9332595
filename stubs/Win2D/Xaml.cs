// Stand-in for Win2D's CanvasControl (Microsoft.Graphics.Canvas.UI.Xaml; not served by the registry
// here): a UserControl that raises CreateResources once it is loaded and Draw whenever it is loaded,
// resized or invalidated, handing the handlers a drawing session that paints nothing.
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs : EventArgs;
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs(CanvasDrawingSession drawingSession) : EventArgs
    {
        public CanvasDrawingSession DrawingSession { get; } = drawingSession;
    }

    public sealed class CanvasControl : UserControl, ICanvasResourceCreator
    {
        private bool resourcesCreated, removed;

        public Color ClearColor { get; set; }
        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs>? CreateResources;
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

        public CanvasControl()
        {
            Loaded += (_, _) => Invalidate();
            SizeChanged += (_, _) => Invalidate();
        }

        public void Invalidate()
        {
            if (removed || !IsLoaded) return;
            if (!resourcesCreated)
            {
                resourcesCreated = true;
                CreateResources?.Invoke(this, new());
            }
            using var session = new CanvasDrawingSession();
            Draw?.Invoke(this, new(session));
        }

        public void RemoveFromVisualTree()
        {
            removed = true;
            CreateResources = null;
            Draw = null;
        }
    }
}
