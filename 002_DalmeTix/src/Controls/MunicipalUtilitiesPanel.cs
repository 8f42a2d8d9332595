/*
 * Builds and drives a municipal utilities panel: it prints utility bills, builds the delivery,
 * debt, credit and meter-reading forms, and loads and shows public cleanliness programmes and
 * their work orders. The constructor picks the opening page and month and builds the scrolling
 * view. Loading starts the first refresh through RunAsync. RunAsync is the single gate for every
 * operation: it lets only one run at a time, stops all work once the view is unloaded, and turns
 * known failure codes into a message in the status line or in a form's own text block. Form
 * builders return a save delegate that reads the controls only when it is invoked.
 */
using System.Net.Http;
using System.Text.Json;

namespace DalmeTix.Controls;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Draw = System.Drawing;
using Printing = System.Drawing.Printing;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>
    /// Prints the rows from BillingDocumentText in order, flowing them across as many pages as
    /// needed. Bold rows get 8 units of space below them and regular rows get 4.
    /// </summary>
    private void PrintUtilityBill(Bill bill, BillDocument document)
    {
        var printDocument = new Printing.PrintDocument
        {
            DocumentName = $"{T("Комунална сметка", "Utility bill")} {document.Number}",
            PrintController = new Printing.StandardPrintController()
        };
        // The second using disposes the print document when the method returns, after Print has
        // run.
        using var printDocument2 = printDocument;
        var rows = BillingDocumentText(bill, document).ToArray();
        using Draw.Font regular = new("Segoe UI", 10);
        using Draw.Font bold = new("Segoe UI", 10, Draw.FontStyle.Bold);
        using Draw.StringFormat format = new();
        // The cursor is captured by the PrintPage handler and survives between pages, so each new
        // page resumes at the first row that was not drawn.
        var next = 0;
        printDocument.PrintPage += delegate(object sender, Printing.PrintPageEventArgs page)
        {
            var graphics = page.Graphics ?? throw new InvalidOperationException();
            // For printer graphics, Display units are hundredths of an inch, the same unit as
            // MarginBounds, so measured heights and margins can be compared directly.
            graphics.PageUnit = Draw.GraphicsUnit.Display;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Draw.Rectangle area = page.MarginBounds;
            float top = area.Top;
            while (next < rows.Length)
            {
                var (text, item) = rows[next];
                var font = item ? bold : regular;
                Draw.SizeF measured = graphics.MeasureString(text, font, area.Width, format);
                // A row that would cross the bottom margin is moved to the next page, but only if
                // something is already drawn on this page. A row taller than a whole page is still
                // drawn at the page top, so pagination always makes progress. Example with margins
                // 100 to 1000 and regular 20-unit rows: each row advances 24 units. The row at top
                // 964 ends at 984 and fits, while the next row at 988 would end at 1008, so the
                // page holds 37 rows.
                if (next > 0 && top > (float)area.Top && top + measured.Height > (float)area.Bottom)
                {
                    break;
                }
                graphics.DrawString(text, font, Draw.Brushes.Black, new Draw.RectangleF(area.Left, top, area.Width, measured.Height + 2f), format);
                top += measured.Height + (float)(item ? 8 : 4);
                next++;
            }
            // Asking for another page while rows remain makes the print system raise PrintPage
            // again with the saved cursor.
            page.HasMorePages = next < rows.Length;
        };
        printDocument.Print();
    }

    private Func<Task> BillingDeliveryForm(StackPanel form, Bill bill)
    {
        form.Children.Add(Text(bill.Document.Number + " · " + bill.Name));
        // The delivery date defaults to today and the method picker defaults to print; the values
        // are read only when the returned save delegate runs.
        Microsoft.UI.Xaml.Controls.CalendarDatePicker day = DateField(form, T("Датум на достава", "Delivery date"), DateOnly.FromDateTime(DateTime.Today));
        Microsoft.UI.Xaml.Controls.ComboBox method = ModePicker(form, T("Начин на достава", "Delivery method"), BillingDeliveryMethods, "print");
        Microsoft.UI.Xaml.Controls.TextBox reference = Field(form, T("Доказ или референца за достава", "Delivery evidence or reference"), 240);
        // The request id is created once per opened form and reused on every save attempt.
        // Repeated submits of the same form therefore carry one id, and the server can answer
        // dalmetix-duplicate-request instead of recording twice.
        var request = Guid.NewGuid();
        return () => SaveAsync("ledger.billing.delivery", new { id = bill.Id, day = DateValue(day), method = SelectedMode(method), reference = Required(reference) }, request);
    }

    private Func<Task> BillingDebtForm(StackPanel form, Bill bill, BillingDebtMark mark)
    {
        form.Children.Add(Text(bill.Document.Number + " · " + bill.Name));
        // When a debt mark already exists, its status and evidence are preloaded; otherwise the
        // form starts at due with empty evidence.
        Microsoft.UI.Xaml.Controls.ComboBox status = ModePicker(form, T("Утврден статус на стасаниот долг", "Verified past-due status"), BillingDebtStatuses, mark?.Status ?? "due");
        Microsoft.UI.Xaml.Controls.TextBox evidence = Field(form, T("Правна основа или референца за приговор", "Legal basis or objection reference"), 240);
        evidence.Text = mark?.Evidence ?? "";
        // As in the delivery form, one request id per opened form lets a repeated submit be
        // recognised as the same request.
        var request = Guid.NewGuid();
        return () => SaveAsync("ledger.billing.debt-status", new { id = bill.Id, status = SelectedMode(status), evidence = Required(evidence) }, request);
    }

    private Func<Task> BillingCreditForm(StackPanel form, Bill bill)
    {
        form.Children.Add(Text($"{bill.Document.Number} · {bill.Name} · {Money(bill.Total)}"));
        // The credit form shows the full bill total and offers no amount field. Only the bill id
        // and a reason are sent.
        form.Children.Add(Text(T("Ќе се издаде посебен документ за целиот износ.", "A separate document will be issued for the full amount.")));
        Microsoft.UI.Xaml.Controls.TextBox reason = Field(form, T("Причина за сторно", "Reason for credit note"), 240);
        var request = Guid.NewGuid();
        return () => SaveAsync("ledger.billing.credit", new { id = bill.Id, reason = Required(reason) }, request);
    }

    private Func<Task> DatedReadingForm(StackPanel form, Customer customer)
    {
        // Readings need a metered customer with a non-blank meter number. Otherwise the form shows
        // the billing problem text, and its save delegate throws a meter-required code that
        // RunAsync turns into the prompt to enter an active meter.
        if (customer.WaterMode != "metered" || string.IsNullOrWhiteSpace(customer.MeterNumber))
        {
            form.Children.Add(Text(BillingProblem("dalmetix-utility-reading-required")));
            return () => throw new XNetApiException("dalmetix-utility-meter-required");
        }
        form.Children.Add(Text(customer.Name + " · " + customer.MeterNumber));
        // The reading date defaults to one day before ledgerMonth, so readings land before the
        // month the ledger opens on.
        Microsoft.UI.Xaml.Controls.CalendarDatePicker day = DateField(form, T("Датум на читање", "Reading date"), ledgerMonth.AddDays(-1));
        Microsoft.UI.Xaml.Controls.TextBox value = Field(form, T("Состојба на водомер (m³)", "Meter value (m³)"), 20);
        var request = Guid.NewGuid();
        // The entry id, kind and meter number are sent together with the date and value, so the
        // reading is tied to the meter shown in the form.
        return () => SaveAsync("ledger.reading", new { id = customer.EntryId, kind = customer.Kind, meter = customer.MeterNumber, day = DateValue(day), value = Amount(value) }, request);
    }

    internal MunicipalUtilitiesPanel(StructureWorkspace workspace, Language language, Action? openTeam = null, bool hasCustomers = false, string? page = null)
    {
        this.workspace = workspace;
        this.language = language;
        this.openTeam = openTeam;
        this.page = page;
        // Content and status are created before the header branch below, because the header and
        // the callback refer to status and later code fills content.
        content = new StackPanel { Spacing = 12 };
        status = Text("", 14);
        // Cancelling this source on unload is what makes RunAsync refuse further work and silences
        // cancellations from requests already running.
        lifetime = new CancellationTokenSource();
        listTransparent = new SolidColorBrush(Colors.Transparent);
        // Highlight and selection brushes are created once here and shared by the list views
        // instead of being rebuilt for each row.
        listRowHighlight = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1C, 255, 255, 255));
        listSelectedBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(0x18, 255, 255, 255));
        customerMatchBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x8A, 0xDA, 0xCB));
        readingCellHover = new SolidColorBrush(Windows.UI.Color.FromArgb(0x23, 255, 255, 255));
        readingYear = DateTime.Today.Year;
        // Payments and reports open on the current utility month.
        ledgerMonth = CurrentUtilityMonth();
        if (page == "bills")
        {
            // The bills page opens one month earlier than the current utility month; every other
            // page keeps the current month.
            ledgerMonth = CurrentUtilityMonth().AddMonths(-1);
        }
        // The customers/cleanliness toggle exists only on the combined panel with no explicit
        // page, which opens on customers. showCustomers is also true when a customers page is
        // requested directly; any other explicit page keeps its own content.
        this.hasCustomers = hasCustomers && page == null;
        showCustomers = this.hasCustomers || page == "customers";
        StackPanel stackPanel = new()
        {
            Padding = new(TariffScrollGutter),
            Spacing = 12
        };
        title = Text(CurrentTitle(), 25);
        // The readings and customers views use their own headers in place of the plain title.
        // Their status line stays collapsed until it has text, and the callback toggles it on
        // every text change.
        if (page == "readings" || showCustomers)
        {
            stackPanel.Children.Add(page == "readings" ? CreateReadingsHeader() : CreateCustomerHeader());
            status.Visibility = Visibility.Collapsed;
            status.RegisterPropertyChangedCallback(TextBlock.TextProperty, delegate
            {
                status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            });
        }
        else
        {
            stackPanel.Children.Add(title);
        }
        stackPanel.Children.Add(status);
        stackPanel.Children.Add(content);
        ScrollViewer scrollViewer = new();
        scrollViewer.Content = stackPanel;
        scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        View = scrollViewer;
        // Load unsubscribes itself, so the first refresh happens only once even if the view is
        // loaded again.
        View.Loaded += Load;
        View.Unloaded += delegate
        {
            // Unloading stops any pending customer lookup timer and cancels the shared lifetime
            // token.
            customerLookupDelay?.Stop();
            lifetime.Cancel();
        };
    }

    internal ScrollViewer View { get; }

    private async void Load(object sender, RoutedEventArgs args)
    {
        View.Loaded -= Load;
        await RunAsync(RefreshAsync);
    }

    private string T(string mk, string en)
    {
        return language.Text(mk, en);
    }

    /// <summary>
    /// Number and date formatting follows the chosen UI language, Macedonian or US English.
    /// </summary>
    private System.Globalization.CultureInfo UtilityCulture => System.Globalization.CultureInfo.GetCultureInfo(T("mk-MK", "en-US"));

    /// <summary>
    /// A page with no name (null) or with an unknown name falls to the last arm, which depends on
    /// the current customers toggle. This is why the toggle handler recomputes the title.
    /// </summary>
    private string CurrentTitle() => page switch
    {
        "readings" => T("Водомери и читања", "Meters and readings"),
        "tariffs" => T("Ценовник", "Price list"),
        "bills" => T("Сметки", "Bills"),
        "payments" => T("Уплати и долгови", "Payments and balances"),
        "reports" => T("Извештаи", "Reports"),
        _ => showCustomers ? T("Корисници", "Customers")
            : T("Јавна чистота", "Public cleanliness")
    };

    private async Task RunAsync(Func<Task> operation, TextBlock feedback = null)
    {
        // Calls made while another operation is running, or after unload, are dropped silently,
        // not queued. This keeps double clicks from sending overlapping requests.
        if (busy || lifetime.IsCancellationRequested)
        {
            return;
        }
        busy = true;
        // Form callers can pass their own text block, so errors appear next to the form rather
        // than in the panel status line.
        TextBlock message = feedback ?? status;
        message.Text = T("Се вчитува…", "Working…");
        try
        {
            // Cancellation caused by unload is swallowed without updating the UI. A cancellation
            // from any other source is treated as a failed request below.
            await operation();
            message.Text = "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is XNetApiException || ex is JsonException || ex is FormatException || ex is HttpRequestException || ex is OperationCanceledException)
        {
            // Only the listed exception types are caught. Any other exception propagates to the
            // caller after busy is cleared in finally.
            App.RecordUtilityCheck("request failed " + ((ex as XNetApiException)?.Code ?? ex.GetType().Name));
            // Known server codes map to bilingual messages. Codes starting with
            // dalmetix-utility-billing- are passed to BillingProblem. Any other code gets the
            // generic retry message, and a FormatException without a code gets the required-fields
            // message.
            message.Text = (ex as XNetApiException)?.Code switch
            {
                "dalmetix-structure-forbidden" or "dalmetix-access-required" => T("Немаш овластување за оваа работа.", "You do not have access to this operation."),
                "dalmetix-version-conflict" or "dalmetix-duplicate-request" => T("Записот е променет. Освежи го приказот.", "The record changed. Refresh the view."),
                "dalmetix-utility-over-plan" => T("Количината го надминува преостанатиот планиран обем.", "The quantity exceeds the remaining planned amount."),
                "dalmetix-utility-meter-required" => T("Внеси активен водомер со сериски број.", "Enter an active meter with a serial number."),
                "dalmetix-settlement-not-found" => T("Избери населено место од општинскиот список.", "Select a settlement from the municipal list."),
                "dalmetix-resident-street-required" => T("Избери улица од избраното населено место.", "Select a street in the chosen settlement."),
                "dalmetix-utility-address-catalog-required" => T("Избери населено место и улица од општинските списоци.", "Select a settlement and street from the municipal lists."),
                "dalmetix-utility-meter-mode-required" => T("Прво избери „Со водомер“ во ќелијата „Вода“.", "First select “Metered” in the Water cell."),
                "dalmetix-utility-reading-order" => T("Веќе има читање за тој датум или состојбата е надвор од редоследот.", "A reading already exists for that date or the value is out of sequence."),
                "dalmetix-utility-reading-future" => T("Може да внесеш читање за тековен или претходен месец.", "You can record a reading for the current month or a past month."),
                "dalmetix-utility-reading-value" => T("Внеси состојба од 0 до 1 000 000 000 со најмногу две децимали.", "Enter a reading from 0 to 1,000,000,000 with up to two decimal places."),
                "dalmetix-utility-reading-required" => T("Недостигаат читања за пресметка на потрошувачката.", "Readings are missing for calculating consumption."),
                "dalmetix-utility-period-billed" => T("Веќе има сметка за тој период.", "A bill already exists for this period."),
                "dalmetix-utility-settings-required" => T("Провери ги поставките за вода и отпад во „Корисници“.", "Review water and waste settings under Customers."),
                "dalmetix-utility-tariff-required" => T("Потребна е доделена тарифа од соодветниот тип со цени што важат за избраниот месец.", "Assign a tariff of the matching customer type with prices effective for the selected month."),
                "dalmetix-utility-tariff-rate-required" => T("Во тарифата недостига цена за избраниот начин на наплата.", "The tariff has no price for the selected billing method."),
                "dalmetix-utility-tariff-form-price-required" => T("Избери начин на наплата и внеси цена за секој избран начин.", "Select a billing method and enter a price for each selected method."),
                "dalmetix-utility-tariff-name-exists" => T("Веќе постои тарифа со тој назив за овој тип корисници.", "A tariff with this name already exists for this customer type."),
                "dalmetix-utility-tariff-date-exists" => T("За оваа тарифа веќе има цени со примена од избраниот месец.", "This tariff already has prices effective from the selected month."),
                "dalmetix-utility-tariff-in-use" => T("Овие цени се користат на сметка. Внеси нови цени со друг месец на примена.", "These prices are used on a bill. Add new prices with a different effective month."),
                "dalmetix-utility-draft-tariff-changed" => T("Тарифата или начинот на наплата е променет. Отфрли го нацртот и подготви нов.", "The tariff or billing method changed. Discard this draft and prepare a new one."),
                "dalmetix-utility-payment-exceeds-balance" => T("Уплатата е поголема од преостанатиот долг.", "The payment exceeds the remaining balance."),
                "dalmetix-invalid-data" => T("Провери ги полињата, датумите и количините.", "Check the fields, dates and quantities."),
                "dalmetix-settlement-required" => T("Избери населено место за избраната улица.", "Select the settlement of the chosen street."),
                "dalmetix-street-address-required" => T("Внеси улица и куќен број заедно или ниту едно.", "Enter the street and house number together, or neither."),
                "tariff-required" => T("Избери тарифа или „Без тарифа“.", "Select a tariff or “No tariff”."),
                string code when code?.StartsWith("dalmetix-utility-billing-", StringComparison.Ordinal) == true => BillingProblem(code),
                _ => (ex is FormatException) ? T("Провери ги задолжителните полиња.", "Check the required fields.")
                    : T("Евиденцијата е привремено недостапна. Обиди се повторно со „Освежи“.", "Records are temporarily unavailable. Select Refresh to try again.")
            };
            // When a failure leaves the content empty, the toolbar is still added so the user has
            // a way to retry or switch views. It is skipped on the readings page, and also on a
            // customers view that has no toggle and no team action. The refresh button is omitted
            // in the customers view.
            if (content.Children.Count == 0 && page != "readings" && (!showCustomers || hasCustomers || openTeam != null))
            {
                AddTools(!showCustomers);
            }
        }
        finally
        {
            // Clearing busy in finally keeps the panel usable after any outcome, including
            // exceptions that are not caught.
            busy = false;
        }
    }

    /// <summary>
    /// The order of the arms matters. The readings and tariffs pages win first, then an active
    /// customers toggle beats the unnamed and cleanliness pages, and bills, payments, reports or
    /// any other page read the ledger.
    /// </summary>
    private Task RefreshAsync() => page switch
    {
        "readings" => ShowUtilityMeters(),
        "tariffs" => ReadTariffsAsync(),
        _ when showCustomers => ReadCustomersAsync(customerOffset, true),
        null or "cleanliness" => ReadCleanlinessAsync(),
        _ => ReadLedgerAsync()
    };

    private async Task ReadCleanlinessAsync()
    {
        // The token ties the request to the panel lifetime, so unloading can cancel it.
        JsonElement json = await workspace.ReadAsync("utilities.list", lifetime.Token);
        // An empty deserialization result is reported as an invalid-response failure, which
        // RunAsync shows with the generic message.
        Register data = JsonSerializer.Deserialize<Register>(json, StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
        // The UI is touched only when the panel was not unloaded while the response was arriving.
        if (!lifetime.IsCancellationRequested)
        {
            content.Children.Clear();
            // AddTools returns the toolbar, so the add-programme button below joins the same row
            // as Refresh and the toggle.
            StackPanel next = AddTools();
            // Only the mayor can add programme items, and only when at least one team exists to
            // assign them to.
            if (data.Mayor && data.Teams.Length > 0)
            {
                FormButton(next, T("Додај програмска ставка", "Add programme item"), (StackPanel form) => ProgramForm(form, data));
            }
            Program[] programs = data.Programs;
            if (programs.Length == 0)
            {
                content.Children.Add(Text(T("Нема заведени програмски ставки за јавна чистота.", "There are no registered public cleanliness programme items."), 14));
            }
            foreach (Program program in programs)
            {
                Order[] orders = data.Orders.Where((Order order) => order.ProgramId == program.Id).ToArray();
                StackPanel panel = new()
                {
                    Spacing = 8,
                    Padding = new(14)
                };
                panel.Children.Add(Text(program.Activity, 19));
                panel.Children.Add(Text($"{program.Zone} · {program.Act} · {program.From:d} – {program.To:d}", 14));
                panel.Children.Add(Text(program.Schedule, 14));
                // Confirmed work counts only confirmed orders, and a missing done amount counts as
                // zero. The ordered total includes orders in every state.
                decimal confirmedDone = orders.Where((Order order) => order.State == "confirmed").Sum((Order order) => order.Done ?? 0m);
                decimal ordered = orders.Sum((Order order) => order.Quantity);
                panel.Children.Add(Text($"{T("План", "Planned")} {program.Planned:N2} · {T("Наложено", "Ordered")} {ordered:N2} · {T("Потврдено", "Confirmed")} {confirmedDone:N2} {program.Unit} · {T("Средства", "Budget")} {program.Budget:N2} MKD", 14));
                // Managing a programme means being the mayor or managing the organ the programme
                // belongs to.
                bool manage = data.Mayor || data.Managed.Contains(program.OrganId);
                // A new work order is offered only between the programme's from and to dates, both
                // inclusive, and only while ordered work stays below the plan. Example: planned
                // 100 and ordered 100 hides the button; ordered 99.5 still shows it.
                if (manage && data.Today >= program.From && data.Today <= program.To && ordered < program.Planned)
                {
                    FormButton(panel, T("Нов работен налог", "New work order"), (StackPanel form) => OrderForm(form, program, data.Today));
                }
                foreach (Order item in orders)
                {
                    ShowOrder(panel, program, item, data, manage);
                }
                content.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Child = panel,
                    CornerRadius = new CornerRadius(8.0),
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(28, byte.MaxValue, byte.MaxValue, byte.MaxValue))
                });
            }
            App.RecordUtilityCheck($"list loaded; programmes={programs.Length}; orders={data.Orders.Length}; mayor={data.Mayor}");
        }
    }

    /// <summary>
    /// Builds the toolbar row, appends it to content and returns it so callers can add more buttons
    /// to it.
    /// </summary>
    private StackPanel AddTools(bool showRefresh = true)
    {
        StackPanel toolbar = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        if (showRefresh)
        {
            ActionButton(toolbar, T("Освежи", "Refresh"), delegate
            {
                // Refresh goes through RunAsync, so a click during a running operation is ignored.
                RunAsync(RefreshAsync);
            });
        }
        if (hasCustomers)
        {
            ActionButton(toolbar, showCustomers ? T("Јавна чистота", "Public cleanliness") : T("Корисници", "Customers"), delegate
            {
                // The toggle runs inside RunAsync, so it cannot flip the view while a load is in
                // progress.
                RunAsync(async delegate
                {
                    showCustomers = !showCustomers;
                    title.Text = CurrentTitle();
                    // customerTools is shown or hidden to match the new view before the content is
                    // cleared and reloaded.
                    customerTools.Visibility = (showCustomers ? Visibility.Visible : Visibility.Collapsed);
                    content.Children.Clear();
                    await RefreshAsync();
                });
            });
        }
        if (openTeam != null)
        {
            ActionButton(toolbar, T("Орган и позиции", "Team and positions"), openTeam);
        }
        content.Children.Add(toolbar);
        return toolbar;
    }

    private void ShowOrder(Panel panel, Program program, Order order, Register data, bool manage)
    {
        // State codes without a translation are shown as they are.
        string stateText = order.State switch
        {
            "open" => T("Отворен", "Open"),
            "submitted" => T("За потврда", "Awaiting confirmation"),
            "returned" => T("За доработка", "Returned for rework"),
            "confirmed" => T("Потврден", "Confirmed"),
            _ => order.State
        };
        panel.Children.Add(Text($"{order.Location} · {stateText} · {order.Quantity:N2} {program.Unit} · {T("Рок", "Due")} {order.Due:d}", 14));
        panel.Children.Add(Text(order.Source, 14));
        // The completed amount, date and evidence appear only once a done amount is recorded.
        if (order.Done.HasValue)
        {
            decimal done = order.Done.GetValueOrDefault();
            panel.Children.Add(Text($"{T("Извршено", "Completed")} {done:N2} {program.Unit} · {order.CompletedOn:d} · {order.Evidence}", 14));
        }
        string review = order.Review;
        if (review != null)
        {
            panel.Children.Add(Text(review, 14));
        }
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // Completion can be submitted only by users who are not the mayor, only within the
        // programme dates, and only for orders that are open or returned.
        bool canSubmit = !data.Mayor && data.Today >= program.From && data.Today <= program.To
            && order.State is "open" or "returned";
        if (canSubmit)
        {
            FormButton(actions, T("Пријави извршување", "Submit completion"), (StackPanel form) => ProgressForm(form, program, order, "submit"));
        }
        // Confirm and return both open the progress form with their own action, and only managers
        // can use them on submitted orders.
        if (manage && order.State == "submitted")
        {
            FormButton(actions, T("Потврди", "Confirm"), (StackPanel form) => ProgressForm(form, program, order, "confirm"));
            FormButton(actions, T("Врати", "Return"), (StackPanel form) => ProgressForm(form, program, order, "return"));
        }
        // The actions row is added only when at least one button applies, so orders with no
        // allowed action get no empty row.
        if (actions.Children.Count > 0)
        {
            panel.Children.Add(actions);
        }
    }
}
