/*
 * Builds the customer page of the utilities panel. ShowCustomers fills the content area with
 * tools, a customer list or an empty message, and Previous/Next buttons that reload at offsets
 * moved by CustomerPageSize. Each customer becomes a row with a fixed icon column followed by six
 * star-sized columns. Each data cell is a borderless button: a click selects its row, and a
 * double-tap or Enter opens an editing form. The form builders add inputs to a StackPanel and pass
 * CustomerCellSave a lambda that fills a dictionary of changed fields. That lambda signals bad
 * input by throwing XNetApiException with an error code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private void ShowCustomers(CustomerPage result, int offset)
    {
        // The offset is stored before the buttons are built because their lambdas read
        // customerOffset when clicked, so Previous and Next always step from the page currently
        // shown.
        customerOffset = offset;
        content.Children.Clear();
        // Tools still appear on an empty page when customers exist or a team is open.
        if (hasCustomers || openTeam is not null) AddTools(false);
        if (result.Rows.Length == 0)
            content.Children.Add(Text(T("Нема корисници за прикажување.", "There are no customers to display."), 14));
        else
            content.Children.Add(CreateCustomerList(result.Rows, customerTariffs, customerAddressCatalog));
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (customerOffset > 0)
            ActionButton(navigation, T("Претходни", "Previous"), () => RunAsync(() => ReadCustomersAsync(customerOffset - CustomerPageSize)));
        if (result.HasMore)
            ActionButton(navigation, T("Следни", "Next"), () => RunAsync(() => ReadCustomersAsync(customerOffset + CustomerPageSize)));
        // The navigation panel is added only when it holds at least one button. On a single first
        // page it is left out entirely.
        if (navigation.Children.Count > 0) content.Children.Add(navigation);
        // Rows whose Kind is neither "household" nor "company" count toward rows but toward
        // neither tally.
        App.RecordUtilityCheck($"customers loaded; rows={result.Rows.Length}; households={result.Rows.Count(row => row.Kind == "household")}; companies={result.Rows.Count(row => row.Kind == "company")}");
    }

    private ListView CreateCustomerList(Customer[] customers, Tariff[] tariffs, CustomerAddressCatalog? addressCatalog)
    {
        var list = CreateUtilityList(CustomerColumns(true, T("Корисник", "Customer"), T("Адреса", "Address"),
            T("Вода", "Water"), T("Водомер", "Meter"), T("Отпад", "Waste"), T("Тарифа", "Tariff")));
        // The tariff list is built once and shared by every row's tariff form.
        var tariffChoices = tariffs.ToList();
        foreach (var customer in customers)
        {
            var type = CustomerKindLabel(customer);
            // Empty parts are dropped before joining, so settlement "Town" with an empty address
            // gives "Town". If both are empty the result is empty and the cell shows a dash.
            var address = string.Join(", ", new[] { customer.Settlement, customer.Address }.Where(value => value.Length > 0));
            var row = CustomerColumns(false);
            var item = CreateUtilityListItem(row, $"{customer.Name} · {type}");
            row.Children.Add(CreateCustomerTypeIcon(customer, type));
            // Every cell's select callback makes this row the list's selected item. Only the name,
            // address and meter cells pass search match ranges for highlighting.
            AddCustomerCell(row, 1, customer.Name, T("Име на корисник", "Customer name"), form => CustomerNameForm(form, customer), () => list.SelectedItem = item, customer.Matches?.Name);
            AddCustomerCell(row, 2, string.IsNullOrWhiteSpace(address) ? "—" : address, T("Адреса", "Address"), form => CustomerAddressForm(form, customer, addressCatalog), () => list.SelectedItem = item, customer.Matches?.Address);
            AddCustomerCell(row, 3, ModeLabel(WaterModes, customer.WaterMode), T("Наплата за вода", "Water billing"), form => CustomerModeForm(form, customer, true), () => list.SelectedItem = item);
            AddCustomerCell(row, 4, customer.MeterNumber ?? "—", T("Водомер", "Meter"), form => CustomerMeterForm(form, customer), () => list.SelectedItem = item, customer.Matches?.Meter);
            AddCustomerCell(row, 5, ModeLabel(WasteModes, customer.WasteMode), T("Наплата за отпад", "Waste billing"), form => CustomerModeForm(form, customer, false), () => list.SelectedItem = item);
            // The tariff cell calls the save-result variant directly because CustomerTariffForm
            // already returns a Task<bool> save. The other cells go through AddCustomerCell, which
            // wraps their save with CloseAfterSave.
            AddCustomerCellWithSaveResult(row, 6, customer.TariffName ?? T("Без тарифа", "No tariff"), T("Тарифа", "Tariff"), form => CustomerTariffForm(form, customer, tariffChoices), () => list.SelectedItem = item);
            list.Items.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Column 0 is the 16-pixel icon column from CreateUtilityListRow, so values land in columns 1
    /// to 6 (index + 1). The header passes six titles, while data rows pass none and get cells
    /// added later. Star widths total 8.55, so the customer column gets 2/8.55, about 23%, of the
    /// remaining width.
    /// </summary>
    private static Grid CustomerColumns(bool header, params string[] values)
    {
        var grid = CreateUtilityListRow(12);
        foreach (var width in new[] { 2, 1.6, 1.15, 1.15, 1.15, 1.5 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        for (var index = 0; index < values.Length; index++)
        {
            var text = Text(values[index], 14);
            if (header) text.FontWeight = FontWeights.SemiBold;
            Grid.SetColumn(text, index + 1);
            grid.Children.Add(text);
        }
        return grid;
    }

    private ListView CreateUtilityList(Grid header)
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Background = listTransparent, Header = header };
        // The list does not scroll vertically itself, so it takes the height of all its rows.
        ScrollViewer.SetVerticalScrollMode(list, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Every built-in item background state is made transparent so the default highlight never
        // shows. Row colors come only from UpdateItemColors in CreateUtilityListItem.
        list.Resources["ListViewItemBackground"] = listTransparent;
        list.Resources["ListViewItemBackgroundPointerOver"] = listTransparent;
        list.Resources["ListViewItemBackgroundPressed"] = listTransparent;
        list.Resources["ListViewItemBackgroundSelected"] = listTransparent;
        list.Resources["ListViewItemBackgroundSelectedPointerOver"] = listTransparent;
        list.Resources["ListViewItemBackgroundSelectedPressed"] = listTransparent;
        return list;
    }

    private ListViewItem CreateUtilityListItem(Grid row, string name)
    {
        var item = new ListViewItem { Content = row, MinHeight = 0, Padding = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        AutomationProperties.SetName(item, name);
        // Each item has its own captured hover flag, which the pointer handlers update.
        var pointerOver = false;
        item.PointerEntered += (_, _) => { pointerOver = true; UpdateItemColors(); };
        item.PointerExited += (_, _) => { pointerOver = false; UpdateItemColors(); };
        // Selection can change from outside, for example through a cell's select callback, so
        // colors are recomputed whenever IsSelected changes. The call below sets the initial
        // colors.
        item.RegisterPropertyChangedCallback(ListViewItem.IsSelectedProperty, (_, _) => UpdateItemColors());
        UpdateItemColors();
        void UpdateItemColors()
        {
            // Selection wins over hover. A selected row gets a translucent fill (alpha 46 of 255)
            // and the same color at alpha 128 for its border. A hovered row uses the theme brush,
            // or listRowHighlight if that resource is missing or not a Brush. Otherwise the row is
            // transparent.
            row.Background = item.IsSelected
                ? new SolidColorBrush(ColorHelper.FromArgb(46, 59, 130, 246))
                : pointerOver
                    ? (Application.Current.Resources["ControlAltFillColorTertiaryBrush"] as Brush ?? listRowHighlight)
                    : listTransparent;
            row.BorderBrush = item.IsSelected
                ? new SolidColorBrush(ColorHelper.FromArgb(128, 59, 130, 246))
                : listSelectedBorder;
        }
        return item;
    }

    /// <summary>
    /// The 1-pixel border is drawn here, but its color is set per item by UpdateItemColors.
    /// </summary>
    private static Grid CreateUtilityListRow(double columnSpacing) => new()
    {
        ColumnSpacing = columnSpacing,
        Padding = new(7, 5, 7, 5),
        BorderThickness = new(1),
        CornerRadius = new(4),
        ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(16) } }
    };

    private static FontIcon CreateCustomerTypeIcon(Customer customer, string type)
    {
        // Households get one glyph and every other kind gets the second. The tooltip shows the
        // kind label.
        var icon = WorkModules.Icon(customer.Kind == "household" ? "\uE77B" : "\uE821");
        icon.FontSize = 14;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 2, 0, 0);
        ToolTipService.SetToolTip(icon, type);
        return icon;
    }

    /// <summary>
    /// Adapts a form whose save returns a plain Task to the Task&lt;bool&gt; shape via
    /// CloseAfterSave, so both cell kinds share one implementation.
    /// </summary>
    private void AddCustomerCell(Grid row, int column, string value, string title, Func<StackPanel, Func<Task>> create, Action select, int[][]? matches = null)
    {
        AddCustomerCellWithSaveResult(row, column, value, title, form => CloseAfterSave(create(form)), select, matches);
    }

    private void AddCustomerCellWithSaveResult(Grid row, int column, string value, string title, Func<StackPanel, Func<Task<bool>>> create, Action select, int[][]? matches = null)
    {
        var transparent = new SolidColorBrush(Colors.Transparent);
        Button CreateCell() => new()
        {
            Content = CustomerCellText(value, matches),
            Padding = new(0),
            BorderThickness = new(0),
            Background = transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        var cell = CreateCell();
        cell.Resources["ButtonBackgroundPointerOver"] = transparent;
        cell.Resources["ButtonBackgroundPressed"] = transparent;
        AutomationProperties.SetName(cell, $"{title} · {value}");
        cell.Click += (_, _) => select();
        // Registered with handledEventsToo set to true, so the double-tap is seen even when the
        // Button has already marked it handled. The form opens anchored to this cell after the row
        // is selected.
        cell.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler((_, args) => { args.Handled = true; select(); ShowFormWithSaveResult(cell, title, create); }), true);
        cell.KeyDown += (_, args) =>
        {
            // Only Enter opens the form, and other keys keep their normal behavior. A plain click
            // only selects the row.
            if (args.Key != Windows.System.VirtualKey.Enter) return;
            args.Handled = true;
            select();
            ShowFormWithSaveResult(cell, title, create);
        };
        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    /// <summary>
    /// Matches are [start, length] pairs in ascending, non-overlapping order. Text between them
    /// becomes plain runs and matched text uses customerMatchBrush. For example, "Main Street 5"
    /// with [[0,4],[5,6]] gives highlighted "Main", plain " ", highlighted "Street", plain " 5".
    /// </summary>
    private TextBlock CustomerCellText(string value, int[][]? matches)
    {
        if (matches is null || matches.Length == 0)
            return Text(value, 14);
        var text = Text("", 14);
        var position = 0;
        foreach (var match in matches)
        {
            // Malformed pairs are skipped. So is any pair that starts before the end of the
            // previous one (an overlap) or runs past the end of the value.
            if (match is not { Length: 2 }) continue;
            var start = match[0];
            var length = match[1];
            if (start < position || start > value.Length || length <= 0 || length > value.Length - start) continue;
            if (start > position)
                text.Inlines.Add(new Run { Text = value[position..start] });
            position = start + length;
            text.Inlines.Add(new Run { Text = value[start..position], Foreground = customerMatchBrush });
        }
        if (position < value.Length)
            text.Inlines.Add(new Run { Text = value[position..] });
        return text;
    }

    /// <summary>
    /// Appends one auto-height row and fills its columns left to right. Row 0 is bold as a header.
    /// It returns the index of the new row.
    /// </summary>
    private static int AddRow(Grid table, params string[] values)
    {
        var row = table.RowDefinitions.Count;
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var column = 0; column < values.Length; column++)
        {
            var text = Text(values[column], 14);
            if (row == 0) text.FontWeight = FontWeights.SemiBold;
            text.Margin = new(0, 6, 0, 6);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, column);
            table.Children.Add(text);
        }
        return row;
    }

    private Func<Task> CustomerNameForm(StackPanel form, Customer customer)
    {
        var name = Field(form, T("Име во комуналната евиденција", "Name in utility records"), 240);
        name.Text = customer.Name;
        return CustomerCellSave(customer, fields => fields["displayName"] = Required(name));
    }

    private Func<Task> CustomerAddressForm(StackPanel form, Customer customer, CustomerAddressCatalog? catalog)
    {
        // With no catalog both lists are empty, and the settlement box shows the "no settlements"
        // placeholder.
        var settlements = catalog?.Settlements.Rows ?? [];
        var streets = catalog?.Streets.Rows ?? [];
        // When the customer has no settlement id, it is taken from the customer's street, or else
        // from the settlement whose name the record holds.
        var settlementId = customer.SettlementId
            ?? streets.FirstOrDefault(item => item.StreetId == customer.StreetId)?.SettlementId
            ?? settlements.FirstOrDefault(place => string.Equals(place.Name, customer.Settlement?.Trim(), StringComparison.CurrentCultureIgnoreCase))?.SettlementId;
        var streetId = customer.StreetId;
        var houseNumber = customer.HouseNumber;
        // Street inference runs only when no street id is stored but a settlement is known. The
        // free-text address is tested against every street of that settlement. Take(2) is enough
        // to tell a unique match from an ambiguous one, and only a unique match is adopted. Its
        // house number is used only if the customer has none.
        if (streetId is null && settlementId is not null)
        {
            var legacyAddress = customer.Address.Trim();
            var matches = streets.Where(street => street.SettlementId == settlementId.Value)
                .Select(street => (street.StreetId, Number: MatchLegacyStreet(legacyAddress, street.Name)))
                .Where(match => match.Number is not null)
                .Take(2)
                .ToArray();
            if (matches.Length == 1)
            {
                streetId = matches[0].StreetId;
                houseNumber ??= matches[0].Number;
            }
        }
        // The stored free-text address is shown above the fields whenever no street id is stored,
        // even if a street was inferred.
        if (customer.StreetId is null && !string.IsNullOrWhiteSpace(customer.Address))
            form.Children.Add(Text(string.Join(", ", new[] { customer.Settlement, customer.Address }.Where(value => !string.IsNullOrWhiteSpace(value))), 14));
        // FindIndex returns -1 when the settlement is unknown, which leaves nothing selected.
        var settlement = new ComboBox { Header = T("Населено место", "Settlement"), PlaceholderText = settlements.Length == 0 ? T("Нема внесени населени места", "No settlements available") : T("Избери населено место", "Select a settlement"), HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = settlements.Select(place => place.Name).ToArray(), SelectedIndex = Array.FindIndex(settlements, place => place.SettlementId == settlementId) };
        var street = new ComboBox { Header = T("Улица", "Street"), HorizontalAlignment = HorizontalAlignment.Stretch };
        form.Children.Add(settlement);
        form.Children.Add(street);
        var number = Field(form, T("Куќен број", "House number"), 32);
        number.Text = houseNumber ?? "";
        CustomerStreet[] available = [];
        // Rebuilds the street choices for the selected settlement. available is kept so the save
        // can map the chosen index back to a StreetId.
        void SelectStreet(Guid? selected)
        {
            available = settlement.SelectedIndex >= 0 && settlement.SelectedIndex < settlements.Length
                ? streets.Where(item => item.SettlementId == settlements[settlement.SelectedIndex].SettlementId).ToArray()
                : [];
            street.ItemsSource = available.Select(item => item.Name).ToArray();
            street.SelectedIndex = Array.FindIndex(available, item => item.StreetId == selected);
        }
        SelectStreet(streetId);
        // Changing the settlement clears the street choice. The handler is attached after the
        // initial SelectStreet, so the preselected street is kept.
        settlement.SelectionChanged += (_, _) => SelectStreet(null);
        return CustomerCellSave(customer, fields =>
        {
            bool hasSettlement = settlement.SelectedIndex >= 0;
            bool hasStreet = street.SelectedIndex >= 0;
            bool hasNumber = !string.IsNullOrWhiteSpace(number.Text);
            // A settlement alone is accepted. A street needs a settlement, and a street and a
            // house number must be given together or not at all.
            if (!hasSettlement && hasStreet)
                throw new DalmeTix.Services.XNetApiException("dalmetix-settlement-required");
            if (hasStreet != hasNumber)
                throw new DalmeTix.Services.XNetApiException("dalmetix-street-address-required");
            fields["settlementId"] = hasSettlement ? settlements[settlement.SelectedIndex].SettlementId : null;
            fields["streetId"] = hasStreet ? available[street.SelectedIndex].StreetId : null;
            fields["houseNumber"] = hasStreet ? number.Text.Trim() : null;
        });
    }

    /// <summary>
    /// Returns null when the address does not start with the street name. It returns "" when the
    /// address is exactly the name, which still counts as a match. Otherwise the name must be
    /// followed by whitespace and a trimmed remainder of 1 to 32 characters. That remainder must
    /// start with an ASCII digit or equal "бб" or "б.б.". For example, "Ilindenska 5a" against
    /// "Ilindenska" gives "5a", while "Ilindenskaa 5" gives null.
    /// </summary>
    private static string? MatchLegacyStreet(string address, string streetName)
    {
        if (!address.StartsWith(streetName, StringComparison.OrdinalIgnoreCase)) return null;
        if (address.Length == streetName.Length) return "";
        if (!char.IsWhiteSpace(address[streetName.Length])) return null;
        var number = address[streetName.Length..].Trim();
        return number is { Length: > 0 and <= 32 } && (char.IsAsciiDigit(number[0]) || number.Equals("бб", StringComparison.OrdinalIgnoreCase) || number.Equals("б.б.", StringComparison.OrdinalIgnoreCase)) ? number : null;
    }

    private Func<Task> CustomerModeForm(StackPanel form, Customer customer, bool water)
    {
        var picker = water ? ModePicker(form, T("Начин на наплата за вода", "Water billing method"), WaterModes, customer.WaterMode) : ModePicker(form, T("Начин на наплата за отпад", "Waste billing method"), WasteModes, customer.WasteMode);
        return CustomerCellSave(customer, fields =>
        {
            var mode = SelectedMode(picker);
            fields[water ? "waterMode" : "wasteMode"] = mode;
            // Moving water billing away from "metered" clears the meter number in the same save.
            if (water && mode != "metered") fields["meterNumber"] = null;
        });
    }

    private Func<Task> CustomerMeterForm(StackPanel form, Customer customer)
    {
        var meter = Field(form, T("Сериски број на водомер", "Meter serial number"), 80);
        meter.Text = customer.MeterNumber ?? "";
        return CustomerCellSave(customer, fields =>
        {
            var value = meter.Text.Trim();
            // The check uses the customer's stored water mode, not an unsaved change in another
            // form. An empty value is always accepted and clears the meter number.
            if (value.Length > 0 && customer.WaterMode != "metered")
                throw new DalmeTix.Services.XNetApiException("dalmetix-utility-meter-mode-required");
            fields["meterNumber"] = value.Length > 0 ? value : null;
        });
    }
}
