/*
 * Builds the leadership-and-responsibilities part of the structure panel: a unit picker whose
 * selection opens a card that loads that unit's records and hosts an entry editor, plus a section
 * for loading and publishing the structure draft. Control runs from ShowLeadershipUnits to
 * LeadershipCard, whose refresh loads a LeadershipView and keeps it in a local variable.
 * BuildLeadershipEntry and BuildLeadershipFields read that view through a getter, so after each
 * write and reload they see new data rather than the snapshot they were built with. Selection
 * handlers are attached before default selections are set, so the first build runs through those
 * handlers.
 */
using DalmeTix.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    /// <summary>
    /// The expander starts open and only hosts leadershipUnits; ShowLeadershipUnits replaces that
    /// container's children.
    /// </summary>
    private void AddLeadershipSection()
    {
        page.Children.Add(new Expander { Header = T("Раководење и одговорности", "Leadership and responsibilities"), Content = leadershipUnits, HorizontalAlignment = HorizontalAlignment.Stretch, IsExpanded = true });
    }
    /// <summary>
    /// Created once with the panel and added below the load action in the publication expander, so
    /// whatever fills it appears there.
    /// </summary>
    private readonly StackPanel form = new() { Spacing = 8 };
    private void AddDraftPublication()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Action(T("Вчитај го тековниот нацрт", "Load current draft"), ConfirmAsync));
        panel.Children.Add(form);
        page.Children.Add(new Expander { Header = T("Потврда и објава на структурата", "Confirm and publish structure"), Content = panel });
    }
    /// <summary>
    /// Rebuilds leadershipUnits from scratch. With no units it shows a message and, when options
    /// are given, offers a next step: create a draft if none exists, or edit a draft still in
    /// "draft" status. Any other draft status, or a missing editor callback, leaves only the
    /// message. With units it shows a picker and one card for the selected unit.
    /// </summary>
    private void ShowLeadershipUnits(StructureUnit[] units, StructureAssignmentOptions? options = null)
    {
        leadershipUnits.Children.Clear();
        if (units.Length == 0)
        {
            leadershipUnits.Children.Add(Label(T("Нема достапни единици за избраниот датум.", "There are no available units for the selected date."), 14));
            if (options is null) return;
            if (options.Draft is null)
            {
                // Sends itemType 0 with the base version from options, then RefreshAsync reloads
                // so this panel is rebuilt from the new state.
                leadershipUnits.Children.Add(Action(T("Креирај нацрт на структурата", "Create a structure draft"), async () => { await WriteAsync("draft.create", new { itemType = 0, baseVersionId = options.BaseVersionId }); await RefreshAsync(); }));
                return;
            }
            if (options.Draft is { Status: "draft" } draft && openDraftEditor is { } open)
            {
                leadershipUnits.Children.Add(Label(T("Додај единици во нацртот за да можеш да евидентираш раководење и одговорности.", "Add units to the draft to record leadership and responsibilities."), 14));
                leadershipUnits.Children.Add(Action(T("Уреди го нацртот", "Edit the draft"), () => { open(draft); return Task.CompletedTask; }));
            }
            return;
        }
        var selected = Choice(T("Избери единица", "Select a unit"), units, u => u.Label(language.Code));
        var card = new StackPanel();
        // Each selection change discards the old card and builds a fresh one, so nothing from a
        // previously chosen unit carries over; a cleared selection leaves the card empty.
        selected.SelectionChanged += (_, _) => { card.Children.Clear(); if (Selected<StructureUnit>(selected) is { } unit) card.Children.Add(LeadershipCard(unit, unit.Label(language.Code))); };
        leadershipUnits.Children.Add(selected); leadershipUnits.Children.Add(card);
    }
    /// <summary>
    /// Nothing loads until the card is expanded or Refresh is pressed; each load redraws overview
    /// and editor and replaces the stored view.
    /// </summary>
    private Expander LeadershipCard(StructureUnit unit, string? header = null)
    {
        var panel = new StackPanel { Spacing = 8 };
        StackPanel editor = new() { Spacing = 8 }, overview = new() { Spacing = 8 };
        LeadershipView? state = null;
        var receipt = Label("", 14);
        // The card keeps the view it loaded last, so the forms read what a reload has just brought in.
        async Task refresh() => state = await LoadLeadershipAsync(unit, overview, receipt, editor, refresh, () => state!);
        var expander = new Expander { Header = header ?? T("Раководење и одговорности", "Leadership and responsibilities"), HorizontalAlignment = HorizontalAlignment.Stretch, Content = panel };
        // Every expansion reloads, not just the first, and runs through RunAsync.
        expander.Expanding += async (_, _) => await RunAsync(refresh);
        panel.Children.Add(Action(T("Освежи записи", "Refresh records"), refresh));
        panel.Children.Add(overview);
        panel.Children.Add(editor);
        // The receipt label is the same one handed to the loader, so both the load and this check
        // write into it.
        panel.Children.Add(Action(T("Провери го последното запишување", "Check last write"), () => ShowReceiptAsync(receipt)));
        panel.Children.Add(receipt); return expander;
    }
    /// <summary>
    /// The data argument only fills the first person list; the handlers below call currentState so
    /// they use the view from the latest reload.
    /// </summary>
    private void BuildLeadershipEntry(StackPanel editor, StructureUnit unit, LeadershipView data, Func<Task> reload, Func<LeadershipView> currentState)
    {
        var kind = Choice(T("Вид на доделување", "Assignment type"), new LeadershipChoice[] { new("regular", PlacementKind("regular")), new("acting", PlacementKind("acting")), new("temporaryReplacement", PlacementKind("temporaryReplacement")), new("succession", T("Заврши го тековното распоредување и внеси ново", "End the current assignment and add another")), new("work", T("Работна одговорност", "Work responsibility")) }, item => item.Label);
        var person = Choice(T("Лице од кадровската евиденција", "Person from the personnel register"), data.People, item => PersonLabel(item.UserId, item.Name));
        var newPerson = new StackPanel { Spacing = 8 };
        var name = new TextBox { Header = T("Име и презиме", "Full name"), MaxLength = 180 };
        // A blank name throws FormatException before any write. The new person gets a
        // client-generated id with Version 0; after the reload the picker is refilled from the new
        // state and that id selected, so the new person is chosen at once.
        newPerson.Children.Add(name); newPerson.Children.Add(Action(T("Зачувај и избери го лицето", "Save and select the person"), async () => { if (string.IsNullOrWhiteSpace(name.Text)) throw new FormatException(); var personId = Guid.NewGuid(); await WriteAsync("leadership.person", new { unit.UnitId, Version = 0, PersonId = personId, Name = name.Text.Trim() }); await reload(); PopulatePeople(person, currentState().People, personId); name.Text = ""; }));
        StackPanel fields = new() { Spacing = 8 }, confirmation = new() { Spacing = 8 };
        editor.Children.Add(kind); editor.Children.Add(person); editor.Children.Add(new Expander { Header = T("Кадровска евиденција · Додај лице", "Personnel register · Add person"), Content = newPerson });
        var linkForm = new StackPanel { Spacing = 8 }; var link = new Expander { Header = T("Поврзи со потврден XNet идентитет", "Link a verified XNet identity"), Content = linkForm, Visibility = Visibility.Collapsed };
        editor.Children.Add(link);
        person.SelectionChanged += (_, _) =>
        {
            // The link form appears only for a person with neither a UserId nor a LinkedPersonId.
            linkForm.Children.Clear(); var selected = Selected<StructurePerson>(person); link.Visibility = selected is not null && selected.UserId is null && selected.LinkedPersonId is null ? Visibility.Visible : Visibility.Collapsed;
            if (link.Visibility != Visibility.Visible || selected is null) return;
            var e = currentState();
            // Collects every person id already used as a link target, so one identity cannot be
            // offered for a second register entry.
            var linked = e.People.Select(item => item.LinkedPersonId).OfType<Guid>().ToHashSet();
            // Candidates need a UserId, no link of their own, and must not already be a target.
            // Example: if entry A has LinkedPersonId X, X is left out here.
            var candidates = Choice(T("Потврден идентитет", "Verified identity"), e.People.Where(item => item.UserId is not null && item.LinkedPersonId is null && !linked.Contains(item.PersonId)), item => PersonLabel(item.UserId, item.Name));
            linkForm.Children.Add(candidates);
            // With no candidate chosen a FormatException is thrown. After the write and reload the
            // original person is reselected, which runs this handler again against the reloaded
            // state.
            linkForm.Children.Add(Action(T("Поврзи идентитет", "Link identity"), async () => { var target = Selected<StructurePerson>(candidates) ?? throw new FormatException(); await WriteAsync("leadership.link", new { unit.UnitId, selected.PersonId, TargetId = target.PersonId, Version = 1 }); await reload(); PopulatePeople(person, currentState().People, selected.PersonId); link.IsExpanded = false; }));
        };
        editor.Children.Add(fields); editor.Children.Add(confirmation);
        // Changing kind clears both panels and rebuilds fields for the new mode; setting
        // SelectedIndex to 0 after the handler is attached builds the "regular" fields at once.
        kind.SelectionChanged += (_, _) => { fields.Children.Clear(); confirmation.Children.Clear(); if (Selected<LeadershipChoice>(kind) is not { } k) return; BuildLeadershipFields(fields, confirmation, unit, k.Value, person, currentState, reload, editor); }; kind.SelectedIndex = 0;
    }
    /// <summary>
    /// Items carry the person in Tag; if no PersonId equals select, the picker is left with no
    /// selection.
    /// </summary>
    private void PopulatePeople(ComboBox picker, IEnumerable<StructurePerson> people, Guid select) { picker.Items.Clear(); foreach (var item in people) { var box = new ComboBoxItem { Content = PersonLabel(item.UserId, item.Name), Tag = item }; picker.Items.Add(box); if (item.PersonId == select) picker.SelectedItem = box; } }
    /// <summary>
    /// Placement modes need an editable draft: with none only a create button appears, with a draft
    /// not in "draft" status only a lock notice. The "work" mode skips both checks.
    /// </summary>
    private void BuildLeadershipFields(StackPanel fields, StackPanel confirmation, StructureUnit unit, string mode, ComboBox person, Func<LeadershipView> state, Func<Task> reload, StackPanel editor)
    {
        var data = state(); var working = mode == "work";
        if (!working && data.Draft is null)
        {
            // The button hands everything, including the snapshot data, on to BuildLeadership.
            fields.Children.Add(Action(T("Отвори нов нацрт", "Create a draft"), () => BuildLeadership(data, fields, confirmation, unit, mode, person, state, reload, editor))); return;
        }
        if (!working && data.Draft?.Status != "draft")
        {
            fields.Children.Add(Label(T("Потврдениот нацрт е заклучен за промени.", "The confirmed draft is locked for changes."), 14)); return;
        }
        // Work responsibilities and placements get different function lists. The first entry is
        // preselected before the audit handler below exists, and neither first entry is "audit",
        // so the audit picker correctly starts hidden.
        var position = Choice(T("Службено работно место или функција", "Official position or function"), data.EditPositions, item => item.Label(language.Code)); var function = Choice(T("Функција", "Function"), (working ? new[] { "responsibility", "coordination", "financePreparation", "financeReview", "financeApproval", "inspection", "audit" } : new[] { "position", "inspection", "councilChair", "councilMember", "boardMember", "supervisoryMember", "audit" }).Select(v => new LeadershipChoice(v, LeadershipFunction(v))), item => item.Label); function.SelectedIndex = 0;
        // Only acts with no kind or kind "placement" are offered.
        var act = Choice(T("Службен акт", "Official act"), data.Acts.Where(a => a.Kind is null or "placement"), ActLabel);
        // The incumbent list starts empty and showCurrent fills it; the start date defaults to
        // data.Today, the end date is blank and, per its label, excluded from the period.
        var incumbent = Choice(T("Тековно распоредување", "Current assignment"), Array.Empty<StructurePlacement>(), _ => ""); var from = DateField(T("Почеток", "Starts on"), data.Today); var to = DateField(T("Крај, датумот не е вклучен", "Ends before this date"));
        var scopeType = Choice(T("Опфат", "Scope"), new LeadershipChoice[] { new("unit", T("Цела единица", "Entire unit")), new("subunits", T("Избрани подединици", "Selected subunits")), new("area", T("Конкретна област", "Specific area")) }, item => item.Label); var subunits = new StackPanel { Spacing = 4 }; var choices = data.Subunits.Select(u => new CheckBox { Content = u.Label(language.Code), Tag = u }).ToArray(); foreach (var b in choices) subunits.Children.Add(b);
        // Subunit checkboxes are visible and enabled only for the "subunits" scope. The default is
        // set after the handler is attached, so visibility is right from the start: "area" (index
        // 2) for work, "unit" (index 0) otherwise.
        scopeType.SelectionChanged += (_, _) => { var mode = Selected<LeadershipChoice>(scopeType)?.Value; subunits.Visibility = mode == "subunits" ? Visibility.Visible : Visibility.Collapsed; foreach (var b in choices) b.IsEnabled = mode == "subunits"; }; scopeType.SelectedIndex = working ? 2 : 0;
        TextBox area = new() { Header = T("За која област или работа?", "Which area or responsibility?"), MaxLength = 240 }, territory = new TextBox { Header = T("Територија", "Territory"), MaxLength = 240 }, duties = new TextBox { Header = T("Дејства и опфат на работа", "Duties and remit"), MaxLength = 500 }, approver = new TextBox { Header = T("Одобрил / определил", "Approved / designated by"), MaxLength = 180 }, evidence = new TextBox { Header = T("Референца до основот", "Evidence reference"), MaxLength = 240 };
        // The audit arrangement picker shows only while the function "audit" is selected.
        var audit = Choice(T("Начин на обезбедување ревизија", "Audit service arrangement"), new[] { "ownUnit", "sharedService", "contracted" }.Select(v => new LeadershipChoice(v, AuditArrangement(v))), item => item.Label); audit.Visibility = Visibility.Collapsed; function.SelectionChanged += (_, _) => { var value = Selected<LeadershipChoice>(function)?.Value; audit.Visibility = value == "audit" ? Visibility.Visible : Visibility.Collapsed; };
        var current = Label("", 14);
        void showCurrent()
        {
            // With no position or start date the preview is cleared. Otherwise the current holder is
            // the loaded placement of that position in force on the start date.
            incumbent.Items.Clear(); var p = Selected<StructurePosition>(position); if (p is null || Picked(from) is not { } d) { current.Text = ""; return; }
            // Reads state() rather than data, so the preview reflects placements from the latest
            // reload.
            var holder = PlacementOn(state().EditPlacements, p, d); current.Text = holder is null ? T("Нема преклопување на овој датум.", "No overlapping placement on this date.") : T("Тековно лице", "Current holder") + " · " + LeadershipPerson(state(), holder.PersonId);
            // The holder becomes the single, preselected incumbent entry, which replacement and
            // succession modes display.
            if (holder is null) return; var box = new ComboBoxItem { Tag = holder, Content = $"{LeadershipPerson(state(), holder.PersonId)} · {LeadershipPeriod(holder.ValidFrom, holder.ValidTo)}" }; incumbent.Items.Add(box); incumbent.SelectedItem = box;
        }
        position.SelectionChanged += (_, _) => showCurrent(); from.DateChanged += (_, _) => showCurrent();
        // A sole position is auto-selected; since its handler is already attached, this previews
        // the holder on the default start date right away. Work mode asks for an evidence
        // reference instead of position and act.
        if (!working) { fields.Children.Add(position); if (data.EditPositions.Length == 1) position.SelectedIndex = 0; fields.Children.Add(current); if (mode is "temporaryReplacement" or "succession") fields.Children.Add(incumbent); fields.Children.Add(act); fields.Children.Add(LeadershipActEditor(act, reload, state)); }
        else fields.Children.Add(evidence);
        foreach (UIElement element in new UIElement[] { function, audit, scopeType, subunits, area, territory, duties, approver, from, to }) fields.Children.Add(element);
        // The review reads the latest state and every control when pressed, not when the form is
        // built.
        fields.Children.Add(Action(T("Прегледај пред зачувување", "Review before saving"), () => PreviewLeadership(state(), confirmation, unit, mode, person, scopeType, audit, function, position, from, incumbent, to, approver, area, territory, duties, choices, working, evidence, act, editor, reload)));
    }
}
