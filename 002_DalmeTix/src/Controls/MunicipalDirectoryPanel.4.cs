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
    private void ShowDirectoryFlyout(
        Button anchor,
        StackPanel form,
        Control first,
        Func<Guid, Task> write,
        bool canSave = true,
        Control[]? enterOrder = null,
        double? presenterMaxWidth = null)
    {
        // canSave only sets the initial state: with it false, Save does nothing.
        var flyout = new Flyout { Content = form, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        if (presenterMaxWidth is { } maxWidth)
        {
            flyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
            {
                Setters = { new Setter(FrameworkElement.MaxWidthProperty, maxWidth) }
            };
        }
        // Feedback and buttons are appended after the caller's fields, so the form must not
        // already contain them.
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(feedback);
        var buttons = Row(form);
        var save = new Button { Content = T("Зачувај","Save"), IsEnabled = canSave };
        var cancel = new Button { Content = T("Откажи","Cancel") };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        // One request id per opening: retries of a failed save reuse it, reopening starts anew.
        BindEditorForm(flyout, first, enterOrder ?? [first], save, cancel, feedback, write, Guid.NewGuid());
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Whitespace-only input counts as absent and yields null rather than an empty string.
    /// </summary>
    private static string? Optional(TextBox field) => field.Text.Trim() is { Length: > 0 } value ? value : null;
    private async Task<Street[]> ReadStreetsAsync(string kind = "resident") =>
        (JsonSerializer.Deserialize<StreetList>(
            await workspace.ReadAsync("directory.streets.list", lifetime.Token, new { kind }),
            StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response")).Rows;
    private async Task EditStreetAsync(Button anchor, Street? street = null)
    {
        var availableSettlements = await ReadSettlementsAsync(false);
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
        // A single settlement is preselected only for a new street; otherwise FindIndex yields -1
        // (no selection) when the street's settlement is not in the list.
        settlement.SelectedIndex = availableSettlements.Length == 1 && street is null
            ? 0 : Array.FindIndex(availableSettlements, item => item.SettlementId == street?.SettlementId);
        form.Children.Add(settlement);
        // With no settlements Save starts disabled and this hint explains why.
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
            // Validated at save time because the combo may have no selection; throwing the service
            // exception type reuses the flyout's error display.
            if (settlement.SelectedIndex < 0)
            {
                settlement.Focus(FocusState.Programmatic);
                throw new XNetApiException("dalmetix-invalid-data");
            }
            await workspace.WriteAsync("directory.save",
                new { kind = "street", entityId = street?.StreetId, version = street?.Version ?? 0,
                    name = Required(name),
                    settlementId = availableSettlements[settlement.SelectedIndex].SettlementId }, lifetime.Token, requestId);
        }, availableSettlements.Length > 0, [name, settlement]);
    }
    private sealed record ResidentOption(Guid EntryId, string Name, string Settlement, string Address)
    {
        /// <summary>
        /// Empty parts are skipped, so an entry with no address reads "Name · Settlement" without a
        /// trailing separator.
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
