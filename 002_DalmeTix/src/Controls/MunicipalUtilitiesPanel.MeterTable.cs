/*
 * Builds a year-long meter-reading table for the utilities panel and the flyout form for entering
 * a single reading. ShowUtilityMeters fetches all twelve months at once and keeps the last value
 * seen for each entry, kind, meter and month in a shared dictionary. It then renders one page of
 * customers with one cell per month. Saving a cell writes into that dictionary and re-renders the
 * same page with the same row selected. ReadingDialog builds the form and recomputes the warning,
 * consumption and charge on every edit. It then hands its controls to a scope object, whose
 * SubmitAsync runs on Enter or Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DalmeTix.Controls
{
    internal sealed partial class MunicipalUtilitiesPanel
    {
        private async Task ShowUtilityMeters()
        {
            content.Children.Clear();

            // Year and offset are copied into locals before any await, so every month, key and log
            // line in this table uses the same year and starting page.
            var year = readingYear;
            IEnumerable<int> months = Enumerable.Range(1, 12).ToArray();
            var offset = customerOffset;
            var latest = new Dictionary<(Guid EntryId, string CustomerKind, string MeterNumber, int Month), decimal>();
            var tableScroll = new ScrollViewer();
            var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new ProgressBar { IsIndeterminate = true });
            // All twelve month fetches run concurrently, and the results come back in month order.
            var readings = await Task.WhenAll(months.Select(fetchMonthlyReadings));
            // Only readings dated in the chosen year are kept. When two readings share a key, the
            // later one overwrites the earlier.
            foreach (var reading in readings.SelectMany(month => month).Where(reading => reading.Day.Year == year))
                latest[(reading.EntryId, reading.Kind, reading.Meter, reading.Day.Month)] = reading.Value;
            // If the panel's lifetime ended during the fetch, the content is left untouched.
            if (lifetime.IsCancellationRequested) return;
            content.Children.Clear();
            content.Children.Add(tableScroll);
            content.Children.Add(navigation);
            await loadPage(offset);

            Task<Reading[]> fetchMonthlyReadings(int month) => ReadMonthAsync(new DateOnly(year, month, 1));

            async Task loadPage(int offset)
            {
                var customers = await FetchCustomerPageAsync(offset, null, true);
                if (!lifetime.IsCancellationRequested) render(customers, offset);
            }

            // A selectedIndex of -1 leaves no row selected, which is how a page first appears.
            void render(CustomerPage page, int offset, int selectedIndex = -1)
            {
                var culture = UtilityCulture;
                // Each customer's twelve formatted values are computed once, and month m is read
                // from index m - 1.
                var items = page.Rows.Select(customer => (customer, values: readingValues(customer))).ToArray();
                var widths = MeasureReadingColumns(items.Select(row => row.values));
                const bool showIndex = true;
                var table = ReadingColumns(
                    widths,
                    showIndex,
                    [
                        T("Водомер", "Meter"), T("Корисник", "Customer"), T("Тип", "Type"), T("Адреса", "Address"),
                        .. months.Select(month => month.ToString("D2", CultureInfo.InvariantCulture))
                    ]);
                var list = CreateUtilityList(table);
                // The list is kept at least as wide as the grid so the scroll viewer scrolls
                // instead of squeezing columns. For example, three 100-wide columns, spacing 8,
                // padding 10 per side and border 1 per side give 300 + 16 + 20 + 2 = 338.
                list.MinWidth = table.ColumnDefinitions.Sum(column => column.Width.Value) + table.ColumnSpacing
                    * (table.ColumnDefinitions.Count - 1) + table.Padding.Left + table.Padding.Right
                    + table.BorderThickness.Left + table.BorderThickness.Right;
                foreach (var item in items)
                {
                    var customer = item.customer;
                    var address = string.Join(", ", new[] { customer.Settlement, customer.Address }.Where(value => !string.IsNullOrWhiteSpace(value)));
                    var meter = customer.MeterNumber ?? "";
                    var typeLabel = CustomerKindLabel(customer);
                    var readingRow = ReadingColumns(widths, false, [meter, customer.Name, typeLabel, address]);
                    readingRow.Children.Add(CreateCustomerTypeIcon(customer, typeLabel));
                    // The row variable is declared first so the select closure can refer to it,
                    // and it is assigned on the next line.
                    ListViewItem? row = null;
                    void select() => list.SelectedItem = row;
                    row = CreateUtilityListItem(readingRow, $"{customer.Name} · {typeLabel} · {meter}");

                    foreach (var month in months)
                    {
                        // A null meter number becomes "", which matches the key readingValues
                        // looks up.
                        var key = (customer.EntryId, customer.Kind, meter, month);
                        var cell = ReadingCell(customer, new DateOnly(year, month, 1), item.values[month - 1], select, saved =>
                        {
                            // The dictionary is updated before the page re-renders, so the new
                            // value appears without refetching. Passing the current SelectedIndex
                            // keeps the same row selected.
                            latest[key] = saved;
                            render(page, offset, list.SelectedIndex);
                        });
                        // Month 1 goes in column 5 and month 12 in column 16.
                        Grid.SetColumn(cell, 4 + month);
                        readingRow.Children.Add(cell);
                    }

                    list.Items.Add(row);
                }

                tableScroll.Content = list;
                list.SelectedIndex = selectedIndex;
                navigation.Children.Clear();
                // Previous appears only past the first page, and each button moves the offset by
                // CustomerPageSize.
                if (offset > 0)
                    ActionButton(navigation, T("Претходни", "Previous"), () => _ = RunAsync(() => loadPage(offset - CustomerPageSize), null));
                if (page.HasMore)
                    ActionButton(navigation, T("Следни", "Next"), () => _ = RunAsync(() => loadPage(offset + CustomerPageSize), null));
                // With neither button present, the empty bar is collapsed.
                navigation.Visibility = navigation.Children.Count == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                App.RecordUtilityCheck($"meters loaded; year={year}; offset={offset}; rows={page.Rows.Length}; monthly readings={latest.Count}");

                // Values use "0.##", so 12.50 shows as "12.5". A month with no reading shows as an
                // empty string.
                string[] readingValues(Customer customer)
                {
                    var meter = customer.MeterNumber ?? "";
                    return months.Select(month => latest.TryGetValue((customer.EntryId, customer.Kind, meter, month), out var value)
                        ? value.ToString("0.##", culture)
                        : "").ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the flyout without saving anything itself. The saved callback is stored on the
        /// scope for SubmitAsync to use.
        /// </summary>
        private Flyout ReadingDialog(
            Customer customer,
            DateOnly month,
            ReadingContext? context,
            TextBlock previous,
            CultureInfo culture,
            Action<decimal> saved)
        {
            // The scope carries the customer, month, context and callback. It receives the form's
            // controls and the updateAmount routine only after the form is built.
            ReadingFlyoutScope scope = new() { utilitiesPanel = this, customer = customer, month = month, context = context, previous = previous, culture = culture, saved = saved };
            Task SaveReadingAsync() => scope.SubmitAsync();
            var rateLabel = new TextBlock { Foreground = new SolidColorBrush(Colors.Gray) };
            var input = new TextBox { AcceptsReturn = false };
            var warning = new Grid
            {
                Visibility = Visibility.Collapsed,
                Padding = new Thickness(10),
                Background = MagentaTint(),
                CornerRadius = new CornerRadius(4)
            };
            warning.Children.Add(new TextBlock
            {
                Text = T(
                    "Внимание: се внесува помала вредност од минатата.",
                    "Warning: the new reading is lower than the previous reading."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = MagentaBrush()
            });
            var save = new Button
            {
                Content = T("Зачувај", "Save"),
                Margin = new Thickness(0, 16, 0, 0),
                IsEnabled = false
            };
            var difference = ReferenceValue();
            var amount = ReferenceValue();
            void updateAmount()
            {
                // Consumption exists only when a previous value is known and the input parses. For
                // example, previous 120 and input 115 give -5.
                var consumption = context?.PreviousValue is { } old && TryReadingAmount(input.Text, out var current)
                    ? current - old : default(Nullable<decimal>);
                // A negative consumption shows the warning and disables Save. Save also stays
                // disabled whenever there is no context.
                var noticed = consumption is < 0;
                warning.Visibility = noticed ? Visibility.Visible : Visibility.Collapsed;
                save.IsEnabled = context is not null && !noticed;
                // The reference day is the current reading's day if there is one. Otherwise it is
                // today for the current utility month, or else the last day of the month.
                var day = context?.Current?.Day
                    ?? (month == CurrentUtilityMonth() ? DateOnly.FromDateTime(DateTime.Today) : month.AddMonths(1).AddDays(-1));
                // A flagged period, or a gap of more than 30 days since the previous reading,
                // blanks both the difference and the charge to "—".
                var suspicious = context?.PeriodProblem == true
                    || context?.PreviousDay is { } previousDay && day.DayNumber - previousDay.DayNumber > 30;
                difference.Text = suspicious || consumption is null ? "—" : $"{consumption.Value.ToString("0.##", culture)} m³";
                // The charge is consumption times the water rate, rounded to two places with
                // midpoints away from zero. For example, 3 × 0.835 = 2.505 becomes 2.51.
                amount.Text = suspicious || consumption is not >= 0 || context?.WaterRate is not { } waterRate
                    ? "—"
                    : $"{decimal.Round(consumption.Value * waterRate, 2, MidpointRounding.AwayFromZero).ToString("N2", culture)} {T("ден.", "MKD")}";
            }
            input.TextChanged += (_, _) => updateAmount();
            input.KeyDown += async (_, keyEvent) =>
            {
                // Only Enter triggers a save. The key is marked handled so it goes no further.
                if (keyEvent.Key != Windows.System.VirtualKey.Enter) return;
                keyEvent.Handled = true;
                await SaveReadingAsync();
            };
            var feedback = new TextBlock { Foreground = new SolidColorBrush(Colors.IndianRed), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
            // The feedback line shows only while it has text, so clearing the text hides it.
            feedback.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => feedback.Visibility = feedback.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible);
            var attemptedValue = default(Nullable<decimal>);
            var requestId = Guid.Empty;
            // The form holds the rate, the input, the warning, the difference and charge, the
            // feedback line and Save.
            var flyout = new Flyout
            {
                Content = new StackPanel { Spacing = 8, Width = 320, Children = { rateLabel, input, warning, difference, amount, feedback, save } }
            };
            var open = false;
            flyout.Closed += (_, _) => open = false;

            save.Click += async (_, _) => await SaveReadingAsync();
            (scope.rateLabel, scope.input, scope.feedback, scope.flyout, scope.save, scope.evaluate) = (rateLabel, input, feedback, flyout, save, updateAmount);
            return flyout;
        }

        private static SolidColorBrush MagentaTint() => new(Windows.UI.Color.FromArgb(0x26, 0xD1, 0x3C, 0x8F));

        private static SolidColorBrush MagentaBrush() => new(Windows.UI.Color.FromArgb(0xFF, 0xF0, 0x7C, 0xC0));

        /// <summary>A right-aligned figure beside its label, "—" until it is known.</summary>
        private static TextBlock ReferenceValue() => new() { Text = "—", TextAlignment = TextAlignment.Right };
    }
}
