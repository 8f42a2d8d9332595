using System;
using DalmeTix.Services;

namespace DalmeTix.Controls;

sealed partial class MunicipalUtilitiesPanel
{
    sealed record BillingDelivery(Guid Id, Guid BillId, DateOnly Day, string Method, string Reference);

    /// <summary>
    /// A debt mark has no Id of its own and is tied to its bill only through BillId, unlike
    /// BillingDelivery, which carries both.
    /// </summary>
    sealed record BillingDebtMark(Guid BillId, string Status, string Evidence);

    /// One unpaid (or partially paid) invoice as captured for the statement:
    /// number + due date + outstanding principal + status.
    sealed record BillingDebtItem(string Number, DateOnly DueOn, decimal Principal, string Status);

    /// <summary>
    /// Records compare by value, so two review rows match only if every field, Fingerprint and
    /// Problem included, is equal.
    /// </summary>
    sealed record BillingReview(
        Guid EntryId, string Name, string Address, Bill Bill, string Fingerprint, string Problem);

    /// <summary>
    /// Unassigned is stored as a separate count, not derived from Rows, so the two must be filled
    /// together when a preview is built.
    /// </summary>
    sealed record BillingPreview(BillingReview[] Rows, int Unassigned);
}
