/*
 * Builds the billing side of the utilities panel: forms that record or withdraw a billing act for
 * a tariff and record a customer's billing basis for a period, plus the text and print view of a
 * finished bill. Each form builder adds its controls to the StackPanel it is given and returns a
 * Func<Task>, and the caller runs that delegate later to submit. The submit step reads the
 * controls at that moment and sends them through SaveAsync under an operation name. It also passes
 * a Guid made once when the form was built, so every run of the same delegate carries the same
 * request id. Problem codes, services, units and amounts are turned into bilingual text through T,
 * and a bill's document is laid out line by line into a flyout that can print it.
 */
using System.Drawing.Printing;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using DalmeTix.Services;
using Text = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    internal const string Section = "dalmetix-utilities";
    private const int FirstUtilityYear = 2000;
    private const int LastUtilityYear = 2100;
    private readonly StructureWorkspace workspace;
    private readonly Language language;
    private readonly Action openTeam;
    private readonly bool hasCustomers;
    private readonly TextBlock title;
    private readonly StackPanel content;
    private readonly TextBlock status;
    /// <summary>
    /// Its token is passed to workspace.ReadAsync when billing options are fetched, so cancelling
    /// this source stops that read.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private bool busy;
    private bool showCustomers;
    private readonly string page;
    private const string HouseholdGlyph = "\uE77B";
    private const string CompanyGlyph = "\uE821";
    private const int CustomerPageSize = 50;
    private StackPanel customerTools;
    private TextBox customerLookup;
    private ComboBox customerSettlementFilter;
    private ComboBox customerWaterFilter;
    private ComboBox customerWasteFilter;
    private ComboBox customerTariffFilter;
    private DispatcherTimer customerLookupDelay;
    private CustomerAddressCatalog customerAddressCatalog;
    private Tariff[] customerTariffs;
    private bool updatingCustomerFilters;
    private int customerOffset;
    private readonly SolidColorBrush listTransparent;
    private readonly SolidColorBrush listRowHighlight;
    private readonly SolidColorBrush listSelectedBorder;
    private readonly SolidColorBrush customerMatchBrush;
    /// <summary>
    /// The customer billing-basis form takes its default period from this month value.
    /// </summary>
    private DateOnly ledgerMonth;
    private const int MonthsPerYear = 12;
    private readonly SolidColorBrush readingCellHover;
    private int readingYear;
    private const double TariffScrollGutter = 24d;

    /// <summary>Loads the effective issuer and legal acts for billing preparation.</summary>
    private async Task<BillingOptions> FetchBillingOptionsAsync() =>
        JsonSerializer.Deserialize<BillingOptions>(
            await workspace.ReadAsync("utilities.ledger.billing.options", lifetime.Token), StructureWorkspace.Json)
        ?? throw new XNetApiException("invalid-response");

    /// <summary>Builds the form that records the billing act for one tariff.</summary>
    private Func<Task> BillingRuleForm(StackPanel form, Tariff tariff)
    {
        form.Children.Add(Text(tariff.Name));
        CalendarDatePicker from = DateField(form, T("Примена од", "Effective from"), tariff.ValidFrom);
        // The default end is 31 December of the year the tariff starts, so a tariff valid from
        // mid-March defaults to the rest of that calendar year; the user can change both dates.
        CalendarDatePicker through = DateField(form, T("Примена до (вклучително)", "Effective through (inclusive)"), new DateOnly(tariff.ValidFrom.Year, 12, 31));
        // Any water rate together with any of the four waste rates gives "both", a water rate
        // alone gives "water", and everything else gives "waste", including a tariff that has no
        // rates set at all.
        string defaultService = tariff.WaterMetered is not null || tariff.WaterFlat is not null
            ? tariff.WasteFlat is not null || tariff.WasteArea is not null || tariff.WasteWeight is not null || tariff.WasteVolumePerMember is not null
                ? "both"
                : "water"
            : "waste";
        ComboBox service = ModePicker(form, T("Услуга", "Service"), BillingServices, defaultService);
        TextBox issuerName = Field(form, T("Назив на издавачот", "Issuer name"), 200);
        TextBox issuerAddress = Field(form, T("Адреса и место на издавачот", "Issuer address and place"), 240);
        TextBox taxNumber = Field(form, T("ЕДБ на издавачот", "Issuer tax number"), 16);
        TextBox account = Field(form, T("Сметка и инструкции за уплата", "Account and payment instructions"), 100);
        TextBox complaints = Field(form, T("Контакт и начини за поднесување приговор", "Contact and ways to submit a complaint"), 240);
        TextBox authority = Field(form, T("Акт или договор за овластувањето за издавање", "Act or agreement authorizing billing"), 240);
        TextBox signatory = Field(form, T("Овластено лице за потпис", "Authorized signatory"), 120);
        TextBox paymentDays = Field(form, T("Рок за плаќање (денови од издавање)", "Payment term (days from issue)"), 3);
        CheckBox vat = BillingToggle(form, T("Издавачот е регистриран за ДДВ", "Issuer is VAT registered"));
        TextBox flatDays = Field(form, T("Траење на периодот за паушал според актот (денови)", "Approved flat-rate period length (days)"), 2);
        // Water-only fields go in their own panel, separate from the shared issuer fields above,
        // so the whole group can be shown or hidden at once.
        StackPanel water = new() { Spacing = 8 };
        TextBox waterAct = Field(water, T("Решение за тарифа и применлива одлука за вода", "Water tariff decision and applicable approval"), 240);
        TextBox flatWaterBasis = Field(water, T("Акт за паушал за вода (ако се применува)", "Flat-rate water act (if applicable)"), 240);
        TextBox sewerRate = Field(water, T("Одведување (ден/m³, ако се применува)", "Sewerage (MKD/m³, if applicable)"), 20);
        TextBox treatmentRate = Field(water, T("Пречистување (ден/m³, ако се применува)", "Treatment (MKD/m³, if applicable)"), 20);
        TextBox sewerAct = Field(water, T("Акт за тарифа за одведување", "Sewerage tariff act"), 240);
        TextBox treatmentAct = Field(water, T("Акт за тарифа за пречистување", "Treatment tariff act"), 240);
        TextBox waterVat = Field(water, T("ДДВ за водни услуги (%)", "Water services VAT (%)"), 2);
        TextBox useFee = Field(water, T("Надоместок за користење вода · чл. 213 (%)", "Water use fee · Art. 213 (%)"), 12);
        // These prefilled percentages are ordinary text the user can overwrite; the field below
        // records the act when a different rate is entered.
        useFee.Text = "2";
        TextBox dischargeFee = Field(water, T("Надоместок за испуштање во води · чл. 214 (%)", "Water discharge fee · Art. 214 (%)"), 12);
        dischargeFee.Text = "1";
        TextBox waterFeeAct = Field(water, T("Акт при отстапување од законската стапка", "Act for a rate differing from the statutory rate"), 240);
        form.Children.Add(water);

        // Waste-only fields get their own panel for the same reason as the water group.
        StackPanel waste = new() { Spacing = 8 };
        TextBox wasteAct = Field(waste, T("Акт за важечка тарифа за отпад", "Applicable waste tariff act"), 240);
        TextBox wasteVat = Field(waste, T("ДДВ за отпад (%)", "Waste VAT (%)"), 2);
        ComboBox fee = ModePicker(waste, T("Основа за 2% надоместок според чл. 113", "Basis for the 2% fee under Art. 113"), new[]
        {
            ("net", "Нето цена", "Net charge"),
            ("gross", "Цена со данок", "Gross charge"),
            ("none", "Не се применува", "Does not apply"),
        }, "net");
        // ModePicker preselects "net", and clearing the choice here makes the user pick the fee
        // basis on purpose. OnFeeChanged is attached further down, so this reset does not run it.
        fee.SelectedIndex = -1;
        TextBox feeVat = Field(waste, T("ДДВ за надоместокот (%)", "Fee VAT (%)"), 2);
        form.Children.Add(waste);
        // The form's scope keeps its controls: it shows the sections and VAT fields that apply
        // and saves the rule with its checks.
        var scope = new BillingRuleFormScope
        {
            owner = this, tariff = tariff, from = from, through = through, service = service, issuerName = issuerName,
            issuerAddress = issuerAddress, taxNumber = taxNumber, account = account, complaints = complaints, authority = authority,
            signatory = signatory, paymentDays = paymentDays, vat = vat, flatDays = flatDays, water = water, waterAct = waterAct,
            flatWaterBasis = flatWaterBasis, sewerRate = sewerRate, treatmentRate = treatmentRate, sewerAct = sewerAct,
            treatmentAct = treatmentAct, waterVat = waterVat, useFee = useFee, dischargeFee = dischargeFee, waterFeeAct = waterFeeAct,
            waste = waste, wasteAct = wasteAct, wasteVat = wasteVat, fee = fee, feeVat = feeVat,
            request = Guid.NewGuid()
        };
        // The handlers are attached only after every control exists and all defaults are set, so
        // building the form triggers none of them.
        service.SelectionChanged += scope.OnServiceChanged;
        vat.Checked += scope.OnVatChecked;
        vat.Unchecked += scope.OnVatUnchecked;
        fee.SelectionChanged += scope.OnFeeChanged;
        // No event has fired yet, so the starting visibility is applied once by hand to match the
        // preselected service and the unchecked VAT box.
        scope.UpdateVisibility();
        // The submit delegate is the scope's Save, and the scope holds the request Guid. Retrying
        // the same form therefore reuses one id, while building the form again creates a new one.
        return scope.Save;
    }

    /// <summary>
    /// Builds a one-field form that withdraws an existing billing rule; it shows the rule's issuer
    /// and service label and asks for a reason.
    /// </summary>
    private Func<Task> WithdrawBillingRuleForm(StackPanel form, BillingRule rule)
    {
        form.Children.Add(Text(rule.Issuer.Name + " · " + ModeLabel(BillingServices, rule.Service)));
        TextBox reason = Field(form, T("Причина за повлекување", "Reason for withdrawal"), 240);
        Guid request = Guid.NewGuid();
        // Required(reason) is evaluated only when the delegate runs, so it checks the text present
        // at submit time, not the empty box at build time.
        return () => SaveAsync("ledger.billing.rule.withdraw", new { rule.Id, Reason = Required(reason) }, request);
    }

    /// <summary>Builds the form that records a customer's billing basis for a period.</summary>
    private Func<Task> BillingBasisForm(StackPanel form, Customer customer)
    {
        form.Children.Add(Text(customer.Name));
        // The period defaults to ledgerMonth through the day before the same day of the next
        // month. When ledgerMonth is the 1st of April, that gives 1 April through 30 April.
        CalendarDatePicker from = DateField(form, T("Важи од", "Valid from"), ledgerMonth);
        CalendarDatePicker through = DateField(form, T("Важи до (вклучително)", "Valid through (inclusive)"), ledgerMonth.AddMonths(1).AddDays(-1));
        TextBox evidence = Field(form, T("Референца до доказот за количината, приклучокот или дефектот", "Reference to evidence for quantity, connection or fault"), 240);
        TextBox area = Field(form, T("Површина за отпад (m²)", "Waste area (m²)"), 20);
        TextBox kilograms = Field(form, T("Измерена тежина за целиот период (kg)", "Measured weight for the whole period (kg)"), 20);
        TextBox volume = Field(form, T("Волумен по член за периодот (m³)", "Volume per member for the period (m³)"), 20);
        TextBox members = Field(form, T("Број на членови за периодот", "Household members for the period"), 6);
        CheckBox sewer = BillingToggle(form, T("Активно одведување", "Active sewerage service"));
        CheckBox treatment = BillingToggle(form, T("Активно пречистување", "Active treatment service"));
        // The fault and replacement pickers are created directly, not through DateField, so they
        // start with no date. An untouched picker is sent as null.
        CalendarDatePicker fault = new() { Header = T("Констатиран дефект од (ако има)", "Confirmed fault since (if any)") };
        form.Children.Add(fault);
        CalendarDatePicker replacement = new() { Header = T("Датум на замена (ако има)", "Replacement date (if any)") };
        form.Children.Add(replacement);
        TextBox oldMeter = Field(form, T("Сериски број на стариот водомер", "Old meter serial"), 80);
        TextBox oldClosing = Field(form, T("Завршна состојба на стариот водомер", "Closing value of the old meter"), 20);
        TextBox newOpening = Field(form, T("Почетна состојба на новиот водомер", "Opening value of the new meter"), 20);
        Guid request = Guid.NewGuid();
        // Blank optional fields go out as null, and a checkbox whose IsChecked is null counts as
        // false. The customer's Version is sent along with EntryId and Kind.
        return () => SaveAsync("ledger.billing.basis", new
        {
            customer.EntryId, customer.Kind, customer.Version, From = DateValue(from), Through = DateValue(through), Evidence = Required(evidence),
            Area = BillingOptionalAmount(area), Kilograms = BillingOptionalAmount(kilograms), Volume = BillingOptionalAmount(volume),
            Members = BillingOptionalAmount(members), Sewer = sewer.IsChecked ?? false, Treatment = treatment.IsChecked ?? false,
            Fault = fault.Date.HasValue ? DateValue(fault) : default(DateOnly?),
            Replacement = replacement.Date.HasValue ? DateValue(replacement) : default(DateOnly?), OldMeter = BillingOptionalText(oldMeter),
            OldClosing = BillingOptionalAmount(oldClosing), NewOpening = BillingOptionalAmount(newOpening),
        }, request);
    }

    /// <summary>
    /// Adds an unchecked checkbox with the given label to the panel and returns it, so the caller
    /// can read IsChecked or attach handlers.
    /// </summary>
    private static CheckBox BillingToggle(Panel form, string label)
    {
        CheckBox box = new() { Content = label };
        form.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Whitespace-only input counts as absent and gives null; any other input is returned trimmed.
    /// </summary>
    private static string? BillingOptionalText(TextBox box) =>
        string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();

    /// <summary>
    /// Blank input gives null without calling Amount, so only non-blank text goes through Amount's
    /// parsing and its rules for bad input.
    /// </summary>
    private static decimal? BillingOptionalAmount(TextBox box) =>
        string.IsNullOrWhiteSpace(box.Text) ? null : Amount(box);

    /// <summary>
    /// Maps a problem code from a failed billing operation to bilingual guidance for the user. Any
    /// code not listed, including an empty one, falls through to the general "review the entered
    /// information" message.
    /// </summary>
    private string BillingProblem(string code) => code switch
    {
        "dalmetix-utility-billing-no-rules" =>
            T("Внеси издавач и важечки акт во „Ценовник“.", "Record the issuer and applicable act in Price list."),
        "dalmetix-utility-billing-period" =>
            T("Избери завршен период до 30 дена.", "Choose a completed period of up to 30 days."),
        "dalmetix-utility-billing-approval" =>
            T("Провери дали актот и верзијата на тарифата важат за целиот период.", "Check that the act and tariff revision cover the full period."),
        "dalmetix-utility-billing-issuer-tax" =>
            T("Внеси ЕДБ на издавачот од 13 цифри.", "Enter the issuer's 13-digit tax number."),
        "dalmetix-utility-billing-rule-overlap" =>
            T("Веќе има акт за оваа услуга, тарифа и период.", "An act already covers this service, tariff and period."),
        "dalmetix-utility-billing-assignment" =>
            T("Додели тарифа што важи за целиот период.", "Assign a tariff effective for the entire period."),
        "dalmetix-utility-billing-address" =>
            T("Провери поставки за вода, отпад и адреса во „Корисници“.", "Review the service settings and service address under Customers."),
        "dalmetix-utility-billing-reading-period" =>
            T("Провери ги датумите и состојбите на почетното и крајното читање.", "Check the dates and values of the opening and closing readings."),
        "dalmetix-utility-billing-meter-replacement" =>
            T("Провери го записникот за замена и состојбите на двата водомери.", "Check the replacement record and the readings on both meters."),
        "dalmetix-utility-billing-gap" =>
            T("Почни од денот по последната сметка или потврди нов почеток на услугата.", "Start on the day after the last bill or confirm a new service start."),
        "dalmetix-utility-billing-fault-history" =>
            T("Провери го периодот на дефектот и читањата за претходната година.", "Check the fault period and readings for the preceding year."),
        "dalmetix-utility-billing-flat-water" =>
            T("Потребен е акт за паушалот за вода и проверка на поврзаните услуги.", "A flat-water act and verification of related services are required."),
        "dalmetix-utility-billing-flat-period" =>
            T("Провери дали периодот одговара на одобрениот паушал.", "Check that the period matches the approved flat rate."),
        "dalmetix-utility-billing-basis-required" =>
            T("Внеси потврдена основа за наплата за периодот.", "Record a verified billing basis for the period."),
        "dalmetix-utility-billing-preview-changed" =>
            T("Податоците се променети. Повтори ја пресметката.", "The inputs changed. Calculate again."),
        "dalmetix-utility-billing-already-credited" =>
            T("За сметката веќе е издадено сторно.", "A credit document has already been issued for this bill."),
        "dalmetix-utility-billing-use-preview" =>
            T("Подготви ја сметката преку „Подготви пресметка“.", "Use Prepare billing to create this bill."),
        "dalmetix-utility-billing-count" =>
            T("Избери од 1 до 1 000 подготвени сметки.", "Select 1 to 1,000 prepared bills."),
        "dalmetix-utility-reading-required" =>
            T("Недостига проверено читање на истиот водомер.", "A verified reading for the same meter is missing."),
        "dalmetix-utility-period-billed" =>
            T("Веќе има сметка или нацрт за овој период.", "A bill or draft already covers this period."),
        "dalmetix-utility-settings-required" =>
            T("Провери кои услуги се активни во „Корисници“.", "Review which services are active under Customers."),
        "dalmetix-utility-tariff-rate-required" =>
            T("Недостига цена за избраниот начин на наплата.", "The tariff is missing a rate for the chosen billing method."),
        _ => T("Провери ги внесените податоци.", "Review the entered information."),
    };

    /// <summary>
    /// Formats with exactly two decimals and group separators taken from UtilityCulture, then
    /// appends the localized currency word. In a culture that uses a point for decimals, 1234.5
    /// becomes "1,234.50" plus the currency word.
    /// </summary>
    private string Money(decimal amount) => amount.ToString("N2", UtilityCulture) + " " + T("ден.", "MKD");

    /// <summary>
    /// Gives the display name of a bill line's service code; an unknown code is shown as the raw
    /// code instead of failing.
    /// </summary>
    private string BillingService(string service) => service switch
    {
        "water" => T("Вода", "Water"),
        "water-estimated" => T("Вода по просек поради дефект", "Water estimate due to fault"),
        "sewer" => T("Одведување отпадни води", "Wastewater collection"),
        "treatment" => T("Пречистување отпадни води", "Wastewater treatment"),
        "waste" => T("Комунален отпад", "Municipal waste"),
        "water-use-fee" => T("Надоместок за користење вода (чл. 213)", "Water use fee (Art. 213)"),
        "water-discharge-fee" => T("Надоместок за испуштање во води (чл. 214)", "Water discharge fee (Art. 214)"),
        "waste-fee" => T("Надоместок за отпад (чл. 113)", "Waste fee (Art. 113)"),
        _ => service,
    };

    private string BillingLineText(BillingLine line)
    {
        // The "fee" unit maps to an empty string, so fee lines show a bare quantity. Units not
        // listed are shown as they are.
        string unit = line.Unit switch
        {
            "m3" => "m³",
            "m2" => "m²",
            "period" => T("период", "period"),
            "fee" => "",
            _ => line.Unit,
        };
        // The quantity keeps up to six decimals and drops trailing zeros, so 12.50 shows as
        // "12.5". The rate always keeps at least two decimals, so 45 shows as "45.00", and up to
        // six, so 0.123456 stays whole.
        string quantity = line.Quantity.ToString("0.######", UtilityCulture);
        string rate = line.Rate.ToString("0.00####", UtilityCulture);
        // The total comes from line.Total and is not recomputed here. In a culture that uses a
        // point for decimals, a water line of 12.5 m³ at 45 reads "Water · 12.5 m³ × 45.00 ·
        // 562.50 MKD".
        return $"{BillingService(line.Service)} · {quantity} {unit} × {rate} · {Money(line.Total)}";
    }

    /// <summary>
    /// Shows a bill's full document text and its delivery records in a scrollable flyout next to
    /// the anchor, with a Print button.
    /// </summary>
    private void ShowBillDocument(FrameworkElement anchor, Bill bill, BillingDelivery[] deliveries)
    {
        BillDocument document = bill.Document;
        StackPanel panel = new() { Spacing = 7, Width = 500, Margin = new Thickness(8) };
        Flyout flyout = new()
        {
            Content = new ScrollViewer { Content = panel, MaxHeight = 620 },
        };
        // Lines marked strong are drawn at size 18 and the rest at 14; the order is the order
        // BillingDocumentText yields them.
        foreach ((string text, bool strong) in BillingDocumentText(bill, document))
            panel.Children.Add(Text(text, strong ? 18 : 14));
        // Deliveries are listed by day, earliest first, whatever order the array arrives in.
        foreach (BillingDelivery item in deliveries.OrderBy(delivery => delivery.Day))
            panel.Children.Add(Text($"{T("Доставена", "Delivered")} · {item.Day:d} · {ModeLabel(BillingDeliveryMethods, item.Method)} · {item.Reference}"));
        // This line starts empty and shows the print error; a later successful print clears it
        // again.
        Text feedback = Text("");
        panel.Children.Add(feedback);
        ActionButton(panel, T("Печати", "Print"), () =>
        {
            try
            {
                PrintUtilityBill(bill, document);
                feedback.Text = "";
            }
            catch (Exception exception) when (
                exception is InvalidPrinterException or System.ComponentModel.Win32Exception
                    or InvalidOperationException)
            {
                feedback.Text = T("Печатењето не успеа. Провери го стандардниот печатач во Windows.",
                    "Printing failed. Check the Windows default printer.");
            }
        });
        // The flyout is built fresh on every call and attached to the given anchor element.
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Yields the bill document as (text, strong) pairs in print order. Lazy evaluation means each
    /// caller that enumerates it rebuilds the text from the current bill and document.
    /// </summary>
    private IEnumerable<(string Text, bool Strong)> BillingDocumentText(Bill bill, BillDocument document)
    {
        // An OriginalId makes the document a credit note no matter the VAT status. Otherwise a
        // VAT-registered issuer gets an invoice heading and any other issuer a plain bill heading.
        string heading = document.OriginalId is not null
            ? T("Сторно на комунална сметка", "Utility bill credit note")
            : document.Issuer.VatRegistered
                ? T("Фактура за комунални услуги", "Utility invoice")
                : T("Сметка за комунални услуги", "Utility bill");
        yield return (heading + " " + document.Number, true);
        yield return (document.Issuer.Name, true);
        yield return ($"{document.Issuer.Address} · {T("ЕДБ", "Tax ID")} {document.Issuer.TaxNumber}", false);
        // When IssuedOn is null the date part becomes null, so the line shows only the label and a
        // trailing space.
        yield return (T("Издадена на", "Issued on") + " " + document.IssuedOn?.ToString("d", UtilityCulture), false);
        yield return ($"{T("Корисник", "Customer")} · {bill.Name} · {document.Settlement}, {document.Address}", false);
        // The customer's tax number line appears only when the number is non-null and non-empty.
        if (document.CustomerTaxNumber is { Length: > 0 } customerTaxNumber)
            yield return (T("ЕДБ на корисникот", "Customer tax ID") + " · " + customerTaxNumber, false);
        yield return ($"{T("Период", "Period")} · {document.From.ToString("d", UtilityCulture)}–{document.Through.ToString("d", UtilityCulture)}", false);
        if (document.OriginalId is not null)
            yield return ($"{T("Оригинална сметка", "Original bill")} {document.OriginalNumber} · {document.Reason}", false);
        // The readings line needs both a start and an end reading; a document with only one of
        // them shows no readings line.
        if (document.Meter is { Start: { } start, End: { } end })
            yield return ($"{T("Читања", "Readings")} · {start.Meter} {start.Value:N2} ({start.Day:d}) → {end.Meter} {end.Value:N2} ({end.Day:d})", false);
        // The meter replacement line is checked on its own, so it can appear even when the
        // readings line above was skipped.
        if (document.Meter?.Transition is { } transition)
            yield return ($"{T("Замена на водомер", "Meter replacement")} · {transition.Day:d} · {transition.OldMeter} {transition.OldClosing:N2} → {transition.NewMeter} {transition.NewOpening:N2}", false);
        if (document.BasisEvidence is { } evidence)
            yield return (T("Основа за пресметка", "Calculation evidence") + " · " + evidence, false);
        foreach (BillingLine line in document.Lines)
        {
            yield return (BillingLineText(line), true);
            // VAT details are added per line only for VAT-registered issuers, and each line also
            // names its act.
            string vat = document.Issuer.VatRegistered
                ? $" · {T("ДДВ", "VAT")} {line.VatRate:0.##}% {Money(line.Vat)}" : "";
            yield return ($"{T("Основа", "Net")} {Money(line.Net)}{vat} · {T("Акт", "Act")} {line.Act}", false);
        }
        if (document.Issuer.VatRegistered)
            yield return (T("Вкупно ДДВ", "Total VAT") + " · " + Money(document.Lines.Sum(line => line.Vat)), false);
        // The document total is taken from bill.Total, not summed from the lines here.
        yield return (T("Износ на документот", "Document total") + " · " + Money(bill.Total), true);
        // The due date, past-due balances, debt items and payment details appear only when the
        // document has a due date.
        if (document.DueOn is not null)
        {
            yield return (T("Рок за плаќање", "Payment due") + " · " + document.DueOn.Value.ToString("d", UtilityCulture), false);
            yield return (T("Претходен стасан долг", "Previously due balance") + " · " + Money(document.PastDue), false);
            // The time-barred balance line is shown only for a positive amount, so zero or
            // negative values are left out.
            if (document.ExpiredPastDue > 0m)
                yield return (T("Застарен долг", "Time-barred balance") + " · " + Money(document.ExpiredPastDue), false);
            // A null DebtDetails is treated as an empty list, so no debt item lines are yielded.
            foreach (BillingDebtItem item in document.DebtDetails ?? Array.Empty<BillingDebtItem>())
                yield return ($"{item.Number} · {item.DueOn:d} · {Money(item.Principal)} · {ModeLabel(BillingDebtStatuses, item.Status)}", false);
            // The document number is printed next to the account, as part of the payment details.
            yield return ($"{T("Податоци за уплата", "Payment details")} · {document.Issuer.Account} · {document.Number}", false);
        }
        yield return (T("Право на приговор и начини на поднесување", "Right to complain and methods of submission") + " · " + document.Issuer.Complaints, false);
        // The underscores leave a blank line for a handwritten signature after the signatory's
        // name.
        yield return (T("Овластено лице за потпис", "Authorized signatory") + " · " + document.Issuer.Signatory + " __________________", false);
    }
}
