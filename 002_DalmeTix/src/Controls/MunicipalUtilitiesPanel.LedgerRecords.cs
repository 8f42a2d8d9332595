/*
 * Declares private positional records that bundle meter readings, bills, payments and tariffs into
 * single values for the panel; the declarations here add no behaviour.
 */
using System;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>
    /// Previous value and day are nullable, so a reading with no earlier reading can still be
    /// represented.
    /// </summary>
    private sealed record ReadingContext(
        Reading Current,
        decimal? PreviousValue,
        DateOnly? PreviousDay,
        string TariffName,
        decimal? WaterRate,
        bool PeriodProblem);

    /// <summary>
    /// Record equality compares these arrays by reference, not by contents.
    /// </summary>
    private sealed record Ledger(
        Reading[] Readings,
        Bill[] Bills,
        Payment[] Payments,
        int ConfirmedOrders,
        BillingDelivery[] Deliveries,
        BillingDebtMark[] DebtMarks);

    private sealed partial record Payment;

    private sealed record MonthlyReadings(Reading[] Readings);

    private sealed record ReadingReceipt(Guid RecordId, long Version);

    private sealed partial record Tariff(
        Guid Id,
        string Kind,
        string Name,
        DateOnly ValidFrom,
        string Reference,
        decimal? WaterMetered,
        decimal? WaterFlat,
        decimal? WasteFlat,
        decimal? WasteArea,
        decimal? WasteWeight,
        decimal? WasteVolumePerMember,
        Guid Revision);
}
