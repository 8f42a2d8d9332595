using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    private async Task ShowResidentHouseholdStatusAsync(Button statusButton, Entry entry)
    {
        var search = new TextBox
        {
            PlaceholderText = T("Пребарај жител по име или тел. број", "Search a resident by name or phone"),
            MinWidth = AdaptiveWidth(360d),
            Height = 34,
            Foreground = Brush(P.Ink),
            CornerRadius = new CornerRadius(10),
        };
        var choices = new ComboBox
        {
            Header = T("Домаќинство", "Household"),
            MinWidth = AdaptiveWidth(360d),
            Height = 34,
            CornerRadius = new CornerRadius(10),
        };
        var lookupHint = Muted("");
        var memberFields = new StackPanel { Spacing = 12 };
        memberFields.Children.Add(search);
        memberFields.Children.Add(choices);
        memberFields.Children.Add(lookupHint);
        var role = new ComboBox
        {
            Header = T("Улога", "Role"),
            MinWidth = AdaptiveWidth(360d),
            Height = 34,
            CornerRadius = new CornerRadius(10),
            ItemsSource = new[]
            {
                T("Без домаќинство", "No household"),
                T("Домаќинство, носител", "Household, head"),
                T("Член", "Member"),
            },
            SelectedIndex = entry.Values["household"]?["role"]?.GetString() switch
            {
                "head" => 1,
                "member" => 2,
                _ => 0,
            },
        };
        var feedback = Muted("");
        var options = Array.Empty<ResidentOption>();
        var loaded = false;
        // Passing the current selection lets the lookup return that household along with the
        // search results, so it can stay selected after the list is reloaded.
        async Task loadAsync(Guid? selected)
        {
            var lookup = JsonSerializer.Deserialize<ResidentLookup>(
                await workspace.ReadAsync(
                    "directory.households.lookup",
                    lifetime.Token,
                    new
                    {
                        q = Optional(search),
                        selected
                    }),
                StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
            options = lookup.Rows;
            choices.ItemsSource = new[] { T("Без избор", "No selection") }
                .Concat(options.Select(option => option.Label))
                .ToArray();
            // FindIndex returns -1 when the selected household is not among the new rows, so
            // adding one lands on the "No selection" item at index 0; a match at row i becomes
            // combo index i + 1.
            choices.SelectedIndex = Array.FindIndex(options, option => option.EntryId == selected) + 1;
            // When the lookup has more rows than it returned, the hint asks for a narrower search
            // instead of showing a partial list without comment.
            lookupHint.Text = lookup.HasMore
                ? T("Пребарај по носител или адреса за потесен избор.", "Search by head or address to narrow the results.")
                : "";
        }
        // Combo index 0 is the "No selection" placeholder, so option i sits at combo index i + 1;
        // the upper bound guards against a selection left over from a longer list after options
        // was replaced.
        Guid? selectedHousehold()
            => choices.SelectedIndex > 0 && choices.SelectedIndex <= options.Length
                ? options[choices.SelectedIndex - 1].EntryId
                : null;
        void refreshMemberLayout()
        {
            // Search, choices and refresh apply only to the "Member" role; for "No household" and
            // "head" they are hidden.
            memberFields.Visibility = role.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        string? roleValue()
            => role.SelectedIndex switch
            {
                1 => "head",
                2 => "member",
                _ => null,
            };
        Guid? selectedHead()
            => role.SelectedIndex == 2 ? selectedHousehold() : null;
        // The household list is fetched only the first time "Member" is picked; "loaded" is set
        // only after loadAsync succeeds, so a failed load is tried again on the next switch to
        // "Member".
        role.SelectionChanged += async (_, _) =>
        {
            refreshMemberLayout();
            if (role.SelectedIndex == 2 && !loaded)
            {
                await RunAsync(async () =>
                {
                    await loadAsync(null);
                    loaded = true;
                }, feedback);
            }
        };
        search.KeyDown += async (_, args) =>
        {
            if (args.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }
            args.Handled = true;
            await RunAsync(() => loadAsync(selectedHousehold()), feedback);
        };
        var refresh = Button(T("Обнови", "Refresh"), async (_, _) =>
        {
            await RunAsync(() => loadAsync(selectedHousehold()), feedback);
        });
        ((FrameworkElement)memberFields.Children[^1]).HorizontalAlignment = HorizontalAlignment.Right;
        memberFields.Children.Add(refresh);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(Muted(ReadableResidentName(entry)));
        content.Children.Add(Muted(TranslateStatus(entry.Status)));
        content.Children.Add(role);
        content.Children.Add(memberFields);
        content.Children.Add(feedback);
        var dialog = Dialog(
            T("Домаќинство", "Household"),
            content,
            secondary: T("Отказ", "Cancel"));
        // Called once before the dialog opens because setting SelectedIndex in the initializer
        // happens before the SelectionChanged handler is attached.
        refreshMemberLayout();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        long? expectedHead = null;
        var headId = selectedHead();
        // Index 2 is "Member"; only a member needs a chosen head, and it must be checked against
        // the member limit.
        if (role.SelectedIndex == 2)
        {
            if (!headId.HasValue)
            {
                throw new XNetApiException("dalmetix-invalid-data");
            }
            // Reached only after headId has a value, which selectedHousehold gives only for a
            // combo index between 1 and options.Length, so this index is in range.
            var head = options[choices.SelectedIndex - 1];
            // A head whose record carries no member count is treated as a household of one, the
            // head alone.
            var headMembers = head.Values["household"]?["members"]?.GetInt32() ?? 1;
            // Joining would add one member, so a household already at the limit is refused here
            // before anything is written.
            if (headMembers >= MaximumHouseholdMembers)
            {
                throw new XNetApiException("dalmetix-household-full");
            }
            // The head's version travels with the save so the write can be checked against the
            // head record this dialog read.
            expectedHead = head.Version;
        }
        // Every member field is sent explicitly as null or false, so this save carries only the
        // role and head link and no member details.
        var household = new Dictionary<string, object?>
        {
            ["role"] = roleValue(),
            ["headId"] = headId,
            ["expectedHeadVersion"] = expectedHead,
            ["memberForname"] = null,
            ["memberName"] = null,
            ["memberFatherName"] = null,
            ["memberIdNumber"] = null,
            ["memberUniqueIdentifier"] = null,
            ["memberGender"] = null,
            ["memberBirthPlace"] = null,
            ["memberBirthDate"] = null,
            ["memberApproxAge"] = null,
            ["memberApproxAgeUnit"] = null,
            ["memberTitular"] = false,
            ["memberResidesInStructure"] = false,
            ["memberResidentSince"] = null,
            ["memberNotes"] = null
        };
        await workspace.WriteAsync(
            "directory.households.save",
            new
            {
                targetKind = "resident",
                targetId = entry.EntryId,
                expectedVersion = entry.Version,
                household
            },
            lifetime.Token,
            Guid.TryParse(statusButton.CommandParameter?.ToString(), out var request)
                ? request
                : Guid.NewGuid());
        await ReloadAsync();
        StatusChanged?.Invoke();
    }

    private sealed partial class HouseholdEditor
    {
        internal async void OnLookupRequested(object sender, RoutedEventArgs args)
        {
            await panel.RunAsync(LookupAsync, feedback);
        }

        internal async void OnSearchKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }
            args.Handled = true;
            await panel.RunAsync(LookupAsync, feedback);
        }

        internal async void OnSearchClick(object sender, RoutedEventArgs args)
        {
            search.Focus(FocusState.Programmatic);
            await panel.RunAsync(LookupAsync, feedback);
        }

        internal async Task LookupAsync()
        {
            var query = search.Text.Trim();
            // One character is refused, but an empty query is allowed and sent as null to list
            // residents without a filter.
            if (query.Length == 1)
            {
                searchStatus.Text = panel.T("Внеси најмалку два знака за пребарување.", "Enter at least two characters to search.");
                return;
            }
            var lookup = JsonSerializer.Deserialize<ResidentLookup>(
                await panel.workspace.ReadAsync(
                    "directory.residents.lookup",
                    panel.lifetime.Token,
                    new { q = query.Length == 0 ? null : query }),
                StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
            // Keeps the holder picked in the list if there is one, otherwise the holder already on
            // the record.
            ApplyHolders(lookup.Rows.ToList(), SelectedHolder() ?? currentHolder);
            // No rows with an empty query means no residents exist yet, while no rows with a query
            // means nothing matched.
            searchStatus.Text = lookup.Rows.Length == 0
                ? query.Length == 0
                    ? panel.T("Прво додај жител во „Жители“.", "First add a resident under Residents.")
                    : panel.T("Нема жители за ова пребарување.", "No residents match this search.")
                : lookup.HasMore
                    ? panel.T("Прикажани се првите 30 жители. За потесен избор, пребарај по име или адреса.", "Showing the first 30 residents. Search by name or address to narrow the results.")
                    : "";
        }
    }

    private sealed class HolderMatch
    {
        public ResidentOption selected;
        public ResidentOption selectedMember;

        internal bool IsNotSelected(ResidentOption option)
        {
            return option.EntryId != selected.EntryId;
        }

        internal bool IsNotSelectedMember(ResidentOption option)
        {
            return option.EntryId != selectedMember.EntryId;
        }

        internal bool IsSelected(ResidentOption option)
        {
            return option.EntryId == selected.EntryId;
        }

        internal bool IsSelectedMember(ResidentOption option)
        {
            return option.EntryId == selectedMember.EntryId;
        }
    }

    private sealed class HouseholdSave
    {
        public bool saved;
        public HouseholdEditor editor;

        internal async Task SaveAsync()
        {
            var holder = editor.SelectedHolder();
            if (holder == null)
            {
                throw new XNetApiException("dalmetix-invalid-data");
            }
            var count = editor.members.Value;
            // NaN means the count field is empty and is saved as null; any other value must be a
            // whole number from 1 to 999.
            if (!double.IsNaN(count) && (count < 1d || count > 999d || Math.Truncate(count) != count))
            {
                throw new XNetApiException("dalmetix-invalid-data");
            }
            var detail = editor.addressDetail.Text.Trim();
            var values = new Dictionary<string, object?>
            {
                ["kind"] = editor.panel.Kind,
                ["entryId"] = editor.entry?.EntryId,
                ["expectedVersion"] = editor.entry?.Version ?? 0L,
                ["residentId"] = holder.EntryId,
                ["settlement"] = Required(editor.settlement),
                ["address"] = Required(editor.address),
                ["memberCount"] = double.IsNaN(count) ? null : (int?)(int)count,
                ["addressDetail"] = detail.Length == 0 ? null : detail
            };
            var member = editor.SelectedMember();
            if (member != null)
            {
                // The holder cannot also be chosen as the household's member.
                if (member.EntryId == holder.EntryId)
                {
                    throw new XNetApiException("dalmetix-household-holder-in-use");
                }
                values["memberId"] = member.EntryId;
            }
            // The editor's request id is reused, so saving the same editor again sends the same
            // id.
            await editor.panel.workspace.WriteAsync("directory.save", values, editor.panel.lifetime.Token, editor.requestId);
            // Set only after the write returns; a failed write throws first and leaves saved
            // false.
            saved = true;
        }
    }

    private sealed class MemberRowControl
    {
        public MunicipalDirectoryPanel panel;
        public Entry entry;
        public Button statusButton;

        internal void OnStatusClick(object sender, RoutedEventArgs args)
        {
            panel.RunAsync(ShowStatusAsync, null);
        }

        internal Task ShowStatusAsync()
        {
            return panel.ShowResidentHouseholdStatusAsync(statusButton, entry);
        }
    }

    private sealed class ResidentRowControl
    {
        public Entry entry;
        public MunicipalDirectoryPanel panel;

        internal void Edit(Button anchor)
        {
            panel.RunAsync(new Func<Task>(() => {
            return panel.ShowResidentAsync(anchor, entry);
        }), null);
        }
    }

    private sealed class ResidentDeleteControl
    {
        public string deleteLabel;
        public Border card;
        public ResidentRowControl row;

        internal Task DeleteAsync()
        {
            return row.panel.ConfirmDirectoryDeleteAsync(deleteLabel, row.entry.Name, "directory.residents.delete", new { targetKind = "resident", targetId = row.entry.EntryId, expectedVersion = row.entry.Version });
        }
    }
}
