/*
 * Builds a scrollable WinUI page for one section of the official structure, with all text chosen
 * between Macedonian and English through the current language. OpenAsync is meant to run once: it
 * adds a title and the controls the section and role allow, then runs an initial refresh. Every
 * button goes through RunAsync, which lets one action run at a time, stops when the token is
 * cancelled and turns failures into a message in the shared status text. The grant form loads
 * approval options, checks the chosen dates against the approved period, writes "grants.issue" and
 * then reloads.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UI = Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    private StructureWorkspace workspace;
    private Language language;
    private string section;
    private string role;
    /// <summary>
    /// Once this token is cancelled, RunAsync starts no new action, and a cancellation it raises
    /// during an action is swallowed without a message.
    /// </summary>
    private CancellationToken token;

    /// <summary>
    /// Section identifiers compared against the section argument in OpenAsync to choose the title
    /// and controls.
    /// </summary>
    internal const string Structure = "dalmetix-structure";
    internal const string Competencies = "dalmetix-competencies";
    internal const string Grants = "dalmetix-grants";
    internal const string Entities = "dalmetix-entities";
    internal const string Migration = "dalmetix-migration";
    internal const string UnitPrefix = "dalmetix-unit:";

    private readonly StackPanel page = new() { Spacing = 12, Padding = new Thickness(24) };
    private readonly StackPanel results = new() { Spacing = 8 };
    /// <summary>
    /// Shared by every action; RunAsync writes progress and error text here, and actions may leave
    /// their own success text.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CalendarDatePicker date = new();
    private readonly TextBox code = new();
    private Guid? lastRequestId;
    private string lastReceiptOperation = "write.status";
    /// <summary>
    /// busy is set only inside RunAsync, so a second click while an action runs does nothing;
    /// refreshBeforeWrite is cleared once fresh assignment options have been loaded.
    /// </summary>
    private bool busy, refreshBeforeWrite;
    private ScrollViewer? view;
    private readonly StackPanel leadershipUnits = new() { Spacing = 8 };
    private Action<StructureDraft>? openDraftEditor;

    private void AddAssignmentForm()
    {
        var form = new StackPanel { Spacing = 8 };
        var receipt = Label("");
        var prepare = Action(T("Вчитај избор", "Load options"), async () =>
        {
            // Each load rebuilds the form from scratch, so pressing the button again replaces the
            // old controls instead of adding a second copy.
            form.Children.Clear();
            // A null deserialisation result raises invalid-response, which RunAsync reports as a
            // rejection with that code.
            var options = JsonSerializer.Deserialize<StructureAssignmentOptions>(
                await workspace.ReadAsync("assignment.options", token), StructureWorkspace.Json)
                    ?? throw new XNetApiException("invalid-response");
            BuildGrantForm(form, options);
            refreshBeforeWrite = false;
        });
        var check = Action(T("Провери го последното запишување", "Check last write"), () => ShowReceiptAsync(receipt));
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(prepare);
        content.Children.Add(form);
        content.Children.Add(check);
        content.Children.Add(receipt);
        page.Children.Add(new Expander
        {
            Header = T("Додели дозвола според акт", "Grant access under an approval"),
            Content = content
        });
    }

    /// <summary>
    /// Fills the given panel with the approval picker, summary, three date fields and the save
    /// button; after saving it calls reload, or RefreshAsync when none is given.
    /// </summary>
    private void BuildGrantForm(
        StackPanel form, StructureAssignmentOptions options, Func<Task>? reload = null)
    {
        // With no approvals only a notice is shown and no save button exists.
        if (options.Approvals.Length == 0)
        {
            form.Children.Add(Label(T(
                "Нема потврден акт за доделување пристап во тековниот опфат.",
                "There is no verified access approval in the current scope.")));
            return;
        }
        // The list text reads ActIds[0], so every approval offered here must carry at least one
        // act id.
        var approval = Choice(T("Лице, улога и акт", "Person, role and approval"), options.Approvals,
            item => $"{PersonLabel(item.Grant.UserId, item.Name)} · {GrantRole(item.Grant.Role)} · " +
                $"{item.Grant.ActIds[0]} · {item.Grant.ValidFrom:yyyy-MM-dd} – {item.Grant.ValidTo:yyyy-MM-dd}");
        var summary = Label("");
        var from = DateField(T("Почеток", "Starts on"));
        var to = DateField(T("Крај, датумот не е вклучен", "Ends before this date"));
        var review = DateField(T("Датум за проверка", "Review date"));
        var save = Action(T("Додели пристап", "Grant access"), async () =>
        {
            var grant = Selected<StructureGrantApproval>(approval)?.Grant
                ?? throw new FormatException();
            var validFrom = Picked(from) ?? throw new FormatException();
            var validTo = Picked(to) ?? throw new FormatException();
            // The chosen period must sit inside the approved one: from no earlier than its start,
            // to after from, and to no later than its end. For an approval from day 1 to day 31,
            // day 5 to day 31 passes and day 5 to day 32 fails. A null approved end never makes
            // the last comparison true, so it sets no upper limit.
            if (validFrom < grant.ValidFrom || validTo <= validFrom || validTo > grant.ValidTo)
                throw new FormatException();
            var reviewDate = Picked(review) ?? throw new FormatException();
            // The review date must fall in the half-open range from start to end; with start day 5
            // and end day 31, days 5 to 30 are accepted and day 31 is not.
            if (reviewDate < validFrom || reviewDate >= validTo) throw new FormatException();
            // A new request id is made on every press, so each retry is a separate request.
            await WriteAsync("grants.issue", new
            {
                requestId = Guid.NewGuid(), personId = grant.PersonId, userId = grant.UserId,
                role = grant.Role, scope = grant.Scope, actIds = grant.ActIds,
                parentGrantId = grant.ParentGrantId, delegatedRoles = grant.DelegatedRoles,
                validFrom, validTo, reviewDate
            });
            // Clearing the selection raises SelectionChanged, which disables save and empties the
            // summary before the reload.
            approval.SelectedIndex = -1;
            await (reload ?? RefreshAsync)();
            status.Text = T("Дозволата е запишана на серверот.",
                "The server recorded the grant.");
        });
        // Save stays off until an approval is picked, because the handler below is the only place
        // that turns it on.
        save.IsEnabled = false;
        approval.SelectionChanged += (_, _) =>
        {
            var grant = Selected<StructureGrantApproval>(approval)?.Grant;
            save.IsEnabled = grant is not null;
            if (grant is null)
            {
                summary.Text = "";
                return;
            }
            // Positions of this person are looked up among current positions; placements whose
            // position is not current give null and are dropped by OfType.
            var positions = options.Placements
                .Where(item => item.PersonId == grant.PersonId)
                .Select(item => options.CurrentPositions.FirstOrDefault(position => position.PositionId == item.PositionId))
                .OfType<StructurePosition>()
                .Select(position => PositionLabel(position, options.CurrentUnits));
            summary.Text = $"{T("Работни места", "Positions")} · {string.Join(", ", positions)}\n" +
                $"{GrantScopeLabel(grant.Scope, options.CurrentUnits)}\n" +
                $"{T("Одобрен период", "Approved period")} · " +
                $"{LeadershipPeriod(grant.ValidFrom, grant.ValidTo)}";
            from.Date = CalendarDate(grant.ValidFrom);
            // An open-ended approval leaves the end field empty, so the user must pick an end
            // before save passes Picked.
            to.Date = grant.ValidTo is { } value ? CalendarDate(value) : null;
            // The review date starts out equal to the start date, the earliest value the save
            // check accepts.
            review.Date = CalendarDate(grant.ValidFrom);
        };
        form.Children.Add(approval);
        form.Children.Add(summary);
        form.Children.Add(from);
        form.Children.Add(to);
        form.Children.Add(review);
        form.Children.Add(save);
    }

    /// <summary>
    /// First line is the whole municipality or the unit names; second line joins the actions,
    /// catalog codes and whichever of territory, case type, case id and data category are present.
    /// </summary>
    private string GrantScopeLabel(StructureGrantScope scope, StructureUnit[] units)
    {
        var values = scope.OwnerWide
            ? T("Цела општина", "Entire municipality")
            : string.Join(", ", scope.UnitIds.Select(id => UnitLabel(id, units)));
        var parts = scope.Actions.Concat(scope.CatalogCodes ?? Array.Empty<string>())
            .Concat(new[] { scope.TerritoryRef, scope.CaseType, scope.CaseId?.ToString(), scope.DataCategory }
                .OfType<string>());
        return $"{T("Опфат", "Scope")} · {values}\n{string.Join(" · ", parts)}";
    }

    /// <summary>
    /// Without a user id the name or a generic word is shown; with one, a blank name gives the word
    /// User and the id, otherwise the name and the id.
    /// </summary>
    private string PersonLabel(int? userId, string? name) => userId is null
        ? name ?? T("Лице", "Person")
        : string.IsNullOrWhiteSpace(name)
            ? $"{T("Корисник", "User")} {userId}"
            : $"{name} · {userId}";

    private string PositionLabel(StructurePosition item, StructureUnit[] units) =>
        UnitLabel(item.UnitId, units) + " · " + item.Label(language.Code);

    /// <summary>
    /// A unit id missing from the list is shown as its raw Guid text.
    /// </summary>
    private string UnitLabel(Guid id, StructureUnit[] units) =>
        units.FirstOrDefault(unit => unit.UnitId == id)?.Label(language.Code) ?? id.ToString();

    /// <summary>
    /// Each item is kept in its entry's Tag, so Selected can return the object itself rather than
    /// its display text.
    /// </summary>
    private static ComboBox Choice<T>(string label, IEnumerable<T> items, Func<T, string> display)
    {
        var choice = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var item in items)
            choice.Items.Add(new ComboBoxItem { Content = display(item), Tag = item });
        return choice;
    }

    /// <summary>
    /// Gives null when nothing is selected or the stored item is not a T.
    /// </summary>
    private static T? Selected<T>(ComboBox control) where T : class =>
        (control.SelectedItem as ComboBoxItem)?.Tag as T;

    private static CalendarDatePicker DateField(string label, DateOnly? date = default) =>
        new() { Header = label, Date = date is { } value ? CalendarDate(value) : null };

    /// <summary>
    /// Keeps only the calendar day and drops the time and offset.
    /// </summary>
    private static DateOnly? Picked(CalendarDatePicker control) =>
        control.Date is { } value ? DateOnly.FromDateTime(value.Date) : null;

    /// <summary>
    /// Midnight of that day; DateTimeOffset treats the unspecified DateTime kind as local time.
    /// </summary>
    private static DateTimeOffset CalendarDate(DateOnly value) =>
        new(value.ToDateTime(TimeOnly.MinValue));

    public StructurePanel(StructureWorkspace api, Language language, string section,
        string role, CancellationToken token)
    {
        workspace = api; this.language = language; this.section = section; this.role = role; this.token = token;
    }

    /// <summary>
    /// Created on first access and reused afterwards, always wrapping the same page.
    /// </summary>
    internal ScrollViewer View => view ??= new ScrollViewer
    {
        Content = page,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    internal event Action? StructureActivated;

    /// <summary>
    /// Each call appends to the page, so a second call would add every control again.
    /// </summary>
    internal async Task OpenAsync()
    {
        page.Children.Add(Label(section switch
        {
            Competencies => T("Надлежности", "Responsibilities"),
            Grants => T("Дозволи за пристап", "Access grants"),
            Entities => T("Поврзани субјекти", "Related entities"),
            Migration => T("Премин на сектори", "Sector cutover"),
            _ => T("Службена структура", "Official structure")
        }, 26));
        // Entities and Migration get only a refresh button, status and results, with no date
        // field, and use their own refresh method.
        if (section is Entities or Migration)
        {
            Func<Task> refresh = section == Entities ? RefreshEntitiesAsync : RefreshMigrationAsync;
            page.Children.Add(Action(T("Освежи", "Refresh"), refresh));
            page.Children.Add(status);
            page.Children.Add(results);
            await RunAsync(refresh);
            return;
        }
        date.Header = T("Службен датум", "Effective date");
        date.PlaceholderText = T("Денес", "Today");
        page.Children.Add(date);
        if (section == Competencies)
        {
            code.Header = T("Каталошка ознака", "Catalog code");
            code.PlaceholderText = "N04.06";
            code.HorizontalAlignment = HorizontalAlignment.Left;
            code.MinWidth = 240;
            page.Children.Add(code);
        }
        page.Children.Add(Action(T("Освежи", "Refresh"), RefreshAsync));
        page.Children.Add(status);
        if (section == Structure)
            AddLeadershipSection();
        // Write controls depend on both section and role; results is added last so the forms stay
        // above it.
        if (section is Structure or Grants)
        {
            if (section == Grants && role is "mayor" or "director" or "department_head")
                AddAssignmentForm();
            if (section == Structure && role is "mayor" or "director")
                AddDraftPublication();
            if (role is "mayor" or "department_head" or "director")
                AddCommands();
        }
        page.Children.Add(results);
        await RunAsync(RefreshAsync);
    }

    private string T(string mk, string en) => language.Text(mk, en);

    private static TextBlock Label(string text, int size = 14) =>
        new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Clicks pass through RunAsync, so they get the busy guard and error messages.
    /// </summary>
    private Button Action(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption };
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while another action runs, or after cancellation, returns at once and leaves
        // the status text unchanged.
        if (busy || token.IsCancellationRequested) return;
        busy = true;
        status.Text = T("Се вчитува…", "Loading…");
        try
        {
            await action();
            // The loading text is cleared only if the action did not set its own message, so
            // success text from an action stays visible.
            if (status.Text == T("Се вчитува…", "Loading…"))
                status.Text = "";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (XNetApiException error)
        {
            // Known server codes map to fixed advice; any other code is shown in brackets after a
            // generic rejection message.
            status.Text = error.Code switch
            {
                "dalmetix-access-required" or "dalmetix-structure-forbidden" =>
                    T("За ова дејство е потребна важечка дозвола.", "This action requires current authorization."),
                "dalmetix-version-conflict" or "dalmetix-duplicate-request" =>
                    T("Освежете ја состојбата пред повторен обид.", "Refresh the current state before trying again."),
                "dalmetix-structure-conflict" =>
                    T("Записот се преклопува со постојно распоредување или одговорност.",
                        "The record overlaps an existing assignment or responsibility."),
                "dalmetix-invalid-structure" =>
                    T("Проверете ги службениот акт, опфатот и периодот.", "Check the official act, scope and dates."),
                "operation-not-allowed-for-client" or "unknown-operation" or "unsupported-operation" =>
                    T("Операцијата е недостапна на поврзаниот XNet сервер.",
                        "This operation is unavailable on the connected XNet server."),
                _ => T("Серверот го одби барањето", "The server rejected the request") + " (" + error.Code + ")"
            };
        }
        catch (Exception error) when (error is JsonException or FormatException)
        {
            // Both malformed server data and failed form checks end here, since the form signals
            // bad input with FormatException.
            status.Text = T("Проверете ги форматот и задолжителните полиња.", "Check the format and required fields.");
        }
        catch (Exception)
        {
            // Any other failure, including a cancellation while the token is not cancelled, is
            // treated as a lost connection.
            status.Text = T("Врската е прекината. Освежете ја состојбата пред повторно запишување.",
                "The connection was interrupted. Refresh the current state before writing again.");
        }
        finally
        {
            // Reset in finally so a failed action does not lock out every later click.
            busy = false;
        }
    }
}
