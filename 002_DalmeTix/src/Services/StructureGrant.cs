/*
 * Immutable records describing a role grant to a person and user, its scope, the placement acts it
 * rests on, and a named approval of a grant; they hold data only.
 */
using System;

namespace DalmeTix.Services;

/// <summary>
/// Record equality compares ActIds and DelegatedRoles by array reference, not contents;
/// ParentGrantId defaults to Guid.Empty.
/// </summary>
internal sealed record StructureGrant(
    Guid PersonId,
    int UserId,
    string Role,
    StructureGrantScope Scope,
    Guid[] ActIds,
    DateOnly ValidFrom,
    DateOnly? ValidTo = null,
    string[]? DelegatedRoles = null,
    Guid ParentGrantId = default);

/// <summary>
/// UnitIds, Actions and CatalogCodes are also compared by reference in equality checks.
/// </summary>
internal sealed record StructureGrantScope(
    bool OwnerWide,
    Guid[] UnitIds,
    string[] Actions,
    string[]? CatalogCodes = null,
    string? TerritoryRef = null,
    string? CaseType = null,
    Guid? CaseId = null,
    string? DataCategory = null);

internal sealed record StructurePlacementAct(
    Guid ActId,
    string Issuer,
    string Number,
    DateOnly IssuedOn,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    string Kind,
    string EvidenceRef);

/// <summary>
/// Pairs a grant with a name.
/// </summary>
internal sealed record StructureGrantApproval(
    StructureGrant Grant,
    string Name);
