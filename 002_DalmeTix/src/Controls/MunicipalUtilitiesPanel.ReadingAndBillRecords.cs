using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalmeTix.Controls;

/// <summary>
/// The <em>municipal utilities</em> area: meter readings, bills for the services used (water, waste) and their payments.
/// </summary>
internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>A fixed row of choices.</summary>
    sealed record AddressOptions<T>(T[] Rows);

    /// <summary>The two address choices: settlements and streets.</summary>
    sealed record CustomerAddressCatalog(
        AddressOptions<CustomerSettlement> Settlements,
        AddressOptions<CustomerStreet> Streets);

    /// <summary>A meter reading.</summary>
    sealed record Reading(
        Guid Id,
        Guid EntryId,
        string Kind,
        string Meter,
        DateOnly Day,
        decimal Value,
        long Version = 1);

    /// <summary>
    /// A bill for the services used: for water and for waste the mode, quantity, rate and amount,
    /// with the tariff, whether it was issued, and its document.
    /// </summary>
    sealed record Bill(
        Guid Id,
        Guid EntryId,
        string Kind,
        string Name,
        DateOnly Month,
        string WaterMode,
        decimal WaterQuantity,
        decimal WaterRate,
        decimal Water,
        string WasteMode,
        decimal WasteQuantity,
        decimal WasteRate,
        decimal Waste,
        string TariffRef,
        bool Issued,
        string TariffName,
        DateOnly? TariffValidFrom,
        BillDocument? Document)
    {
        /// <summary>
        /// The total adds only the water and waste amounts; the quantities and rates are not used
        /// here, so a bill whose amounts were not derived from quantity times rate still totals
        /// whatever is stored. With water 350.50 and waste 120.00 the total is 470.50. Decimal
        /// keeps the sum exact to the cent, and a very large pair of amounts throws an overflow
        /// exception instead of rounding.
        /// </summary>
        internal decimal Total => Water + Waste;
    }

    /// <summary>A payment on a bill.</summary>
    sealed partial record Payment(Guid Id, Guid BillId, DateOnly Day, decimal Amount, string Reference);
}
