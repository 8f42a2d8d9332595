using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalmeTix.Controls;

/// <summary>
/// Oblast <em>Obecní služby</em>: odečty měřidel, doklady o spotřebě služeb (voda, odpad) a platby na ně.
/// </summary>
internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>Neměnná řada voleb.</summary>
    sealed record AddressOptions<T>(T[] Rows);

    /// <summary>Dvě volby adresy: obce a ulice.</summary>
    sealed record CustomerAddressCatalog(
        AddressOptions<CustomerSettlement> Settlements,
        AddressOptions<CustomerStreet> Streets);

    /// <summary>Odečet měřidla.</summary>
    sealed record Reading(
        Guid Id,
        Guid EntryId,
        string Kind,
        string Meter,
        DateOnly Day,
        decimal Value,
        long Version = 1);

    /// <summary>
    /// Doklad o spotřebě služeb: pro vodu i odpad způsob, množství, sazba a částka,
    /// k tomu ceník, příznak vystavení a dokument.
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

    /// <summary>Platba na doklad.</summary>
    sealed partial record Payment(Guid Id, Guid BillId, DateOnly Day, decimal Amount, string Reference);
}
