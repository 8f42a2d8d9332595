using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DalmeTix;

/// <summary>
/// The workspace has no system backdrop, so each new root grid gets this dark gradient as its
/// background.
/// </summary>
internal sealed class WorkspaceBackground
{
    private readonly LinearGradientBrush brush = new()
    {
        StartPoint = new(0, 0),
        EndPoint = new(1, 1),
        GradientStops =
        {
            new GradientStop { Color = Color.FromArgb(255, 32, 36, 35), Offset = 0 },
            new GradientStop { Color = Color.FromArgb(255, 22, 25, 24), Offset = 1 },
        },
    };

    internal void Apply(Grid root) => root.Background = brush;
}
