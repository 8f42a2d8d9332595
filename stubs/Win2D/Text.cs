// Stand-in for Win2D's Microsoft.Graphics.Canvas.Text (not served by the registry here): a text format
// holding its settings, and a layout whose bounds are estimated from the text and font size.
using Windows.Foundation;
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text;

public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }
public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }
public enum CanvasVerticalAlignment { Top, Bottom, Center }

public sealed class CanvasTextFormat : IDisposable
{
    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 20;
    public FontWeight FontWeight { get; set; }
    public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
    public CanvasVerticalAlignment VerticalAlignment { get; set; }
    public CanvasWordWrapping WordWrapping { get; set; }
    public void Dispose() { }
}

public sealed class CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat, float requestedWidth, float requestedHeight) : IDisposable
{
    /// <summary>An estimate: half an em per character, one line of 1.33 em.</summary>
    public Rect LayoutBounds { get; } = new(0, 0, textString.Length * textFormat.FontSize * .5, textFormat.FontSize * 1.33);
    public void Dispose() { }
}
