/*
 * Shows a municipality's teams, who leads each one, and the positions and people inside each team,
 * and lets permitted users change them. Every change follows the same path: a button hands its
 * work to RunAsync, the work shows a dialog, sends one write to the workspace API, then reloads
 * "teams.list" and redraws through Render. The loaded Teams snapshot and the busy flag are shared
 * by all of these steps. Each write carries the organ Version from the last load, so the server
 * can reject edits based on stale data. OpenAsync must run before any other member, because it
 * puts the status line and content area onto the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

/// <summary>
/// When fixedOrganId is given, the panel is locked to that one organ and offers no way back to the
/// list. Otherwise openOrgan decides whether the list or a single organ is shown.
/// </summary>
internal sealed class MunicipalTeamPanel(StructureWorkspace api, Language language, int userId, bool mayor, string[] suggestions, CancellationToken token, Guid? fixedOrganId = null)
{
    private sealed record Teams(bool CanAppoint, Organ[] Organs, Person[] People);
    private sealed record Organ(Guid OrganId, long Version, string Name, StructureName[] OfficialNames, int? ResponsibleUserId, Position[] Positions)
    {
        /// <summary>
        /// Picks a display title in this order: the explicit Name, then the official name whose
        /// language tag matches the locale (case-insensitive), then the first official name, then
        /// an empty string. A null Name falls through to the official names, but an empty Name is
        /// returned as it is.
        /// </summary>
        internal string Title(string locale) => Name ?? OfficialNames.FirstOrDefault(item => string.Equals(item.LanguageTag, locale, StringComparison.OrdinalIgnoreCase))?.Text ?? OfficialNames.FirstOrDefault()?.Text ?? "";
    }
    private sealed record Person(int UserId, string Name, string Surname, string Username)
    {
        /// <summary>
        /// Name and Surname are joined and trimmed. If both are empty or null, the result is blank
        /// and the Username is shown instead.
        /// </summary>
        internal string NameOrUsername => (Name + " " + Surname).Trim() is { Length: > 0 } name ? name : Username;
    }
    private sealed record Position(Guid PositionId, string Title, int[] UserIds);
    private readonly StackPanel page = new() { Spacing = 14, Padding = new Thickness(24), MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel content = new() { Spacing = 12 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the last successful "teams.list" result. It stays null until the first load succeeds,
    /// and every render and dialog reads from it.
    /// </summary>
    private Teams data;
    private Guid? openOrgan;
    /// <summary>
    /// Set while an action runs, including any dialog the action opens. RunAsync uses it to drop
    /// clicks that arrive meanwhile instead of queuing them.
    /// </summary>
    private bool busy;
    private ScrollViewer view;
    internal Action OpenStaff { get; set; }

    /// <summary>
    /// Created lazily on first access, so the page is wrapped only once, however often View is
    /// read.
    /// </summary>
    internal ScrollViewer View => view ??= new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal Task OpenAsync()
    {
        // The status line goes above the content area. Render only clears content, so error and
        // success messages survive a redraw.
        page.Children.Add(status);
        page.Children.Add(content);
        return RunAsync(LoadAsync);
    }

    private string T(string mk, string en) => language.Text(mk, en);

    private async Task LoadAsync()
    {
        var result = await api.ReadAsync("teams.list", token);
        data = JsonSerializer.Deserialize<Teams>(result, StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
        Render();
    }

    /// <summary>
    /// Every user action passes through here. It blocks overlapping runs, clears the old message
    /// and turns failures into a status text, so no exception escapes to the click handler.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        // A click while another action is running, or after the panel's token is cancelled, does
        // nothing at all.
        if (busy || token.IsCancellationRequested)
        {
            return;
        }
        busy = true;
        status.Text = "";
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancellation caused by the panel's own token ends quietly with no message. Any
            // other OperationCanceledException falls through to the connection message below.
            return;
        }
        catch (XNetApiException exception)
        {
            // Server error codes become readable advice. Conflict and duplicate codes ask for a
            // refresh, because the held snapshot and Version are outdated. Any unknown code gets
            // the generic Refresh hint.
            status.Text = exception.Code switch
            {
                "dalmetix-team-name-exists" => T("Веќе има запис со овој назив.", "There is already an entry with this name."),
                "dalmetix-team-person-unavailable" => T("Лицето повеќе нема активен пристап до општината. Избери друго лице.", "This person no longer has active municipal access. Choose someone else."),
                "dalmetix-structure-forbidden" or "dalmetix-structure-not-found" or "dalmetix-access-required" => T("Пристапот до овој орган е променет. Освежи ја страницата.", "Access to this team changed. Refresh the page."),
                "dalmetix-version-conflict" or "dalmetix-duplicate-request" => T("Во меѓувреме има промена. Освежи ја страницата и провери ги записите.", "The records changed. Refresh the page and review them."),
                "dalmetix-invalid-data" => T("Провери ги внесените податоци.", "Check the entered information."),
                "operation-not-allowed-for-client" or "unknown-operation" or "unsupported-operation" => T("За органите и позициите е потребно ажурирање на општинскиот сервер.", "The municipal server needs an update to show teams and positions."),
                _ => T("Записите се недостапни. Обиди се повторно со „Освежи“.", "The records are unavailable. Try Refresh.")
            };
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or OperationCanceledException or JsonException)
        {
            status.Text = T("Врската е прекината. Кликни „Освежи“ за да ги провериш записите.", "The connection was interrupted. Select Refresh to check the records.");
        }
        finally
        {
            busy = false;
            // If the first load failed, nothing has been drawn yet. Rendering with null data still
            // shows a Refresh button, so the user can retry.
            if (data == null)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Rebuilds the content area from data. It shows one organ when fixedOrganId or openOrgan
    /// matches a loaded organ, and the full list otherwise.
    /// </summary>
    private void Render()
    {
        content.Children.Clear();
        var selected = data?.Organs.FirstOrDefault(organ => organ.OrganId == (fixedOrganId ?? openOrgan));
        if (selected != null && data != null)
        {
            RenderOrgan(data, selected);
            return;
        }
        // The fixed organ was not found. With data loaded, this means it was removed or
        // reassigned. With no data, only Refresh is offered.
        if (fixedOrganId is not null)
        {
            if (data != null)
            {
                content.Children.Add(Text(T("Овој орган повеќе не ти е доделен.", "This team is no longer assigned to you.")));
            }
            content.Children.Add(Button(T("Освежи", "Refresh"), LoadAsync));
            return;
        }
        // Resetting here means that if an opened organ disappears after a reload, the next render
        // returns to the list.
        openOrgan = null;
        content.Children.Add(Text(mayor ? T("Органи и одговорни лица", "Teams and leads") : T("Мои органи", "My teams"), 26));
        if (data != null)
        {
            content.Children.Add(Text(data.CanAppoint ? T("Избери кој е одговорен за секој орган.", "Choose who leads each team.") : T("Тука се органите за кои си одговорен.", "These are the teams you lead.")));
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (data?.CanAppoint == true)
        {
            actions.Children.Add(Button(T("Додај орган", "Add team"), () => EditResponsibleAsync(data, null), true));
        }
        actions.Children.Add(Button(T("Освежи", "Refresh"), LoadAsync));
        content.Children.Add(actions);
        // All() is also true for an empty People list. So the hint to add staff appears both when
        // nobody else is available and when nobody at all is.
        if (data?.CanAppoint == true && data.People.All(person => person.UserId == userId))
        {
            var noPeople = new StackPanel { Spacing = 8 };
            noPeople.Children.Add(Text(T("За да избереш друго лице, прво додај го во „Вработени“.", "To choose another person, add them under Staff first.")));
            noPeople.Children.Add(Button(T("Отвори вработени", "Open staff"), () => Navigate(OpenStaff)));
            content.Children.Add(noPeople);
        }
        if (data?.Organs is { Length: 0 })
        {
            content.Children.Add(Text(data.CanAppoint ? T("Сè уште нема внесени органи.", "There are no saved teams yet.") : T("Сè уште немаш доделен орган.", "You have no assigned teams yet.")));
        }
        if (data != null)
        {
            foreach (var organ in data.Organs.OrderBy(organ => organ.Title(language.Code), StringComparer.CurrentCultureIgnoreCase))
            {
                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(Text(organ.Title(language.Code), 19));
                var responsible = data.People.FirstOrDefault(person => person.UserId == organ.ResponsibleUserId);
                body.Children.Add(Text(responsible == null ? T("Нема активно одговорно лице", "No active team lead") : T("Одговорно лице", "Team lead") + " · " + responsible.NameOrUsername));
                var ownerActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                if (data.CanAppoint)
                {
                    ownerActions.Children.Add(Button(responsible == null ? T("Избери одговорно лице", "Choose team lead") : T("Смени одговорно лице", "Change team lead"), () => EditResponsibleAsync(data, organ)));
                }
                // The Positions view is offered to the organ's lead, who can edit, and to anyone
                // else when there are positions to look at.
                if (organ.ResponsibleUserId == userId || organ.Positions.Length > 0)
                {
                    ownerActions.Children.Add(Button(T("Работни позиции", "Positions"), () => { openOrgan = organ.OrganId; Render(); return Task.CompletedTask; }));
                }
                body.Children.Add(ownerActions);
                content.Children.Add(Card(body));
            }
            if (data.CanAppoint)
            {
                // A suggested title is hidden once any organ matches it, either by display title
                // or by any official name, ignoring case. For example, the suggestion "finance" is
                // hidden by an organ titled "Finance".
                var suggestedTeams = suggestions.Where(title => !data.Organs.Any(organ => string.Equals(organ.Title(language.Code), title, StringComparison.OrdinalIgnoreCase) || organ.OfficialNames.Any(name => string.Equals(name.Text, title, StringComparison.OrdinalIgnoreCase)))).ToArray();
                if (suggestedTeams.Length > 0)
                {
                    content.Children.Add(Text(T("Од работниот органограм", "From your working organogram"), 19));
                }
                foreach (var title in suggestedTeams)
                {
                    var body = new StackPanel { Spacing = 8 };
                    body.Children.Add(Text(title, 19));
                    body.Children.Add(Button(T("Избери одговорно лице", "Choose team lead"), () => EditResponsibleAsync(data, null, title)));
                    content.Children.Add(Card(body));
                }
            }
        }
    }

    /// <summary>
    /// Draws one organ's positions. Only the organ's lead gets the add, rename, assign and remove
    /// controls. Everyone else sees a read-only view.
    /// </summary>
    private void RenderOrgan(Teams teams, Organ organ)
    {
        var isResponsible = organ.ResponsibleUserId == userId;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (fixedOrganId is null)
        {
            actions.Children.Add(Button(T("Назад кон органите", "Back to teams"), () => { openOrgan = null; Render(); return Task.CompletedTask; }));
        }
        actions.Children.Add(Button(T("Освежи", "Refresh"), LoadAsync));
        content.Children.Add(actions);
        content.Children.Add(Text(organ.Title(language.Code), 26));
        content.Children.Add(Text(T("Работни позиции", "Positions"), 20));
        if (isResponsible)
        {
            content.Children.Add(Button(T("Додај позиција", "Add position"), () => EditPositionAsync(organ, null), true));
        }
        if (organ.Positions.Length == 0)
        {
            content.Children.Add(Text(T("Сè уште нема работни позиции.", "There are no positions yet.")));
        }
        foreach (var position in organ.Positions.OrderBy(position => position.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(Text(position.Title, 18));
            if (position.UserIds.Length == 0)
            {
                body.Children.Add(Text(T("Нема распоредени луѓе", "No people assigned")));
            }
            foreach (var id in position.UserIds)
            {
                // A placed user who is missing from People is still listed under a neutral label,
                // so the row does not disappear.
                var name = teams.People.FirstOrDefault(person => person.UserId == id)?.NameOrUsername ?? T("Лице со неактивен пристап", "Person with inactive access");
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(Text(name));
                if (isResponsible)
                {
                    // The removal asks for confirmation first. Cancelling the dialog leaves the
                    // placement unchanged and sends no write.
                    row.Children.Add(Button(T("Отстрани", "Remove"), async () =>
                    {
                        var confirm = Dialog(T("Отстрани од позицијата", "Remove from position"), T("Отстрани", "Remove"), Text(name + " · " + position.Title));
                        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
                        {
                            await SavePlacementAsync(organ, position, id, false);
                        }
                    }));
                }
                body.Children.Add(row);
            }
            if (isResponsible)
            {
                var positionActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var assign = Button(T("Распореди лице", "Assign a person"), () => AssignAsync(teams, organ, position));
                // The button is disabled when everyone in People already holds this position,
                // because the picker would then be empty.
                assign.IsEnabled = teams.People.Any(person => !position.UserIds.Contains(person.UserId));
                positionActions.Children.Add(assign);
                positionActions.Children.Add(Button(T("Смени назив", "Rename"), () => EditPositionAsync(organ, position)));
                body.Children.Add(positionActions);
            }
            content.Children.Add(Card(body));
        }
    }

    /// <summary>
    /// Serves three cases. With organ set, it changes an existing lead. With suggestedName set, it
    /// creates that suggested organ. With neither, it creates an organ whose name the user types.
    /// </summary>
    private async Task EditResponsibleAsync(Teams teams, Organ? organ, string? suggestedName = null)
    {
        var stack = new StackPanel { Spacing = 12 };
        var name = new TextBox { Header = T("Назив на органот", "Team name"), MaxLength = 180, Text = suggestedName ?? "" };
        // The name box is shown only for a free new organ. A suggestion keeps its title in the
        // hidden box, and that hidden text is what gets sent as the name.
        if (organ == null && suggestedName == null)
        {
            stack.Children.Add(name);
        }
        var people = PeoplePicker(teams.People, T("Одговорно лице", "Team lead"), organ?.ResponsibleUserId);
        stack.Children.Add(people);
        var dialog = Dialog(organ?.Title(language.Code) ?? suggestedName ?? T("Додај орган", "Add team"), T("Зачувај", "Save"), stack);
        // Save needs a chosen person. A new organ also needs a non-blank name, because an existing
        // organ sends no name.
        void Validate() => dialog.IsPrimaryButtonEnabled = people.SelectedItem is ComboBoxItem && (organ != null || !string.IsNullOrWhiteSpace(name.Text));
        people.SelectionChanged += (_, _) => Validate();
        name.TextChanged += (_, _) => Validate();
        Validate();
        // Leaving the dialog without Save, or with no person resolved from the picker, sends
        // nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || SelectedPerson(people) is not { } person)
        {
            return;
        }
        // expectedVersion 0 means no existing organ. For existing organs, the loaded Version lets
        // the server reject stale edits with dalmetix-version-conflict.
        await api.WriteAsync("teams.responsible.save", new
        {
            organId = organ?.OrganId,
            expectedVersion = organ?.Version ?? 0,
            name = organ == null ? name.Text.Trim() : null,
            responsibleUserId = person.UserId
        }, token);
        // Reloading first and then setting the message keeps the message visible. RunAsync cleared
        // the status at the start, and a failed write throws before this point, so no success text
        // appears.
        await LoadAsync();
        status.Text = T("Одговорното лице е зачувано.", "The team lead was saved.");
    }

    /// <summary>
    /// A null position creates a new position. Otherwise the position keeps its PositionId and only
    /// its title is replaced. The title is trimmed before sending.
    /// </summary>
    private async Task EditPositionAsync(Organ organ, Position? position)
    {
        var title = new TextBox { Header = T("Назив на позицијата", "Position title"), Text = position?.Title ?? "", MaxLength = 180 };
        var dialog = Dialog(position == null ? T("Додај позиција", "Add position") : T("Смени назив", "Rename"), T("Зачувај", "Save"), title);
        title.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(title.Text);
        dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(title.Text);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        await api.WriteAsync("teams.position.save", new
        {
            organId = organ.OrganId,
            expectedVersion = organ.Version,
            positionId = position?.PositionId,
            title = title.Text.Trim()
        }, token);
        await LoadAsync();
        status.Text = T("Позицијата е зачувана.", "The position was saved.");
    }

    private async Task AssignAsync(Teams teams, Organ organ, Position position)
    {
        // Only people who do not already hold this position are offered, so the same user cannot
        // be placed in it twice from here.
        var people = PeoplePicker(teams.People.Where(person => !position.UserIds.Contains(person.UserId)), T("Избери лице", "Choose a person"));
        var dialog = Dialog(position.Title, T("Распореди", "Assign"), people);
        // Save stays disabled until a person is picked, because the picker starts with no
        // selection.
        dialog.IsPrimaryButtonEnabled = false;
        people.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = SelectedPerson(people) != null;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || SelectedPerson(people) is not { } person)
        {
            return;
        }
        await SavePlacementAsync(organ, position, person.UserId, true);
    }

    /// <summary>
    /// The assigned flag decides the direction: true places the user in the position and false
    /// removes them. Both directions send the organ Version for the conflict check.
    /// </summary>
    private async Task SavePlacementAsync(Organ organ, Position position, int personId, bool assigned)
    {
        await api.WriteAsync("teams.placement.save", new { organId = organ.OrganId, expectedVersion = organ.Version, positionId = position.PositionId, userId = personId, assigned }, token);
        await LoadAsync();
        status.Text = assigned ? T("Лицето е распоредено.", "The person was assigned.") : T("Лицето е отстрането од позицијата.", "The person was removed from the position.");
    }

    /// <summary>
    /// Builds a picker of people sorted by display name. Each item keeps its Person in Tag, which
    /// is how SelectedPerson reads the choice back.
    /// </summary>
    private static ComboBox PeoplePicker(IEnumerable<Person> people, string label, int? selectedId = null)
    {
        var picker = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 300 };
        var ordered = people.OrderBy(person => person.NameOrUsername, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Display names that occur more than once, ignoring case, get the username added. For
        // example, two entries shown as "Ana Petrova" become "Ana Petrova · apetrova" and "Ana
        // Petrova · apetrova2".
        var duplicateNames = ordered.GroupBy(person => person.NameOrUsername, StringComparer.CurrentCultureIgnoreCase).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        foreach (var person in ordered)
        {
            var item = new ComboBoxItem { Content = duplicateNames.Contains(person.NameOrUsername) ? person.NameOrUsername + " · " + person.Username : person.NameOrUsername, Tag = person };
            picker.Items.Add(item);
            // A null selectedId never equals an int, so the picker opens with no selection for new
            // organs and for assignment.
            if (person.UserId == selectedId)
            {
                picker.SelectedItem = item;
            }
        }
        return picker;
    }

    private static Person? SelectedPerson(ComboBox picker) => (picker.SelectedItem as ComboBoxItem)?.Tag as Person;

    /// <summary>
    /// A WinUI ContentDialog needs a XamlRoot. It is taken from the page, so dialogs can only open
    /// once the page is shown.
    /// </summary>
    private ContentDialog Dialog(string title, string save, UIElement form) => new()
    {
        XamlRoot = page.XamlRoot,
        Title = title,
        Content = form,
        PrimaryButtonText = save,
        CloseButtonText = T("Откажи", "Cancel"),
        DefaultButton = ContentDialogButton.Primary
    };

    private Button Button(string caption, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = caption };
        // If the accent style resource cannot be found, the button keeps the default style instead
        // of failing.
        if (primary && Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) && style is Style accent)
        {
            button.Style = accent;
        }
        // Every button goes through RunAsync. A dialog opened by one button therefore keeps busy
        // set and blocks the other buttons until it closes.
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }

    /// <summary>
    /// Wraps a plain callback so it fits the Func&lt;Task&gt; that Button expects. A null OpenStaff
    /// makes the click do nothing.
    /// </summary>
    private static Task Navigate(Action action) { action?.Invoke(); return Task.CompletedTask; }

    private static TextBlock Text(string value, int size = 14) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    private static Border Card(StackPanel body) => new()
    {
        Child = body,
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        MinWidth = 380,
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(20, 255, 255, 255)),
        BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(40, 255, 255, 255)),
        BorderThickness = new Thickness(1)
    };
}
