/*
 * Builds a scrollable overview that shows either municipal counts (residents, households,
 * companies and optionally utility subscribers) or a utility ledger view with pie charts and
 * debtors, depending on the utilities flag. Loading goes through RunAsync, which allows one server
 * read at a time and reports status; LoadAsync fetches data, refreshes the settlement picker, then
 * renders tiles or charts. The settlement field is shared state: in utility mode a change
 * refetches from the server, while in main mode the already loaded counts are filtered locally.
 * Clicking tiles, wedges or legend rows either calls the host callbacks or pages detail rows into
 * the detail panel. Unloading cancels the lifetime token, and every later read or click is then
 * ignored.
 */
using System.Globalization;
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace DalmeTix.Controls;

/// <summary>Municipality-wide data.</summary>
internal sealed partial class MunicipalOverviewPanel
{
    internal const string Section = "Преглед";
    private readonly StructureWorkspace workspace;
    private readonly Language language;
    /// <summary>
    /// Selects the mode: true renders the ledger view for the picked month, false renders register
    /// count tiles.
    /// </summary>
    private readonly bool utilities;
    /// <summary>
    /// In main mode, adds a utility subscriber tile and a second ledger read for the current month.
    /// </summary>
    private readonly bool utilityAccess;
    /// <summary>
    /// Receives a section key such as "dalmetix-residents" and the current settlement; when null,
    /// directory tiles do nothing on click.
    /// </summary>
    private readonly Action<string, string?>? openDirectory;
    /// <summary>
    /// When set, the subscriber tile hands off to it; otherwise the tile shows a household/company
    /// breakdown in the detail panel.
    /// </summary>
    private readonly Action<string?>? openUtilities;
    private readonly CultureInfo culture;
    /// <summary>
    /// Cancelled once on Unloaded and never reset, so every in-flight read stops and RunAsync and
    /// button clicks become no-ops for good.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel cards = new() { Spacing = 12 };
    private readonly StackPanel detail = new() { Spacing = 6 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private readonly ComboBox places = new() { MinWidth = 170, MaxWidth = 260 };
    private readonly DatePicker period = new() { DayVisible = false };
    private readonly Button refresh = new();
    /// <summary>
    /// Translucent white backdrop shared by card borders and the placeholder circle of an empty
    /// pie.
    /// </summary>
    private readonly SolidColorBrush tile = new(global::Windows.UI.Color.FromArgb(0x23, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// Slice palette, indexed by position modulo its length, so the settlement pie repeats colours
    /// after six settlements.
    /// </summary>
    private readonly SolidColorBrush[] colors =
    [
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0x70, 0xCC, 0xBB)),
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0x8F, 0xBB, 0xE5)),
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xDE, 0xAA, 0x6F)),
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xB7, 0xA4, 0xE1)),
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0x9A, 0xC6, 0x7C)),
        new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xDC, 0x9F, 0xAB))
    ];
    /// <summary>
    /// Filled only in main mode; stays empty until the first directory read succeeds.
    /// </summary>
    private DirectoryKind[] directory = [];
    private UtilityData? utility;
    /// <summary>
    /// Null means all settlements; an empty string is a real value meaning rows without a
    /// settlement, shown as UnspecifiedPlace.
    /// </summary>
    private string? settlement;
    /// <summary>
    /// Set for the duration of RunAsync; ActionButton and RunAsync both check it to drop
    /// overlapping requests.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Raised while UpdatePlaces rebuilds the combo box, so the programmatic selection does not
    /// trigger SelectPlaceAsync and another load.
    /// </summary>
    private bool updatingPlaces;
    internal ScrollViewer View { get; }

    internal MunicipalOverviewPanel(StructureWorkspace workspace, Language language, bool utilities, bool utilityAccess,
        Action<string, string?>? openDirectory = null, Action<string?>? openUtilities = null, string? settlement = null)
    {
        this.workspace = workspace; this.language = language; this.utilities = utilities;
        this.utilityAccess = utilityAccess; this.openDirectory = openDirectory; this.openUtilities = openUtilities; this.settlement = settlement;
        // Culture follows the UI language and drives number grouping, money format, month names
        // and the settlement sort order.
        culture = CultureInfo.GetCultureInfo(T("mk-MK", "en-US"));
        refresh.Content = T("Освежи", "Refresh"); refresh.Click += async (_, _) => await LoadAsync();
        StackPanel content = new() { Padding = new(24), Spacing = 12 };
        content.Children.Add(Text(utilities ? T("Комунален преглед", "Municipal services overview") : T(Section, "Overview"), 25));
        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        toolbar.Children.Add(refresh); toolbar.Children.Add(places);
        AutomationProperties.SetName(places, T("Населено место", "Settlement"));
        if (utilities)
        {
            // The picker is month-only because DayVisible is false; Month below reduces its date
            // to the first day.
            period.Date = DateTimeOffset.Now; period.Language = culture.Name;
            period.MinYear = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero); period.MaxYear = DateTimeOffset.Now;
            AutomationProperties.SetName(period, T("Месец на читања", "Reading month"));
            toolbar.Children.Add(period);
            // Changing the month refetches the ledger; RunAsync drops the request if a load is
            // still running.
            period.DateChanged += async (_, _) => await LoadAsync();
        }
        places.SelectionChanged += async (_, _) =>
        { if (!updatingPlaces && places.SelectedItem is ComboBoxItem item) await SelectPlaceAsync(item.Tag as string); };
        // This first scroller only makes the toolbar scroll sideways; it is placed into content
        // before View is reassigned to the outer vertical scroller that the host displays.
        View = new() { Content = toolbar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        content.Children.Add(View); content.Children.Add(status); content.Children.Add(cards); content.Children.Add(detail);
        View = new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        View.Loaded += OnLoaded;
        View.Unloaded += (_, _) => lifetime.Cancel();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Detaching keeps the automatic load to the first Loaded event; later loads come from
        // Refresh, the month picker or the settlement picker.
        View.Loaded -= OnLoaded;
        await LoadAsync();
    }

    private string T(string mk, string en) => language.Text(mk, en);
    private string Count(long value) => value.ToString("N0", culture);
    private string Money(decimal value) => value.ToString("N2", culture) + " " + T("ден.", "MKD");
    /// <summary>
    /// First day of the picked month, e.g. a picker date of 17 March 2024 gives 2024-03-01, sent as
    /// the ledger filter.
    /// </summary>
    private DateOnly Month => new(period.Date.Year, period.Date.Month, 1);

    private static TextBlock Text(string value, int size = 14) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Reads the raw response with the lifetime token and deserializes it with the shared options;
    /// a null result becomes an "invalid-response" error, which RunAsync shows as the generic
    /// server message.
    /// </summary>
    private async Task<TData> ReadAsync<TData>(string operation, object? filters = null) =>
        JsonSerializer.Deserialize<TData>(await workspace.ReadAsync(operation, lifetime.Token, filters),
            StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");

    /// <summary>
    /// Runs one read at a time: a call while busy or after unload returns without doing anything.
    /// The status line shows progress and, on failure, the mapped server code.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (lifetime.IsCancellationRequested || busy) return;
        busy = true;
        status.Text = T("Се вчитува…", "Loading…");
        status.Visibility = Visibility.Visible;
        try
        {
            await action();
            // The status line is hidden only on success; after a failure it stays visible with the
            // message set below.
            status.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (XNetApiException exception)
        {
            // Maps known server codes to permission or availability messages; any other code falls
            // back to a generic retry hint.
            status.Text = exception.Code switch
            {
                "dalmetix-structure-forbidden" or "dalmetix-access-required" => T("Немаш овластување за овој преглед.", "You do not have permission for this overview."),
                "operation-not-allowed-for-client" or "unknown-operation" or "unsupported-operation" => T("Прегледот сè уште не е достапен на овој сервер.", "The overview is not yet available on this server."),
                _ => T("Серверот не ги врати податоците. Освежи го приказот.", "The server did not return the data. Refresh the view.")
            };
        }
        catch (Exception)
        {
            status.Text = T("Вчитувањето не успеа. Освежи го приказот.", "Loading failed. Refresh the view.");
        }
        finally
        {
            // Reset in finally so a failed or cancelled read never leaves every later action
            // blocked.
            busy = false;
        }
    }

    private async Task LoadAsync() => await RunAsync(async () =>
    {
        // Clears old cards before the await, so the panel stays empty while data loads or when the
        // read fails.
        cards.Children.Clear(); detail.Children.Clear();
        if (utilities)
            utility = await ReadAsync<UtilityData>("utilities.ledger.overview", new { Month, Place = settlement, Offset = 0 });
        else
        {
            // The directory read and the optional subscriber read start together and are awaited
            // as a pair; if either fails, WhenAll throws and neither result is applied.
            var counts = ReadAsync<DirectoryData>("directory.overview");
            var subscribers = utilityAccess
                ? ReadAsync<UtilityData>("utilities.ledger.overview", new { Month = DateOnly.FromDateTime(DateTime.Today).AddDays(1 - DateTime.Today.Day),
                    Summary = true, Offset = 0 })
                : Task.FromResult(new UtilityData([], null));
            await Task.WhenAll(counts, subscribers);
            directory = (await counts).Counts;
            utility = await subscribers;
        }
        // A cancellation that does not surface as an exception still stops rendering into an
        // unloaded view.
        if (lifetime.IsCancellationRequested) return;
        // Merges settlement names from both data sets, drops blank ones, removes case-insensitive
        // duplicates and sorts them with the UI culture, ignoring case.
        var names = directory.SelectMany(kind => kind.Places.Select(place => place.Settlement))
            .Concat(utility!.Places.Select(place => place.Settlement)).Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.Create(culture, true));
        UpdatePlaces(names);
        if (utilities) ShowUtility(); else ShowMain();
    });

    private void UpdatePlaces(IEnumerable<string> names)
    {
        updatingPlaces = true; places.Items.Clear(); places.Items.Add(new ComboBoxItem
            { Content = T("Сите населени места", "All settlements") });
        var selected = 0;
        foreach (var name in names)
        {
            // Index of the item about to be added, since item 0 is the "All settlements" entry.
            if (SamePlace(settlement, name)) selected = places.Items.Count;
            places.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        }
        // Keeps a selected settlement in the list even when the new data lacks it, including the
        // empty "unspecified" value that the name filter removed.
        if (settlement is not null && selected == 0)
        {
            selected = places.Items.Count;
            places.Items.Add(new ComboBoxItem { Content = settlement.Length == 0 ? UnspecifiedPlace : settlement, Tag = settlement });
        }
        places.SelectedIndex = selected;
        updatingPlaces = false;
    }
    private string UnspecifiedPlace => T("Без населено место", "Unspecified settlement");
    private static bool SamePlace(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private Task SelectPlaceAsync(string? value)
    {
        settlement = value;
        // Ledger data is filtered on the server by Place, so utility mode reloads; main mode
        // already holds counts for every settlement and only redraws.
        if (utilities) return LoadAsync();
        ShowMain(); return Task.CompletedTask;
    }

    private void ShowMain()
    {
        cards.Children.Clear(); detail.Children.Clear();
        Grid grid = new() { ColumnSpacing = 10, RowSpacing = 10 }; cards.Children.Add(grid);
        foreach (var kind in directory)
        {
            // Any kind other than resident or household is shown as companies.
            var (label, section) = kind.Kind switch
            {
                "resident" => (T("Жители", "Residents"), "dalmetix-residents"),
                "household" => (T("Домаќинства", "Households"), "dalmetix-households"),
                _ => (T("Фирми", "Companies"), "dalmetix-companies")
            };
            // Sums the counts of the selected settlement only, or of every settlement when
            // settlement is null.
            Tile(label, kind.Places.Where(place => settlement == null || SamePlace(settlement, place.Settlement)).Sum(place => place.Count),
                () => openDirectory?.Invoke(section, settlement));
        }
        if (utilityAccess && utility is not null)
        {
            var groups = utility.Places.Where(place => settlement == null || SamePlace(settlement, place.Settlement)).ToArray();
            // The groups array is captured at render time, so the inline breakdown matches the
            // tile total shown.
            Tile(T("Комунални претплатници", "Utility subscribers"), groups.Sum(place => place.Subscribers), () =>
            {
                if (openUtilities is not null)
                {
                    openUtilities(settlement);
                    return;
                }
                detail.Children.Clear();
                detail.Children.Add(Text($"{T("Домаќинства", "Households")} · {Count(groups.Where(x => x.Kind == "household").Sum(x => x.Subscribers))}"));
                detail.Children.Add(Text($"{T("Фирми", "Companies")} · {Count(groups.Where(x => x.Kind == "company").Sum(x => x.Subscribers))}"));
            });
        }
        // Shown when no register kinds came back and no subscriber tile applies; the empty grid
        // stays in place.
        if (grid.Children.Count == 0) cards.Children.Add(Text(T("Нема достапни евиденции за овој преглед.", "No registers are available for this overview.")));
        // Tiles are at least 205 wide, with up to four per row.
        MakeResponsive(grid, 205, 4);

        void Tile(string label, long count, Action action)
        {
            StackPanel body = new() { Spacing = 6 };
            body.Children.Add(Text(label));
            body.Children.Add(Text(Count(count), 28));
            var button = ActionButton(body, () => { action(); return Task.CompletedTask; });
            button.VerticalAlignment = VerticalAlignment.Stretch;
            grid.Children.Add(button);
        }
    }

    private void ShowUtility()
    {
        var data = utility!;
        // Subscriber and meter totals follow the selected settlement; meters without a reading are
        // total meters minus read ones.
        var places = data.Places.Where(place => settlement == null || SamePlace(settlement, place.Settlement)).ToArray();
        var read = places.Sum(place => place.Read);
        var missing = places.Sum(place => place.Meters) - read;
        Grid grid = new() { ColumnSpacing = 10, RowSpacing = 10 };
        var pie = Pie(T("Домаќинства и фирми", "Households and companies"),
        [
            new(T("Домаќинства", "Households"), places.Where(x => x.Kind == "household").Sum(x => x.Subscribers), colors[0],
                () => OpenRowsAsync("household", T("Домаќинства", "Households"))),
            new(T("Фирми", "Companies"), places.Where(x => x.Kind == "company").Sum(x => x.Subscribers), colors[2],
                () => OpenRowsAsync("company", T("Фирми", "Companies")))
        ]);
        // Groups every returned row by settlement, ignoring case, and keeps only settlements with
        // subscribers, largest first, so colours follow rank.
        var settlementGroups = data.Places.GroupBy(place => place.Settlement, StringComparer.OrdinalIgnoreCase)
            .Select(group => (Settlement: group.Key, Subscribers: group.Sum(place => place.Subscribers))).Where(group => group.Subscribers > 0)
            .OrderByDescending(group => group.Subscribers).ToArray();
        var byPlace = Pie(T("Претплатници по населено место", "Subscribers by settlement"), settlementGroups.Select((group, index) =>
            new Slice(group.Settlement.Length == 0 ? UnspecifiedPlace : group.Settlement, group.Subscribers, colors[index % colors.Length],
                async () => { await SelectPlaceAsync(group.Settlement); await OpenRowsAsync("subscribers", group.Settlement.Length == 0 ? UnspecifiedPlace : group.Settlement); })).ToArray());
        var readings = Pie(T("Читања на водомери", "Meter readings"),
        [
            new(T("Со читање", "With a reading"), read, colors[0], () => OpenRowsAsync("read", T("Водомери со читање", "Meters with readings"))),
            new(T("Без читање", "Without a reading"), missing, colors[2], () => OpenRowsAsync("missing", T("Водомери без читање", "Meters without readings")))
        ]);
        foreach (UIElement child in new UIElement[] { pie, byPlace, readings }) grid.Children.Add(child);
        MakeResponsive(grid, 260, 3);
        cards.Children.Add(grid);

        var panel = Box(T("Топ 10 должници", "Top 10 debtors"), out var card);
        panel.Children.Add(Text(T("Неплатено салдо", "Unpaid balance")));
        var debtors = data.Debtors ?? [];
        if (debtors.Length == 0) panel.Children.Add(Text(T("Нема неплатени салда.", "There are no unpaid balances.")));
        foreach (var account in debtors)
        {
            var line = new StackPanel { Spacing = 4 };
            line.Children.Add(Text($"{account.Name} · {(account.Settlement.Length == 0 ? UnspecifiedPlace : account.Settlement)} · {Money(account.Balance)}"));
            // Bars are scaled against the first debtor's balance, so a debtor equal to it shows a
            // full bar.
            line.Children.Add(new ProgressBar { Minimum = 0, Maximum = (double)debtors[0].Balance, Value = (double)account.Balance, Height = 5, Foreground = colors[0] });
            // Opens that debtor's bills by passing its entry id and kind to the ledger read.
            panel.Children.Add(ActionButton(line, () => OpenRowsAsync("account", account.Name, account)));
        }
        cards.Children.Add(card);
    }

    private static void MakeResponsive(Grid grid, double minWidth, int maxColumns)
    {
        // Recomputes the layout on every resize; the initial call with width 0 gives one column
        // until the first SizeChanged.
        grid.SizeChanged += (_, args) => Layout(args.NewSize.Width);
        Layout(0);

        void Layout(double width)
        {
            // Counts how many minimum-width cells fit, adding one spacing so the last cell needs
            // none, e.g. width 640, spacing 10, minWidth 205 gives 650 / 215 = 3 columns, clamped
            // to 1..maxColumns.
            var columns = Math.Clamp((int)((width + grid.ColumnSpacing) / (minWidth + grid.ColumnSpacing)),
                1, maxColumns);
            // Skips work when the column count is unchanged; children must all be added before the
            // first call, since they are placed only on a change.
            if (grid.ColumnDefinitions.Count == columns) return;
            grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
            for (var column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            // Row count is the ceiling of children over columns, e.g. 5 tiles in 3 columns need 2
            // rows.
            for (var row = 0; row < (grid.Children.Count + columns - 1) / columns; row++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            for (var index = 0; index < grid.Children.Count; index++)
            {
                var child = (FrameworkElement)grid.Children[index];
                Grid.SetColumn(child, index % columns); Grid.SetRow(child, index / columns);
            }
        }
    }

    private async Task OpenRowsAsync(string filter, string label, Debtor? account = null, int offset = 0) => await RunAsync(async () =>
    {
        // Same ledger operation as the overview, narrowed by filter kind, optional debtor and a
        // paging offset.
        var data = await ReadAsync<Details>("utilities.ledger.overview", new { Month, Place = settlement, Filter = filter,
            EntryId = account?.EntryId, Kind = account?.Kind, Offset = offset });
        if (lifetime.IsCancellationRequested) return;
        detail.Children.Clear(); detail.Children.Add(Text(label, 20));
        foreach (var row in data.Rows ?? []) detail.Children.Add(Text(string.Join(" · ", new[] { row.Name, row.Settlement, row.Meter }.Where(x => !string.IsNullOrWhiteSpace(x)))));
        foreach (var statement in data.Bills ?? []) detail.Children.Add(Text($"{(DateOnly.TryParseExact(statement.Month, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month) ? month.ToString("MMMM yyyy", culture) : statement.Month)} · {T("Фактурирано", "Billed")} {Money(statement.Billed)} · {T("Платено", "Paid")} {Money(statement.Paid)} · {T("Долг", "Balance")} {Money(statement.Billed - statement.Paid)}"));
        // A count of 1 means only the heading was added, so neither rows nor bills came back.
        if (detail.Children.Count == 1) detail.Children.Add(Text(T("Нема записи за овој избор.", "No records match this selection.")));
        // Pages move in steps of 50, so the offset passed back for the previous page stays a
        // multiple of 50 from zero.
        if (offset > 0) detail.Children.Add(ActionButton(T("Претходни", "Previous"), () => OpenRowsAsync(filter, label, account, offset - 50)));
        if (data.HasMore) detail.Children.Add(ActionButton(T("Следни", "Next"), () => OpenRowsAsync(filter, label, account, offset + 50)));
        detail.StartBringIntoView();
    });

    private Border Pie(string title, Slice[] entries)
    {
        StackPanel panel = Box(title, out var card);
        // Fractions below use this total; when it is zero every wedge is skipped and only the
        // placeholder and legend appear.
        var total = entries.Sum(slice => slice.Value);
        var canvas = new Canvas { Width = 144, Height = 144, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(canvas);
        if (total == 0)
        {
            canvas.Children.Add(new Ellipse { Width = 144, Height = 144, Fill = tile });
            panel.Children.Add(Text(T("Нема податоци", "No data")));
        }
        var start = 0d;
        foreach (var slice in entries)
        {
            var fraction = total == 0 ? 0 : slice.Value / (double)total;
            var tooltip = $"{slice.Label} · {Count(slice.Value)} · {fraction.ToString("P1", culture)}";
            if (fraction > 0)
            {
                // A full share is drawn as an ellipse, because an arc whose start and end coincide
                // draws nothing; otherwise the wedge runs from the centre to the start edge and
                // arcs clockwise, taking the large arc above one half.
                Shape wedge = fraction == 1 ? new Ellipse { Width = 144, Height = 144 }
                    : new Path { Data = new PathGeometry { Figures = [new PathFigure { StartPoint = new(72, 72), IsClosed = true,
                        Segments = [new LineSegment { Point = Edge(start) },
                        new ArcSegment { Point = Edge(start + fraction), Size = new(72, 72), IsLargeArc = fraction > .5,
                            SweepDirection = SweepDirection.Clockwise }] }] } };
                wedge.Fill = slice.Color;
                wedge.PointerEntered += (_, _) => wedge.Opacity = .8;
                wedge.PointerExited += (_, _) => wedge.Opacity = 1;
                wedge.Tapped += async (_, _) => await slice.Action();
                ToolTipService.SetToolTip(wedge, tooltip);
                canvas.Children.Add(wedge);
                static Windows.Foundation.Point Edge(double fraction)
                {
                    // Fraction 0 maps to the top of the circle, and because screen y grows
                    // downward, increasing fractions move clockwise, e.g. 0.25 gives angle 0 and
                    // the point (144, 72).
                    var angle = fraction * Math.PI * 2 - Math.PI / 2;
                    return new(72 + 72 * Math.Cos(angle), 72 + 72 * Math.Sin(angle));
                }
            }
            start += fraction;
            StackPanel legend = new() { Orientation = Orientation.Horizontal, Spacing = 7 };
            legend.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = slice.Color, VerticalAlignment = VerticalAlignment.Center });
            legend.Children.Add(Text(tooltip, 13));
            // Legend rows are added even for zero slices, so every category stays listed and
            // clickable.
            panel.Children.Add(ActionButton(legend, slice.Action));
        }
        return card;
    }

    private StackPanel Box(string heading, out Border card)
    {
        var panel = new StackPanel { Spacing = 8, Padding = new(12) };
        panel.Children.Add(Text(heading, 18));
        // The caller adds content to the returned inner panel and places the card border in the
        // layout.
        card = new() { Child = panel, Background = tile, CornerRadius = new(8) };
        return panel;
    }
    private Button ActionButton(object content, Func<Task> action)
    {
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // Clicks are dropped while a read is running or after unload, matching the guard in
        // RunAsync.
        button.Click += async (_, _) => { if (!busy && !lifetime.IsCancellationRequested) await action(); };
        return button;
    }

    /// <summary>
    /// Value is a count; Action runs both on a wedge tap and on its legend row.
    /// </summary>
    private sealed record Slice(string Label, long Value, Brush Color, Func<Task> Action);
    private sealed record DirectoryData(DirectoryKind[] Counts);
    private sealed record DirectoryKind(string Kind, DirectoryPlace[] Places);
    private sealed record DirectoryPlace(string Settlement, long Count);
    /// <summary>
    /// Debtors may be absent in the response and is treated as an empty list.
    /// </summary>
    private sealed record UtilityData(UtilityPlace[] Places, Debtor[]? Debtors);
    private sealed record UtilityPlace(string Settlement, string Kind, long Subscribers, long Meters, long Read);
    private sealed record Debtor(Guid EntryId, string Kind, string Name, string Settlement, decimal Balance);
    /// <summary>
    /// Rows and Bills may be absent; HasMore decides whether a Next page button is offered.
    /// </summary>
    private sealed record Details(CustomerRow[]? Rows, Statement[]? Bills, bool HasMore);
    private sealed record CustomerRow(string Name, string Settlement, string Meter);
    /// <summary>
    /// Month arrives as text and is shown as a month name only when it parses as yyyy-MM-dd;
    /// otherwise the raw text is shown.
    /// </summary>
    private sealed record Statement(string Month, decimal Billed, decimal Paid);
}
