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
    private void AddLeadershipSection()
    {
        page.Children.Add(new Expander { Header = T("Раководење и одговорности", "Leadership and responsibilities"), Content = leadershipUnits, HorizontalAlignment = HorizontalAlignment.Stretch, IsExpanded = true });
    }
    private void AddDraftPublication()
    {
        var form = new StackPanel { Spacing = 8 };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Action(T("Вчитај го тековниот нацрт", "Load current draft"), async () =>
        {
            var d = await ReadAsync<StructureDraft?>("draft.get"); var t = await ReadAsync<StructureDraftTotals>("draft.totals");
            form.Children.Clear();
            // The form stays empty when there is no draft or it is no longer in "draft" status.
            if (d is null || d.Status != "draft") return;
            // The editable name and justification appear only for drafts whose id ends in 01
            // (DraftId % 100 == 1). The save always sends a null BaseVersionId.
            if (d.DraftId % 100 == 1) { NameBox title = new() { Header = T("Име", "Name"), Text = d.Title }, justification = new() { Header = T("Образложение", "Justification"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = d.Justification }; form.Children.Add(title); form.Children.Add(justification); form.Children.Add(Action(T("Зачувај ја идентификацијата", "Save identification"), () => WriteAsync("draft.details.update", new { d.DraftId, d.DraftNo, d.TransferUnitId, d.TransferReference, d.TransferDate, d.TransferReason, BaseVersionId = (Guid?)null, Title = title.Text, Justification = justification.Text }))); }
            form.Children.Add(new TextBlock { Text = $"{formatter.DateOnly(d.EffectiveFrom)} · {Const(awt.Code, d.Status == "draft" ? "nacrt" : "confirmed")}", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
            form.Children.Add(new TextBlock { Text = $"{t.Units} · {t.Positions} · {t.Placements}", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
            CalendarDatePicker effective = DateField(T("Вклучително од", "Effective from"), d.EffectiveFrom); form.Children.Add(effective);
            // A cleared date picker stops the update with a FormatException; only the calendar day
            // is sent.
            form.Children.Add(Action(T("Промени датум на нацртот", "Change draft date"), async () => { if (!effective.Date.HasValue) throw new FormatException(); await WriteAsync("draft.effective.update", new { d.DraftId, EffectiveFrom = DateOnly.FromDateTime(effective.Date.Value.Date) }); await RefreshAsync(); }));
            // The forced cancellation of both the draft and the transfer is offered only when the
            // draft holds no units, positions or placements and carries a transfer unit.
            // RowVersion comes from the records loaded at the draft's effective date.
            if (t.Units == 0 && t.Positions == 0 && t.Placements == 0 && d.TransferUnitId is not null) form.Children.Add(Action(T("Нацртот и источната променета енергично откажи", "Cancel both changes now"), async () => { var source = await ReadAsync<StructureRecordsView>("records.load", d.EffectiveFrom); await WriteAsync("structure.transfer.cancel.energic", new { d.DraftId, UnitId = d.TransferUnitId.Value, source.Records.Attributes.RowVersion, Version = 0, From = (DateOnly?)null, To = (DateOnly?)null }); RequestHistoryScroll(-1); await RefreshAsync(); }));
            else
            {
                // The planned change is cancelled against the unit's current VersionId; if the
                // unit no longer loads, nothing is written.
                if (d.TransferUnitId is not null) form.Children.Add(Action(T("На истиот датум откажи ја планираната промена", "Cancel the planned change on the same date"), async () => { var unit = await ReadAsync<StructureUnit?>("unit.load", d.TransferUnitId.Value); if (unit is null) return; var source = await ReadAsync<StructureRecordsView>("records.load", d.EffectiveFrom); await WriteAsync("unit.change.cancel", new { d.DraftId, UnitId = d.TransferUnitId.Value, source.Records.Attributes.RowVersion, unit.VersionId, Version = 0, From = (DateOnly?)null, To = (DateOnly?)null }); RequestHistoryScroll(-1); await RefreshAsync(); }));
                // An empty draft is revoked outright. Otherwise the draft and its counts are read
                // again at confirmation time, so the cancel request carries the values current
                // then rather than those loaded with the form.
                Task revoke() => App.Confirm(awt.Code, (awt.AppName, T("Да се откаже нацрт?", "Cancel this draft?")), (T("Откажи го", "Cancel"), async () => { if (t.Units == 0 && t.Positions == 0 && t.Placements == 0) { await WriteAsync("draft.revoke", d.DraftId); await RefreshAsync(); return; } var d2 = await ReadAsync<StructureDraft?>("draft.get"); var c = await ReadAsync<StructureDraftCounts>("draft.counts"); await WriteAsync("draft.cancel", new { DraftId = d2!.DraftId, d2.DraftNo, d2.TransferUnitId, d2.TransferReference, d2.TransferDate, d2.TransferReason, d2.BaseVersionId, d2.Title, d2.Justification, d2.EffectiveFrom, d2.AsOf, c.Units, c.Positions, c.Placements }); await RefreshAsync(); }));
                Button revokeButton = new() { Content = T("Промени и откажи го нацртот", "Cancel with changes"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
                revokeButton.Click += async (_, _) => await revoke(); form.Children.Add(revokeButton);
            }
        }));
        panel.Children.Add(form);
        page.Children.Add(new Expander { Header = T("Потврда и објава на структурата", "Confirm and publish structure"), Content = panel });
    }
    private void ShowLeadershipUnits(StructureUnit[] units, StructureAssignmentOptions? options = null)
    {
        leadershipUnits.Children.Clear();
        if (units.Length == 0)
        {
            leadershipUnits.Children.Add(Label(T("Нема достапни единици за избраниот датум.", "There are no available units for the selected date."), 14));
            // With no options there is nothing to offer beyond the empty-list message.
            if (options is null) return;
            if (options.Draft is null)
            {
                leadershipUnits.Children.Add(Action(T("Креирај нацрт на структурата", "Create a structure draft"), async () => { await WriteAsync("draft.create", new { DraftId = 0, options.BaseVersionId }); await RefreshAsync(); }));
                return;
            }
            // Draft editing is offered only for a draft still in "draft" status, and only when an
            // editor callback has been set.
            if (options.Draft is { Status: "draft" } draft && openDraftEditor is { } open)
            {
                leadershipUnits.Children.Add(Label(T("Додај единици во нацртот за да можеш да евидентираш раководење и одговорности.", "Add units to the draft to record leadership and responsibilities."), 14));
                leadershipUnits.Children.Add(Action(T("Уреди го нацртот", "Edit the draft"), () => { open(draft); return Task.CompletedTask; }));
            }
            return;
        }
        var selected = Choice(T("Избери единица", "Select a unit"), units, u => u.Label(awt.Code));
        var card = new StackPanel();
        // The card is rebuilt on each selection, so a unit's records load only after it has been
        // chosen.
        selected.SelectionChanged += (_, _) => { card.Children.Clear(); if (Selected<StructureUnit>(selected) is { } unit) card.Children.Add(LeadershipCard(unit, unit.Label(awt.Code))); };
        leadershipUnits.Children.Add(selected); leadershipUnits.Children.Add(card);
    }
    private Expander LeadershipCard(StructureUnit unit, string? header = null)
    {
        var panel = new StackPanel { Spacing = 8 };
        StackPanel editor = new() { Spacing = 8 }, overview = new() { Spacing = 8 };
        string? state = null;
        var expander = new Expander { Header = header ?? T("Раководење и одговорности", "Leadership and responsibilities"), HorizontalAlignment = HorizontalAlignment.Stretch, Content = panel };
        // Records are refreshed each time the card expands, not when it is created.
        expander.Expanding += async (_, _) => await Work(refresh);
        panel.Children.Add(Action(T("Освежи записи", "Refresh records"), refresh));
        panel.Children.Add(overview);
        panel.Children.Add(editor);
        var receipt = Label("", 14);
        // Nothing is checked until state holds an operation key. The receipt time is milliseconds
        // since the Unix epoch, shown as local time.
        panel.Children.Add(Action(T("Провери го последното запишување", "Check last write"), async () => { if (state is null) return; var actual = await ReadAsync<GeneralGovernanceReceipt?>("operation.governance.load", unit.UnitId, state); receipt.Text = actual is null ? T("Не е најдено потврдено запишување за додавање.", "No confirmed record was found for this addition.") : T("Запишано потврдено: ", "Recorded and confirmed: ") + DateTimeOffset.FromUnixTimeMilliseconds(actual.RecordedAt).LocalDateTime.ToString("g", CultureInfo.CurrentCulture); }));
        panel.Children.Add(receipt); return expander;
    }
    private void BuildLeadershipEntry(StackPanel editor, StructureUnit unit, LeadershipView data, Func<Task> reload, Func<LeadershipView> currentState)
    {
        var kind = Choice(T("Вид на доделување", "Assignment type"), new LeadershipChoice[] { new("regular", PlacementKind("regular")), new("acting", PlacementKind("acting")), new("temporaryReplacement", PlacementKind("temporaryReplacement")), new("succession", T("Заврши го тековното распоредување и внеси ново", "End the current assignment and add another")), new("work", T("Работна одговорност", "Work responsibility")) }, item => item.Label);
        var person = Choice(T("Лице од кадровската евиденција", "Person from the personnel register"), data.People, item => PersonLabel(item.UserId, item.Name));
        var newPerson = new StackPanel { Spacing = 8 };
        var name = new TextBox { Header = T("Име и презиме", "Full name"), MaxLength = 180 };
        // A blank name stops the save with a FormatException. The id is made here so the new
        // person can be selected again after the reload.
        newPerson.Children.Add(name); newPerson.Children.Add(Action(T("Зачувај и избери го лицето", "Save and select the person"), async () => { if (string.IsNullOrWhiteSpace(name.Text)) throw new FormatException(); var personId = Guid.NewGuid(); await WriteAsync("leadership.person", new { unit.UnitId, Version = 0, PersonId = personId, Name = name.Text.Trim() }); await reload(); PopulatePeople(person, currentState().People, personId); name.Text = ""; }));
        var fields = new StackPanel { Spacing = 8 }, confirmation = new StackPanel { Spacing = 8 };
        editor.Children.Add(kind); editor.Children.Add(person); editor.Children.Add(new Expander { Header = T("Кадровска евиденција · Додај лице", "Personnel register · Add person"), Content = newPerson });
        var linkForm = new StackPanel { Spacing = 8 }; var link = new Expander { Header = T("Поврзи со потврден XNet идентитет", "Link a verified XNet identity"), Content = linkForm, Visibility = Visibility.Collapsed };
        editor.Children.Add(link);
        person.SelectionChanged += (_, _) =>
        {
            // Linking is offered only for a register entry that has no UserId and is not linked
            // yet.
            linkForm.Children.Clear(); var selected = Selected<StructurePerson>(person); link.Visibility = selected is not null && selected.UserId is null && selected.LinkedPersonId is null ? Visibility.Visible : Visibility.Collapsed;
            if (link.Visibility != Visibility.Visible || selected is null) return;
            var e = currentState();
            // Entries already named as someone's LinkedPersonId are left out of the candidates, so
            // one verified identity is not linked twice.
            var linked = e.People.Select(item => item.LinkedPersonId).OfType<Guid>().ToHashSet();
            // Candidates are verified identities (UserId set) that are not linked themselves.
            var candidates = Choice(T("Потврден идентитет", "Verified identity"), e.People.Where(item => item.UserId is not null && item.LinkedPersonId is null && !linked.Contains(item.PersonId)), item => PersonLabel(item.UserId, item.Name));
            linkForm.Children.Add(candidates);
            linkForm.Children.Add(Action(T("Поврзи идентитет", "Link identity"), async () => { var target = Selected<StructurePerson>(candidates) ?? throw new FormatException(); await WriteAsync("leadership.link", new { unit.UnitId, selected.PersonId, TargetId = target.PersonId, Version = 1 }); await reload(); PopulatePeople(person, currentState().People, selected.PersonId); link.IsExpanded = false; }));
        };
        editor.Children.Add(fields); editor.Children.Add(confirmation);
        // Setting SelectedIndex after the handler is attached builds the fields for the first type
        // straight away.
        kind.SelectionChanged += (_, _) => { fields.Children.Clear(); confirmation.Children.Clear(); if (Selected<LeadershipChoice>(kind) is not { } k) return; BuildLeadershipFields(fields, confirmation, unit, k.Value, person, currentState, reload, editor); }; kind.SelectedIndex = 0;
    }
    /// <summary>
    /// The selection is restored by PersonId; if no entry matches, the picker is left with nothing
    /// selected.
    /// </summary>
    private void PopulatePeople(ComboBox picker, IEnumerable<StructurePerson> people, Guid select) { picker.Items.Clear(); foreach (var item in people) { var box = new ComboBoxItem { Content = PersonLabel(item.UserId, item.Name), Tag = item }; picker.Items.Add(box); if (item.PersonId == select) picker.SelectedItem = box; } }
    private void BuildLeadershipFields(StackPanel fields, StackPanel confirmation, StructureUnit unit, string mode, ComboBox person, Func<LeadershipView> state, Func<Task> reload, StackPanel editor)
    {
        var data = state(); var working = mode == "work";
        // Every assignment type except "work" needs an open draft; without one, only draft
        // creation is offered.
        if (!working && data.Draft is null)
        {
            fields.Children.Add(Action(T("Отвори нов нацрт", "Create a draft"), async () => { await WriteAsync("draft.create", new { DraftId = 0, BaseVersionId = (Guid?)null }); await RefreshAsync(); })); return;
        }
        if (!working && data.Draft?.Status != "draft")
        {
            fields.Children.Add(Label(T("Потврдениот нацрт е заклучен за промени.", "The confirmed draft is locked for changes."), 14)); return;
        }
        var position = Choice(T("Службено работно место или функција", "Official position or function"), data.EditPositions, item => item.Label(awt.Code)); var function = Choice(T("Функција", "Function"), (working ? new[] { "responsibility", "coordination", "financePreparation", "financeReview", "financeApproval", "inspection", "audit" } : new[] { "position", "inspection", "councilChair", "councilMember", "boardMember", "supervisoryMember", "audit" }).Select(v => new LeadershipChoice(v, Const(awt.Code, v))), item => item.Label); function.SelectedIndex = 0;
        var act = Choice(T("Службен акт", "Official act"), data.Acts.Where(a => a.Kind is null or "placement"), item => $"{item.Issuer} · {item.Number} · {item.IssuedOn:yyyy-MM-dd}");
        var incumbent = Choice(T("Тековно распоредување", "Current assignment"), Array.Empty<StructurePlacement>(), _ => ""); var from = DateField(T("Почеток", "Starts on"), data.Today); var to = DateField(T("Крај, датумот не е вклучен", "Ends before this date"));
        var scopeType = Choice(T("Опфат", "Scope"), new LeadershipChoice[] { new("unit", T("Цела единица", "Entire unit")), new("subunits", T("Избрани подединици", "Selected subunits")), new("area", T("Конкретна област", "Specific area")) }, item => item.Label); var subunits = new StackPanel { Spacing = 4 }; var choices = data.Subunits.Select(u => new CheckBox { Content = u.Label(awt.Code), Tag = u }).ToArray(); foreach (var b in choices) subunits.Children.Add(b);
        // Work responsibilities default to the specific-area scope, the others to the entire unit.
        scopeType.SelectionChanged += (_, _) => { var mode = Selected<LeadershipChoice>(scopeType)?.Value; subunits.Visibility = mode == "subunits" ? Visibility.Visible : Visibility.Collapsed; foreach (var b in choices) b.IsEnabled = mode == "subunits"; }; scopeType.SelectedIndex = working ? 2 : 0;
        var area = new TextBox { Header = T("За која област или работа?", "Which area or responsibility?"), MaxLength = 240 }, territory = new TextBox { Header = T("Територија", "Territory"), MaxLength = 240 }, duties = new TextBox { Header = T("Дејства и опфат на работа", "Duties and remit"), MaxLength = 500 }, approver = new TextBox { Header = T("Одобрил / определил", "Approved / designated by"), MaxLength = 180 }, evidence = new TextBox { Header = T("Референца до основот", "Evidence reference"), MaxLength = 240 };
        var audit = Choice(T("Начин на обезбедување ревизија", "Audit service arrangement"), new[] { "ownUnit", "sharedService", "contracted" }.Select(v => new LeadershipChoice(v, Const(awt.Code, v))), item => item.Label); audit.Visibility = Visibility.Collapsed; function.SelectionChanged += (_, _) => { var value = Selected<LeadershipChoice>(function)?.Value; audit.Visibility = value == "audit" ? Visibility.Visible : Visibility.Collapsed; };
        var current = Label("", 14);
        async Task showCurrent()
        {
            // With no position or start date the preview is cleared. Otherwise it asks for
            // placements overlapping the single day from d to d+1.
            incumbent.Items.Clear(); var p = Selected<StructurePosition>(position); var effective = from.Date; if (p is null || effective is null) { current.Text = ""; return; }
            var d = DateOnly.FromDateTime(effective.Value.Date); var rows = await ReadAsync<StructurePlacement[]>("placement.read", p.PositionId, new { unit.UnitId, From = d, To = d.AddDays(1) }); current.Text = rows.Length == 0 ? T("Нема преклопување на овој датум.", "No overlapping placement on this date.") : T("Датумот е зафатен; изгледот е точен кога сопствениот идентитет на тековниот ред е изземен.", "The date is occupied; preview is exact when the incumbent row identifies itself."); foreach (var placement in rows) { var box = new ComboBoxItem { Tag = placement, Content = $"{PersonLabel(placement.UserId, placement.Name)} · {placement.FromDate:yyyy-MM-dd} – {placement.ToDate?.ToString("yyyy-MM-dd") ?? "∞"}" }; incumbent.Items.Add(box); }
        }
        position.SelectionChanged += async (_, _) => await showCurrent(); from.DateChanged += async (_, _) => await showCurrent();
        // A position list with only one entry is selected automatically. The incumbent picker is
        // shown only for replacement and succession.
        if (!working) { fields.Children.Add(position); if (data.EditPositions.Length == 1) position.SelectedIndex = 0; fields.Children.Add(current); if (mode is "temporaryReplacement" or "succession") fields.Children.Add(incumbent); fields.Children.Add(act); fields.Children.Add(LeadershipActEditor(act, reload, state)); }
        else fields.Children.Add(evidence);
        foreach (UIElement element in new UIElement[] { function, audit, scopeType, subunits, area, territory, duties, approver, from, to }) fields.Children.Add(element);
        // The start date is taken as a calendar day; a picker without a date, or no person
        // selected, stops the review with a FormatException before anything is written. "acting"
        // is only set when the function is "position" and the assignment type is "acting".
        fields.Children.Add(Action(T("Прегледај пред зачувување", "Review before saving"), async () => { var p = Selected<StructurePerson>(person) ?? throw new FormatException(); var fn = Selected<LeadershipChoice>(function)!.Value; var effective = from.Date; if (effective?.Date is not { } date) throw new FormatException(); var d = DateOnly.FromDateTime(date.Date); var noEnd = to.Date is null; var acting = fn == "position" && mode == "acting";
            // Succession is refused when any placement overlapping the start day differs from the
            // chosen incumbent in position, start, person, unit, function kind, kind or act; only
            // the incumbent itself may occupy that day. The successor is written against the
            // incumbent's RowVersion, and a "senior" incumbent is sent as kind 2, any other as 1.
            if (mode == "succession") { if (Selected<StructurePosition>(position) is not { } target || Selected<StructurePlacement>(incumbent) is not { } current || Selected<StructurePlacementAct>(act) is not { } actValue) throw new FormatException(); var range = new { unit.UnitId, From = d, To = d.AddDays(1) }; var overlaps = await ReadAsync<StructurePlacement[]>("placement.read", target.PositionId, range); if (overlaps.Any(o => !(o.PositionId == current.PositionId && o.FromDate == current.FromDate && o.PersonId == current.PersonId && o.UnitId == current.UnitId && o.FunctionKind == current.FunctionKind && o.Kind == current.Kind && o.ActId == current.ActId))) throw new FormatException(); await WriteAsync("placement.succeed", new { current.PositionId, current.PersonId, unit.UnitId, current.RowVersion, Kind = (byte)(current.Kind == "senior" ? 2 : 1), actValue.ActId, From = d, SuccessorId = p.PersonId }); await reload(); return; }
            // Every non-succession save first sends draft.revoke with -1 and then creates a fresh
            // draft with DraftId 0, so the writes below go to the draft id returned here rather
            // than to any draft loaded earlier.
            await WriteAsync("draft.revoke", -1); var draftId = await WriteAsync<int>("draft.create", new { DraftId = 0, BaseVersionId = (Guid?)null });
            // Work responsibilities need a person with a UserId. The listed functions get view
            // level 3 and cannot manage; "audit" may create only when the audit selector is shown
            // and set to "ownUnit". Every other function gets view level 1, and only
            // "responsibility" may manage. With no end date the draft is recreated once more from
            // draftId, and the user is closed and re-added; with an end date the user is removed
            // directly and moved instead. Notes lines whose text after the last ": " is blank are
            // dropped, so "Legal evidence: " with an empty box is left out.
            if (working) { if (p.UserId is not Guid user) throw new FormatException(); var roles = new[] { "councilChair", "councilMember", "boardMember", "supervisoryMember", "audit", "inspection", "coordination", "financePreparation" }.Contains(fn) ? (canCreate: fn == "audit" ? audit.Visibility == Visibility.Visible && Selected<LeadershipChoice>(audit)?.Value == "ownUnit" : true, canManage: false, view: (byte)3) : (canCreate: false, canManage: fn == "responsibility", view: (byte)1); if (noEnd) { await WriteAsync("draft.revoke", -1); draftId = await WriteAsync<int>("draft.create", new { DraftId = draftId, BaseVersionId = (Guid?)null }); } await WriteAsync(noEnd ? "user.close" : "user.directRemove", new { DraftId = draftId, UserId = user }); await WriteAsync(noEnd ? "user.add" : "user.move", new { DraftId = draftId, Version = 0, unit.UnitId, Since = data.Today.ToDateTime(TimeOnly.MinValue).ToFileTimeUtc(), CanCreate = roles.canCreate, CanManage = roles.canManage, View = roles.view, AuditUnitId = audit.Visibility == Visibility.Visible && Selected<LeadershipChoice>(audit)?.Value == "ownUnit" ? unit.UnitId : (Guid?)null, DelegateId = (Guid?)null }); await WriteAsync("general.add", new { DraftId = draftId, Version = 0, unit.UnitId, Function = fn, PositionId = 0, From = d, To = d.AddDays(1), Until = (DateOnly?)null, Territory = territory.Text.Trim(), Mode = acting ? "actingSame" : "same", Notes = string.Join("\n", new[] { $"Actor: official/{unit.UnitId}/{fn}", $"Legal evidence: {evidence.Text.Trim()}", area.Text.Trim() } .Where(x => !string.IsNullOrWhiteSpace(x.Split(": ")[^1]))), Kind = (string?)null, Order = (int?)null, ActId = (Guid?)null, PersonId = (Guid?)null, Since = data.Today.ToDateTime(TimeOnly.MinValue).ToFileTimeUtc(), Level = roles.canManage ? (byte)0 : (byte)1, ScopeId = (Guid?)null }); }
            else { var p2 = Selected<StructurePosition>(position) ?? throw new FormatException(); var a = Selected<StructurePlacementAct>(act) ?? throw new FormatException(); if ((mode == "acting" ? fn != "position" : p2.RequiredForFunction(fn) != "optional") || p.UserId is not Guid user) throw new FormatException(); if (noEnd) { await WriteAsync("draft.revoke", -1); draftId = await WriteAsync<int>("draft.create", new { DraftId = draftId, BaseVersionId = (Guid?)null }); } await WriteAsync(noEnd ? "user.close" : "user.directRemove", new { DraftId = draftId, UserId = user }); await WriteAsync(noEnd ? "user.add" : "user.move", new { DraftId = draftId, Version = 0, unit.UnitId, Since = data.Today.ToDateTime(TimeOnly.MinValue).ToFileTimeUtc(), CanCreate = false, CanManage = false, View = (byte)1, AuditUnitId = (Guid?)null, DelegateId = (Guid?)null }); await WriteAsync("general.add", new { DraftId = draftId, Version = noEnd ? 0 : -1, unit.UnitId, Function = fn, p2.PositionId, From = d, To = noEnd ? d.AddDays(1) : DateOnly.FromDateTime(to.Date!.Value.Date), Until = (DateOnly?)null, Territory = territory.Text.Trim(), Mode = mode == "acting" ? "actingSame" : "same", Notes = string.Join("\n", new[] { $"Scope: {Selected<LeadershipChoice>(scopeType)?.Value}", $"Scope notes: {area.Text.Trim()}", duties.Text.Trim(), $"Approval: {approver.Text.Trim()}" } .Where(x => !string.IsNullOrWhiteSpace(x.Split(": ")[^1]))), Kind = a.Kind == "placement" ? p2.Kind : mode, Order = a.Kind == "placement" ? 0 : (byte)(mode == "acting" ? 0 : 1), a.ActId, p.PersonId, Since = data.Today.ToDateTime(TimeOnly.MinValue).ToFileTimeUtc(), Level = mode == "acting" ? (byte)5 : (byte)0, ScopeId = choices.Count(s => !s.IsEnabled) == data.Subunits.Length ? Guid.NewGuid() : (Guid?)null }); if (scopeType.Visibility == Visibility.Visible && Selected<LeadershipChoice>(scopeType)?.Value == "subunits") foreach (var item in choices.Where(c => c.IsChecked == true)) if (item.Tag is StructureUnit child) await WriteAsync("leadership.subunit.add", new { unit.UnitId, p.PersonId, TargetId = child.UnitId, Version = 1 }); }
            // The publish mode is 2 when the editor has no DataContext and 0 otherwise. The string
            // returned by publish is used as the key to load the governance receipt. The toast is
            // shown only when the success brush resource resolves, and its action opens this
            // unit's card under the other language.
            var (_, input) = await WriteAsync<(int v, string i)>("operation.publish", (byte)(editor.DataContext is null ? 2 : 0)); var receipt = await ReadAsync<GeneralGovernanceReceipt?>("operation.governance.load", unit.UnitId, input); await reload(); var labelText = Const(awt.Code, "changesSaved"); var successBrush = Application.Current?.Resources["InfoBadge.Success.Foreground"] as Microsoft.UI.Xaml.Media.Brush; if (successBrush is not null) App.Toast(awt.Code, labelText, successBrush, awt.AppName, Const(awt.Code, "records.saved"), (awt.Const("open"), async () => Find(awt.Code == Language.Macedonian ? Language.English : Language.Macedonian, awt.Code, u => LeadershipCard(u), u => u.UnitId == unit.UnitId)));
            // After a save every expander inside the editor is collapsed and its content replaced
            // with the success text and the receipt's first item, falling back to its summary and
            // then the label. The add-person and link forms are gone until the editor is rebuilt.
            foreach (var child in editor.Children.OfType<Expander>()) { child.IsExpanded = false; child.Content = new StackPanel { Children = { new TextBlock { Text = labelText, Foreground = successBrush, FontWeight = FontWeights.SemiBold }, new TextBlock { TextWrapping = TextWrapping.Wrap, Text = receipt?.Items.FirstOrDefault() ?? receipt?.Summary ?? labelText } } }; }
        }));
    }
}
