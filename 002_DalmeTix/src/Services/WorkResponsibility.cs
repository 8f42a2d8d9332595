/*
 * Immutable records for a person's responsibility in a unit and for the data a leadership view
 * shows.
 */
namespace DalmeTix.Services;

/// <summary>
/// Equality compares Scope by value, but Scope's UnitIds array compares by reference.
/// </summary>
internal sealed record WorkResponsibility(
    Guid ResponsibilityId,
    long Version,
    Guid UnitId,
    Guid PersonId,
    string Kind,
    LeadershipScope Scope,
    string ApprovedBy,
    string? EvidenceRef,
    DateOnly ValidFrom,
    DateOnly? ValidTo);

/// <summary>
/// Array members compare by reference.
/// </summary>
internal sealed record LeadershipView(
    DateOnly AsOf,
    DateOnly Today,
    bool CanEdit,
    StructureDraft? Draft,
    Guid? BaseVersionId,
    StructurePosition[] Positions,
    StructurePlacement[] Official,
    bool IsDraftView,
    WorkResponsibility[] Work,
    Guid[] Slots,
    StructurePerson[] People,
    StructurePlacementAct[] Acts,
    StructurePosition[] EditPositions,
    StructurePlacement[] EditPlacements,
    StructureUnit[] Subunits);
