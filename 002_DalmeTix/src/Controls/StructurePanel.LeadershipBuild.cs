/*
 * Validates leadership-assignment form values, shows a confirmation preview, and saves either a
 * work record or a draft placement. BuildLeadership creates a draft, reloads, and then rebuilds
 * the field panel. PreviewLeadership rejects bad input by throwing FormatException and renders a
 * summary. It then attaches a save button that writes, reloads, and may offer a form for granting
 * access. ConfirmMigration posts a migration action with a unit choice per user, and the two small
 * helpers look up placements and unit items.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    private async Task BuildLeadership(LeadershipView data, StackPanel fields, StackPanel confirmation, StructureUnit unit, string mode, ComboBox person, Func<LeadershipView> state, Func<Task> reload, StackPanel editor)
    {
        // The draft is created and the data reloaded before the fields are cleared, so the new
        // fields are built only after the refetch has finished.
        await WriteAsync("draft.create", new { itemType = 0, baseVersionId = data.BaseVersionId });
        await reload();
        fields.Children.Clear();
        BuildLeadershipFields(fields, confirmation, unit, mode, person, state, reload, editor);
    }
    private Task PreviewLeadership(LeadershipView data, StackPanel confirmation, StructureUnit unit, string mode, ComboBox person,
        ComboBox scopeType, ComboBox audit, ComboBox function, ComboBox position, CalendarDatePicker from, ComboBox incumbent,
        CalendarDatePicker to, TextBox approver, TextBox area, TextBox territory, TextBox duties, CheckBox[] choices, bool working,
        TextBox evidence, ComboBox act, StackPanel editor, Func<Task> reload)
    {
        confirmation.Children.Clear();
        var selectedPerson = Selected<StructurePerson>(person);
        // Any invalid input throws FormatException instead of returning. When an end day is set it
        // must fall strictly after the start, so equal start and end days are rejected.
        if (selectedPerson is null || Picked(from) is not { } validFrom ||
            Picked(to) is { } until && until <= validFrom || string.IsNullOrWhiteSpace(approver.Text)) throw new FormatException();
        DateOnly? validTo = Picked(to);
        var scope = new LeadershipScope(Selected<LeadershipChoice>(scopeType).Value, [],
            Clean(area), Clean(territory), Clean(duties), null);
        // For a subunits scope, the unit ids come from the Tag of each ticked checkbox.
        if (scope.Kind == "subunits") scope = scope with { UnitIds = choices.Where(box => box.IsChecked == true)
            .Select(box => ((StructureUnit)box.Tag).UnitId).ToArray() };
        // Because && binds tighter than ||, this rejects a subunits scope with no boxes ticked. It
        // also rejects a missing area on a work record or an area scope.
        if (scope.Kind == "subunits" && scope.UnitIds.Length == 0 || ((working || scope.Kind == "area") && scope.Area is null)) throw new FormatException();
        var category = Selected<LeadershipChoice>(function).Value;
        // The audit arrangement is filled only for the audit category, and it stays null when
        // nothing is selected.
        if (category == "audit") scope = scope with { AuditArrangement = Selected<LeadershipChoice>(audit)?.Value };
        // Inspection needs area, territory and duties. Audit needs duties and an arrangement. Work
        // records also need evidence, except an audit whose arrangement is "ownUnit".
        if (category == "inspection" && (scope.Area is null || scope.Territory is null || scope.Duties is null || working && Clean(evidence) is null) ||
            category == "audit" && (scope.Duties is null || scope.AuditArrangement is null || working && scope.AuditArrangement != "ownUnit" && Clean(evidence) is null)) throw new FormatException();
        var approvedBy = approver.Text.Trim();
        var selectedPosition = Selected<StructurePosition>(position);
        var selectedAct = Selected<StructurePlacementAct>(act);
        var old = Selected<StructurePlacement>(incumbent);
        // These checks apply only to draft placements. A position and an act are required, and the
        // start may not precede the act's start. If the act has an end, an end day is required and
        // may not exceed it. Succession and replacement need an incumbent who is a different
        // person. Temporary, acting and council, board or supervisory categories need an end day.
        if (!working && ((selectedPosition is null || selectedAct is null || validFrom < selectedAct.EffectiveFrom ||
                selectedAct.EffectiveTo is { } actUntil && (validTo is not { } chosenUntil || chosenUntil > actUntil)) ||
            ((mode is "temporaryReplacement" or "succession") && (old is null || old.PersonId == selectedPerson.PersonId)) ||
            ((mode is "temporaryReplacement" or "acting" || category is "councilChair" or "councilMember" or "boardMember" or "supervisoryMember") && validTo is null))) throw new FormatException();
        // A succession must start after the incumbent's start. A temporary replacement may not end
        // after the incumbent's own end.
        if (!working && old is not null && (mode == "succession" && validFrom <= old.ValidFrom ||
            mode == "temporaryReplacement" && old.ValidTo is { } oldUntil && validTo is { } next && next > oldUntil)) throw new FormatException();
        // When no position is chosen, the function name stands in place of the position label.
        var preview = $"{LeadershipPerson(data, selectedPerson.PersonId)} · {unit.Label(language.Code)} · {selectedPosition?.Label(language.Code) ?? LeadershipFunction(category)}\n{LeadershipPeriod(validFrom, validTo)} · {approvedBy}\n{LeadershipScopeText(scope, data.Subunits)}";
        if (old is not null) preview += "\n" + T("Тековно лице", "Current holder") + " · " + LeadershipPerson(data, old.PersonId);
        if (selectedAct is not null) preview += $"\n{selectedAct.Issuer} · {selectedAct.Number}";
        if (working && Clean(evidence) is { } evidenceText) preview += "\n" + evidenceText;
        confirmation.Children.Add(Label(preview, 14));
        // The evidence text is read here, at preview time, and the save button sends that captured
        // value.
        var evidenceRef = Clean(evidence);
        confirmation.Children.Add(Action(working ? T("Зачувај работен запис", "Save work record") : T("Запиши во нацрт", "Save to draft"), async () =>
        {
            // A work record gets a fresh public id. A placement records succession as "regular"
            // and sends the incumbent's id and version as the expected reference, while a
            // replacement names the placement it replaces.
            if (working) await WriteAsync("leadership.save", new { unitId = unit.UnitId, expectedStructureVersion = 0, input = new { publicId = Guid.NewGuid(),
                unitId = unit.UnitId, personId = selectedPerson.PersonId, functionCategory = category, scope, approvedBy,
                evidenceRef, validFrom, validTo } });
            else await WriteAsync("placements.save", new { expectedVersionId = data.Draft.VersionId,
                expectedStructureVersion = 0, expectedBaseline = data.Draft.Revision, expectedReference = mode == "succession" ? new { placementId = old!.PlacementId, version = old.Version } : null,
                input = new { placementPublicId = Guid.NewGuid(), personId = selectedPerson.PersonId, positionId = selectedPosition!.PositionId,
                placementType = mode == "succession" ? "regular" : mode, legalActIds = new[] { selectedAct!.ActId },
                replacedPlacementId = mode == "temporaryReplacement" ? old!.PlacementId : (Guid?)null, scope, approvedBy,
                primaryCategory = category, validFrom, validTo } });
            // The editor is cleared after the write, and the note about taking effect on publish
            // is shown only for draft placements.
            editor.Children.Clear();
            if (!working) editor.Children.Add(Label(T("Распоредувањето стапува во сила со објава на нацртот.", "The assignment takes effect when the draft is published."), 14));
            await reload();
            status.Text = T("Промените се зачувани.", "The changes were saved.");
            // Access is offered only to people with a user id. The approvals are narrowed to those
            // for the linked person, or the person itself, that are owner-wide or cover this unit.
            if (selectedPerson.UserId is not null) editor.Children.Add(Action(T("Додели пристап", "Grant access"), async () =>
            {
                var options = JsonSerializer.Deserialize<StructureAssignmentOptions>(await workspace.ReadAsync("assignment.options", token), StructureWorkspace.Json) ?? throw new FormatException();
                var form = new StackPanel { Spacing = 8 };
                editor.Children.Clear();
                editor.Children.Add(form);
                BuildGrantForm(form, options with { Approvals = options.Approvals.Where(item =>
                    item.Grant.PersonId == (selectedPerson.LinkedPersonId ?? selectedPerson.PersonId) && (item.Grant.Scope.OwnerWide || item.Grant.Scope.UnitIds.Contains(unit.UnitId))).ToArray() }, reload);
            }));
        }));
        // All awaited work happens inside the button handlers, so the method itself finishes
        // synchronously.
        return Task.CompletedTask;
    }

    private async Task ConfirmMigration(ComboBox legalAct, TextBox reason, long version, Guid structureVersionId, string stamp,
        List<(int userId, long membershipVersion, ComboBox choice, TextBox note)> choices, string action)
    {
        // Both a legal act and a non-blank reason are required.
        if (Selected<StructurePlacementAct>(legalAct) is not { } selectedAct || string.IsNullOrWhiteSpace(reason.Text)) throw new FormatException();
        // The action is appended to the command name. A user with no unit selected sends a null
        // unit, and a blank note is sent as null.
        await WriteAsync($"migration.{action}", new { version, targetActId = selectedAct.ActId, reason = reason.Text.Trim(), structureVersionId, synchronizationStamp = stamp,
            choices = choices.Select(choice => new { choice.userId, choice.membershipVersion, selectedUnitId = Selected<StructureUnit>(choice.choice)?.UnitId,
                justification = string.IsNullOrWhiteSpace(choice.note.Text) ? null : choice.note.Text.Trim() }).ToArray() });
        // Only activate and rollback raise StructureActivated, and they do so before the migration
        // view refreshes.
        if (action is "activate" or "rollback") StructureActivated?.Invoke();
        await RefreshMigrationAsync();
    }
    /// <summary>
    /// The first placement in array order on the position whose period contains the day is
    /// returned.
    /// </summary>
    private static StructurePlacement? PlacementOn(StructurePlacement[] items, StructurePosition? selected, DateOnly day) =>
        items.FirstOrDefault(p => p.PositionId == selected?.PositionId && InPeriod(p.ValidFrom, p.ValidTo, day));
    /// <summary>
    /// Matches a combo item whose Tag is the unit with the given id.
    /// </summary>
    private static bool IsPreviousUnit(ComboBoxItem item, Guid previous) =>
        item.Tag is StructureUnit unit && unit.UnitId == previous;
}
