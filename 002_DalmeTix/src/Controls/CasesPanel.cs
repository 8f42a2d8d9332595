/*
 * Builds a scrollable WinUI view for browsing, registering and editing cases, talking to the
 * server through the workspace's "cases." read and write operations. Each button action runs
 * through RunAsync, which allows one action at a time, shows progress and maps failures to
 * messages. Actions rebuild the shared body panel wholesale: ListAsync draws the list, OpenAsync a
 * single case, ShowPartyForm a party editor. The first list load happens once, when the view first
 * loads. Unloading the view cancels the shared token and stops any new action from starting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace DalmeTix.Controls;

/// <summary>
/// Owns one ScrollViewer and swaps its body contents as the user moves between the list, a case and
/// a party form.
/// </summary>
internal sealed class CasesPanel
{
    internal const string Section = "dalmetix-cases";
    private readonly StructureWorkspace workspace;
    private readonly Language language;
    private readonly StackPanel body = new() { Spacing = 10, MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Cancelled when the view unloads; its token goes to every read and write, and RunAsync and
    /// the intake buttons check it before doing anything.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Row offset of the list page currently shown, sent with every list request.
    /// </summary>
    private int offset;
    /// <summary>
    /// Set by RunAsync for the length of one action; a click that arrives while it is set is
    /// dropped, not queued.
    /// </summary>
    private bool busy;

    internal CasesPanel(StructureWorkspace workspace, Language language)
    {
        this.workspace = workspace;
        this.language = language;
        var stack = new StackPanel { Padding = new Thickness(26), Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = T("Предмети", "Cases"), FontSize = 24 });
        stack.Children.Add(message);
        stack.Children.Add(body);
        View = new() { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Cancelling here makes requests still in flight end with OperationCanceledException,
        // which RunAsync swallows silently.
        View.Unloaded += (_, _) => lifetime.Cancel();
        // Start unsubscribes itself, so the list loads only on the first Loaded even if the view
        // is reloaded.
        View.Loaded += Start;
    }

    internal ScrollViewer View { get; }

    private async void Start(object sender, RoutedEventArgs args)
    {
        View.Loaded -= Start;
        await RunAsync(ListAsync);
    }

    private string T(string mk, string en) => language.Text(mk, en);

    /// <summary>
    /// Every action passes through here, so failures never escape into the async void handlers that
    /// call it. With feedback given, progress and errors go to that text block instead of the
    /// panel's message.
    /// </summary>
    private async Task RunAsync(Func<Task> action, TextBlock? feedback = null)
    {
        // The busy check makes this a single-slot guard: a second action started during the first
        // just returns.
        if (lifetime.IsCancellationRequested || busy)
        {
            return;
        }

        busy = true;
        var status = feedback ?? message;
        status.Text = T("Се обработува…", "Working…");
        try
        {
            await action();
            // Only reached on success, so an error message set below stays visible until the next
            // action.
            status.Text = "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (XNetApiException exception)
        {
            App.RecordCaseCheck($"request failed {exception.Code}");
            // Known server codes get specific messages; any other code, including invalid-response
            // from ReadAsync, falls to the generic refresh message.
            status.Text = exception.Code switch
            {
                "dalmetix-case-number-exists" => T("Веќе има предмет со овој архивски број.", "This archive number is already in use."),
                "dalmetix-version-conflict" => T("Предметот е променет. Отвори го повторно.", "The case has changed. Open it again."),
                "dalmetix-structure-forbidden" or "dalmetix-access-required" => T("Немаш овластување за ова дејство.", "You do not have permission for this action."),
                "dalmetix-invalid-data" => T("Провери ги задолжителните полиња и нивниот формат.", "Check the required fields and their format."),
                "operation-not-allowed-for-client" or "unknown-operation" or "unsupported-operation" => T("Предметите сè уште не се достапни на овој сервер.", "Cases are not yet available on this server."),
                _ => T("Серверот не го заврши дејството. Освежи го приказот.", "The server did not finish the action. Refresh the view.")
            };
            // Only main-view failures may need a Retry button; failures inside the intake flyout
            // keep the flyout's own status instead.
            if (feedback is null)
            {
                EnsureRefresh();
            }
        }
        catch (Exception exception)
        {
            App.RecordCaseCheck($"request failed {exception.GetType().Name}");
            status.Text = feedback is null
                ? T("Не успеа вчитувањето или зачувувањето. Освежи го приказот.", "Loading or saving failed. Refresh the view.")
                : T("Не успеа заведувањето. Обиди се повторно.", "Registration failed. Try again.");
            if (feedback is null)
            {
                EnsureRefresh();
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Adds Retry only when the body is empty, as after a failed first load; a page already on
    /// screen keeps its own buttons.
    /// </summary>
    private void EnsureRefresh()
    {
        if (body.Children.Count == 0)
        {
            AddButton(body, T("Обиди се повторно", "Retry"), ListAsync);
        }
    }

    /// <summary>
    /// Shapes of the server's JSON replies, read with the workspace's StructureWorkspace.Json
    /// options.
    /// </summary>
    private sealed record CaseList(bool Mayor, bool Intake, long? Total, bool HasMore, Summary[] Rows, Person[] People, Grant[] Grants);
    private sealed record Summary(Guid CaseId, string ArchiveNumber, DateTime ReceivedAt, Guid? OrganId, bool Assigned);
    private sealed record Grant(int UserId, string Act, DateOnly ValidFrom, DateOnly ValidTo, bool Active);
    private sealed record Person(int UserId, string? Name, string? Surname, string Username)
    {
        /// <summary>
        /// Empty parts are trimmed away: Name "Ana", Surname null and Username "ana1" give "Ana ·
        /// ana1".
        /// </summary>
        internal string Label => $"{Name} {Surname}".Trim() + " · " + Username;
    }
    private sealed record Organ(Guid OrganId, string? Name, StructureName[] OfficialNames)
    {
        /// <summary>
        /// Falls back in order: official name in the given language, first official name, Name,
        /// then the id. With no official names and Name null, the Guid text is shown.
        /// </summary>
        internal string Label(string language) => OfficialNames.FirstOrDefault(name => name.LanguageTag == language)?.Text
            ?? OfficialNames.FirstOrDefault()?.Text ?? Name ?? OrganId.ToString();
    }
    private sealed record CaseDetail(Guid CaseId, string ArchiveNumber, DateTime ReceivedAt, string? Subject, string? Attachments, DateOnly? Deadline, int? Assignee, long Version, bool CanEdit, bool CanRoute, bool CanAssign, Party[] Parties, Organ[] Organs, Person[] People);
    private sealed record Party(
        Guid PartyId, string Kind, string? Name, string? Surname, string? Residence, string? Embs,
        Guid? Represents, string? Capacity, string? Evidence, string? Scope, DateOnly? ValidTo, string? Source)
    {
        internal string Label => $"{Name} {Surname}".Trim();
    }

    /// <summary>
    /// Reads "cases." plus the operation; a reply that deserializes to null becomes an
    /// invalid-response error, which RunAsync reports.
    /// </summary>
    private async Task<TData> ReadAsync<TData>(string operation, object filters) =>
        JsonSerializer.Deserialize<TData>(await workspace.ReadAsync("cases." + operation, lifetime.Token, filters), StructureWorkspace.Json)
        ?? throw new XNetApiException("invalid-response");

    /// <summary>
    /// requestId is passed through unchanged, so callers that reuse one id send the same id on each
    /// attempt.
    /// </summary>
    private Task<JsonElement> WriteAsync(string operation, object fields, Guid? requestId = null) =>
        workspace.WriteAsync("cases." + operation, fields, lifetime.Token, requestId);

    private async Task ListAsync()
    {
        // The body is cleared only after this read succeeds, so a failed load leaves the previous
        // page and its buttons in place.
        var data = await ReadAsync<CaseList>("list", new { offset });
        App.RecordCaseCheck($"list loaded; rows={data.Rows.Length}; intake={data.Intake}; mayor={data.Mayor}");
        body.Children.Clear();
        var toolbar = Row(body);
        AddButton(toolbar, T("Освежи", "Refresh"), ListAsync);
        // The mayor view shows totals and intake authorizations and returns before any rows or
        // paging are drawn.
        if (data.Mayor)
        {
            AddText(body, $"{T("Вкупно предмети", "Total cases")} · {data.Total}", 14);
            AddText(body, T("Каде се внесуваат лицата и фирмите", "Where to add people and companies"), 18);
            AddText(body, T("Овластеното лице се најавува со својата сметка и во „Предмети“ избира „Нов предмет за физичко лице“ или „Нов предмет за фирма“. За веќе заведен предмет, го отвора предметот и ја додава странката таму.", "The authorized intake officer signs in with their own account and chooses New case for an individual or New case for a company under Cases. For an existing case, they open it and add the party there."), 14);
            ShowIntakeGrants(data);
            return;
        }
        if (data.Intake)
        {
            AddIntakeButton(toolbar, T("Нов предмет за физичко лице", "New case for an individual"), "person");
            AddIntakeButton(toolbar, T("Нов предмет за фирма", "New case for a company"), "company");
            AddIntakeButton(toolbar, T("Нов предмет", "New case"));
        }
        foreach (var item in data.Rows)
        {
            // An unrouted case (no OrganId) is Received; a routed one is Assigned or With
            // responsible unit, depending on Assigned.
            var state = item.OrganId is null ? T("Примен", "Received") : item.Assigned ? T("Доделен", "Assigned") : T("Во надлежна служба", "With responsible unit");
            AddButton(body, $"{item.ArchiveNumber} · {item.ReceivedAt.ToLocalTime():g} · {state}", () => OpenAsync(item.CaseId));
        }
        if (data.Rows.Length == 0)
        {
            AddText(body, T("Нема предмети за твоето овластување.", "There are no cases within your permissions."), 14);
        }
        // Captures the offset of the page now drawn, so a failed page change can restore it.
        int shown = offset;
        if (offset > 0)
        {
            // Pages move in steps of 50 rows, matching the offset sent with the list request;
            // Previous is shown only when offset is above zero. A failed load puts the offset back
            // to the page still shown.
            AddButton(toolbar, T("Претходни", "Previous"), async () => { offset -= 50; try { await ListAsync(); } catch { offset = shown; throw; } });
        }
        // Next depends only on the server's HasMore flag, not on how many rows came back.
        if (data.HasMore)
        {
            AddButton(toolbar, T("Следни", "Next"), async () => { offset += 50; try { await ListAsync(); } catch { offset = shown; throw; } });
        }
    }

    private void AddIntakeButton(Panel parent, string title, string? partyKind = null)
    {
        var button = new Button { Content = title, VerticalAlignment = VerticalAlignment.Bottom };
        // This button opens a flyout instead of running an action, so it checks busy and
        // cancellation itself rather than going through RunAsync.
        button.Click += (_, _) => { if (!busy && !lifetime.IsCancellationRequested) { ShowIntake(button, title, partyKind); } };
        parent.Children.Add(button);
    }

    private void ShowIntake(Button anchor, string title, string? partyKind)
    {
        var form = new StackPanel { Spacing = 10, Width = 390 };
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft, Content = form };
        AddText(form, title, 19);
        if (partyKind is not null)
        {
            AddText(form, T("Прво заведи го предметот. Потоа ќе се отвори формата за странката.", "Register the case first. The party form will open next."), 14);
        }
        var number = Field(form, T("Архивски број *", "Archive number *"), 100);
        var subject = Field(form, T("Предмет на барањето *", "Subject of the request *"), 500);
        var attachments = Field(form, T("Список на прилози", "List of attachments"), 2000, null, true);
        attachments.MaxHeight = 100;
        var deadline = DateField(form, T("Рок за управниот акт", "Deadline for the administrative act"));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(status);
        // Created once per flyout, so retries after a failure send the same request id; opening a
        // new flyout gets a new one.
        var request = Guid.NewGuid();
        var buttons = Row(form);
        var register = new Button { Content = partyKind is null ? T("Заведи предмет", "Register case") : T("Заведи и продолжи кон внес", "Register and continue to party") };
        var cancel = new Button { Content = T("Откажи", "Cancel") };
        buttons.Children.Add(register);
        buttons.Children.Add(cancel);
        cancel.Click += (_, _) => flyout.Hide();
        // While a registration is running the form is not hit-testable, and this blocks closing
        // the flyout; once the view is unloading, closing is allowed.
        flyout.Closing += (_, args) => args.Cancel = !form.IsHitTestVisible && !lifetime.IsCancellationRequested;
        flyout.Opened += (_, _) => number.Focus(FocusState.Programmatic);
        register.Click += async (_, _) =>
        {
            if (busy || lifetime.IsCancellationRequested)
            {
                return;
            }
            // Disabling the form and both buttons before the await stops a second submit from the
            // same flyout; the finally below re-enables them even if the action throws.
            form.IsHitTestVisible = false;
            register.IsEnabled = cancel.IsEnabled = false;
            Guid? caseId = null;
            try
            {
                await RunAsync(async () =>
                {
                    var result = await WriteAsync("intake", new
                    {
                        archiveNumber = Required(number),
                        subject = Required(subject),
                        attachments = Value(attachments),
                        deadline = DateValue(deadline)
                    }, request);
                    // Set only when the write succeeds; if RunAsync caught an error, caseId stays
                    // null and the flyout stays open showing the error in its status line.
                    caseId = result.GetProperty("caseId").GetGuid();
                }, status);
            }
            finally
            {
                form.IsHitTestVisible = true;
                register.IsEnabled = cancel.IsEnabled = true;
            }
            // Runs after the first RunAsync has cleared busy, so the follow-up open is not
            // dropped. Passing partyKind makes OpenAsync go straight to the party form when the
            // case is editable.
            if (caseId is { } registered && !lifetime.IsCancellationRequested)
            {
                flyout.Hide();
                await RunAsync(() => OpenAsync(registered, partyKind));
            }
        };
        flyout.ShowAt(anchor);
    }

    private void ShowIntakeGrants(CaseList data)
    {
        AddText(body, T("Овластени за прием", "Authorized for intake"), 18);
        // Inactive grants are neither listed nor revocable here.
        var active = data.Grants.Where(grant => grant.Active).ToArray();
        if (active.Length == 0)
        {
            AddText(body, T("Сè уште нема доделено овластување за прием.", "No intake authorization has been assigned."), 14);
        }
        foreach (var grant in active)
        {
            var row = Row(body);
            // A grant whose user is not among People is labelled by its numeric user id.
            var person = data.People.FirstOrDefault(person => person.UserId == grant.UserId);
            AddText(row, $"{person?.Label ?? grant.UserId.ToString()} · {grant.Act} · {grant.ValidFrom:d} – {grant.ValidTo:d}", 14);
            AddButton(row, T("Одземи", "Revoke"), async () =>
            {
                // Revoking resends the grant's own fields with active set to false, then reloads
                // the list.
                await WriteAsync("intake.grant", new { grant.UserId, grant.Act, grant.ValidFrom, grant.ValidTo, active = false });
                await ListAsync();
            });
        }
        // Without people, the grant form would have no one to pick, so it is not built.
        if (data.People.Length == 0)
        {
            return;
        }
        var form = new StackPanel { Spacing = 10 };
        body.Children.Add(new Expander { Header = T("Додели овластување за прием", "Grant intake authorization"), Content = form });
        // Picker entries follow the order of data.People, so the selected index maps straight back
        // to a person.
        var user = Picker(form, T("Вработен", "Employee"), data.People.Select(person => person.Label));
        var act = Field(form, T("Број или архивска референца на овластувањето *", "Authorization number or archive reference *"), 240);
        var dates = Row(form);
        var from = DateField(dates, T("Важи од *", "Valid from *"));
        var to = DateField(dates, T("Важи до *", "Valid until *"));
        // Reloading only after the write means a rejected grant leaves the form and its values on
        // screen.
        AddButton(form, T("Зачувај овластување за прием", "Save intake authorization"), async () =>
        {
            // Selection, Required and DateValue throw dalmetix-invalid-data before any request is
            // sent when a field is empty, which RunAsync shows as the format message.
            await WriteAsync("intake.grant", new
            {
                userId = data.People[Selection(user)].UserId,
                act = Required(act),
                validFrom = DateValue(from) ?? throw Invalid(),
                validTo = DateValue(to) ?? throw Invalid(),
                active = true
            });
            await ListAsync();
        });
    }

    private async Task OpenAsync(Guid caseId, string? partyKind = null)
    {
        var data = await ReadAsync<CaseDetail>("get", new { caseId });
        // The party form opens directly only when partyKind is given and the server says the case
        // is editable; otherwise the case is shown normally.
        if (partyKind is not null && data.CanEdit)
        {
            await ShowPartyForm(data, partyKind);
            return;
        }
        // Cleared only after the case has been read, so a failed open leaves the previous view in
        // place.
        body.Children.Clear();
        var toolbar = Row(body);
        AddButton(toolbar, T("Назад кон предметите", "Back to cases"), ListAsync);
        AddButton(toolbar, T("Освежи", "Refresh"), () => OpenAsync(caseId));
        AddText(body, data.ArchiveNumber, 18);
        AddText(body, data.ReceivedAt.ToLocalTime().ToString("g"), 14);
        if (data.Subject is not null)
        {
            AddText(body, data.Subject, 14);
        }
        if (data.Deadline is { } deadline)
        {
            AddText(body, $"{T("Рок", "Deadline")} · {deadline:d}", 14);
        }
        if (data.Attachments is not null)
        {
            AddText(body, T("Прилози", "Attachments") + " · " + data.Attachments, 14);
        }
        if (data.CanEdit)
        {
            ShowParties(data);
        }
        if (data.CanRoute)
        {
            ShowRoute(data);
        }
        if (data.CanAssign)
        {
            ShowAssignment(data);
        }
    }

    private void ShowParties(CaseDetail data)
    {
        AddText(body, T("Странки и застапници", "Parties and representatives"), 18);
        var actions = Row(body);
        AddButton(actions, T("Додај физичко лице", "Add individual"), () => ShowPartyForm(data, "person"));
        AddButton(actions, T("Додај правно лице", "Add legal entity"), () => ShowPartyForm(data, "company"));
        // A representative needs someone to represent, so this button appears only when a
        // non-representative party exists.
        if (data.Parties.Any(party => party.Kind != "representative"))
        {
            AddButton(actions, T("Додај застапник", "Add representative"), () => ShowPartyForm(data, "representative"));
        }
        // false sorts before true, so parties come first and representatives after them.
        foreach (var party in data.Parties.OrderBy(party => party.Kind == "representative"))
        {
            // For a representative, shows who it represents when that party is found on the case.
            var represented = data.Parties.FirstOrDefault(item => item.PartyId == party.Represents);
            var label = $"{Kind(party.Kind)} · {party.Label}";
            if (represented is not null)
            {
                label += $" → {represented.Label}";
            }
            AddButton(body, label, () => ShowPartyForm(data, party.Kind, party));
        }
    }

    private void ShowRoute(CaseDetail data)
    {
        // With no units to route to, only guidance is shown and no picker is built.
        if (data.Organs.Length == 0)
        {
            AddText(body, T("За распределба, назначи одговорно лице за органот во „Структура“.", "To route the case, appoint a responsible person for the unit in Structure."), 14);
            return;
        }
        var actions = Row(body);
        // Unit names follow the user's language code through Organ.Label.
        var organ = Picker(actions, T("Надлежен орган", "Responsible unit"), data.Organs.Select(item => item.Label(language.Code)));
        AddButton(actions, T("Распредели до органот", "Route to unit"), async () =>
        {
            // Sends the version read with the case; if the case changed since, the server answers
            // dalmetix-version-conflict and the user must reopen it.
            await WriteAsync("route", new { caseId = data.CaseId, version = data.Version, organId = data.Organs[Selection(organ)].OrganId });
            await OpenAsync(data.CaseId);
        });
    }

    private void ShowAssignment(CaseDetail data)
    {
        var actions = Row(body);
        var worker = Picker(actions, T("Службеник за предметот", "Case officer"), data.People.Select(person => person.Label));
        // FindIndex returns -1 when the case has no assignee or the assignee is not listed, which
        // leaves the picker empty; Assign then fails in Selection until someone is picked.
        worker.SelectedIndex = Array.FindIndex(data.People, person => person.UserId == data.Assignee);
        AddButton(actions, T("Додели предмет", "Assign case"), async () =>
        {
            // Sends the version read with the case, like routing, so a case changed in the
            // meantime is rejected with a version conflict.
            await WriteAsync("assign", new { caseId = data.CaseId, version = data.Version, userId = data.People[Selection(worker)].UserId });
            await OpenAsync(data.CaseId);
        });
    }

    /// <summary>
    /// Builds the form synchronously and returns a completed task so it fits the Func&lt;Task&gt;
    /// actions and the await in OpenAsync.
    /// </summary>
    private Task ShowPartyForm(CaseDetail data, string kind, Party? existing = null)
    {
        body.Children.Clear();
        AddButton(body, T("Назад кон предметот", "Back to case"), () => OpenAsync(data.CaseId));
        AddText(body, Kind(kind), 18);
        var company = kind == "company";
        var representative = kind == "representative";
        var identity = Row(body);
        var name = Field(identity, company ? T("Назив *", "Registered name *") : T("Име *", "First name *"), 240, existing?.Name);
        // Companies get no surname field and representatives no residence field; a null field is
        // later sent as null instead of being required.
        var surname = company ? null : Field(identity, T("Презиме *", "Last name *"), 120, existing?.Surname);
        var residence = representative ? null : Field(body, company ? T("Седиште *", "Registered office *") : T("Место на домување *", "Place of residence *"), 240, existing?.Residence);
        TextBox? embs = null;
        TextBox? source = null;
        TextBox? capacity = null;
        TextBox? evidence = null;
        TextBox? scope = null;
        CalendarDatePicker? validTo = null;
        ComboBox? represented = null;
        // Only non-representatives can be represented; the picker indices refer to this filtered
        // array, not to data.Parties.
        var parties = data.Parties.Where(party => party.Kind != "representative").ToArray();
        if (company)
        {
            var registry = Row(body);
            embs = Field(registry, T("ЕМБС", "Registration number (EMBS)"), 7, existing?.Embs);
            source = Field(registry, T("Референца од Централен регистар", "Central Registry reference"), 240, existing?.Source);
            AddText(body, T("За потврден домашен субјект внеси ЕМБС и референца од Централниот регистар.", "For a verified domestic entity, enter its registration number and Central Registry reference."), 14);
        }
        if (representative)
        {
            represented = Picker(body, T("Кого застапува *", "Represented party *"), parties.Select(party => party.Label));
            // A new representative, or one whose party is missing, starts with no selection, which
            // Selection rejects on save.
            represented.SelectedIndex = Array.FindIndex(parties, party => party.PartyId == existing?.Represents);
            var authorization = Row(body);
            capacity = Field(authorization, T("Својство *", "Capacity *"), 120, existing?.Capacity);
            evidence = Field(authorization, T("Референца до доказ за овластување *", "Evidence of authority reference *"), 240, existing?.Evidence);
            scope = Field(body, T("Опфат на овластувањето", "Scope of authority"), 500, existing?.Scope);
            validTo = DateField(body, T("Важи до", "Valid until"), existing?.ValidTo);
        }
        // One id per opened form, reused for every save attempt from it.
        var request = Guid.NewGuid();
        // Save reopens the case only after the write succeeds; on failure the form stays with its
        // values and RunAsync shows the error.
        AddButton(body, T("Зачувај", "Save"), async () =>
        {
            // Fields that are not on the form are sent as null; fields that are on it with a star
            // must be non-empty, or Required throws before any request.
            await WriteAsync("party.save", new
            {
                caseId = data.CaseId,
                version = data.Version,
                partyId = existing?.PartyId,
                kind,
                name = Required(name),
                surname = surname is null ? null : Required(surname),
                residence = residence is null ? null : Required(residence),
                embs = Value(embs),
                source = Value(source),
                represents = represented is null ? (Guid?)null : parties[Selection(represented)].PartyId,
                capacity = capacity is null ? null : Required(capacity),
                evidence = evidence is null ? null : Required(evidence),
                scope = Value(scope),
                validTo = DateValue(validTo)
            }, request);
            await OpenAsync(data.CaseId);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any kind other than person or company is labelled Representative.
    /// </summary>
    private string Kind(string kind) => kind switch
    {
        "person" => T("Физичко лице", "Individual"),
        "company" => T("Правно лице", "Legal entity"),
        _ => T("Застапник", "Representative")
    };

    private static XNetApiException Invalid() => new("dalmetix-invalid-data");
    /// <summary>
    /// A picker with nothing selected (-1) throws invalid-data, which RunAsync shows as the format
    /// message.
    /// </summary>
    private static int Selection(ComboBox picker) => picker.SelectedIndex < 0 ? throw Invalid() : picker.SelectedIndex;
    private static string Required(TextBox? field) => Value(field) ?? throw Invalid();
    /// <summary>
    /// Trims the text; blank or missing fields give null, so "  x " becomes "x" and "   " becomes
    /// null.
    /// </summary>
    private static string? Value(TextBox? field) => field?.Text.Trim() is { Length: > 0 } value ? value : null;
    /// <summary>
    /// Sends the picked date as yyyy-MM-dd with the invariant culture, whatever the UI culture, or
    /// null when no date is picked.
    /// </summary>
    private static string? DateValue(CalendarDatePicker? field) => field?.Date is { } date
        ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : null;
    private static StackPanel Row(Panel parent)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        parent.Children.Add(panel);
        return panel;
    }
    private static void AddText(Panel parent, string text, double size = 14) => parent.Children.Add(
        new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
    private void AddButton(Panel parent, string label, Func<Task> action)
    {
        var button = new Button { Content = label, VerticalAlignment = VerticalAlignment.Bottom };
        // Every plain button routes through RunAsync, so all of them share the busy guard and
        // error display.
        button.Click += async (_, _) => await RunAsync(action);
        parent.Children.Add(button);
    }
    private static TextBox Field(Panel parent, string label, int maxLength, string? text = null, bool multiline = false)
    {
        var field = new TextBox
        {
            Header = label,
            Text = text ?? "",
            MaxLength = maxLength,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinWidth = 260
        };
        parent.Children.Add(field);
        return field;
    }
    /// <summary>
    /// A DateOnly value is shown as that day at midnight; no value leaves the picker empty with its
    /// placeholder.
    /// </summary>
    private CalendarDatePicker DateField(Panel parent, string label, DateOnly? value = null)
    {
        var field = new CalendarDatePicker
        {
            Header = label,
            PlaceholderText = T("Избери датум", "Select date"),
            Date = value?.ToDateTime(TimeOnly.MinValue),
            MinWidth = 180
        };
        parent.Children.Add(field);
        return field;
    }
    private static ComboBox Picker(Panel parent, string label, IEnumerable<string> items)
    {
        // The items are copied into an array once, so the indices stay fixed for the life of the
        // picker.
        var picker = new ComboBox { Header = label, ItemsSource = items.ToArray(), MinWidth = 240 };
        // Gives screen readers the label as the control's name.
        AutomationProperties.SetName(picker, label);
        parent.Children.Add(picker);
        return picker;
    }
}
