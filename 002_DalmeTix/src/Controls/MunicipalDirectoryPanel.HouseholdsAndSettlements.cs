/*
 * Builds the household and settlement parts of the municipal directory panel: a flyout for
 * creating or editing a household, a flyout for a resident's household role, the permission grants
 * for a list, and the settlement table. Each form is built in code, and local closures over its
 * controls hold the state of that one flyout, such as the current options and the request id.
 * Reads and writes go through workspace with the panel's lifetime token. Button clicks run their
 * work through RunAsync, and a successful write is followed by LoadAsync to redraw the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    /// <summary>
    /// Opens a flyout for a new household when entry is null, or for editing entry otherwise.
    /// RenderOptions, SelectedHolder, SelectedMember and the save handler share the local options
    /// list and the holder's Tag. The HouseholdEditor gets the same controls and delegates, so its
    /// lookups and its save read the same state.
    /// </summary>
    private void ShowHousehold(Button anchor, Entry? entry = null)
    {
        // Nothing is shown while another operation is busy or after the panel's lifetime has been
        // cancelled.
        if (busy || lifetime.IsCancellationRequested)
        {
            return;
        }

        var form = new StackPanel { Width = 510, Spacing = 10 };
        var flyout = new Flyout
        {
            Content = form,
            Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft
        };
        form.Children.Add(new TextBlock
        {
            Text = entry == null ? T("Ново домаќинство", "New household") : T("Уреди домаќинство", "Edit household"),
            FontSize = 19
        });
        // An edited entry with a name but no linked resident shows its old holder name here,
        // because the holder box below can only list resident options.
        if (entry != null && entry.ResidentId is null)
        {
            form.Children.Add(new TextBlock
            {
                Text = T("Претходно внесен носител", "Previously entered holder") + " · " + entry.Name,
                TextWrapping = TextWrapping.Wrap
            });
        }
        var lookup = Row(form);
        var search = new TextBox
        {
            Header = T("Пребарај жител", "Find a resident"),
            PlaceholderText = T("Име, населено место или адреса", "Name, settlement or address"),
            Width = 330,
            MaxLength = 240
        };
        var lookupButton = new Button { Content = T("Пребарај", "Search"), VerticalAlignment = VerticalAlignment.Bottom };
        lookup.Children.Add(search);
        lookup.Children.Add(lookupButton);

        var holder = new ComboBox
        {
            Header = NameLabel + " *",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        form.Children.Add(holder);

        var member = new ComboBox
        {
            Header = T("Додај член (незадолжително)", "Add a member (optional)"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        form.Children.Add(member);

        var searchStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(searchStatus);
        var settlement = Field(form, T("Населено место", "Settlement"), 120, entry?.Settlement)!;
        var address = Field(form, AddressLabel, 240, entry?.Address)!;
        var addressLine = Row(form);
        TextBox addressDetail = Field(addressLine, T("Влез / стан", "Entrance / apartment"), 80, entry?.AddressDetail, false)!;
        // NaN leaves the box empty for a new household. Values are limited to 1 through 999.
        NumberBox members = new()
        {
            Header = T("Број на членови", "Number of members"),
            Minimum = 1,
            Maximum = 999,
            Value = entry?.MemberCount ?? double.NaN,
            Width = 160
        };
        addressLine.Children.Add(members);
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(feedback);
        var buttons = Row(form);
        var save = new Button { Content = T("Зачувај", "Save") };
        var cancel = new Button { Content = T("Откажи", "Cancel") };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);

        // A holder is known up front only when the entry links a resident. Its settlement and
        // address are blank because only the id and name are on the entry.
        var currentHolder = entry?.ResidentId is { } residentId
            ? new ResidentOption(residentId, entry.Name, "", "")
            : null;
        IReadOnlyList<ResidentOption> options = new List<ResidentOption>();
        Guid requestId = default;

        void RenderOptions(IReadOnlyList<ResidentOption> candidates, ResidentOption? selectedHolder, string? selectedMember = null)
        {
            // The member list prepends "No member", so its indexes are one above the candidates'.
            member.ItemsSource = new[] { T("Без член", "No member") }.Concat(
                candidates.Select(option => option.Label)).ToArray();
            holder.Tag = candidates.ToArray();
            // The existing holder and the holder picked before a new search go first in options, and
            // DistinctBy on EntryId drops the duplicate if the search returns the same resident again.
            options = new[] { currentHolder, selectedHolder }.OfType<ResidentOption>().Concat(candidates)
                .DistinctBy(option => option.EntryId).ToArray();
            holder.ItemsSource = options.Select(option => option.Label).ToArray();
            holder.IsEnabled = options.Count > 0;
            // The selected holder is always in options because it was prepended above. For
            // example, options [current, X, Y] with selectedHolder Y gives index 2.
            holder.SelectedIndex = selectedHolder == null ? -1 : options.ToList().FindIndex(option => option.EntryId == selectedHolder.EntryId);
            // For example, candidates [A, B] with selectedMember "B" gives 1 + 1 = 2. A label that
            // is not found gives -1 + 1 = 0, and an empty list gives max(0, -1) = 0. Both fall
            // back to "No member".
            member.SelectedIndex = selectedMember == null ? 0 : Math.Max(
                0,
                candidates.Count == 0 ? -1 : candidates.ToList().FindIndex(option => option.Label == selectedMember) + 1);
        }

        // The bounds check returns null for no selection and for an index left over from an older,
        // longer list.
        ResidentOption? SelectedHolder() =>
            holder.SelectedIndex >= 0 && holder.SelectedIndex < options.Count ? options[holder.SelectedIndex] : null;
        // Index 0 ("No member") and a Tag that is not the candidate array both yield null, so no
        // member is sent.
        ResidentOption? SelectedMember() =>
            holder.Tag is ResidentOption[] candidates && member.SelectedIndex > 0 && member.SelectedIndex - 1 < candidates.Length
                ? candidates[member.SelectedIndex - 1] : null;

        // The editor holds the form for its lookups and its save.
        var editor = new HouseholdEditor
        {
            panel = this, entry = entry, search = search, settlement = settlement, address = address, addressDetail = addressDetail,
            searchStatus = searchStatus, feedback = feedback, members = members, currentHolder = currentHolder,
            ApplyHolders = (rows, selected) => RenderOptions(rows, selected), SelectedHolder = SelectedHolder, SelectedMember = SelectedMember
        };

        holder.SelectionChanged += (_, _) =>
        {
            // A new household takes its settlement and address from the chosen holder while those
            // fields are still blank, so typed text is never overwritten.
            if (entry == null && SelectedHolder() is { } chosen)
            {
                if (string.IsNullOrWhiteSpace(settlement.Text)) settlement.Text = chosen.Settlement;
                if (string.IsNullOrWhiteSpace(address.Text)) address.Text = chosen.Address;
            }
        };
        holder.SelectionChanged += (_, _) =>
        {
            if (!options.ToList().Any(option => option.EntryId == requestId))
            {
                requestId = Guid.NewGuid();
            }
        };

        // When editing a linked household, the existing holder is listed and selected before any
        // lookup runs, so Save works without a search.
        if (currentHolder != null)
        {
            RenderOptions([], currentHolder);
        }

        lookupButton.Click += editor.OnSearchClick;
        search.KeyDown += editor.OnSearchKeyDown;
        // Opening lists the residents, so a holder can be picked without searching.
        flyout.Opened += async (_, _) => await RunAsync(editor.LookupAsync, feedback);
        // Closing is cancelled while busy is true, so the flyout stays open while a lookup or save
        // is running.
        flyout.Closing += (_, args) => args.Cancel = busy;
        cancel.Click += (_, _) => flyout.Hide();

        // The request id for a new household is set once here, so repeated Save clicks reuse it
        // unless the selection handler above replaces it.
        requestId = Guid.NewGuid();
        save.Click += async (_, _) =>
        {
            // After any RenderOptions call, Tag holds a ResidentOption array, and that array is an
            // IReadOnlyList. options is used only when no render has happened yet.
            IReadOnlyList<ResidentOption> candidates = holder.Tag is IReadOnlyList<ResidentOption> tagged
                ? tagged
                : options;
            // Saving needs a holder: the one picked, or the one already linked to the entry.
            if (SelectedHolder() is null)
            {
                feedback.Text = T("Изберете носител.", "Choose a holder.");
                return;
            }

            // A member index above zero with no candidates is refused before anything is sent.
            if (member.SelectedIndex > 0 && candidates.Count == 0)
            {
                feedback.Text = T("Нема жител за додавање како член.", "No resident is available to add as a member.");
                return;
            }

            // The same resident picked in both boxes cannot be holder and member at once.
            if (SelectedMember() is { } chosenMember && chosenMember.EntryId == SelectedHolder()!.EntryId)
            {
                feedback.Text = T("Членот не може да биде исто лице како носителот.",
                    "Member cannot be the same resident as the holder.");
                return;
            }
            // An edit gets a fresh request id on every Save click, while a new household uses the
            // id kept for this flyout.
            editor.requestId = entry == null ? requestId : Guid.NewGuid();
            // HouseholdSave reads the form through the editor. Only when it reports saved does the
            // flyout close and the panel reload.
            var household = new HouseholdSave { editor = editor };
            await RunAsync(household.SaveAsync, feedback);
            if (household.saved)
            {
                flyout.Hide();
                await RunAsync(LoadAsync);
            }
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Adds an expander that lists the grants for this list, each with a Revoke button, and below
    /// them a form to grant access to one of the list's people.
    /// </summary>
    private void AddPermissions(DirectoryList list)
    {
        var editor = new StackPanel { Spacing = 8 };
        body.Children.Add(new Expander
        {
            Header = T("Овластувања за овој список", "Permissions for this list"),
            Content = editor
        });
        // Revoking writes the same operation with allowed = false, then reloads the panel, which
        // rebuilds this expander.
        foreach (var grant in list.Grants)
        {
            var row = Row(editor);
            // A grant whose user is not in People shows the raw user id. The expiry date uses the
            // current culture's short date format.
            var person = list.People.FirstOrDefault(item => item.UserId == grant.UserId);
            row.Children.Add(new TextBlock
            {
                Text = $"{person?.Label ?? grant.UserId.ToString()} · {grant.ValidTo:d} · {grant.Act}"
            });
            Button(row, T("Одземи", "Revoke"), async () =>
            {
                await workspace.WriteAsync("directory.grant",
                    new { kind = Kind, userId = grant.UserId, allowed = false }, lifetime.Token);
                await LoadAsync();
            });
        }
        // With no people to choose from, the grant form is left out, but the existing grants and
        // their Revoke buttons stay.
        if (list.People.Length == 0)
        {
            return;
        }
        var personPicker = new ComboBox
        {
            Header = T("Вработен", "Employee"),
            ItemsSource = list.People.Select(person => person.Label).ToArray()
        };
        editor.Children.Add(personPicker);
        var entry = Row(editor);
        TextBox act = Field(entry, T("Референца на овластувањето", "Authorization reference"), 240)!;
        var until = new CalendarDatePicker
        {
            Header = T("Важи до *", "Valid until *"),
            PlaceholderText = T("Избери датум", "Select date")
        };
        entry.Children.Add(until);
        Button(editor, T("Додели пристап", "Grant access"), async () =>
        {
            // A missing person or date throws. The Button helper runs this action through
            // RunAsync, so that method receives the exception.
            if (personPicker.SelectedIndex < 0 || until.Date is not { } expiry)
            {
                throw new XNetApiException("dalmetix-invalid-data");
            }

            // Required throws on a blank reference before anything is written. The expiry is sent
            // in invariant yyyy-MM-dd form whatever the UI culture.
            await workspace.WriteAsync("directory.grant", new
            {
                kind = Kind,
                userId = list.People[personPicker.SelectedIndex].UserId,
                allowed = true,
                act = Required(act),
                validTo = expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            }, lifetime.Token);
            await LoadAsync();
        });
    }

    /// <summary>
    /// Adds a button whose click runs action through RunAsync, so every button made here shares
    /// RunAsync's handling.
    /// </summary>
    private void Button(Panel parent, string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) => await RunAsync(action);
        parent.Children.Add(button);
    }

    /// <summary>
    /// Adds a horizontal row to parent and returns it, so fields can be placed side by side.
    /// </summary>
    private static StackPanel Row(Panel parent)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        parent.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Adds a text box to parent. A required field gets " *" on its header. A null value starts as
    /// an empty string.
    /// </summary>
    private static TextBox Field(Panel parent, string header, int max, string? value = null, bool required = true)
    {
        var field = new TextBox
        {
            Header = required ? header + " *" : header,
            MaxLength = max,
            Text = value ?? "",
            MinWidth = 260
        };
        parent.Children.Add(field);
        return field;
    }

    /// <summary>
    /// Returns the trimmed text and throws dalmetix-invalid-data when it is blank, so callers can
    /// use the result directly in a write.
    /// </summary>
    private static string Required(TextBox field)
    {
        var value = field.Text.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new XNetApiException("dalmetix-invalid-data");
        }

        return value;
    }

    /// <summary>
    /// Shows a flyout to set a resident's household role and household. The role and household are
    /// read through delegates only when the save runs, so the values chosen last are sent.
    /// </summary>
    private async Task ShowResidentHouseholdStatusAsync(Button anchor, Entry entry)
    {
        var form = new StackPanel { Width = 420, Spacing = 10 };
        form.Children.Add(new TextBlock { Text = T("Статус во домаќинство", "Household status"), FontSize = 19 });
        form.Children.Add(new TextBlock { Text = entry.Name, TextWrapping = TextWrapping.Wrap });
        var (role, roleValue, householdId) =
            await AddResidentHouseholdFieldsAsync(form, entry);
        // The field setup may await a household read. If the panel's lifetime ended during that
        // wait, no flyout is shown.
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        // The write carries entry.Version and the key that ShowDirectoryFlyout supplies as the
        // request id.
        ShowDirectoryFlyout(anchor, form, role, key => workspace.WriteAsync("directory.residents.household.save",
            new
            {
                kind = "resident",
                entryId = entry.EntryId,
                version = entry.Version,
                role = roleValue(),
                householdId = householdId()
            },
            lifetime.Token, requestId: key));
    }

    /// <summary>
    /// Adds the role box and the household picker to form. It returns the role box together with
    /// delegates that turn the current choices into the role string and household id sent on save.
    /// </summary>
    private async Task<(ComboBox role, Func<string> roleValue, Func<Guid?> householdId)>
        AddResidentHouseholdFieldsAsync(StackPanel form, Entry? entry)
    {
        // The index maps to a role: 0 has none, 1 is "head", 2 is "member". Any other stored role
        // starts at 0.
        var role = new ComboBox
        {
            Header = T("Улога во домаќинство", "Household role"),
            ItemsSource = new[] { T("Без избор", "No selection"), T("Носител", "Head"), T("Член", "Member") },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = entry?.HouseholdRole switch { "head" => 1, "member" => 2, _ => 0 }
        };
        form.Children.Add(role);
        var memberFields = new StackPanel { Spacing = 8 };
        form.Children.Add(memberFields);
        var linkLine = Row(memberFields);
        TextBox lookupSearch = Field(linkLine, T("Пребарај домаќинство", "Find a household"), 240, null, false)!;
        lookupSearch.Width = 310;
        var searchButton = new Button
        {
            Content = T("Пребарај", "Search"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        linkLine.Children.Add(searchButton);
        var choices = new ComboBox
        {
            Header = T("Домаќинство (незадолжително)", "Household (optional)"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        memberFields.Children.Add(choices);
        var lookupHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        memberFields.Children.Add(lookupHint);
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        memberFields.Children.Add(feedback);
        // options holds the last lookup rows. Item k of choices is options[k - 1], because item 0
        // is "No selection".
        ResidentOption[] options = Array.Empty<ResidentOption>();
        choices.ItemsSource = new[] { T("Без избор", "No selection") };
        choices.SelectedIndex = 0;

        void ShowMemberFields()
        {
            var isMember = role.SelectedIndex == 2;
            memberFields.Visibility = isMember ? Visibility.Visible : Visibility.Collapsed;
        }

        ShowMemberFields();
        // Households load up front only when the resident is already a member. Otherwise they load
        // when "Member" is chosen or on the first search.
        bool loaded = role.SelectedIndex == 2;
        // This first load is not wrapped in RunAsync, so a failed read propagates out of this
        // method to its caller.
        if (loaded)
        {
            await LoadHouseholdChoicesAsync(entry?.HouseholdId);
        }

        // The household list is fetched the first time "Member" is picked; "loaded" is set only
        // after a read succeeds, so a failed read is tried again on the next switch to "Member".
        role.SelectionChanged += async (_, _) =>
        {
            ShowMemberFields();
            // The list loads only when "Member" is picked and the choices have not been loaded
            // yet.
            if (role.SelectedIndex == 2 && !loaded)
            {
                await RunAsync(() => LoadHouseholdChoicesAsync(null), feedback);
            }
        };
        // Searching passes the current selection so it can survive the new result list.
        searchButton.Click += async (_, _) =>
            await RunAsync(() => LoadHouseholdChoicesAsync(SelectedHousehold()), feedback);
        lookupSearch.KeyDown += async (_, args) =>
        {
            // Only Enter starts a search. Marking it handled keeps the key from being processed
            // further.
            if (args.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }

            args.Handled = true;
            await RunAsync(() => LoadHouseholdChoicesAsync(SelectedHousehold()), feedback);
        };

        // "No selection" maps to an empty string, not null.
        string RoleValue() => role.SelectedIndex switch
        {
            1 => "head",
            2 => "member",
            _ => ""
        };

        // Index 0 is "No selection", so the options index is SelectedIndex - 1. Anything out of
        // range returns null.
        // Only a member belongs to a household, so no other role sends one.
        Guid? HouseholdForRole() => role.SelectedIndex == 2 ? SelectedHousehold() : null;

        Guid? SelectedHousehold() =>
            choices.SelectedIndex > 0 && choices.SelectedIndex - 1 < options.Length
                ? options[choices.SelectedIndex - 1].EntryId
                : null;

        // Reads the matching households with the search text and the selection to keep. A null
        // response throws invalid-response.
        async Task LoadHouseholdChoicesAsync(Guid? selected)
        {
            // Passing the current selection lets the lookup return that household along with the
            // search results, so it stays selected after the list is reloaded.
            var lookup = JsonSerializer.Deserialize<ResidentLookup>(
                await workspace.ReadAsync("directory.households.lookup", lifetime.Token, new { q = Optional(lookupSearch), selected }),
                StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
            // options is replaced before the items are rebuilt, so SelectedHousehold's index - 1
            // lines up with the new rows.
            options = lookup.Rows;
            loaded = true;
            choices.ItemsSource = new[] { T("Без избор", "No selection") }.Concat(options.Select(option => option.Label)).ToArray();
            // For example, selected matching the third row gives 2 + 1 = 3. A selected id missing
            // from the rows gives -1 + 1 = 0, so the choice falls back to "No selection".
            choices.SelectedIndex = selected.HasValue
                ? Array.FindIndex(options, option => option.EntryId == selected.Value) + 1
                : 0;
            // The hint says when nothing matched. Otherwise it adds a note when the text filtered
            // the rows, and a prompt to narrow the search when the server reports more rows.
            lookupHint.Text = options.Length == 0
                ? T("Нема соодветно домаќинство.", "No matching household was found.")
                : T("Изберете домаќинство или оставете „Без избор“.", "Choose a household, or keep \"No selection\".")
                  + (string.IsNullOrWhiteSpace(lookupSearch.Text)
                      ? ""
                      : " " + T("Резултатите се филтрираат по текстот.", "Results are filtered by the text you entered."))
                  + (lookup.HasMore ? " " + T("Пребарај по носител или адреса за потесен избор.", "Search by head or address to narrow the results.") : "");
            // A successful load clears any error shown from an earlier attempt.
            feedback.Text = "";
        }

        // The caller receives the delegates rather than values, so later changes to the role or
        // household are still picked up at save time.
        return (role, RoleValue, HouseholdForRole);
    }

    /// <summary>
    /// Reads the settlement rows for kind, optionally with summary counts. A null response throws
    /// invalid-response.
    /// </summary>
    private async Task<Settlement[]> ReadSettlementsAsync(bool includeSummary = false, string kind = "resident")
    {
        var rows = await workspace.ReadAsync("directory.settlements.list", lifetime.Token,
            new { includeSummary, kind });
        return (JsonSerializer.Deserialize<SettlementList>(rows, StructureWorkspace.Json)
                ?? throw new XNetApiException("invalid-response")).Rows;
    }

    private async Task LoadSettlementsAsync()
    {
        // The rows are read before body is cleared, so a failed read leaves the old content in
        // place.
        var rows = await ReadSettlementsAsync(true);
        body.Children.Clear();
        var controls = Row(body);
        var add = new Button { Content = T("Додај населено место", "Add settlement") };
        add.Click += (_, _) => EditSettlement(add);
        controls.Children.Add(add);
        Button(controls, T("Освежи", "Refresh"), LoadAsync);
        // The header row is padded like the cards and uses the same column layout, so the titles
        // line up with the values.
        body.Children.Add(new Border
        {
            Padding = new Thickness(12, 2, 12, 2),
            Child = SettlementColumns(
                T("Назив", "Name"), T("Жители", "Residents"), T("Домаќинства", "Households"),
                T("Улици", "Streets"), T("Предмети", "Cases"), T("Должи", "Outstanding"), true)
        });
        if (rows.Length == 0)
        {
            body.Children.Add(new TextBlock { Text = T("Сè уште нема внесени населени места.", "No settlements have been added yet.") });
        }
        foreach (var row in rows)
        {
            body.Children.Add(SettlementCard(row));
        }
    }

    private Grid SettlementColumns(string name, string residents, string households, string streets,
        string cases, string outstanding, bool header = false)
    {
        Grid grid = DirectoryCardColumns([name, residents, households, streets, cases, outstanding], header);
        if (!header)
        {
            // Children follow the order of values, so 4 is the cases cell and 5 is the outstanding
            // cell. Only data rows get these tooltips.
            ToolTipService.SetToolTip(grid.Children[4], T("Предметите сè уште не се поврзани со населено место.",
                "Cases are not yet linked to settlements."));
            ToolTipService.SetToolTip(grid.Children[5], T("Нема поврзана евиденција на задолжувања.",
                "No receivables register is connected."));
        }
        return grid;
    }

    private static Grid DirectoryCardColumns(string[] values, bool header = false)
    {
        // The first column takes three shares and every other value one share. Six values give
        // widths 3*, 1*, 1*, 1*, 1*, 1*.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        for (var index = 1; index < values.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // One more fixed 78-pixel column is added after the values and stays empty here.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        for (var index = 0; index < values.Length; index++)
        {
            var text = new TextBlock
            {
                Text = values[index],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (header)
            {
                text.FontWeight = FontWeights.SemiBold;
            }
            else if (index > 0 && values[index] == "—")
            {
                SetTableNumber(text, null);
            }

            Grid.SetColumn(text, index);
            grid.Children.Add(text);
        }

        return grid;
    }
}
