// Stand-in for Root.WinUI.Controls.RootTitleBox, the maker's own title bar control, which the registry
// here does not serve. It keeps the members MainWindow uses: an icon, a title and a subtitle in a 64-pixel
// row, and a drag region for Window.SetTitleBar that stops short of the caption buttons drawn over it.
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Root.WinUI.Controls;

public sealed class RootTitleBox : UserControl
{
    private readonly Grid dragRegion = new() { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private readonly ContentControl icon = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 0, 12, 0) };
    private readonly TextBlock title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock subtitle = new() { FontSize = 12, Opacity = .75 };
    private double fullHeightButtonWidth, captionInset;
    private bool captionButtonsOnly;

    public RootTitleBox()
    {
        Height = 64;
        VerticalAlignment = VerticalAlignment.Top;
        dragRegion.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dragRegion.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, subtitle } };
        Grid.SetColumn(texts, 1);
        dragRegion.Children.Add(icon);
        dragRegion.Children.Add(texts);
        Content = dragRegion;
    }

    public string Title { get => title.Text; set => title.Text = value; }
    public string Subtitle { get => subtitle.Text; set => subtitle.Text = value; }
    public object? IconContent { get => icon.Content; set => icon.Content = value; }

    /// <summary>The element to hand to Window.SetTitleBar: the row less the room kept for buttons.</summary>
    public UIElement DragRegion => dragRegion;

    /// <summary>Width kept at the right for full-height buttons, unless only caption buttons are shown.</summary>
    public void SetFullHeightButtonWidth(double width) { fullHeightButtonWidth = width; UpdateInset(); }

    /// <summary>Width kept at the right for the caption buttons drawn over the title row.</summary>
    public void UpdateCaptionInset(double inset) { captionInset = inset; UpdateInset(); }

    public void SetCaptionButtonsOnly(bool captionOnly) { captionButtonsOnly = captionOnly; UpdateInset(); }

    private void UpdateInset() => dragRegion.Margin = new(0, 0, captionInset + (captionButtonsOnly ? 0 : fullHeightButtonWidth), 0);
}
