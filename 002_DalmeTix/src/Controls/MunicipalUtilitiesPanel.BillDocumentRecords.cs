/*
 * Positional records for a bill: its priced lines, a meter reading span with an optional meter
 * swap, and the document that holds them.
 */
#nullable enable

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed record BillingLine(
        string Service,
        string Unit,
        decimal Quantity,
        decimal Rate,
        decimal Net,
        decimal VatRate,
        decimal Vat,
        string Act)
    {
        /// <summary>
        /// Gross only adds the stored Net and Vat and does not reapply Rate or VatRate, so a Net of
        /// 100 and a Vat of 25 give 125.
        /// </summary>
        internal decimal Total => Net + Vat;
    }

    /// <summary>
    /// Holds the old meter's closing reading and the new meter's opening reading, both on a single
    /// Day.
    /// </summary>
    private sealed record MeterTransition(
        DateOnly Day,
        string OldMeter,
        decimal OldClosing,
        string NewMeter,
        decimal NewOpening);

    /// <summary>
    /// Quantity and Problem are each nullable, and nothing here ties one to the other.
    /// </summary>
    private sealed record MeterUse(
        Reading Start,
        Reading End,
        decimal? Quantity,
        string? Problem,
        MeterTransition? Transition);

    /// <summary>
    /// Every field after RuleId has a default, so a new document needs only the required ones and
    /// leaves ExpiredPastDue at zero.
    /// </summary>
    private sealed record BillDocument(
        BillingIssuer Issuer,
        DateOnly From,
        DateOnly Through,
        string Address,
        string Settlement,
        string CustomerTaxNumber,
        BillingLine[] Lines,
        MeterUse Meter,
        string BasisEvidence,
        decimal PastDue,
        Guid RuleId,
        // Correction fields: a re-created document keeps the original's number
        // and refers back to it through OriginalId / OriginalNumber.
        string? Number = null,
        DateOnly? IssuedOn = null,
        DateOnly? DueOn = null,
        Guid? OriginalId = null,
        string? OriginalNumber = null,
        string? Reason = null,
        decimal ExpiredPastDue = 0,
        BillingDebtItem[]? DebtDetails = null);
}
