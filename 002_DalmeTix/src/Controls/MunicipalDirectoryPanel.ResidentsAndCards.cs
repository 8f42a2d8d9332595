/*
 * Builds the resident and settlement tables of the municipal directory panel, and the flyout forms
 * that create, edit or delete those records. The header and data rows of each table come from the
 * same column builder, so labels and values line up. DirectoryCard wraps each row in a card with
 * edit and optional delete buttons in its last column. The edit and delete paths return to the
 * workspace through ShowDirectoryFlyout, workspace.WriteAsync and ConfirmDirectoryDeleteAsync.
 * ShowResidentAsync must finish its reads and confirm the panel's lifetime is still live before it
 * opens a form.
 */
using System.Globalization;
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    /// <summary>
    /// With no entry this builds the header row of localized labels; with an entry it builds a data
    /// row whose Home cell is empty, because a status button is placed over it. Columns 1 to 3 are
    /// then resized to a fixed 42 and star weights 2 and 3, so the settlement and address columns
    /// share the leftover width 2:3.
    /// </summary>
    private Grid ResidentColumns(Entry? entry = null)
    {
        // The trailing flag is true only for the header row; the Cases and Outstanding cells of a
        // data row always show a dash.
        var row = DirectoryCardColumns(entry is null ? [NameLabel, T("Дом", "Home"), T("Населено место", "Settlement"), AddressLabel, T("Предмети", "Cases"), T("Должи", "Outstanding")] : [entry.Name, "", entry.Settlement, entry.Address, "—", "—"], entry is null);
        row.ColumnDefinitions[1].Width = new GridLength(42);
        ((TextBlock)row.Children[1]).TextAlignment = TextAlignment.Center;
        row.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);
        row.ColumnDefinitions[3].Width = new GridLength(3, GridUnitType.Star);
        if (entry is not null)
        {
            ToolTipService.SetToolTip(row.Children[4], T("Предметите сè уште не се поврзани со жител.", "Cases are not yet linked to residents."));
            ToolTipService.SetToolTip(row.Children[5], T("Нема поврзана евиденција на задолжувања.", "No receivables register is connected."));
            // Any HouseholdRole other than "head" or "member", null included, falls to the "no
            // household status" label.
            var label = entry.HouseholdRole switch { "head" => T("Носител на домаќинство", "Household head"), "member" => T("Член на домаќинство", "Household member"), _ => T("Без статус за домаќинство", "No household status") };
            var statusButton = DirectoryCardAction("\uE712", label);
            // Only the two known roles swap the default glyph for a symbol: Accept for a head,
            // MapPin for a member.
            if (entry.HouseholdRole is "head" or "member") statusButton.Content = new SymbolIcon(entry.HouseholdRole == "head" ? Symbol.Accept : Symbol.MapPin);
            // NaN clears the 36-pixel size set by DirectoryCardAction, so the button fills the
            // 42-wide Home cell.
            statusButton.Width = double.NaN;
            statusButton.Height = double.NaN;
            statusButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            statusButton.VerticalAlignment = VerticalAlignment.Stretch;
            statusButton.Background = new SolidColorBrush(Colors.Transparent);
            statusButton.BorderThickness = new Thickness(0);
            if (entry.HouseholdRole == "head") statusButton.Foreground = new SolidColorBrush(Color.FromArgb(255, 93, 172, 255));
            statusButton.Click += new MemberRowControl { panel = this, entry = entry, statusButton = statusButton }.OnStatusClick;
            // Marking the double-tap handled keeps it from bubbling to the card, whose double-tap
            // handler would otherwise open the edit form.
            statusButton.DoubleTapped += (_, args) => args.Handled = true;
            Grid.SetColumn(statusButton, 1);
            row.Children.Add(statusButton);
        }
        return row;
    }

    /// <summary>
    /// The header row gets the same 12-pixel horizontal padding as each card, so its labels stay
    /// over the card columns.
    /// </summary>
    private void AddResidentCards(Entry[] entries, bool canManage)
    {
        body.Children.Add(new Border { Padding = new Thickness(12, 2, 12, 2), Child = ResidentColumns() });
        foreach (var entry in entries)
        {
            var row = ResidentColumns(entry);
            var deleteLabel = T("Избриши жител", "Delete resident");
            var resident = new ResidentRowControl { entry = entry, panel = this };
            // The delete control points at the row control, so a delete can reach the same entry
            // and panel as an edit.
            var remove = new ResidentDeleteControl { deleteLabel = deleteLabel, row = resident };
            // With canManage false no delete action is passed, so DirectoryCard adds no delete
            // button. Only a double-tap on the card opens the edit form, not a single tap.
            var card = DirectoryCard(row, T("Уреди жител", "Edit resident"), deleteLabel, resident.Edit, canManage ? remove.DeleteAsync : null, false, true);
            // The card is given to the delete control after it is built, because the card cannot
            // exist before the DeleteAsync it is handed.
            remove.card = card;
            TrackResidentCardLayout(card);
            body.Children.Add(card);
        }
    }

    private Border SettlementCard(Settlement settlement)
    {
        // The three count cells start empty and are filled below. The last two columns always show
        // a dash.
        var row = SettlementColumns(settlement.Name, "", "", "", "—", "—");
        SetTableNumber((TextBlock)row.Children[1], settlement.ResidentCount);
        SetTableNumber((TextBlock)row.Children[2], settlement.HouseholdCount);
        SetTableNumber((TextBlock)row.Children[3], settlement.StreetCount);
        return DirectoryCard(row, T("Уреди населено место", "Edit settlement"), T("Избриши населено место", "Delete settlement"), anchor => EditSettlement(anchor, settlement), () => ConfirmSettlementDeleteAsync(settlement));
    }

    /// <summary>Shows whole counts in a table; missing or zero totals show a muted dash.</summary>
    private static void SetTableNumber(TextBlock cell, long? value)
    {
        // For example, 1234 becomes "1,234" under an en-US culture, while null and 0 both become a
        // dash.
        cell.Text = value is null or 0 ? "—" : value.Value.ToString("N0", CultureInfo.CurrentCulture);
        if (value is null or 0) cell.Foreground = new SolidColorBrush(Color.FromArgb(255, 132, 166, 143));
    }

    /// <summary>
    /// Builds a card from an existing column row and puts the action buttons in the row's last
    /// column. The edit button passes itself as the anchor for the flyout it opens.
    /// </summary>
    private Border DirectoryCard(Grid row, string editLabel, string deleteLabel, Action<Button> editAction, Func<Task>? deleteAction, bool editOnCardTap = false, bool editOnCardDoubleTap = false)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        var edit = DirectoryCardAction("\uE70F", editLabel);
        edit.Click += (_, _) => editAction(edit);
        actions.Children.Add(edit);
        if (deleteAction is not null)
        {
            var delete = DirectoryCardAction("\uE74D", deleteLabel);
            // The delete action runs through RunAsync rather than being awaited directly.
            delete.Click += async (_, _) => await RunAsync(deleteAction);
            actions.Children.Add(delete);
        }
        Grid.SetColumn(actions, row.ColumnDefinitions.Count - 1);
        row.Children.Add(actions);
        var card = new Border { Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), CornerRadius = new CornerRadius(5), Padding = new Thickness(12, 5, 12, 5), Child = row };
        if (editOnCardTap)
        {
            // Taps on the action buttons are marked handled, so a button press does not also fire
            // the card's tap edit.
            actions.Tapped += (_, args) => args.Handled = true;
            card.Tapped += (_, _) => editAction(edit);
        }
        if (editOnCardDoubleTap)
        {
            actions.DoubleTapped += (_, args) => args.Handled = true;
            // The double-tap is marked handled before the edit runs, so it does not bubble
            // further.
            card.DoubleTapped += (_, args) => { args.Handled = true; editAction(edit); };
        }
        return card;
    }

    private static Button DirectoryCardAction(string glyph, string label)
    {
        // A square 36-pixel icon button with no padding. The label is used as both its automation
        // name and its tooltip, because it has no visible text.
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 16 }, MinWidth = 0, Width = 36, Height = 36, Padding = new Thickness(0) };
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    private void EditSettlement(Button anchor, Settlement? settlement = null)
    {
        // Nothing opens while another operation is busy or after the panel's lifetime is
        // cancelled.
        if (busy || lifetime.IsCancellationRequested) return;
        var form = new StackPanel { Spacing = 10, Width = 350 };
        var name = Field(form, T("Назив на населено место", "Settlement name"), 120, settlement?.Name, true);
        // A new settlement sends a null id and version 0; an edit sends the stored id and version.
        // The name field is limited to 120 characters.
        ShowDirectoryFlyout(anchor, form, name, async requestId => await workspace.WriteAsync("directory.save", new { entity = "settlement", id = settlement?.SettlementId, version = settlement?.Version ?? 0, name = Required(name) }, lifetime.Token, requestId), true, [name]);
    }

    private Task ConfirmSettlementDeleteAsync(Settlement settlement) => ConfirmDirectoryDeleteAsync(T("Избриши населено место", "Delete settlement"), settlement.Name, "directory.settlements.delete", new { entity = "settlement", id = settlement.SettlementId, version = settlement.Version });

    private async Task ShowResidentAsync(Button anchor, Entry? entry = null)
    {
        // Settlements, streets and, when editing, the resident's details are all read before the
        // form is built.
        var rows = await ReadSettlementsAsync(false, "resident");
        var streets = await ReadStreetsAsync("resident");
        ResidentDetails? details = null;
        if (entry is not null)
        {
            var response = await workspace.ReadAsync("directory.residents.details", lifetime.Token, new { id = entry.EntryId });
            // A response that deserializes to null throws XNetApiException with "invalid-response"
            // instead of opening an empty form.
            details = (JsonSerializer.Deserialize<ResidentDetailsResult>(response, StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response")).Details;
        }
        // After the awaits above the panel may have been cancelled, so the form is abandoned
        // rather than shown.
        if (lifetime.IsCancellationRequested) return;
        var form = new StackPanel { Spacing = 10, Width = 640 };
        form.Children.Add(new TextBlock { Text = entry is null ? T("Нов жител", "New resident") : T("Уреди жител", "Edit resident"), FontSize = 19 });
        // When editing finds no details, the old name and settlement are shown as text above the
        // empty fields.
        if (entry is not null && details is null) form.Children.Add(new TextBlock { Text = $"{T("Претходен запис", "Previous entry")} · {entry.Name} · {entry.Settlement}", TextWrapping = TextWrapping.Wrap });
        var names = Row(form);
        var first = Field(names, T("Име", "First name"), 100, details?.FirstName, true);
        var last = Field(names, T("Презиме", "Last name"), 120, details?.LastName, true);
        var identity = Row(form);
        var embg = Field(identity, T("ЕМБГ", "Personal ID number"), 13, details?.Embg, false);
        embg.InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.Digits) } };
        // MaxDate blocks future birth dates. A stored DateOnly is shown at midnight, using the
        // local offset.
        var birth = new CalendarDatePicker { Header = T("Датум на раѓање", "Date of birth"), PlaceholderText = T("Избери датум", "Select date"), MaxDate = DateTimeOffset.Now, Date = details?.BirthDate is { } birthDate ? new DateTimeOffset(birthDate.ToDateTime(TimeOnly.MinValue)) : null };
        identity.Children.Add(birth);
        var (settlement, street, houseNumber, readAddress) = AddAddressFields(form, rows, streets, details?.SettlementId, details?.StreetId, details?.HouseNumber);
        // A resident with no stored street keeps its old free-text address visible as a hint.
        if (entry is not null && details?.StreetId is null) form.Children.Add(new TextBlock { Text = $"{T("Претходна адреса", "Previous address")} · {entry.Address}", TextWrapping = TextWrapping.Wrap });
        var contacts = Row(form);
        var phone = Field(contacts, T("Телефон", "Phone"), 40, details?.Phone, false);
        var email = Field(contacts, T("Е-пошта", "Email"), 254, details?.Email, false);
        var household = await AddResidentHouseholdFieldsAsync(form, entry);
        // The household fields await another call, so cancellation is checked again.
        if (lifetime.IsCancellationRequested) return;
        // Each of these rows holds exactly two controls, so each gets half the 640-pixel form
        // width less the gap. With a spacing of 10, each is 315 wide.
        foreach (var panel in new[] { names, identity, contacts }) foreach (FrameworkElement control in panel.Children) control.Width = (640 - panel.Spacing) / 2;
        if (rows.Length == 0) form.Children.Add(new TextBlock { Text = T("Градоначалникот прво треба да додаде место во „Населени места“.", "The mayor needs to add a settlement under Settlements first."), TextWrapping = TextWrapping.Wrap });
        // The flyout's fourth argument is false when there are no settlements.
        ShowDirectoryFlyout(anchor, form, first, CreateResidentWrite(entry, readAddress, first, last, embg, phone, email, household, birth), rows.Length > 0, [first, last, embg, birth, settlement, street, houseNumber, phone, email, household.role], 688);
    }

    /// <summary>
    /// Lays out settlement, street and house number in one grid at widths 2:2:1. Only the
    /// settlement list is filled here; the street combo box starts with no items.
    /// </summary>
    private (ComboBox Settlement, ComboBox Street, TextBox HouseNumber, Func<AddressSelection> ReadAddress) AddAddressFields(StackPanel form, Settlement[] rows, Street[] streets, Guid? settlementId, Guid? streetId, string? number)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.Children.Add(row);
        var settlement = new ComboBox { Header = T("Населено место *", "Settlement *"), PlaceholderText = T("Избери населено место", "Select a settlement"), ItemsSource = rows.Select(row => row.Name).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch };
        row.Children.Add(settlement);
        var street = new ComboBox { Header = T("Улица *", "Street *"), HorizontalAlignment = HorizontalAlignment.Stretch }; Grid.SetColumn(street, 1); row.Children.Add(street);
        // The house number is limited to 32 characters and starts from the stored value, or empty
        // when there is none.
        var houseNumber = new TextBox { Header = T("Број *", "House number *"), MaxLength = 32, Text = number ?? string.Empty }; Grid.SetColumn(houseNumber, 2); row.Children.Add(houseNumber);
        // The reader validates the choice and reads the street against the list currently shown.
        return (settlement, street, houseNumber, BindAddressFields(settlement, street, houseNumber, rows, streets, settlementId, streetId));
    }
}
