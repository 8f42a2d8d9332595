/*
 * Builds the yearly meter-readings table and the tariff list inside the utilities panel's shared
 * content area. For readings, the code fetches the first customer page and every started month's
 * readings in parallel. It then reduces them to the latest value per entry, meter and month, and
 * renders a table whose household month cells open an entry flyout. A saved reading goes back into
 * that same map, and the table is re-rendered. For tariffs, it lists each kind's tariffs grouped
 * by Id, newest version first, with prices, billing acts and form buttons. Both paths share
 * content, title, readingYear, busy and the lifetime token, and they stop after their awaits once
 * that token is cancelled.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.UI;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    /// <summary>
    /// Any kind other than "household" is labelled as a company, including an empty or unknown
    /// kind.
    /// </summary>
    private string CustomerKindLabel(Customer customer) =>
        customer.Kind == "household" ? T("Домаќинство", "Household") : T("Фирма", "Company");

    /// <summary>A titled card, added to parent, or to the page content when none is given.</summary>
    private StackPanel LedgerCard(string title, Panel? parent = null)
    {
        StackPanel panel = new() { Spacing = 6, Padding = new Thickness(12) };
        panel.Children.Add(Text(title, 18));
        (parent ?? content).Children.Add(new Border { Child = panel, CornerRadius = new CornerRadius(8), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x1C, 255, 255, 255)) });
        return panel;
    }

    private static Grid LedgerGrid(int columns)
    {
        Grid grid = new() { ColumnSpacing = 14, RowSpacing = 6 };
        // Every column gets an equal star share of the width; a grid of 2 splits the width in
        // half.
        for (int index = 0; index < columns; index++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private Grid CreateReadingsHeader()
    {
        Grid header = new() { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The shared title block is moved into this header's star column; the readings render
        // later sets its text to the year and the shown range.
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        ActionButton(actions, T("Освежи", "Refresh"), () => RunAsync(RefreshAsync));
        ComboBox yearPicker = CreateUtilityYearPicker(readingYear);
        AutomationProperties.SetName(yearPicker, T("Година", "Year"));
        actions.Children.Add(yearPicker);
        // The year is taken only when the picker holds an int selection, so with nothing selected
        // the click does nothing; readingYear is updated before ShowUtilityMeters runs.
        ActionButton(actions, T("Прикажи", "Show"), () => { if (yearPicker.SelectedItem is int year) { readingYear = year; RunAsync(ShowUtilityMeters); } });
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        return header;
    }

    private async Task ReadMeterYearAsync(int year)
    {
        // Content is cleared early only when the year changes, so reloading the same year keeps
        // the old table visible while data loads.
        if (readingYear != year) content.Children.Clear();
        readingYear = year;
        CustomerPage meters = await FetchCustomerPageAsync(0, null, true, false);
        IEnumerable<int> months = Enumerable.Range(1, MonthsPerYear);
        DateTime today = DateTime.Today;
        // Only months that have started are read: a past year reads all MonthsPerYear months, the
        // current year reads up to today's month (in May, January to May), and a future year reads
        // none.
        int readMonths = year < today.Year ? MonthsPerYear : year == today.Year ? today.Month : 0;
        // Month requests run together under Task.WhenAll; with no meter rows no request is made
        // and the array stays empty.
        Reading[][] byMonth = meters.Rows.Length == 0 ? [] : await Task.WhenAll(months.Take(readMonths).Select(month => ReadMonthAsync(new DateOnly(year, month, 1))));
        // The panel may have closed during the awaits, so the method stops before touching the UI.
        if (lifetime.IsCancellationRequested)
            return;
        // Readings dated after today are dropped, and for each entry, kind, meter and month the
        // latest-dated reading wins; readings on the 3rd and 20th of March keep the 20th's value.
        // Render and Save capture this map, so edits survive re-renders.
        Dictionary<(Guid EntryId, string Kind, string Meter, int Month), decimal> latest = byMonth
            .SelectMany(month => month)
            .Where(reading => reading.Day <= DateOnly.FromDateTime(today))
            .GroupBy(reading => (reading.EntryId, reading.Kind, reading.Meter, reading.Day.Month))
            .ToDictionary(group => group.Key, group => group.MaxBy(reading => reading.Day)!.Value);
        ScrollViewer tableScroll = new()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        StackPanel navigation = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Clear();
        content.Children.Add(tableScroll);
        content.Children.Add(navigation);

        // Render rebuilds the table and navigation from scratch, once for the first page and again
        // after every saved reading; preferColumn is a row index into the page, and -1 means no
        // scroll.
        void Render(CustomerPage page, int offset, int preferColumn)
        {
            // The old scroller and navigation are removed and replaced so the new ones again sit
            // at the end of content.
            content.Children.Remove(tableScroll);
            content.Children.Remove(navigation);
            tableScroll = new ScrollViewer
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalScrollMode = ScrollMode.Enabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(tableScroll);
            content.Children.Add(navigation);
            // Each row's readings are keyed by its own entry; the month lookup checks Kind before
            // dereferencing.
            Customer?[] originalOfMeter = [.. page.Rows];
            // rows[0] is the header, so data row i sits at rows[i + 1]; from column 4 on, each
            // column holds one abbreviated month name.
            List<string[]> rows = [
                [T("Клиент", "Customer"), T("Адреса", "Address"), T("Тип", "Type"), T("Бројче", "Meter"),
                    .. months.Select(month => new DateOnly(year, month, 1).ToString("MMM", UtilityCulture))]
            ];
            rows.AddRange(Enumerable.Range(0, page.Rows.Length).Select(index =>
            {
                Customer customer = page.Rows[index];
                // Empty settlement or address parts are skipped so the join leaves no dangling
                // comma; non-household rows get a dash for the meter and blank month texts.
                string[] row = [customer.Name, string.Join(", ", new[] { customer.Settlement, customer.Address }.Where(value => value.Length > 0)), CustomerKindLabel(customer),
                    customer.Kind == "household" ? customer.MeterNumber : "—",
                    .. months.Select(month => customer.Kind != "household" || !latest.TryGetValue((originalOfMeter[index]!.EntryId, "household", customer.MeterNumber, month), out decimal value) ? "" : value.ToString("0.##", UtilityCulture))];
                return row;
            }));
            // Widths come from data rows only and only from the month columns; the four leading
            // columns have fixed widths in ReadingColumns.
            double[] monthWidths = MeasureReadingColumns(rows.Skip(1).Select(row => row[4..]));
            Grid tableGrid = new() { Padding = new Thickness(0, 0, 24, 0) };
            tableGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            tableGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Grid header = ReadingColumns(monthWidths, header: true, rows[0]);
            header.Margin = new Thickness(0, 0, 0, 6);
            tableGrid.Children.Add(header);
            ListView table = new()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                SelectionMode = ListViewSelectionMode.None
            };
            // The list's own horizontal scrolling is off so the outer tableScroll moves the header
            // and rows together.
            ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollMode(table, ScrollMode.Disabled);
            // As rows are realised, the grid's minimum width grows to fit the widest row: each
            // column's width or minimum, whichever is larger, plus 4 per gap and 56. It only
            // grows, so the header and rows stay aligned and tableScroll can scroll sideways.
            table.ContainerContentChanging += (_, args) =>
            {
                args.ItemContainer.Background = listTransparent;
                args.ItemContainer.Padding = new Thickness(4, 6, 4, 6);
                if (args.Item is Grid row)
                    tableGrid.MinWidth = Math.Max(tableGrid.MinWidth, row.ColumnDefinitions.Sum(column => Math.Max(column.Width.Value, column.MinWidth)) + 4 * (row.ColumnDefinitions.Count - 1) + 56);
            };
            Grid.SetRow(table, 1);
            tableGrid.Children.Add(table);
            tableScroll.Content = tableGrid;
            int shown = page.Rows.Length;
            // Shows the one-based range of the page: offset 0 with 25 rows gives 1–25, and an
            // empty page gives 0–0.
            title.Text = $"{T("Бројчи", "Meters")} {year} · {T("Прикажани", "Shown")} {(shown == 0 ? 0 : offset + 1)}–{offset + shown}";

            // row is one-based as in rows, so row - 1 indexes the page; the value replaces that
            // month's map entry, and the page is re-rendered and scrolled back to the edited row.
            void Save(Customer customer, int row, DateOnly month, decimal value)
            {
                latest[(originalOfMeter[row - 1]!.EntryId, "household", customer.MeterNumber, month.Month)] = value;
                Render(page, offset, row - 1);
            }

            List<Grid> items = [];
            for (int index = 0; index < page.Rows.Length; index++)
            {
                Customer customer = page.Rows[index];
                int row = index + 1;
                bool household = customer.Kind == "household";
                // Household rows take only the four text columns because their month columns
                // become buttons; other rows take every text value.
                Grid item = ReadingColumns(monthWidths, false, household ? rows[row][..4] : rows[row]);

                Button MonthCell(DateOnly month, string text, Customer current)
                {
                    Button cell = ReadingCell(current, month, text, () => table.ScrollIntoView(item), value => Save(current, row, month, value));
                    // This name replaces the one ReadingCell sets, adding the meter number and
                    // dropping the cell text.
                    AutomationProperties.SetName(cell, $"{customer.Name} · {current.MeterNumber} · {month.ToString("MMMM yyyy", UtilityCulture)}");
                    cell.Background = listTransparent;
                    return cell;
                }

                if (household)
                    foreach (int month in months)
                    {
                        // rows[row][3 + month] is the month's text and 4 + month its grid column;
                        // January reads index 4 and goes to column 5, matching ReadingColumns'
                        // offset of one.
                        Button cell = MonthCell(new DateOnly(year, month, 1), rows[row][3 + month], customer);
                        Grid.SetColumn(cell, 4 + month);
                        item.Children.Add(cell);
                    }
                items.Add(item);
            }
            table.ItemsSource = items;
            // The bounds check lets the first render's -1 skip scrolling.
            if (preferColumn >= 0 && preferColumn < items.Count)
                table.ScrollIntoView(items[preferColumn]);
        }
        Render(meters, 0, -1);
    }

    /// <summary>The readings recorded in one month, read from the month's ledger.</summary>
    private async Task<Reading[]> ReadMonthAsync(DateOnly month) =>
        (JsonSerializer.Deserialize<MonthlyReadings>(await workspace.ReadAsync("utilities.ledger.list", lifetime.Token, new { month }), StructureWorkspace.Json)
            ?? throw new XNetApiException("invalid-response")).Readings;

    /// <summary>
    /// Makes a flat button showing one month's value; a click brings its row into view and opens
    /// the entry flyout, which reports a saved value through saved.
    /// </summary>
    private Button ReadingCell(Customer customer, DateOnly month, string text, Action selectRow, Action<decimal> saved)
    {
        TextBlock label = Text(text, 14);
        label.TextAlignment = TextAlignment.Right;
        label.TextWrapping = TextWrapping.NoWrap;
        Button cell = new()
        {
            Content = label,
            Background = listTransparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // Hover and pressed backgrounds are overridden on each cell so the button keeps the
        // table's look instead of the default button fill.
        cell.Resources["ButtonBackgroundPointerOver"] = readingCellHover;
        cell.Resources["ButtonBackgroundPressed"] = readingCellHover;
        AutomationProperties.SetName(cell, $"{customer.Name} · {month.ToString("MMMM yyyy", UtilityCulture)} · {text}");
        cell.Click += (_, _) =>
        {
            // Clicks are ignored while the panel is busy or after its lifetime has been cancelled.
            if (busy || lifetime.IsCancellationRequested)
                return;
            selectRow();
            ShowReadingFlyout(cell, customer, month, saved);
        };
        return cell;
    }

    /// <summary>
    /// Builds the reading form, keeps its state in a ReadingFlyoutScope that loads context on
    /// opening and submits on Save, and re-evaluates figures as the user types.
    /// </summary>
    private void ShowReadingFlyout(FrameworkElement anchor, Customer customer, DateOnly month, Action<decimal> saved)
    {
        CultureInfo culture = UtilityCulture;
        StackPanel form = new()
        {
            Spacing = 8,
            Width = 320,
            Margin = new Thickness(4)
        };
        Flyout flyout = new() { Content = form, Placement = FlyoutPlacementMode.Bottom };
        form.Children.Add(Text(customer.Name, 18));
        form.Children.Add(Text(month.ToString("MMMM yyyy", culture), 14));
        TextBlock previous = AddReadingValue(form, T("Претходна состојба", "Previous reading"));
        TextBox input = Field(form, T("Моментална состојба (m³)", "Current reading (m³)"), 13);
        input.TextAlignment = TextAlignment.Right;
        input.InputScope = new() { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        // Input stays disabled until the month's context is loaded, and Evaluate enables Save only
        // while input is enabled.
        input.IsEnabled = false;
        TextBlock difference = AddReadingValue(form, T("Разлика", "Difference"));
        TextBlock amount = AddReadingValue(form, T("Износ за вода", "Water charge"));
        TextBlock rateLabel = Text("", 14);
        form.Children.Add(rateLabel);
        Grid warning = new() { ColumnSpacing = 8, Visibility = Visibility.Collapsed };
        warning.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        warning.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        FontIcon warningIcon = WorkModules.Icon("\uE7BA");
        warningIcon.FontSize = 16; warningIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 255, 204, 87));
        warningIcon.VerticalAlignment = VerticalAlignment.Center;
        warning.Children.Add(warningIcon);
        Microsoft.UI.Xaml.Controls.TextBlock warningText = Text(T("Читањето не може да биде помало од претходното.", "The reading cannot be lower than the previous reading."), 14);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(warningText, 1);
        warning.Children.Add(warningText);
        TextBlock feedback = Text("", 14); feedback.Visibility = Visibility.Collapsed;
        // feedback collapses whenever its text is empty, so setting the text alone shows or hides
        // it.
        feedback.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => feedback.Visibility = feedback.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible);
        // The minimum height keeps the form from jumping when the warning or feedback appears.
        StackPanel messageHost = new() { MinHeight = 18 };
        messageHost.Children.Add(warning);
        messageHost.Children.Add(feedback);
        form.Children.Add(messageHost);
        Button save = new() { Content = T("Зачувај", "Save"), IsEnabled = false };
        form.Children.Add(save);

        // The closure loads the month's context when the flyout opens and saves the reading with
        // the replaced reading's id and version; Evaluate is its update of the figures.
        ReadingFlyoutScope scope = new() { utilitiesPanel = this, customer = customer, month = month, culture = culture, previous = previous, rateLabel = rateLabel, input = input, feedback = feedback, flyout = flyout, saved = saved, save = save };
        scope.evaluate = Evaluate;
        // Every opening resets the context and figures before loading again, so a reopened flyout
        // does not show the previous load's data.
        flyout.Opened += (_, _) => { UpdateContent(); scope.LoadContext(); };
        flyout.Closed += (_, _) => scope.open = false;

        void UpdateContent()
        {
            scope.context = null;
            input.IsEnabled = false;
            difference.Text = previous.Text = rateLabel.Text = "—";
            // Shows zero with the culture's decimal separator, such as 0,00 where that separator
            // is a comma.
            amount.Text = "0" + culture.NumberFormat.NumberDecimalSeparator + "00";
            warning.Visibility = Visibility.Collapsed;
        }

        void Evaluate()
        {
            warning.Visibility = Visibility.Collapsed;
            difference.Text = "—";
            amount.Text = "0" + culture.NumberFormat.NumberDecimalSeparator + "00";
            save.IsEnabled = false;
            // Nothing is computed until context exists and the text passes TryReadingAmount.
            if (scope.context is not { } current || !TryReadingAmount(input.Text, out decimal value))
                return;
            // A reading below the previous one is rejected with a warning. Equal values are
            // allowed, which gives zero consumption; a first reading has nothing to compare.
            if (current.PreviousValue is decimal before)
            {
                decimal used = value - before;
                if (used < 0)
                {
                    warning.Visibility = Visibility.Visible;
                    return;
                }
                difference.Text = used.ToString("0.##", culture);
                // The charge is consumption times rate, rounded to two places: previous 120.5,
                // input 130 and rate 40 give 9.5 and 380.00. With no rate the amount stays zero.
                if (current.WaterRate is decimal rate) amount.Text = Money(Math.Round(used * rate, 2));
            }
            // This is also reached for a first reading with no previous value, so that reading can
            // be saved without a difference.
            save.IsEnabled = input.IsEnabled;
        }

        save.Click += async (_, _) => await scope.SubmitAsync();
        // Typing re-evaluates only while the scope marks the flyout open, and Closed clears that
        // mark.
        input.TextChanged += (_, _) => { if (scope.open) Evaluate(); };
        input.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Escape)
            {
                // Escape is marked handled before hiding so the key goes no further.
                args.Handled = true;
                flyout.Hide();
            }
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Adds a label and value row and returns the value block, which starts as a dash, for the
    /// caller to update.
    /// </summary>
    private static TextBlock AddReadingValue(Panel form, string label)
    {
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(Text(label, 14));
        TextBlock value = Text("—", 14);
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        form.Children.Add(row);
        return value;
    }

    /// <summary>
    /// A comma counts as the decimal point, and parsing is invariant with only a point allowed, so
    /// signs and grouping fail. The value must lie between 0 and 1,000,000,000 with at most two
    /// decimals: "12,5" gives 12.5, while "12.345" and "-1" fail.
    /// </summary>
    private static bool TryReadingAmount(string text, out decimal value)
        => decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value) && value is >= 0 and <= 1_000_000_000
            && decimal.Round(value, 2) == value;

    private static double[] MeasureReadingColumns(IEnumerable<string[]> rows)
    {
        // Each month column starts as wide as six eights at size 14 plus 12 of padding; only
        // values longer than six characters are measured, and a column widens to its widest value.
        TextBlock sizer = Text("888888", 14);
        sizer.TextWrapping = TextWrapping.NoWrap;
        Windows.Foundation.Size measurement = new(double.PositiveInfinity, double.PositiveInfinity);
        sizer.Measure(measurement);
        double[] widths = Enumerable.Repeat(Math.Ceiling(sizer.DesiredSize.Width) + 12, MonthsPerYear).ToArray();
        foreach (string[] values in rows)
            for (int column = 0; column < values.Length; column++)
                if (values[column].Length > 6)
                {
                    sizer.Text = values[column];
                    sizer.Measure(measurement);
                    widths[column] = Math.Max(widths[column], Math.Ceiling(sizer.DesiredSize.Width) + 12);
                }
        return widths;
    }

    /// <summary>
    /// A row has four fixed columns of 94, 132, 94 and 164 for customer, address, type and meter,
    /// then one column per month width. Value i goes to grid column i + 1; month values align right
    /// without wrapping, and header text is semibold.
    /// </summary>
    private static Grid ReadingColumns(double[] monthWidths, bool header, string[] values)
    {
        Grid grid = CreateUtilityListRow(6);
        foreach (int width in new[] { 94, 132, 94, 164 })
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(width) });
        foreach (double width in monthWidths)
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(width) });
        for (int column = 0; column < values.Length; column++)
        {
            TextBlock value = Text(values[column], 14);
            if (header) value.FontWeight = FontWeights.SemiBold;
            if (column >= 4) { value.TextAlignment = TextAlignment.Right; value.TextWrapping = TextWrapping.NoWrap; }
            Grid.SetColumn(value, column + 1);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>
    /// A null deserialisation result raises an invalid-response error instead of yielding no
    /// tariffs.
    /// </summary>
    private async Task<Tariff[]> FetchTariffsAsync() =>
        (JsonSerializer.Deserialize<TariffList>(await workspace.ReadAsync("utilities.tariffs.list", lifetime.Token), StructureWorkspace.Json)
            ?? throw new XNetApiException("invalid-response")).Tariffs;

    private async Task ReadTariffsAsync()
    {
        // Tariffs and billing options are fetched one after the other, and the cancellation check
        // after both stops the method if the panel closed meanwhile.
        Tariff[] tariffs = await FetchTariffsAsync();
        BillingOptions billing = await FetchBillingOptionsAsync();
        if (lifetime.IsCancellationRequested)
            return;
        content.Children.Clear();
        StackPanel tools = AddTools(true);
        FormButton(tools, T("Додај тарифа", "Add tariff"), PublicTariffForm, TariffScrollGutter);
        foreach (var group in TariffKinds)
        {
            content.Children.Add(Text(group.Code == "household" ? T("Домаќинства", "Households") : T("Фирми", "Companies"), 20));
            // Versions are grouped by Id, and the groups are ordered by the name of an arbitrary
            // version within each group.
            TariffGroupScope kindScope = new() { group = group, owner = this };
            IGrouping<Guid, Tariff>[] due = tariffs
                .Where(kindScope.Matches)
                .GroupBy(tariff => tariff.Id)
                .OrderBy(versions => versions.First().Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            if (due.Length == 0)
                content.Children.Add(Text(T("Нема внесени тарифи.", "No tariffs have been entered."), 14));
            foreach (IGrouping<Guid, Tariff> versions in due)
            {
                // The version with the latest ValidFrom titles the card and seeds the Add new
                // prices form.
                Tariff latest = versions.MaxBy(tariff => tariff.ValidFrom)!;
                StackPanel card = LedgerCard(latest.Name);
                LatestTariffScope latestScope = new() { latest = latest, group = kindScope };
                FormButton(card, T("Додај нови цени", "Add new prices"), latestScope.NewTariffForm, TariffScrollGutter);
                // Versions are listed newest first, each with its prices, an edit button, its
                // billing acts and an add-act button.
                foreach (Tariff tariff in versions.OrderByDescending(version => version.ValidFrom))
                {
                    string validFrom = tariff.ValidFrom.ToString("MMMM yyyy", UtilityCulture);
                    card.Children.Add(Text($"{T("Важи од", "Effective from")} {validFrom} · {tariff.Reference}", 14));
                    Grid prices = LedgerGrid(2);
                    AddRow(prices, new[] { T("Услуга", "Service"), T("Цена", "Price") });
                    // Services without a price are left out; prices show two to six decimals in
                    // the current culture, so 45.5 shows as 45.50.
                    foreach ((string service, decimal? price) in TariffRates(tariff))
                        if (price is decimal rate)
                            AddRow(prices, new[] { service, rate.ToString("0.00####") });
                    card.Children.Add(prices);
                    TariffScope tariffScope = new() { tariff = tariff, latest = latestScope };
                    FormButton(card, T("Уреди цени", "Edit prices") + " · " + validFrom, tariffScope.EditTariffForm, TariffScrollGutter);
                    // Billing rules are matched by the tariff revision, so each version lists its
                    // own acts.
                    foreach (BillingRule rule in billing.Rules.Where(tariffScope.IsForRevision))
                    {
                        card.Children.Add(Text($"{rule.Issuer.Name} · {ModeLabel(BillingServices, rule.Service)} · {rule.From:d}–{rule.Through:d}", 14));
                        FormButton(card, T("Повлечи акт", "Withdraw act"), new BillingRuleScope { rule = rule, tariffScope = tariffScope }.WithdrawForm, 0);
                    }
                    FormButton(card, T("Додај издавач и акт", "Add issuer and act"), tariffScope.NewBillingRuleForm, TariffScrollGutter);
                }
            }
        }
        // The recorded count is of all versions across kinds, not of groups.
        App.RecordUtilityCheck($"tariffs loaded; versions={tariffs.Length}");
    }
}
