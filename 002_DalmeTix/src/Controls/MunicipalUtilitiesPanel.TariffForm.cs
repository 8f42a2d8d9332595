/*
 * Builds the tariff editor inside a form panel and turns what is entered into a save payload.
 * TariffFields adds the controls in order: customer type, name, effective month, reference, then
 * water and waste billing pickers with their price fields. It hands those controls to a
 * TariffFormScope, which reacts to picker changes and builds the payload when called. TariffForm
 * wraps that payload delegate in a save action. The file also holds the code/label tables for the
 * pickers and small helpers for month pickers and item selection.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    (string Title, decimal? Value)[] TariffRates(Tariff? tariff) =>
    [
        (T("Вода со водомер (ден/m³)", "Metered water (MKD/m³)"), tariff?.WaterMetered),
        (T("Вода паушално (ден/месец)", "Flat-rate water (MKD/month)"), tariff?.WaterFlat),
        (T("Отпад паушално (ден/месец)", "Flat-rate waste (MKD/month)"), tariff?.WasteFlat),
        (T("Отпад по површина (ден/m²)", "Waste by area (MKD/m²)"), tariff?.WasteArea),
        (T("Отпад по тежина (ден/kg)", "Waste by weight (MKD/kg)"), tariff?.WasteWeight),
        (T("Отпад по волумен по член (ден по единица)", "Waste by volume per member (MKD/unit)"), tariff?.WasteVolumePerMember)
    ];
    Func<Task> TariffForm(StackPanel form, Tariff? tariff, bool edit)
    {
        // The request id is made once per form, so saving the same form more than once sends the
        // same id each time.
        var fields = TariffFields(form, tariff, edit);
        var request = Guid.NewGuid();
        // fields() runs on every save, so each save reads the current control values.
        return () => SaveAsync("tariffs.save", fields(), request);
    }
    Func<object> TariffFields(
        StackPanel form,
        Tariff? tariff,
        bool edit,
        string? customerKind = null,
        DateOnly? initialMonth = null)
    {
        // The preset is the tariff's own kind, then the caller's customer kind, then "household".
        var kind = ModePicker(form, T("Тип корисник", "Customer type"),
            TariffKinds, tariff?.Kind ?? customerKind ?? "household");
        // The kind is fixed once it comes from an existing tariff or from the caller.
        kind.IsEnabled = tariff is null && customerKind is null;
        var name = Field(form, T("Назив на тарифа", "Tariff name"), 100);
        name.Text = tariff?.Name ?? "";
        // An existing tariff keeps its name, both when editing it and when starting a new revision
        // of it.
        name.IsReadOnly = tariff is not null;
        var effectiveFrom = initialMonth ?? CurrentUtilityMonth();
        // Editing keeps the tariff's own start month. For a new revision, a tariff that starts in
        // or after the default month moves one month past its own start. For example, a tariff
        // that starts next month proposes the month after next. An older tariff keeps the default
        // month.
        if (tariff is not null)
            effectiveFrom = edit ? tariff.ValidFrom :
                tariff.ValidFrom >= effectiveFrom ? tariff.ValidFrom.AddMonths(1) :
                effectiveFrom;
        var from = EffectiveMonthField(form, effectiveFrom);
        // In edit mode the start month is locked because it identifies the revision being changed.
        from.month.IsEnabled = !edit;
        from.year.IsEnabled = !edit;
        var reference = Field(form, T("Број на одлука или референца до ценовник", "Decision number or price list reference"), 240);
        reference.Text = tariff?.Reference ?? "";
        // The scope builds the price fields pre-filled with the tariff's rates and the payload that
        // saves go through: id and revision when editing, validFrom, name, reference and prices.
        var scope = new TariffFormScope { form = form, tariff = tariff, edit = edit, kind = kind, name = name, from = from, reference = reference, rates = TariffRates(tariff) };
        var rates = scope.rates;
        // Water is "measured" when the metered rate exists and "flat" when the flat rate exists.
        // With neither rate, a new tariff starts on "measured" and an existing one on "none".
        var water = TariffBillingPicker(
            form,
            T("Начин на наплата за вода", "Water billing method"),
            ("measured", "По потрошувачка (со водомер)", "By consumption (metered)"),
            rates[0].Value.HasValue, rates[1].Value.HasValue,
            tariff is null ? "measured" : "none");
        scope.waterMetered = scope.RateField(0);
        scope.waterFlat = scope.RateField(1);
        var waste = TariffBillingPicker(
            form,
            T("Начин на наплата за отпад", "Waste billing method"),
            ("measured", "По количина или површина", "By quantity or area"),
            rates.Skip(3).Any(rate => rate.Value.HasValue), rates[2].Value.HasValue,
            "none");
        scope.wasteFlat = scope.RateField(2);
        scope.wasteArea = scope.RateField(3);
        scope.wasteWeight = scope.RateField(4);
        scope.wasteVolume = scope.RateField(5);
        scope.water = water;
        scope.waste = waste;
        // The handlers are attached before the first visibility update, so the initial picker
        // state and later changes go through the same scope logic.
        water.SelectionChanged += scope.OnWaterModeChanged;
        waste.SelectionChanged += scope.OnWasteModeChanged;
        scope.UpdatePriceVisibility();
        // The payload delegate runs only when the caller invokes it at save time.
        return scope.BuildPayload;
    }
    ComboBox TariffBillingPicker(Panel form, string label, (string Code, string Macedonian, string English) measured,
        bool hasMeasured, bool hasFlat, string initial)
    {
        // "both" is offered only when the tariff already has both rates, and it is placed before
        // "none". A new tariff therefore cannot pick it.
        var modes = new List<(string Code, string Macedonian, string English)> { measured, ("flat", "Паушал", "Flat rate"), ("none", "Без цена", "No price") };
        if (hasMeasured && hasFlat) modes.Insert(2, ("both", "Двата начина", "Both methods"));
        // Rates that already exist win over the caller's initial mode. For example, both rates
        // present gives "both", and only a flat rate gives "flat".
        return ModePicker(form, label, [.. modes], hasMeasured ? (hasFlat ? "both" : "measured") : hasFlat ? "flat" : initial);
    }
    static Visibility PriceVisibility(ComboBox picker, string mode)
    {
        var selected = SelectedMode(picker);
        // A price field is shown when its own mode is selected or when "both" is selected.
        return selected is "both" || selected == mode ? Visibility.Visible : Visibility.Collapsed;
    }
    static decimal? VisiblePrice(TextBox field)
    {
        // Hidden or blank fields give null, so text left in a field the user has hidden is not
        // saved.
        return field.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(field.Text) ? null : Amount(field);
    }
    /// <summary>
    /// The first day of the current local month is the default effective month.
    /// </summary>
    static DateOnly CurrentUtilityMonth() => new(DateTime.Today.Year, DateTime.Today.Month, 1);
    (ComboBox month, ComboBox year) EffectiveMonthField(Panel parent, DateOnly month)
    {
        var names = UtilityCulture.DateTimeFormat;
        var months = new ComboBox
        {
            Header = T("Месец на примена", "Effective month"),
            ItemsSource = Enumerable.Range(1, MonthsPerYear).Select(names.GetMonthName).ToArray(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The picked year comes back as an offset from FirstUtilityYear, so this list must run
        // year by year from that year.
        var years = CreateUtilityYearPicker(month.Year);
        years.Header = T("Година", "Year");
        // The month list is zero-based, so for example the fourth month uses index 3.
        months.SelectedIndex = month.Month - 1;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(years, 1);
        grid.Children.Add(months);
        grid.Children.Add(years);
        parent.Children.Add(grid);
        return (months, years);
    }
    static DateOnly UtilityMonthValue((ComboBox month, ComboBox year) picker)
    {
        // If either picker has no selection, a FormatException is thrown instead of a month being
        // built.
        if (picker.month.SelectedIndex < 0 || picker.year.SelectedIndex < 0) throw new FormatException();
        return new(FirstUtilityYear + picker.year.SelectedIndex, picker.month.SelectedIndex + 1, 1);
    }
    /// <summary>
    /// Each entry is a code with its Macedonian and English labels. The code is what gets selected
    /// and stored.
    /// </summary>
    static readonly (string Code, string Macedonian, string English)[] BillingDebtStatuses =
    [
        ("due", "Стасан долг", "Past due"),
        ("disputed", "Оспорен долг", "Disputed"),
        ("expired", "Застарен долг", "Time-barred"),
        ("expired-objected", "Застарен долг со приговор", "Time-barred with objection")
    ];
    static readonly (string Code, string Macedonian, string English)[] BillingServices =
    [
        ("water", "Водни услуги", "Water services"),
        ("waste", "Комунален отпад", "Municipal waste"),
        ("both", "Вода и отпад", "Water and waste")
    ];
    static readonly (string Code, string Macedonian, string English)[] BillingDeliveryMethods =
    [
        ("print", "Лично", "In person"),
        ("post", "По пошта", "Post"),
        ("electronic", "Електронски", "Electronic")
    ];
    static readonly (string Code, string Macedonian, string English)[] WaterModes =
    [
        ("unknown", "За проверка", "Needs review"),
        ("metered", "Со водомер", "Metered"),
        ("flat", "Паушално", "Flat-rate"),
        ("inactive", "Нема услуга", "No service")
    ];
    static readonly (string Code, string Macedonian, string English)[] WasteModes =
    [
        ("unknown", "За проверка", "Needs review"),
        ("flat", "Паушално", "Flat-rate"),
        ("area", "По m²", "Per m²"),
        ("weight", "По kg", "Per kg"),
        ("volume-per-member", "По m³ по член", "Per m³ per member"),
        ("inactive", "Нема услуга", "No service")
    ];
    static readonly (string Code, string Macedonian, string English)[] TariffKinds =
    [
        ("household", "Домаќинство", "Household"),
        ("company", "Фирма", "Company")
    ];
    /// <summary>
    /// Stopping the lookup delay and cancelling the lifetime token keeps pending work from touching
    /// the panel after it unloads.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        customerLookupDelay?.Stop();
        lifetime.Cancel();
    }
    void OnStatusChanged(DependencyObject sender, DependencyProperty dp)
    {
        // The status line takes no space while it has no text.
        status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    internal static void Select(ComboBox picker, Guid? selected, IEnumerable<(Guid, string)> items)
    {
        while (picker.Items.Count > 1) picker.Items.RemoveAt(picker.Items.Count - 1);
        // Index 0 points at the first item, which is never removed, so a null or unknown selection
        // falls back to it.
        var selectedIndex = 0;
        foreach (var (id, label) in items)
        {
            // The count is read before Add, so it equals the new item's index. If ids repeat, the
            // last match wins.
            if (id == selected) selectedIndex = picker.Items.Count;
            picker.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        }
        picker.SelectedIndex = selectedIndex;
    }
    sealed record BillingIssuer(
        string Name,
        string Address,
        string TaxNumber,
        string Account,
        string Complaints,
        string Authority,
        string Signatory,
        bool VatRegistered);
    sealed record BillingRule(
        Guid Id,
        Guid TariffId,
        Guid TariffRevision,
        DateOnly From,
        DateOnly Through,
        BillingIssuer Issuer,
        string Service);
    sealed partial record BillingOptions(BillingRule[] Rules, DateOnly Today);
    /// <summary>
    /// The public form always creates a new tariff and is never in edit mode.
    /// </summary>
    Func<Task> PublicTariffForm(StackPanel form) => TariffForm(form, null, false);
}
