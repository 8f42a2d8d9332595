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

            var year = readingYear;
            IEnumerable<int> months = Enumerable.Range(1, 12).ToArray();
            var offset = customerOffset;
            // The key includes customer kind and meter number, so one entry id can hold separate
            // series per meter.
            var latest = new Dictionary<(Guid EntryId, string CustomerKind, string MeterNumber, int Month), decimal>();
            var tableScroll = new ScrollViewer();
            var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new ProgressBar { IsIndeterminate = true });
            // All twelve months are fetched in parallel. A failed or unreadable month makes
            // Task.WhenAll throw, so nothing below runs and the progress bar stays in place.
            var readings = await Task.WhenAll(months.Select(fetchMonthlyReadings));
            // Readings outside the selected year are dropped. If several readings share the same
            // entry, kind, meter and month, the one that comes last in the combined sequence is
            // kept.
            foreach (var reading in readings.SelectMany(month => month).Where(reading => reading.Day.Year == year))
                latest[(reading.EntryId, reading.Kind, reading.Meter, reading.Day.Month)] = reading.Value;
            // The awaits above may finish after the panel's lifetime has been cancelled, so the
            // page is left untouched in that case.
            if (lifetime.IsCancellationRequested) return;
            content.Children.Clear();
            content.Children.Add(tableScroll);
            content.Children.Add(navigation);
            await loadPage(offset);

            async Task<Reading[]> fetchMonthlyReadings(int month)
            {
                var response = JsonSerializer.Deserialize<MonthlyReadings>(await workspace.ReadAsync("utilities.ledger.list", lifetime.Token, new { month = new DateOnly(year, month, 1) }), StructureWorkspace.Json);
                return response?.Readings ?? throw new XNetApiException("invalid-response");
            }

            async Task loadPage(int offset)
            {
                var customers = await FetchCustomerPageAsync(offset, null, true);
                if (!lifetime.IsCancellationRequested) render(customers, offset);
            }

            void render(CustomerPage page, int offset, int selectedIndex = -1)
            {
                var culture = UtilityCulture;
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
                // The list is kept at least as wide as the grid. For example, three 100-wide
                // columns with spacing 8 and padding 4+4 give 300 + 16 + 8 = 324, plus the border.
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
                    ListViewItem? row = null;
                    void select() => list.SelectedItem = row;
                    row = CreateUtilityListItem(readingRow, $"{customer.Name} · {typeLabel} · {meter}");

                    foreach (var month in months)
                    {
                        var key = (customer.EntryId, customer.Kind, meter, month);
                        var cell = ReadingCell(customer, new DateOnly(year, month, 1), item.values[month - 1], select, saved =>
                        {
                            // The saved value goes into the shared dictionary first, so the
                            // re-render below shows it without fetching again. The re-render keeps
                            // the current row selected.
                            latest[key] = saved;
                            render(page, offset, list.SelectedIndex);
                        });
                        // The first four columns after the index hold meter, customer, type and
                        // address. So January lands in column 5 and December in column 16.
                        Grid.SetColumn(cell, 4 + month);
                        readingRow.Children.Add(cell);
                    }

                    list.Items.Add(row);
                }

                tableScroll.Content = list;
                list.SelectedIndex = selectedIndex;
                navigation.Children.Clear();
                // Previous is offered only past the first page, and Next only while the service
                // reports more rows.
                if (offset > 0)
                    ActionButton(navigation, T("Претходни", "Previous"), () => _ = RunAsync(() => loadPage(offset - CustomerPageSize), null));
                if (page.HasMore)
                    ActionButton(navigation, T("Следни", "Next"), () => _ = RunAsync(() => loadPage(offset + CustomerPageSize), null));
                navigation.Visibility = navigation.Children.Count == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                App.RecordUtilityCheck($"meters loaded; year={year}; offset={offset}; rows={page.Rows.Length}; monthly readings={latest.Count}");

                string[] readingValues(Customer customer)
                {
                    var meter = customer.MeterNumber ?? "";
                    // A month with no reading shows as an empty cell, not as zero.
                    return months.Select(month => latest.TryGetValue((customer.EntryId, customer.Kind, meter, month), out var value)
                        ? value.ToString("0.##", culture)
                        : "").ToArray();
                }
            }
        }
    }
}
