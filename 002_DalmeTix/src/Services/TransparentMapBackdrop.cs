using Microsoft.UI.Xaml.Media;

namespace DalmeTix.Services;

/// <summary>
/// A backdrop that adds nothing of its own, so the content behind a tile shows through.
/// </summary>
internal sealed class TransparentMapBackdrop : SystemBackdrop
{
}
