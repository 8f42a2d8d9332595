/*
 * Looks up residents for a household form, saves the household, and wires resident row buttons to
 * the panel's dialogs. Pressing Enter in the search box or clicking search both run LookupAsync
 * through panel.RunAsync, with errors going to the editor's feedback block. The lookup refills the
 * holder list through the ApplyHolders delegate. HouseholdSave then reads the chosen holder and
 * member back through SelectedHolder and SelectedMember, so those delegates and the editor's
 * controls must be assigned before any handler fires. The row and delete controls only forward
 * their entry to panel methods.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    private sealed partial class HouseholdEditor
    {
        public MunicipalDirectoryPanel panel;
        public Entry? entry;
        public TextBox search, settlement, address, addressDetail;
        public TextBlock searchStatus, feedback;
        public NumberBox members;
        public ResidentOption? currentHolder;
        public Guid requestId;
        // The holder and member lists are the form's: ApplyHolders renders them, keeping the
        // given holder selected, and the two readers return what is picked.
        public Action<IReadOnlyList<ResidentOption>, ResidentOption?> ApplyHolders;
        public Func<ResidentOption?> SelectedHolder, SelectedMember;

        internal async void OnSearchKeyDown(object sender, KeyRoutedEventArgs args)
        {
            // Only Enter starts a lookup; any other key is left to normal text entry.
            if (args.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }
            // Marking the event handled keeps other handlers from also acting on this Enter press.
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
            // A single character is rejected with a hint. An empty query is still allowed and is
            // sent with q as null rather than as an empty string.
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
            // The selection in the list wins over the stored currentHolder, so a new search keeps
            // whatever the user had already picked.
            ApplyHolders(lookup.Rows.ToList(), SelectedHolder() ?? currentHolder);
            // With no rows, an empty query means there are no residents to show, while a non-empty
            // query means nothing matched. With rows, HasMore asks the user to narrow the search,
            // and otherwise the status is cleared.
            searchStatus.Text = lookup.Rows.Length == 0
                ? query.Length == 0
                    ? panel.T("Прво додај жител во „Жители“.", "First add a resident under Residents.")
                    : panel.T("Нема жители за ова пребарување.", "No residents match this search.")
                : lookup.HasMore
                    ? panel.T("Прикажани се првите 30 жители. За потесен избор, пребарај по име или адреса.", "Showing the first 30 residents. Search by name or address to narrow the results.")
                    : "";
        }
    }

    private sealed class HouseholdSave
    {
        /// <summary>
        /// Set only after WriteAsync returns without throwing, so it stays false when validation or
        /// the write fails.
        /// </summary>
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
            // NaN means the number box is empty, and memberCount is then sent as null. Any other
            // value must be a whole number from 1 to 999, so 0 and 2.5 both throw.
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
                // The same resident cannot be both the holder and the member. memberId is sent
                // only when a member is picked.
                if (member.EntryId == holder.EntryId)
                {
                    throw new XNetApiException("dalmetix-household-holder-in-use");
                }
                values["memberId"] = member.EntryId;
            }
            await editor.panel.workspace.WriteAsync("directory.save", values, editor.panel.lifetime.Token, editor.requestId);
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
            // The entry's current version is sent as expectedVersion, with its label and name
            // passed for the confirmation.
            return row.panel.ConfirmDirectoryDeleteAsync(deleteLabel, row.entry.Name, "directory.residents.delete", new { targetKind = "resident", targetId = row.entry.EntryId, expectedVersion = row.entry.Version });
        }
    }
}
