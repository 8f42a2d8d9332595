/*
 * Builds the popup editors of the municipal directory panel and the street editor that uses them.
 * ShowDirectoryFlyout wraps a form in a flyout with a feedback line and Save and Cancel buttons.
 * On Save it runs a write supplied by the caller, which receives an id that is new for each
 * opening. EditStreetAsync loads settlements, builds a street form and passes in a write that
 * posts directory.save. The shared busy flag and the panel's lifetime token decide whether the
 * flyout may close and whether a finished write still acts.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    /// <summary>
    /// canSave sets whether Save starts enabled, enterOrder lists the fields that Enter walks
    /// through in turn, and presenterMaxWidth caps the width of the flyout presenter.
    /// </summary>
    private void ShowDirectoryFlyout(
        Button anchor,
        StackPanel form,
        Control first,
        Func<Guid, Task> write,
        bool canSave = true,
        Control[]? enterOrder = null,
        double? presenterMaxWidth = null)
    {
        var flyout = new Flyout { Content = form, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        if (presenterMaxWidth is { } maxWidth)
        {
            flyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
            {
                Setters = { new Setter(FrameworkElement.MaxWidthProperty, maxWidth) }
            };
        }
        // The feedback line sits above the buttons and is cleared on each opening and each Save.
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(feedback);
        var buttons = Row(form);
        var save = new Button { Content = T("Зачувај","Save"), IsEnabled = canSave };
        var cancel = new Button { Content = T("Откажи","Cancel") };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        var request = Guid.NewGuid();
        // active is true only between Opened and Closed, so a click or a finished write after the
        // flyout closed does nothing.
        var active = false;
        flyout.Opened += (_,_) =>
        {
            active = true;
            // Each opening gets its own id, so saves from two separate openings never share one.
            request = Guid.NewGuid();
            feedback.Text = "";
            first.Focus(FocusState.Programmatic);
        };
        flyout.Closing += (_, args) =>
        {
            // Veto closing while a save is running, so an in-flight write cannot lose its form; a
            // form whose Save starts disabled still closes, and once the lifetime is cancelled the
            // flyout may always close.
            if (busy && !lifetime.IsCancellationRequested)
            {
                args.Cancel = true;
            }
        };

        // Only a real close ends the opening; a Cancel vetoed while a save runs leaves the form
        // live, so the save's result still closes it.
        flyout.Closed += (_,_) => active = false;
        cancel.Click += (_,_) => flyout.Hide();
        save.Click += async (_,_) =>
        {
            // Ignores a click that arrives after the flyout closed or after the panel's lifetime
            // ended.
            if (!active || lifetime.IsCancellationRequested)
            {
                return;
            }
            // Save stays disabled for the whole write, so neither a second click nor Enter can
            // start another write from the same opening.
            save.IsEnabled = false;
            feedback.Text = "";
            var saved = false;
            try
            {
                // Capture the id before awaiting so the write is tied to the opening that started
                // it, even if the flyout is reopened meanwhile. RunAsync reports any failure in
                // the form's feedback line.
                var requestId = request;
                await RunAsync(async () => { await write(requestId); saved = true; }, feedback);
                // A close or a cancelled lifetime during the await drops the result instead of
                // hiding a flyout the user already left or reopened.
                if (!saved || !active || lifetime.IsCancellationRequested)
                {
                    return;
                }
                // Cleared before Hide so that a Save reaching the handler before Closed fires
                // stops at the guard.
                active = false;
                save.IsEnabled = true;
                // The returns inside the try still leave the method, so the list reload below runs
                // only after a save that succeeded and hid the flyout.
                flyout.Hide();
            }
            finally
            {
                // Runs on every path, including early return and failure, so Save is usable again
                // for a retry after a failed write.
                save.IsEnabled = true;
            }
            // The list is reloaded after a save so it shows the saved entry.
            await RunAsync(LoadAsync);
        };

        if (enterOrder is not null)
        {
            for (var i = 0; i < enterOrder.Length; i++)
            {
                var field = enterOrder[i];
                var next = i + 1 < enterOrder.Length ? enterOrder[i + 1] : null;
                field.PreviewKeyDown += (_, args) =>
                {
                    // Acts only when the field itself holds focus, and then marks Enter handled so
                    // the field does not process it too.
                    if (args.Key != Windows.System.VirtualKey.Enter
                        || !ReferenceEquals(FocusManager.GetFocusedElement(field.XamlRoot), field))
                    {
                        return;
                    }
                    args.Handled = true;
                    // In the order [name, settlement], Enter in name moves to settlement and Enter
                    // in settlement saves; a disabled next field also sends Enter to Save.
                    if (next is not null && next.IsEnabled)
                    {
                        next.Focus(FocusState.Programmatic);
                        return;
                    }
                    if (save.IsEnabled)
                    {
                        save.Focus(FocusState.Programmatic);
                        // Invoking through the automation peer raises Click, so Enter takes the
                        // same save path as a mouse click.
                        new ButtonAutomationPeer(save).Invoke();
                    }
                };
            }
        }
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Trims the text and returns null when nothing is left, e.g. "  Main  " gives "Main" and "   "
    /// gives null.
    /// </summary>
    private static string? Optional(TextBox field) => field.Text.Trim() is { Length: > 0 } value ? value : null;
    /// <summary>
    /// Returns the rows for the given kind; a JSON null body raises invalid-response instead of
    /// yielding an empty result.
    /// </summary>
    private async Task<Street[]> ReadStreetsAsync(string kind = "resident") =>
        (JsonSerializer.Deserialize<StreetList>(
            await workspace.ReadAsync("directory.streets.list", lifetime.Token, new { kind }),
            StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response")).Rows;
    private async Task EditStreetAsync(Button anchor, Street? street = null)
    {
        var availableSettlements = await ReadSettlementsAsync(false);
        // The panel may have shut down during the await, and then no flyout is opened.
        if (lifetime.IsCancellationRequested) return;
        var form = new StackPanel { Spacing = 10, Width = 350 };
        var name = Field(form, T("Назив на улица","Street name"), 120, street?.Name, required: true);
        var settlement = new ComboBox
        {
            Header = T("Населено место *","Settlement *"),
            PlaceholderText = T("Избери населено место","Select a settlement"),
            ItemsSource = availableSettlements.Select(item => item.Name).ToArray(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A new street with exactly one settlement gets it preselected. Otherwise the street's
        // settlement is found by id. A new street among several settlements, or a street whose
        // settlement is not in the list, gets -1, so nothing is selected.
        settlement.SelectedIndex = availableSettlements.Length == 1 && street is null
            ? 0 : Array.FindIndex(availableSettlements, item => item.SettlementId == street?.SettlementId);
        form.Children.Add(settlement);
        // With no settlements, Save starts disabled (canSave below), and this hint says why.
        if (availableSettlements.Length == 0)
        {
            form.Children.Add(new TextBlock
            {
                Text = T("Прво додај населено место.","Add a settlement first."),
                TextWrapping = TextWrapping.Wrap
            });
        }
        ShowDirectoryFlyout(anchor, form, name, async requestId =>
        {
            // Throwing leaves saved false, so the flyout stays open with the error in its feedback
            // and focus on the empty choice.
            if (settlement.SelectedIndex < 0)
            {
                settlement.Focus(FocusState.Programmatic);
                throw new XNetApiException("dalmetix-invalid-data");
            }
            // A new street sends a null entityId and version 0, while an edit sends its own id and
            // Version.
            await workspace.WriteAsync("directory.save",
                new { kind = "street", entityId = street?.StreetId, version = street?.Version ?? 0,
                    name = Required(name),
                    settlementId = availableSettlements[settlement.SelectedIndex].SettlementId }, lifetime.Token, requestId);
        }, availableSettlements.Length > 0, [name, settlement]);
    }
    private sealed record ResidentOption(Guid EntryId, string Name, string Settlement, string Address)
    {
        /// <summary>
        /// Joins only the non-empty parts, e.g. Name "A", Settlement "" and Address "B" give "A ·
        /// B".
        /// </summary>
        public string Label => string.Join(" · ", new[] { Name, Settlement, Address }.Where(value => value.Length > 0));
    }
    private sealed record ResidentLookup(ResidentOption[] Rows, bool HasMore);
    private sealed record Entry(
        Guid EntryId, string Name, string Settlement, string Address, string Embs, long Version,
        Guid? ResidentId, int? MemberCount, string? AddressDetail, string? Edb,
        Guid? SettlementId, Guid? StreetId, string? HouseNumber, string? FullName,
        string? HouseholdRole, Guid? HouseholdId);
}
