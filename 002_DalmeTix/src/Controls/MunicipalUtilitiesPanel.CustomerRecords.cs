/*
 * Declares immutable records nested in the panel for customer rows, their per-field match data, a
 * page of results, filter criteria, and settlement and street lookup entries.
 */
namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed partial record Customer(Guid EntryId, string Kind, string Name, string Settlement,
        string Address, string WaterMode, string MeterNumber, string WasteMode,
        long Version, Guid? TariffId, string? TariffName,
        Guid? SettlementId, Guid? StreetId, string? HouseNumber, CustomerMatches Matches);
    /// <summary>
    /// Record equality compares these arrays by reference, not by content, so two instances with
    /// equal numbers are still unequal.
    /// </summary>
    private sealed record CustomerMatches(int[][] Name, int[][] Address, int[][] Meter);
    private sealed record CustomerPage(Customer[] Rows, bool HasMore, CustomerAddressCatalog AddressCatalog);
    private sealed record CustomerFilters(string Search, Guid? SettlementId,
        string WaterMode, string WasteMode, Guid? TariffId);
    private sealed record CustomerSettlement(Guid SettlementId, string Name);
    /// <summary>
    /// Each street carries the id of the settlement it belongs to.
    /// </summary>
    private sealed record CustomerStreet(Guid StreetId, Guid SettlementId, string Name);
}
