/*
 * Wires the resident and street editors of the municipal directory panel. Address pickers narrow
 * the streets to the chosen settlement and return a reader that validates the selection. The
 * resident writer turns the form fields into a "directory.save" payload. The form binder runs that
 * writer from the Save button or from Enter on the last field. A busy flag and the panel's
 * lifetime token decide whether saving or closing may proceed, and each successful save or
 * confirmed delete is followed by a reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    private void TrackResidentCardLayout(Border card)
    {
        // The card's child must be a Grid whose last child is the actions StackPanel, or these
        // casts throw when the card loads.
        card.Loaded += (_, _) =>
        {
            var columns = ((Grid)card.Child).Children;
            var actions = (StackPanel)columns[columns.Count - 1];
            App.RecordResidentCheck($"resident card width {card.ActualWidth:F0}, list width {body.ActualWidth:F0}, actions {actions.Children.Count}");
        };
    }

    private Func<AddressSelection> BindAddressFields(ComboBox settlement, ComboBox street, TextBox houseNumber, Settlement[] rows, Street[] streets, Guid? settlementId, Guid? streetId)
    {
        var availableStreets = Array.Empty<Street>();
        // availableStreets stays parallel to street.ItemsSource, so street.SelectedIndex maps
        // straight back to a Street. For example, if the chosen settlement owns streets A and B,
        // the items are [A.Name, B.Name], and index 1 yields B.StreetId.
        void UpdateStreets(Guid? selectedStreet = null)
        {
            availableStreets = settlement.SelectedIndex < 0
                ? Array.Empty<Street>()
                : streets.Where(item => item.SettlementId == rows[settlement.SelectedIndex].SettlementId).ToArray();
            street.ItemsSource = availableStreets.Select(item => item.Name).ToArray();
            // FindIndex gives -1 when selectedStreet is null or not among the filtered streets,
            // which leaves no street selected.
            street.SelectedIndex = Array.FindIndex(availableStreets, item => item.StreetId == selectedStreet);
            street.IsEnabled = availableStreets.Length != 0;
            street.PlaceholderText = settlement.SelectedIndex < 0
                ? T("Избери населено место", "Select a settlement")
                : availableStreets.Length == 0 ? T("Нема внесени улици", "No streets available") : T("Избери улица", "Select a street");
        }
        // An absent or unknown settlementId yields -1, leaving the settlement empty and the street
        // picker disabled. The explicit call below applies the initial streetId, and later
        // settlement changes clear the street.
        settlement.SelectedIndex = Array.FindIndex(rows, row => row.SettlementId == settlementId);
        settlement.SelectionChanged += (_, _) => UpdateStreets();
        UpdateStreets(streetId);
        // The reader moves focus to the first missing picker before throwing, and Required
        // validates the house number.
        return () =>
        {
            if (settlement.SelectedIndex < 0)
            {
                settlement.Focus(FocusState.Programmatic);
                throw new XNetApiException("dalmetix-settlement-not-found");
            }
            if (street.SelectedIndex < 0)
            {
                street.Focus(FocusState.Programmatic);
                throw new XNetApiException("dalmetix-resident-street-required");
            }
            return new AddressSelection(rows[settlement.SelectedIndex].SettlementId, availableStreets[street.SelectedIndex].StreetId, Required(houseNumber));
        };
    }

    private Func<Guid, Task> CreateResidentWrite(
        Entry? entry,
        Func<AddressSelection> readAddress,
        TextBox first,
        TextBox last,
        TextBox embg,
        TextBox phone,
        TextBox email,
        (ComboBox Picker, Func<string> ReadHead, Func<Guid?> ReadId) household,
        CalendarDatePicker birth)
        => async requestId =>
        {
            // The address is read first, so a missing settlement or street throws before anything
            // is sent. A new resident (entry null) is sent with expectedVersion 0.
            var address = readAddress();
            await workspace.WriteAsync(
                "directory.save",
                new
                {
                    entity = "resident",
                    entryId = entry?.EntryId,
                    expectedVersion = entry?.Version ?? 0L,
                    settlementId = address.SettlementId,
                    firstName = Required(first),
                    lastName = Required(last),
                    streetId = address.StreetId,
                    houseNumber = address.HouseNumber,
                    embg = Optional(embg),
                    phone = Optional(phone),
                    email = Optional(email),
                    householdHead = household.ReadHead(),
                    householdId = household.ReadId(),
                    dateOfBirth = birth.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                },
                lifetime.Token,
                requestId);
        };

    /// <summary>
    /// The same requestId is captured for every save attempt from this form.
    /// </summary>
    private void BindEditorForm(Flyout flyout, Control first, IReadOnlyList<Control> fields, Button save, Button cancel, TextBlock feedback, Func<Guid, Task> write, Guid requestId)
    {
        flyout.Opened += (_, _) => first.Focus(FocusState.Programmatic);
        // The flyout refuses to close while a save is running, unless the panel lifetime has been
        // cancelled.
        flyout.Closing += (_, args) => args.Cancel = busy && !lifetime.IsCancellationRequested;
        cancel.Click += (_, _) => flyout.Hide();
        async Task SaveAsync()
        {
            if (!save.IsEnabled || busy || lifetime.IsCancellationRequested) return;
            // saved is set only after write returns. If write does not complete, the flyout stays
            // open and is not reloaded.
            var saved = false;
            await RunAsync(async () =>
            {
                await write(requestId);
                saved = true;
            }, feedback);
            if (!saved || lifetime.IsCancellationRequested) return;
            flyout.Hide();
            await RunAsync(LoadAsync, null);
        }
        save.Click += async (_, _) => await SaveAsync();
        // Enter moves focus to the next field, and Enter on the last field saves.
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var next = index + 1 < fields.Count ? fields[index + 1] : null;
            field.KeyDown += async (_, args) =>
            {
                // Enter is ignored while a drop-down or calendar is open, so the key can pick the
                // item instead.
                if (args.Key != VirtualKey.Enter || field is ComboBox { IsDropDownOpen: true } || field is CalendarDatePicker { IsCalendarOpen: true }) return;
                args.Handled = true;
                if (next is not null) next.Focus(FocusState.Keyboard);
                else await SaveAsync();
            };
        }
    }

    private Task DeleteStreetAsync(Street street, string title) =>
        ConfirmDirectoryDeleteAsync(T("Избриши улица", "Delete street"), title, "directory.streets.delete", new { entity = "street", streetId = street.StreetId, expectedVersion = street.Version });

    private async Task ConfirmDirectoryDeleteAsync(string title, string name, string operation, object payload)
    {
        // Close is the default button, so Enter on the dialog cancels. Only the primary button
        // leads to the write.
        ContentDialog dialog = new()
        {
            XamlRoot = View.XamlRoot,
            Title = title,
            Content = name,
            PrimaryButtonText = T("Избриши", "Delete"),
            CloseButtonText = T("Откажи", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || lifetime.IsCancellationRequested) return;
        // Deletes pass no request id, and the version in the payload lets the server reject a
        // stale delete.
        await workspace.WriteAsync(operation, payload, lifetime.Token, null);
        await LoadAsync();
    }
}
