/*
 * Builds the panel's popup forms for programmes, work orders and order progress, and drives the
 * searchable customer list. Each form builder adds fields to a StackPanel supplied by
 * ShowFormWithSaveResult and returns a closure. On Save, that closure validates the fields
 * (throwing FormatException on bad input), writes through the workspace under a "utilities."
 * operation with a request id fixed when the form opened, then refreshes the panel. Customer
 * search wires a text box and four filter combos to a shared 250 ms timer. When the timer fires,
 * ReadCustomersAsync loads the filter options once, fetches a page and drops results whose filters
 * changed in flight.
 */
namespace DalmeTix.Controls;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System.Globalization;
using System.Text.Json;
using Windows.UI;
using DalmeTix.Services;

internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>
    /// Adds a team picker and the programme fields. The returned closure reads them only when Save
    /// is pressed, so it validates the values on screen at that moment. Each team item's Tag holds
    /// its OrganId, and with no team selected the closure throws FormatException.
    /// </summary>
    private Func<Task> ProgramForm(StackPanel form, Register data)
    {
        ComboBox teams = new(){ Header = T("Одговорен орган", "Responsible team"), HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (Team item in data.Teams)
        {
            // The label falls back in turn: the team's own Name, then the official name whose
            // LanguageTag matches the current language code, then the first official name, then
            // the OrganId as a hyphenated Guid string.
            string name = item.Name ?? item.OfficialNames.FirstOrDefault(name => name.LanguageTag == language.Code)?.Text ?? item.OfficialNames.FirstOrDefault()?.Text ?? item.OrganId.ToString("D");
            teams.Items.Add(new ComboBoxItem { Content = name, Tag = item.OrganId });
        }
        form.Children.Add(teams);
        TextBox act = Field(form, T("Број на усвоената програма / акт", "Approved programme reference"), 240), zone = Field(form, T("Зона", "Zone"), 160), activity = Field(form, T("Вид работа", "Activity"), 240), unit = Field(form, T("Мерна единица", "Unit"), 32), planned = Field(form, T("Планиран обем", "Planned quantity"), 16), budget = Field(form, T("Планирани средства (денари)", "Planned funding (MKD)"), 16), schedule = Field(form, T("Динамика и начин на работа", "Schedule and work method"), 600);
        // The validity period defaults to the whole calendar year of data.Today, from 1 January to
        // 31 December of that year.
        CalendarDatePicker from = DateField(form, T("Важи од", "Valid from"), new DateOnly(data.Today.Year, 1, 1)), to = DateField(form, T("Важи до", "Valid until"), new DateOnly(data.Today.Year, 12, 31));
        // Created once per opened form, so every Save press on this form sends the same request id
        // to WriteAsync.
        Guid request = Guid.NewGuid();
        return () => SaveAsync("program.add", new { OrganId = (teams.SelectedItem as ComboBoxItem)?.Tag is Guid organ ? organ : throw new FormatException(), ActRef = Required(act), ZoneName = Required(zone), ActivityType = Required(activity), Unit = Required(unit), PlannedQuantity = Amount(planned), BudgetMkd = Amount(budget), ScheduleAndMethod = Required(schedule), ValidFrom = DateValue(from), ValidUntil = DateValue(to) }, request);
    }
    private Func<Task> OrderForm(StackPanel form, Program program, DateOnly today)
    {
        // The quantity label carries the programme's unit, so it reads "Quantity (m)" when
        // program.Unit is "m".
        TextBox source = Field(form, T("Планирана активност или број на пријава", "Planned activity or report reference"), 240), location = Field(form, T("Локација во зоната", "Location within the zone"), 240), quantity = Field(form, T("Количина", "Quantity") + " (" + program.Unit + ")", 16);
        CalendarDatePicker due = DateField(form, T("Рок", "Due date"), today);
        Guid request = Guid.NewGuid();
        return () => SaveAsync("order.add", new { ProgramId = program.Id, SourceReference = Required(source), Location = Required(location), Quantity = Amount(quantity), DueDate = DateValue(due) }, request);
    }
    /// <summary>
    /// For "submit" the form asks for completed quantity and evidence, and for "return" it asks for
    /// a required reason. Any other action sends Result as null. ExpectedVersion is the order
    /// version seen when the form opened, not when Save is pressed.
    /// </summary>
    private Func<Task> ProgressForm(StackPanel form, Program program, Order order, string action)
    {
        form.Children.Add(Text(order.Location, 14));
        Guid request = Guid.NewGuid();
        if (action == "submit")
        {
            TextBox done = Field(form, T("Извршена количина", "Completed quantity") + " (" + program.Unit + ")", 16), evidence = Field(form, T("Доказ или референца", "Evidence or reference"), 500);
            return () => SaveAsync("order.progress", new { ProgramId = program.Id, OrderId = order.Id, ExpectedVersion = order.Version, Action = action, CompletedQuantity = Amount(done), Result = Required(evidence) }, request);
        }
        TextBox? review = action == "return" ? Field(form, T("Причина за доработка", "Reason for rework"), 500) : null;
        return () => SaveAsync("order.progress", new { ProgramId = program.Id, OrderId = order.Id, ExpectedVersion = order.Version, Action = action, Result = review == null ? null : Required(review) }, request);
    }
    private async Task SaveAsync(string operation, object fields, Guid request)
    {
        // If the write throws, the refresh below is skipped and the exception reaches the caller.
        await workspace.WriteAsync("utilities." + operation, fields, lifetime.Token, request);
        await RefreshAsync();
    }
    private void FormButton(Panel parent, string title, Func<StackPanel, Func<Task>> create, double scrollGutter = 0)
    {
        Button button = new() { Content = title };
        button.Click += (_, _) => ShowForm(button, title, create, scrollGutter);
        parent.Children.Add(button);
    }
    private void ShowForm(FrameworkElement anchor, string title, Func<StackPanel, Func<Task>> create, double scrollGutter = 0)
        => ShowFormWithSaveResult(anchor, title, form => CloseAfterSave(create(form)), scrollGutter);
    private static Func<Task<bool>> CloseAfterSave(Func<Task> submit) => async () =>
    {
        await submit();
        return true;
    };
    private void ShowFormWithSaveResult(FrameworkElement anchor, string title, Func<StackPanel, Func<Task<bool>>> create, double scrollGutter = 0)
    {
        // Opening is refused while another operation runs or after the panel's lifetime is
        // cancelled.
        if (busy || lifetime.IsCancellationRequested) return;
        // The right margin grows to scrollGutter when that is larger than 5, leaving extra space
        // beside the form inside the ScrollViewer.
        StackPanel form = new() { Spacing = 8, Width = 360, Margin = new Thickness(5, 5, Math.Max(5, scrollGutter), 5) };
        Flyout? popup = null;
        popup = new Flyout { Content = new ScrollViewer { Content = form, MaxHeight = 520 } };
        form.Children.Add(Text(title, 18));
        // create adds its fields after the title and before the feedback line and Save button,
        // which sets their order on screen.
        Func<Task<bool>> submit = create(form);
        TextBlock feedback = Text("", 14);
        form.Children.Add(feedback);
        // The submit runs through RunAsync, so a second press while it runs is dropped and its
        // errors show in the feedback line; the flyout closes only when the submit reports true.
        ActionButton(form, T("Зачувај", "Save"), async () =>
        {
            var saved = false;
            await RunAsync(async () => saved = await submit(), feedback);
            if (saved) popup.Hide();
        });
        popup.ShowAt(anchor);
    }
    private static TextBlock Text(string text, int size = 14) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
    private static void ActionButton(Panel parent, string label, Action action)
    {
        Button button = new() { Content = label };
        button.Click += (_, _) => action();
        parent.Children.Add(button);
    }
    private static TextBox Field(Panel parent, string label, int max)
    {
        TextBox field = new() { Header = label, MaxLength = max };
        parent.Children.Add(field);
        return field;
    }
    private static CalendarDatePicker DateField(Panel parent, string label, DateOnly value)
    {
        // The DateOnly becomes midnight of that day; the DateTimeOffset constructor gives the
        // unspecified DateTime the local offset.
        CalendarDatePicker picker = new() { Header = label, Date = new DateTimeOffset(value.ToDateTime(TimeOnly.MinValue)) };
        parent.Children.Add(picker);
        return picker;
    }
    /// <summary>
    /// Offers every year from FirstUtilityYear to LastUtilityYear. A year outside that range
    /// selects the nearest end: with a 2020 to 2030 range, 2035 selects index 10 (2030) and 2015
    /// selects index 0.
    /// </summary>
    private static ComboBox CreateUtilityYearPicker(int year) => new()
    {
        ItemsSource = Enumerable.Range(FirstUtilityYear, LastUtilityYear - FirstUtilityYear + 1).ToArray(),
        SelectedIndex = Math.Clamp(year, FirstUtilityYear, LastUtilityYear) - FirstUtilityYear,
        MinWidth = 90
    };
    /// <summary>
    /// Input of only whitespace counts as empty and throws FormatException.
    /// </summary>
    private static string Required(TextBox field) { string value = field.Text.Trim(); return value.Length > 0 ? value : throw new FormatException(); }
    /// <summary>
    /// A comma is accepted as the decimal separator: "12,5" becomes "12.5" and parses to 12.5. Only
    /// a decimal point is allowed, so signs, spaces and exponents throw FormatException. DateValue
    /// throws when the picker is cleared and keeps only the date part of the picked value.
    /// </summary>
    private static decimal Amount(TextBox field) { if (!decimal.TryParse(Required(field).Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)) throw new FormatException(); return value; } private static DateOnly DateValue(CalendarDatePicker picker) => DateOnly.FromDateTime((picker.Date ?? throw new FormatException()).DateTime);
    /// <summary>
    /// hasFilters tells the service whether the filter fields were supplied. A null deserialization
    /// result becomes XNetApiException("invalid-response").
    /// </summary>
    private async Task<CustomerPage> FetchCustomerPageAsync(int offset, string? search = null, bool meteredOnly = false, bool includeAddressCatalog = false, CustomerFilters? filters = null)
        => JsonSerializer.Deserialize<CustomerPage>(await workspace.ReadAsync("utilities.customers.list", lifetime.Token, new { search, offset, meteredOnly, includeAddressCatalog, hasFilters = filters != null, settlementId = filters?.SettlementId, waterMode = filters?.WaterMode, wasteMode = filters?.WasteMode, tariffId = filters?.TariffId }), StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
    private Grid CreateCustomerHeader()
    {
        Grid header = new() { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        // customerTools must exist before the AddCustomerFilter calls below, because each one adds
        // its combo into it.
        customerTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        ActionButton(customerTools, T("Освежи", "Refresh"), async () => await RunAsync(() => ReadCustomersAsync(0)));
        customerLookup = new TextBox { MaxLength = 120, Width = 200, PlaceholderText = T("Име, адреса или водомер", "Name, address or meter") };
        customerTools.Children.Add(customerLookup);
        customerSettlementFilter = AddCustomerFilter(T("Сите населени места", "All settlements"), 184);
        customerWaterFilter = AddCustomerFilter(T("Сите типови вода", "All water types"), 164, WaterModes);
        customerWasteFilter = AddCustomerFilter(T("Сите типови отпад", "All waste types"), 172, WasteModes);
        customerTariffFilter = AddCustomerFilter(T("Сите тарифи", "All tariffs"), 170);
        ScrollViewer toolbarScroll = new()
        {
            Content = customerTools,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Copies the toolbar's visibility onto its scroller, so hiding customerTools also hides
        // the whole strip.
        customerTools.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => toolbarScroll.Visibility = customerTools.Visibility);
        Grid.SetColumn(toolbarScroll, 1);
        header.Children.Add(toolbarScroll);
        // Created after the filters: their SelectedIndex is set before SelectionChanged is
        // subscribed, so building them queues nothing. Text changes are hooked up only once this
        // timer exists.
        customerLookupDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
        customerLookupDelay.Tick += async (_, _) => await RunAsync(() => ReadCustomersAsync(0));
        customerLookup.TextChanged += (_, _) => QueueCustomerLookup();
        return header;
    }
    /// <summary>
    /// The first item has no Tag, so choosing "all" yields a null filter value, while mode items
    /// carry their code as Tag. Filters without modes start with only the "all" item, and
    /// UpdateCustomerFilters fills them later.
    /// </summary>
    private ComboBox AddCustomerFilter(string allLabel, double width, (string Code, string Macedonian, string English)[]? modes = null)
    {
        ComboBox value = new() { Width = width };
        AutomationProperties.SetName(value, allLabel);
        value.Items.Add(new ComboBoxItem { Content = allLabel });
        foreach ((string mode, string macedonian, string english) in modes ?? [])
            value.Items.Add(new ComboBoxItem { Content = T(macedonian, english), Tag = mode });
        value.SelectedIndex = 0;
        value.SelectionChanged += (_, _) => QueueCustomerLookup();
        customerTools.Children.Add(value);
        return value;
    }
    private void QueueCustomerLookup()
    {
        if (updatingCustomerFilters || !showCustomers || lifetime.IsCancellationRequested) return;
        // Stopping and then starting restarts the interval, so a burst of edits produces a single
        // read 250 ms after the last change.
        customerLookupDelay.Stop();
        customerLookupDelay.Start();
    }
    /// <summary>
    /// Captures the trimmed search text and each combo's Tag. An "all" choice, or any item without
    /// a Tag, gives null.
    /// </summary>
    private CustomerFilters CurrentCustomerFilters() => new(customerLookup.Text.Trim(), (customerSettlementFilter.SelectedItem as ComboBoxItem)?.Tag as Guid?, (customerWaterFilter.SelectedItem as ComboBoxItem)?.Tag as string, (customerWasteFilter.SelectedItem as ComboBoxItem)?.Tag as string, (customerTariffFilter.SelectedItem as ComboBoxItem)?.Tag as Guid?);
    private void UpdateCustomerFilters(CustomerFilters filters)
    {
        // Set while the combos are refilled, so the SelectionChanged events this raises don't
        // queue lookups. The finally block clears it even if refilling throws.
        updatingCustomerFilters = true;
        try
        {
            Select(customerSettlementFilter, filters.SettlementId, customerAddressCatalog?.Settlements.Rows.Select(place => (place.SettlementId, place.Name)) ?? []);
            DateOnly month = CurrentUtilityMonth();
            // Tariffs are grouped by Id, and each group keeps one revision: the latest one whose
            // ValidFrom is on or before the current utility month, otherwise the earliest. With
            // revisions from January and July, March picks January, and a month before January
            // also picks January. The results are sorted by name, ignoring case.
            Tariff[] tariffRows = [.. customerTariffs.GroupBy(tariff => tariff.Id).Select(revisions => revisions.Where(tariff => tariff.ValidFrom <= month).MaxBy(tariff => tariff.ValidFrom) ?? revisions.MinBy(tariff => tariff.ValidFrom)!).OrderBy(tariff => tariff.Name, StringComparer.CurrentCultureIgnoreCase)];
            Select(customerTariffFilter, filters.TariffId, tariffRows.Select(tariff => (tariff.Id, tariff.Name + " · " + (tariff.Kind == "household" ? T("Домаќинство", "Household") : T("Фирма", "Company")))));
        }
        finally { updatingCustomerFilters = false; }
    }
    private async Task ReadCustomersAsync(int offset, bool reloadOptions = false)
    {
        // Cancels any pending debounced read, since this call reads with the current filters
        // itself.
        customerLookupDelay.Stop();
        CustomerFilters filters = CurrentCustomerFilters();
        // Options load on first use or on request. The first unfiltered page, with the address
        // catalog, and the tariffs are fetched in parallel.
        if (reloadOptions || customerAddressCatalog == null)
        {
            Task<CustomerPage> options = FetchCustomerPageAsync(0, meteredOnly: false, includeAddressCatalog: true);
            Task<Tariff[]> tariffs = FetchTariffsAsync();
            await Task.WhenAll([options, tariffs]);
            if (lifetime.IsCancellationRequested) return;
            customerAddressCatalog = (await options).AddressCatalog;
            customerTariffs = await tariffs;
            UpdateCustomerFilters(CurrentCustomerFilters());
            CustomerFilters currentFilters = CurrentCustomerFilters();
            // If the selection changed during the awaits or the refill, paging restarts at 0 and
            // any queued lookup is cancelled, because the read below already uses the new filters.
            if (currentFilters != filters)
            {
                offset = 0;
                customerLookupDelay.Stop();
            }
            filters = currentFilters;
            CustomerPage optionData = await options;
            // With no search, no filter and offset 0, the options page is already the wanted
            // result, so it is shown without a second request.
            if (filters == new CustomerFilters("", null, null, null, null) && offset == 0)
            {
                ShowCustomers(optionData, offset);
                return;
            }
        }
        CustomerPage page = await FetchCustomerPageAsync(offset, filters.Search.Length == 0 ? null : filters.Search, false, false, filters);
        // A result is dropped when the filters changed during the request; edits made through the
        // controls queue their own read.
        if (lifetime.IsCancellationRequested || CurrentCustomerFilters() != filters) return;
        // An empty page past the start, for example after rows were removed, falls back to the
        // first page. The options are loaded by then and the offset is 0, so the retry makes one
        // fetch and recurses no further.
        if (offset > 0 && page.Rows.Length == 0)
        {
            await ReadCustomersAsync(0);
            return;
        }
        ShowCustomers(page, offset);
    }
}
