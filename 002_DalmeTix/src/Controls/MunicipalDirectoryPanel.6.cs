using System.Globalization;
using System.Net.Http.Json;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    private sealed record ResidentDetailsResult(ResidentDetails Details);

    private sealed record Street(Guid StreetId, Guid SettlementId, string Name, string Settlement, long Version);

    private sealed record StreetList(Street[] Rows);

    private async Task ShowResidentAsync(Button anchor, Entry entry = null)
    {
        ResidentOption[] residents = await ResidentsAsync(Cancel());
        // New entries list only residents; edits list the entry itself plus options that CanLink
        // reports as linkable to the entry's type.
        List<ResidentOption> options = residents.Where(option =>
                option.EntryId == entry?.Id
                || (entry is null ? option.IsResident : option.CanLink(entry.Type)))
            .ToList();
        if (options.Count == 0)
        {
            Toast(entry is null
                    ? T("Нема достапни граѓани. Додајте граѓанин во модулот Граѓани.", "There are no available citizens. Add a resident in the Citizens module.")
                    : T(
                        "Нема достапни лица. Сродникот мора да указува на добар граѓанин.",
                        "There are no available people. A relative must point to a resident."),
                InfoBarSeverity.Warning);
            return;
        }
        ComboBox holder = new() { Header = entry is null ? T("Граѓанин", "Resident") : T("Приватно лице", "Private person") },
            member = new()
            {
                Header = T("Член на семејство", "Family member"),
                ItemsSource = new[] { T("Без избор", "No selection") }.Concat(options.Select(option => option.Label)).ToArray(),
                SelectedIndex = 0
            };
        TextBox settlement = new() { Text = entry?.Settlement }, address = new() { Text = entry?.Address }, addressDetail = new(),
            search = new() { PlaceholderText = T("Пребарај лице по име, ЕМБГ, месторабота или име на живеалиште/работилница", "Search a person by name, ID number, workplace or settlement/workshop name") };
        NumberBox members = new() { Minimum = 1, Value = 1 };
        TextBlock searchStatus = new() { Opacity = .68, Visibility = Visibility.Collapsed };
        // When editing, the holder falls back to the first option if the entry itself is not among
        // the options.
        ResidentOption currentHolder = options.FirstOrDefault(option => option.EntryId == entry?.Id)
            ?? (entry is null ? null : options[0]);
        TextBlock feedback = new() { Opacity = .74 };
        Flyout flyout = new() { Placement = FlyoutPlacementMode.Left };
        Guid requestId = Guid.Empty;
        ResidentOption SelectedHolder() =>
            holder.SelectedIndex < 0 || holder.SelectedIndex >= options.Count ? null : options[holder.SelectedIndex];
        ResidentOption SelectedMember() =>
            member.SelectedIndex <= 0 || member.SelectedIndex > options.Count ? null : options[member.SelectedIndex - 1];
        void Present(List<ResidentOption> results, ResidentOption selected = null)
        {
            ResidentOption selectedMember = SelectedMember();
            // Selected items missing from the new results are put back at the front so both combo
            // boxes can still show them.
            if (selected is not null && results.All(option => option.EntryId != selected.EntryId)) results.Insert(0, selected);
            if (selectedMember is not null && results.All(option => option.EntryId != selectedMember.EntryId)) results.Insert(0, selectedMember);
            // The captured options list is replaced, so SelectedHolder and SelectedMember read
            // from the latest results.
            options = results;
            holder.ItemsSource = results.Select(option => option.Label).ToArray();
            holder.SelectedIndex = selected is null ? -1 : results.FindIndex(option => option.EntryId == selected.EntryId);
            member.ItemsSource = new[] { T("Без избор", "No selection") }.Concat(results.Select(option => option.Label)).ToArray();
            // Index is shifted by one because position 0 of the member list is the "No selection"
            // entry.
            member.SelectedIndex = selectedMember is null ? 0 : results.FindIndex(option => option.EntryId == selectedMember.EntryId) + 1;
        }
        void HolderChanged(object _, SelectionChangedEventArgs __)
        {
            // Settlement and address are filled in only for new entries, and only while those
            // fields are still blank, so typed text is never overwritten.
            if (entry is not null) return;
            ResidentOption selected = SelectedHolder();
            if (selected is null) return;
            if (string.IsNullOrWhiteSpace(settlement.Text)) settlement.Text = selected.Settlement;
            if (string.IsNullOrWhiteSpace(address.Text)) address.Text = selected.Address;
        }
        async Task SearchAsync()
        {
            string text = search.Text.Trim();
            Guid request = requestId = Guid.NewGuid();
            searchStatus.Text = T("Учитувам…", "Loading…");
            searchStatus.Visibility = Visibility.Visible;
            ResidentOption[] results = await ResidentsAsync(Cancel(), search.Text);
            // A newer keystroke replaces requestId, so a response that arrives after it is dropped
            // instead of overwriting newer results.
            if (request != requestId)
            {
                return;
            }
            // The holder chosen before the search is kept at the top of the new list so typing
            // never loses the selection.
            ResidentOption kept = SelectedHolder() ?? currentHolder;
            List<ResidentOption> merged = results.Where(option => option.EntryId != kept?.EntryId).ToList();
            if (kept is not null) merged.Insert(0, kept);
            Present(merged, kept);
            // Status text depends on how long the trimmed query is: 0, 1, 2, or 3 and more
            // characters.
            string query = text.Length switch
            {
                0 => entry is null ? T("Опцијата ќе прикаже брзи предлози.", "The option will show quick suggestions.") : T("Опцијата ќе прикаже сродници и граѓани.", "The option will show relatives and citizens."),
                < 2 => T("Внесете уште еден знак за да побарате живот.", "Enter one more character to search."),
                < 3 => T("Уште еден знак ќе го прошири пребарувањето.", "One more character will widen the search."),
                _ => T("Пребарувањето следи додека пишувате.", "The search will follow as you type."),
            };
            searchStatus.Text = $"{query} · {results.Length.ToString(CultureInfo.CurrentCulture)} {T("опции", "options")}";
            searchStatus.Visibility = Visibility.Visible;
        }
        async void SaveAsync(object _, RoutedEventArgs __)
        {
            bool saved = false;
            await RunAsync(async () =>
            {
                ResidentOption selectedMember = SelectedMember();
                // A family entry, or any chosen member, requires a member who is not a resident.
                if ((entry?.Type == "Familija" || selectedMember is not null) && (selectedMember is null || selectedMember.IsResident))
                    throw new InvalidDataException(T("Изборот за член на семејство нема одговор.", "The selected family member has no response."));
                ResidentOption selected = SelectedHolder()
                    ?? throw new InvalidDataException(
                        entry is null
                            ? T("Изберете граѓанин од спортици.", "Select a citizen from the dropdown list.")
                            : T(
                                "Изберете лице. За член на семејство важи истото правило.",
                                "Select a person. The same rule applies to family members."));
                // The trimmed address is checked against a limit of 300 characters before any
                // request is sent.
                if (address.Text.Trim() is { Length: > 300 })
                    throw new InvalidDataException(T("Адресата не смее да биде подолга од 300 знаци.", "The address must be no longer than 300 characters."));
                // The entry is fetched again so that ExpectedVersion carries the server's current
                // version for the update.
                FindResponse response = await client.GetFromJsonAsync<FindResponse>(
                    $"api/v1/lists/{selected.ListId}/entries/{selected.EntryId}",
                    Cancel()) ?? throw new InvalidDataException(T("Серверот не врати профил.", "The server did not return a profile."));
                UpdateEntryRequest request = new()
                {
                    ExpectedVersion = response.Entry.Version,
                    Data = response.Entry.Data with
                    {
                        Settlement = settlement.Text.Trim(),
                        Address = address.Text.Trim(),
                        AddressDetail = addressDetail.Text.Trim(),
                        Members = (int)Math.Max(1, members.Value)
                    },
                    OwnerEntryId = selected.EntryId
                };
                if (await client.PutAsJsonAsync($"api/v1/lists/{response.Entry.ListId}/entries/{response.Entry.Id}", request, Cancel()) is { IsSuccessStatusCode: true })
                {
                    saved = true;
                }
                else
                {
                    // Any response other than success, including a conflict on ExpectedVersion,
                    // goes to RejectAsync.
                    await RejectAsync();
                }
            }, feedback);
            // The flyout is closed and the list reloaded only after a successful save, and only
            // while the panel's lifetime is not cancelled.
            if (saved && !lifetime.IsCancellationRequested)
            {
                flyout.Hide();
                await RunAsync(LoadAsync);
            }
        }
        Button saveButton = new() { Content = "Зачувај", Style = (Style)Application.Current.Resources["AccentButtonStyle"], Width = 150 },
            cancelButton = new() { Content = T("Откажи", "Cancel"), Width = 110 };
        StackPanel StackContent()
        {
            return new()
            {
                Width = 410, Spacing = 10, Padding = new(18),
                Children = {
                    new TextBlock { Text = entry is null ? T("Додади во општинска листа", "Add to municipal list") : T("Уреди внес", "Edit entry"), FontSize=24, FontWeight=Microsoft.UI.Text.FontWeights.SemiBold },
                    holder, settlement, address, addressDetail, search, searchStatus, member, members, feedback,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelButton, saveButton } }
                }
            };
        }
        void ShowDialog()
        {
            flyout.Content = StackContent();
            Present(options);
            holder.SelectionChanged += HolderChanged;
            search.TextChanged += async (_, __) => await SearchAsync();
            // Closing is blocked while a save is running, unless the panel is shutting down.
            flyout.Closing += (_, args) => args.Cancel = busy && !lifetime.IsCancellationRequested;
            cancelButton.Click += (_, __) => flyout.Hide();
            saveButton.Click += SaveAsync;
            // If showing on the left throws, the flyout is shown again with automatic placement.
            try
            {
                flyout.ShowAt(anchor, new FlyoutShowOptions { Placement = FlyoutPlacementMode.Left });
            }
            catch
            {
                FlyoutShowOptions options = new()
                {
                    Placement = FlyoutPlacementMode.Auto,
                    ShowMode = FlyoutShowMode.Standard
                };
                flyout.ShowAt(anchor, options);
            }
        }
        ShowDialog();
        // The first search runs with empty text to fill the quick suggestions and the status line.
        await SearchAsync();
    }
}
