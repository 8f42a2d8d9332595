/*
 * Builds the utilities panel's customer tariff-assignment form and its monthly ledger views of
 * bills, payments and a summary report. ReadLedgerAsync fetches the ledger for ledgerMonth,
 * rebuilds content, and hands the data to one renderer chosen by page. Each form returns a save
 * delegate that posts through SaveAsync with a request Guid fixed when the form is built. Per-item
 * state lives in small scope objects whose handlers are attached to buttons. A credit note points
 * back to its bill through Document.OriginalId, and that link decides which actions a bill card
 * offers and how its billed amount is adjusted.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>
    /// Adds two panels to form: a visible assignment area and a collapsed creation panel. The
    /// assignment area holds the effective-month fields and a two-column grid, with the stretching
    /// tariff picker in the star column and a 32-pixel add button in the auto column.
    /// </summary>
    private Func<Task<bool>> CustomerTariffForm(StackPanel form, Customer customer, List<Tariff> tariffs)
    {
        var assignment = new StackPanel { Spacing = 8 };
        form.Children.Add(assignment);
        var effective = EffectiveMonthField(assignment, CurrentUtilityMonth());
        var tariffPicker = new ComboBox { Header = T("Тарифа", "Tariff"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var addTariff = new Button { Width = 32, Height = 32, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Bottom, Content = new SymbolIcon(Symbol.Add) };
        var addTariffName = T("Додај тарифа", "Add tariff");
        ToolTipService.SetToolTip(addTariff, addTariffName);
        AutomationProperties.SetName(addTariff, addTariffName);
        var assignmentAction = new Grid { ColumnSpacing = 8 };
        assignmentAction.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        assignmentAction.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(addTariff, 1);
        assignmentAction.Children.Add(tariffPicker);
        assignmentAction.Children.Add(addTariff);
        assignment.Children.Add(assignmentAction);
        var creation = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        form.Children.Add(creation);
        // The form's state lives in its closure: the tariff list follows the chosen month, "+"
        // opens the new-tariff form, and the returned save creates a tariff or sends the
        // assignment.
        var scope = new CustomerTariffScope { utilitiesPanel = this, customer = customer, tariffs = tariffs, tariffPicker = tariffPicker, effective = effective, assignment = assignment, creation = creation };
        // The assignment save is built once, so its request Guid stays the same for every save
        // made from this form.
        scope.saveAssignment = CustomerCellSave(customer, scope.SetAssignmentFields);
        effective.month.SelectionChanged += scope.OnMonthChanged;
        effective.year.SelectionChanged += scope.OnYearChanged;
        addTariff.Click += scope.OnAddTariffClick;
        // Fills the picker for the default month, CurrentUtilityMonth; later refills come through
        // the month and year handlers wired above.
        scope.FillTariffPicker();
        return scope.SaveTariffOrAssignmentAsync;
    }

    /// <summary>
    /// The request Guid is created when the delegate is built, so every call of the returned
    /// delegate passes the same value to SaveAsync.
    /// </summary>
    private Func<Task> CustomerCellSave(Customer customer, Action<Dictionary<string, object>> update)
    {
        var request = Guid.NewGuid();
        return () =>
        {
            // Read the register's current version at the moment the administration
            // clicks Save. A load-time copy becomes stale after the first assignment,
            // so repeated assignments must not reuse the old optimistic-concurrency value.
            var values = new Dictionary<string, object>
            {
                ["entryId"] = customer.EntryId,
                ["kind"] = customer.Kind,
                ["expectedVersion"] = customer.Version,
                ["waterMode"] = customer.WaterMode,
                ["meterNumber"] = customer.MeterNumber,
                ["wasteMode"] = customer.WasteMode
            };
            // update runs after the six base keys are set, so it can add fields or overwrite any
            // of them before the save.
            update(values);
            return SaveAsync("customers.save", values, request);
        };
    }

    /// <summary>
    /// Each item shows the localized label and carries the mode code in Tag, which SelectedMode
    /// reads back.
    /// </summary>
    private ComboBox ModePicker(Panel form, string label, (string Code, string Macedonian, string English)[] modes, string current)
    {
        var picker = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var mode in modes) picker.Items.Add(new ComboBoxItem { Content = T(mode.Macedonian, mode.English), Tag = mode.Code });
        // FindIndex returns -1 when current matches no code, and Math.Max turns that into 0. For
        // example, an unknown code selects the first mode, while a code at position 2 selects item
        // 2.
        picker.SelectedIndex = Math.Max(0, Array.FindIndex(modes, mode => mode.Code == current));
        form.Children.Add(picker);
        return picker;
    }

    /// <summary>
    /// For an unmatched code, FirstOrDefault on a tuple array yields the default tuple, whose Code
    /// is null. The pattern therefore falls through to the "Needs review" label.
    /// </summary>
    private string ModeLabel((string Code, string Macedonian, string English)[] modes, string code)
        => modes.FirstOrDefault(item => item.Code == code) is { Code: not null } mode ? T(mode.Macedonian, mode.English) : T("За проверка", "Needs review");

    /// <summary>
    /// Returns "unknown" when nothing is selected or the selected item's Tag is not a string.
    /// </summary>
    private static string SelectedMode(ComboBox picker)
        => (picker.SelectedItem as ComboBoxItem)?.Tag as string ?? "unknown";

    private async Task ReadLedgerAsync()
    {
        // A null deserialization result throws invalid-response instead of rendering an empty
        // ledger.
        var data = JsonSerializer.Deserialize<Ledger>(
            await workspace.ReadAsync("utilities.ledger.list", lifetime.Token, new { month = ledgerMonth }),
            StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
        // If the panel's lifetime ended during the read, the method returns before it touches
        // content.
        if (lifetime.IsCancellationRequested) return;
        content.Children.Clear();
        var tools = AddTools(true);
        var period = DateField(tools, T("Пресметковен месец", "Billing month"), ledgerMonth);
        ActionButton(tools, T("Прикажи", "Show"), () => RunAsync(async () =>
        {
            var value = DateValue(period);
            // Truncates the chosen date to the first of its month, so any day in March loads the
            // March ledger.
            ledgerMonth = new DateOnly(value.Year, value.Month, 1);
            await ReadLedgerAsync();
        }));
        // A page value other than these three leaves only the tools row on screen.
        switch (page)
        {
            case "bills" :
                ShowBills(data);
                break;
            case "payments":
                ShowPayments(data);
                break;
            case "reports":
                ShowReport(data);
                break;
        }
        // Logs the page and the row counts of readings, bills and payments.
        App.RecordUtilityCheck($"ledger loaded; page={page}; readings={data.Readings.Length}; bills={data.Bills.Length}; payments={data.Payments.Length}");
    }

    private void ShowBills(Ledger data)
    {
        var prepare = new Button { Content = T("Подготви пресметка", "Prepare billing") };
        var ledger = new BillsScope { utilitiesPanel = this, prepare = prepare, data = data };
        prepare.Click += ledger.OnPrepareClick;
        content.Children.Add(prepare);
        CustomerFormButton(T("Основа за наплата", "Billing basis"), BillingBasisForm);
        CustomerFormButton(T("Внеси читање со датум", "Record dated reading"), DatedReadingForm);
        // The prepare, billing-basis and dated-reading buttons stay available even when the month
        // has no bills.
        if (data.Bills.Length == 0)
            content.Children.Add(Text(T("Нема сметки за овој месец.", "There are no bills for this month.")));
        // Collects the ids of bills that a credit note points back to, meaning bills that have
        // already been credited.
        var corrected = data.Bills.Select(bill => bill.Document?.OriginalId).OfType<Guid>().ToHashSet();
        // Sorts by customer name case-insensitively, then by document number.
        // StringComparer.Ordinal puts a null number first, so a bill without a document comes
        // ahead of documented bills with the same name.
        foreach (var bill in data.Bills
            .OrderBy(bill => bill.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(bill => bill.Document?.Number, StringComparer.Ordinal))
        {
            var card = LedgerCard(bill.Name);
            var scope = new BillScope { bill = bill, billsScope = ledger };
            if (bill.Document is { } document)
            {
                card.Children.Add(Text($"{document.Number} · {document.Issuer.Name} · {document.From:d}–{document.Through:d} · {Money(bill.Total)}"));
                // A card with an OriginalId is labelled as a credit note, and a card found in
                // corrected is labelled as credited. Other cards get no label.
                if (document.OriginalId is not null || corrected.Contains(bill.Id)) card.Children.Add(Text(document.OriginalId is null ? T("Сторнирана", "Credited") : T("Сторно", "Credit note")));
                var debtView = new Button { Content = T("Отвори документ", "Open document") };
                var view = new BillDocumentScope { view = debtView, billScope = scope };
                debtView.Click += view.OnOpenDocumentClick;
                card.Children.Add(debtView);
                FormButton(card, T("Евидентирај достава", "Record delivery"), scope.DeliveryForm);
                // Only an original bill that has not been credited can be credited again or get a
                // debt status.
                if (document.OriginalId is null && !corrected.Contains(bill.Id))
                {
                    FormButton(card, T("Издај сторно", "Issue credit note"), scope.CreditForm);
                    var paid = data.Payments.Where(scope.PaymentMatches).Sum(payment => payment.Amount);
                    // The debt status is offered only when the due date has passed and payments
                    // fall short. For example, with a total of 1200, 500 paid and a due date of
                    // yesterday, the button appears.
                    if (document.DueOn is { } due && due < DateOnly.FromDateTime(DateTime.Today) && bill.Total > paid)
                    {
                        // A null DebtMarks list yields no active mark. The form is still offered
                        // with a null mark.
                        var activeMark = data.DebtMarks?.FirstOrDefault(scope.DebtMarkMatches);
                        if (activeMark is not null) card.Children.Add(Text(ModeLabel(BillingDebtStatuses, activeMark.Status) + " · " + activeMark.Evidence));
                        FormButton(card, T("Статус на долг", "Debt status"), new DebtStatusScope { mark = activeMark, documentScope = view }.DebtForm);
                    }
                }
            }
            else
            {
                // Bills without a document show the water and waste breakdown instead of document
                // details.
                card.Children.Add(Text(T("Вода", "Water") + " · " + Money(bill.Water)));
                card.Children.Add(Text(T("Отпад", "Waste") + " · " + Money(bill.Waste)));
                card.Children.Add(Text(Money(bill.Total) + " · " + (bill.Issued ? T("Претходно издадена", "Previously issued") : T("Претходен нацрт", "Earlier draft"))));
                // Only drafts that were never issued can be discarded.
                if (!bill.Issued) FormButton(card, T("Отфрли нацрт", "Discard draft"), scope.DiscardForm);
            }
        }
    }

    private void ShowPayments(Ledger data)
    {
        // This maps each credited original to the sum of its credit notes' totals.
        var corrections = data.Bills.Where(bill => bill.Document?.OriginalId is not null)
            .GroupBy(bill => bill.Document!.OriginalId!.Value)
            .ToDictionary(credits => credits.Key, credits => credits.Sum(bill => bill.Total));
        // Only bills with a document are listed here, and credit notes are included.
        var bills = data.Bills.Where(bill => bill.Document is not null)
            .OrderBy(bill => bill.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (bills.Length == 0)
            content.Children.Add(Text(T("Нема издадени сметки за овој месец.", "There are no issued bills for this month.")));
        foreach (var bill in bills)
        {
            var scope = new PaymentScope { bill = bill, utilitiesPanel = this };
            var payments = data.Payments.Where(scope.PaymentMatches)
                .OrderByDescending(item => item.Day).ToArray();
            // Adds the bill's credit-note totals to its own total. For example, a total of 1000
            // with credit notes summing to -400 shows Billed 600. A bill without credit notes adds
            // 0 through GetValueOrDefault.
            var issuedAmount = bill.Total + corrections.GetValueOrDefault(bill.Id);
            var paid = payments.Sum(item => item.Amount);
            var balance = issuedAmount - paid;
            var card = LedgerCard(bill.Name);
            card.Children.Add(Text($"{T("Задолжено", "Billed")} {issuedAmount:N2} · {T("Платено", "Paid")} {paid:N2} · {T("Долг", "Balance")} {balance:N2} MKD"));
            foreach (var payment in payments)
                card.Children.Add(Text($"{payment.Day:d} · {payment.Reference} · {payment.Amount:N2} MKD"));
            // A zero or negative balance gets no payment button.
            if (balance > 0) FormButton(card, T("Внеси уплата", "Record payment"), scope.RecordPaymentForm);
        }
    }

    private Func<Task> PaymentForm(StackPanel form, Bill bill)
    {
        form.Children.Add(Text(bill.Name));
        // The payment date defaults to today.
        var day = DateField(form, T("Датум на уплата", "Payment date"), DateOnly.FromDateTime(DateTime.Today));
        var amount = Field(form, T("Износ (денари)", "Amount (MKD)"), 16);
        var reference = Field(form, T("Референца на уплата", "Payment reference"), 120);
        var request = Guid.NewGuid();
        // Field values are read when the delegate runs, not when the form is built. The request
        // Guid stays fixed for this form.
        return () => SaveAsync("ledger.payment", new { billId = bill.Id, day = DateValue(day), amount = Amount(amount), reference = Required(reference) }, request);
    }

    private void ShowReport(Ledger data)
    {
        // Every quantity and amount in the report counts issued bills only.
        var issued = data.Bills.Where(bill => bill.Issued).ToArray();
        var grid = LedgerGrid(2);
        AddRow(grid, T("Показател", "Measure"), T("Вредност", "Value"));
        AddRow(grid, T("Фактурирана вода со водомер", "Billed metered water"), $"{issued.Where(bill => bill.WaterMode == "metered").Sum(bill => bill.WaterQuantity):N2} m³");
        AddRow(grid, T("Сметки со паушал за вода", "Bills with flat-rate water"), issued.Count(bill => bill.WaterMode == "flat").ToString());
        AddRow(grid, T("Задолжено за вода", "Water billed"), $"{issued.Sum(bill => bill.Water):N2} MKD");
        AddRow(grid, T("Задолжено за отпад", "Waste billed"), $"{issued.Sum(bill => bill.Waste):N2} MKD");
        // Sums all payments in the ledger, without matching them to issued bills. With issued
        // totals of 5000 and payments of 3200, the balance row shows 1800.
        var paid = data.Payments.Sum(payment => payment.Amount);
        AddRow(grid, T("Наплатено за сметките од месецот", "Collected for the month's bills"), $"{paid:N2} MKD");
        AddRow(grid, T("Долг за сметките од месецот", "Balance on the month's bills"), $"{issued.Sum(bill => bill.Total) - paid:N2} MKD");
        AddRow(grid, T("Потврдени налози за јавна чистота", "Confirmed public cleanliness orders"), data.ConfirmedOrders.ToString());
        content.Children.Add(grid);
    }

    /// <summary>
    /// create receives the form panel and the picked customer and returns the save delegate, as
    /// BillingBasisForm and DatedReadingForm do in ShowBills.
    /// </summary>
    private void CustomerFormButton(string title, Func<StackPanel, Customer, Func<Task>> create)
    {
        var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Left };
        // The picker pages through customers; choosing one builds the form that create makes.
        button.Click += new CustomerPickerScope { utilitiesPanel = this, create = create, button = button }.OnButtonClick;
        content.Children.Add(button);
    }
}
