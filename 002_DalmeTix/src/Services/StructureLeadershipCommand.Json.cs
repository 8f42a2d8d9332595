/*
 * Declares the records that carry structure data. The options record bundles an as-of date, an
 * optional base version and draft, and the people, units, positions, placements, acts and
 * approvals to work on. Draft units and positions build an official unit or position record from
 * their own fields and call its Label, so both label the same way.
 */
using System;

namespace DalmeTix.Services;

internal sealed record StructureAssignmentOptions(
    DateOnly AsOf,
    Guid? BaseVersionId,
    StructureDraft? Draft,
    StructurePerson[] People,
    StructureUnit[] Units,
    StructurePosition[] Positions,
    StructurePlacement[] Placements,
    StructurePosition[] CurrentPositions,
    StructureUnit[] CurrentUnits,
    StructurePlacementAct[] Acts,
    StructureGrantApproval[] Approvals);

internal sealed record StructureDraft(Guid VersionId, long Revision, string Status)
{
    /// <summary>
    /// DraftId and Version only alias VersionId and Revision, so each pair always holds the same
    /// value.
    /// </summary>
    internal Guid DraftId => VersionId;
    internal long Version => Revision;
    /// <summary>
    /// Name, Reason and both arrays default to empty, not null, when left unset.
    /// </summary>
    public string Name { get; init; } = "";
    public string Reason { get; init; } = "";
    public StructureDraftUnit[] Units { get; init; } = [];
    public StructureDraftPosition[] Positions { get; init; } = [];
}

/// <summary>
/// A unit or position proposed in a draft, known by a temporary id until the draft is published;
/// labels fall back as an official unit's or position's do.
/// </summary>
internal sealed record StructureDraftUnit(Guid TemporaryId, string Kind, string Code, Guid? ParentTemporaryId, StructureName[] OfficialNames)
{
    internal string Label(string language) => new StructureUnit(TemporaryId, ParentTemporaryId, Kind, OfficialNames).Label(language);
}
internal sealed record StructureDraftPosition(Guid TemporaryId, Guid UnitTemporaryId, string Code, string TitleKind, int Capacity, StructureName[] OfficialNames)
{
    /// <summary>
    /// Capacity, title kind and names carry over; the remaining two arguments pass default and
    /// null.
    /// </summary>
    internal string Label(string language) => new StructurePosition(TemporaryId, UnitTemporaryId, Capacity, OfficialNames, default, null, TitleKind).Label(language);
}
internal sealed record StructurePerson(Guid PersonId, int? UserId, string Name, Guid? LinkedPersonId = null);
internal sealed record StructurePlacement(
    Guid PersonId,
    Guid PositionId,
    Guid PlacementId,
    long Version,
    string Kind,
    Guid? ReplacesPlacementId,
    Guid[] ActIds,
    DateOnly ValidFrom,
    DateOnly? ValidTo,
    LeadershipScope Scope,
    string ApprovedBy,
    string Function);
