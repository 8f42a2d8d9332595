/*
 * Renders the leadership section of a structure unit into a panel: positions with their vacancies
 * and placements, pending draft placements, and work responsibilities. Entries current at the
 * data's as-of date go straight into the panel. Past and future entries are gathered into a
 * separate list, which is shown inside a collapsible expander near the end. When editing is
 * allowed, ongoing responsibilities get an end-date action that writes a change and then calls the
 * reload callback, and an add-person action fills the editor panel with an entry form.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using DalmeTix.Services;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    void Build(StackPanel panel, StructureUnit unit, LeadershipView data, Func<Task> reload,
        Func<LeadershipView> state, StackPanel editor)
    {
        // Placements in force at AsOf; these drive the vacancy count and decide which entries stay
        // in the main panel.
        var official = data.Official.Where(item => InPeriod(item.ValidFrom, item.ValidTo, data.AsOf))
            .ToArray();
        var list = new StackPanel { Spacing = 6 };
        foreach (var position in data.Positions)
        {
            var placements = official.Where(p => p.PositionId == position.PositionId).ToArray();
            var allPlacements = data.Official.Where(p => p.PositionId == position.PositionId).ToArray();
            // A position is shown when it is listed as a slot, is a function valid at AsOf, or has
            // any placement at all, past or future.
            var slot = data.Slots.Contains(position.PositionId) ||
                       position.Kind == "function" && InPeriod(position.ValidFrom, position.ValidTo, data.AsOf);
            if (!slot && allPlacements.Length == 0)
            {
                continue;
            }
            // Current placements superseded by another current placement are not counted, so a
            // replacement does not take a second seat: with capacity 2 and current placements A
            // and B, where B replaces A, only B counts and one vacancy remains. The result can be
            // zero or negative, and then no vacancy line appears.
            var vacancies = position.Capacity -
                            placements.Count(p => !placements.Any(replacement =>
                                replacement.ReplacesPlacementId == p.PlacementId));
            panel.Children.Add(Label(position.Label(language.Code), 17));
            if (slot && vacancies > 0)
            {
                panel.Children.Add(Label($"{T("Слободни места", "Vacancies")} · {vacancies}", 14));
            }
            // Placements are listed with the newest start date first.
            foreach (var placement in allPlacements.OrderByDescending(p => p.ValidFrom))
            {
                var by = data.Acts.Where(a => placement.ActIds.Contains(a.ActId))
                    .Select(a => $"{a.Issuer} · {a.Number}");
                // Current placements, and every placement in draft view, go to the main panel; all
                // others go to the history and future list.
                var prior = placements.Contains(placement);
                var replaced = placements.Any(replacement =>
                    replacement.ReplacesPlacementId == placement.PlacementId);
                // In draft view everything is labelled draft. Otherwise a current placement being
                // replaced, or a current temporary replacement, shows as replacement in progress,
                // and the rest get their date-based status.
                var currentStatus = data.IsDraftView
                    ? T("Нацрт", "Draft")
                    : replaced || prior && placement.Kind == "temporaryReplacement"
                        ? T("Замена во тек", "Replacement in progress")
                        : LeadershipStatus(placement.ValidFrom, placement.ValidTo, data.AsOf);
                var text = $"{LeadershipPerson(data, placement.PersonId)} · " +
                           $"{PlacementKind(placement.Kind)} · {currentStatus}\n" +
                           $"{LeadershipPeriod(placement.ValidFrom, placement.ValidTo)} · " +
                           $"{string.Join(", ", by)}";
                if (placement.Function is not null and not "position")
                {
                    text += $"\n{LeadershipFunction(placement.Function)}";
                }
                if (placement.ApprovedBy is not null)
                {
                    text += $"\n{T("Одобрил / определил", "Approved / designated by")} · {placement.ApprovedBy}";
                }
                if (placement.Scope is not null)
                {
                    text += $"\n{LeadershipScopeText(placement.Scope, data.Subunits)}";
                }
                // The replaced person is named only when the replaced placement belongs to this
                // same position.
                if (placement.ReplacesPlacementId is { } priorId &&
                    allPlacements.FirstOrDefault(p => p.PlacementId == priorId) is { } replacedPlacement)
                {
                    text += $"\n{T("Заменува", "Replaces")} · {LeadershipPerson(data, replacedPlacement.PersonId)}";
                }
                (prior || data.IsDraftView ? panel : list)
                    .Children.Add(Label($"{position.Label(language.Code)} · {text}", 14));
            }
        }
        if (!data.IsDraftView && data.Draft != null)
        {
            // Lists draft placements that are new or whose version differs from the official
            // placement with the same id. First throws if the placement's position is missing from
            // EditPositions.
            foreach (var item in data.EditPlacements.Where(p => !data.Official.Any(old =>
                         old.PlacementId == p.PlacementId && old.Version == p.Version)))
            {
                panel.Children.Add(Label($"{T("Нацрт", "Draft")} · {LeadershipPerson(data, item.PersonId)} · " +
                                         $"{data.EditPositions.First(p => p.PositionId == item.PositionId).Label(language.Code)} · " +
                                         $"{LeadershipPeriod(item.ValidFrom, item.ValidTo)}", 14));
            }
        }
        foreach (var work in data.Work.OrderByDescending(item => item.ValidFrom))
        {
            // A responsibility ending exactly on AsOf already counts as history.
            var historical = work.ValidTo <= data.AsOf;
            (historical ? list : panel)
                .Children.Add(Label($"{LeadershipPerson(data, work.PersonId)} · " +
                                    $"{LeadershipFunction(work.Kind)} · {LeadershipStatus(
                                        work.ValidFrom, work.ValidTo, data.AsOf)}\n" +
                                    $"{LeadershipPeriod(work.ValidFrom, work.ValidTo)} · " +
                                    $"{work.ApprovedBy} · {work.EvidenceRef}\n" +
                                    $"{LeadershipScopeText(work.Scope, data.Subunits)}", 14));
            // The end action is offered only for non-historical responsibilities that have already
            // started by Today.
            if (data.CanEdit && !historical && work.ValidFrom <= data.Today)
            {
                var end = DateField(T("Заврши пред датумот", "End before this date"), data.Today);
                var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                box.Children.Add(end);
                box.Children.Add(Action(T("Заврши", "End"), async () =>
                {
                    // An unpicked date, or one not after the start date, is rejected with
                    // FormatException before anything is written.
                    if (Picked(end) is not { } day || day <= work.ValidFrom)
                    {
                        throw new FormatException();
                    }
                    // Sends the responsibility's id and version with the chosen end date, then
                    // reloads so the panel is rebuilt from fresh data.
                    await WriteAsync("leadership.end", new
                    {
                        unitId = unit.UnitId,
                        responsibilityId = work.ResponsibilityId,
                        version = work.Version,
                        newEnd = day
                    });
                    await reload();
                }));
                panel.Children.Add(box);
            }
        }
        // The expander is added only when there is history or future content.
        if (list.Children.Count > 0)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.Expander
            {
                Header = T("Историја и идни распоредувања", "History and future assignments"),
                Content = list
            });
        }
        if (!data.CanEdit)
        {
            return;
        }
        // Replaces whatever the editor panel holds with a new entry form; the reload and state
        // callbacks are handed on to the form.
        panel.Children.Add(Action(T("Додај лице", "Add person"), () =>
        {
            editor.Children.Clear();
            BuildLeadershipEntry(editor, unit, data, reload, state);
            return Task.CompletedTask;
        }));
    }
}
