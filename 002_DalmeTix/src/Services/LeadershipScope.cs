/*
 * Immutable record for a leadership scope: kind, units, area, territory, duties.
 */
namespace DalmeTix.Services;

internal sealed record LeadershipScope(string Kind, Guid[] UnitIds, string Area, string Territory, string Duties, string? AuditArrangement = null);
