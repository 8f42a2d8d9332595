/*
 * Wraps an array of tariffs in a private record nested in the panel.
 */
namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed partial record Tariff;

    /// <summary>
    /// Record equality compares the array reference, not its elements.
    /// </summary>
    private sealed record TariffList(Tariff[] Tariffs);
}
