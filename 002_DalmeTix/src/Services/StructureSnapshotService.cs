using System;
using System.Linq;
using System.Text.Json;

namespace DalmeTix.Services;

// The parts of a structure snapshot: the structure version, every unit (with its official
// names), the positions of a unit and which positions lead a unit.
internal sealed record StructureVersion(Guid VersionId, long Revision, string Status, DateOnly? ValidFrom, DateOnly? ValidTo);
internal sealed record StructureName(string LanguageTag, string Text);
internal sealed record StructureUnit(Guid UnitId, Guid? ParentUnitId, string Kind, StructureName[] OfficialNames)
{
    /// <summary>
    /// Exact language-tag match, ignoring case, wins; otherwise the first official name with its
    /// tag appended, e.g. "Finance (de)"; with no names at all, the unit id.
    /// </summary>
    internal string Label(string language) =>
        OfficialNames.FirstOrDefault(name => string.Equals(name.LanguageTag, language, StringComparison.OrdinalIgnoreCase))?.Text
        ?? (OfficialNames.FirstOrDefault() is { } first ? $"{first.Text} ({first.LanguageTag})" : UnitId.ToString());
}
internal sealed record StructurePosition(Guid PositionId, Guid UnitId, int Capacity, StructureName[] OfficialNames,
    DateOnly ValidFrom, DateOnly? ValidTo, string Kind)
{
    /// <summary>
    /// Same fallback as a unit label, ending in the position id when there are no official names.
    /// </summary>
    internal string Label(string language) =>
        OfficialNames.FirstOrDefault(name => string.Equals(name.LanguageTag, language, StringComparison.OrdinalIgnoreCase))?.Text
        ?? (OfficialNames.FirstOrDefault() is { } first ? $"{first.Text} ({first.LanguageTag})" : PositionId.ToString());
}
/// <summary>
/// One record per leading position, so a unit may have several.
/// </summary>
internal sealed record StructureLeadership(Guid UnitId, Guid PositionId, bool Occupied);
