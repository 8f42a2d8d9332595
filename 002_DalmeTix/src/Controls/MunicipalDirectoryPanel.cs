/*
 * Builds a scrollable panel for one municipal directory section: households, companies, residents,
 * settlements or streets, picked by comparing the section string with the constants. The first
 * Loaded event runs LoadAsync through RunAsync. RunAsync lets only one action run at a time
 * through the busy flag, shows progress and turns API error codes into localized messages.
 * LoadAsync hands streets and settlements to their own loaders. Otherwise it reads a page of
 * "directory.list" and rebuilds the body with tools, filters, paging and rows. Unloading cancels
 * the shared lifetime token, and after that RunAsync ignores every call.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Control = Microsoft.UI.Xaml.Controls.Control;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using ContentDialogResult = Microsoft.UI.Xaml.Controls.ContentDialogResult;
using FileSavePicker = Windows.Storage.Pickers.FileSavePicker;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    /// <summary>
    /// Section keys. The constructor compares the section argument with these, and IsSection
    /// accepts only these five.
    /// </summary>
    internal const string Households = "dalmetix-households", Companies = "dalmetix-companies",
        Residents = "dalmetix-residents", Settlements = "dalmetix-settlements", Streets = "dalmetix-streets";
    private readonly StructureWorkspace workspace;
    private readonly Language language;
    /// <summary>
    /// Set once in the constructor. A section matches at most one constant, so at most one flag is
    /// true; the Residents key and any unknown section leave all four false.
    /// </summary>
    private readonly bool company, household, settlements, streets;
    private readonly Action? switchResidentDirectory;
    private readonly string? settlementFilter;
    /// <summary>
    /// Sent as the list kind and written into log lines. Settlements and streets don't change it,
    /// so for those sections it is "resident".
    /// </summary>
    private string Kind => company ? "company" : household ? "household" : "resident";
    /// <summary>
    /// Start index of the page on view. Paging and the empty-page step-back change it in steps of
    /// 50.
    /// </summary>
    private int offset;
    /// <summary>
    /// busy keeps RunAsync actions from overlapping. The three show flags are the resident filters
    /// and go with every list request.
    /// </summary>
    private bool busy, showHeads = true, showMembers = true, showUnspecified = true;
    private readonly StackPanel body = new() { Spacing = 10, MaxWidth = 950, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Cancelled when View unloads. Its token goes to every read and write, and once it is
    /// cancelled RunAsync returns at once.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal MunicipalDirectoryPanel(StructureWorkspace workspace, Language language, string section,
        string municipality, Action? switchResidentDirectory = null, string? settlementFilter = null)
    {
        this.workspace = workspace;
        this.language = language;
        this.switchResidentDirectory = switchResidentDirectory;
        this.settlementFilter = settlementFilter;
        company = section == Companies;
        household = section == Households;
        settlements = section == Settlements;
        streets = section == Streets;
        // Every section except households stretches to full width; households keep the 950 cap.
        if (settlements || streets || company || section == Residents)
        {
            body.MaxWidth = double.PositiveInfinity;
            body.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        StackPanel content = new() { Spacing = 12, Padding = new(26) };
        // The title is checked in order: streets, settlements, company, household, and residents
        // as the fallback.
        content.Children.Add(new TextBlock
        {
            Text = streets ? T("Улици", "Streets") : settlements ? T("Населени места", "Settlements") : company ? T("Фирми", "Companies") : household ? T("Домаќинства", "Households") : T("Жители", "Residents"),
            FontSize = 24
        });
        content.Children.Add(new TextBlock
        {
            Text = settlementFilter == null ? municipality : municipality + " · " + settlementFilter
        });
        content.Children.Add(status);
        content.Children.Add(body);
        View = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        View.Loaded += OnLoaded;
        // The source is never reset, so once the panel unloads it stops running actions even if it
        // is shown again.
        View.Unloaded += (_, _) => lifetime.Cancel();
    }

    internal ScrollViewer View { get; }

    internal static bool IsSection(string section) =>
        section == Households || section == Companies || section == Residents || section == Settlements || section == Streets;

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // The handler removes itself, so the list loads only on the first Loaded and not each time
        // the view re-enters the tree.
        View.Loaded -= OnLoaded;
        await RunAsync(LoadAsync);
    }

    private string T(string mk, string en) => language.Text(mk, en);
    private string NameLabel => company ? T("Краток назив", "Short name") :
        household ? T("Носител на домаќинството", "Household contact") : T("Име и презиме", "Full name");
    private string AddressLabel => company ? T("Адреса на седиштето", "Registered office address") : T("Адреса", "Address");

    /// <summary>
    /// Runs one action with progress shown in feedback, or in status when feedback is null. With no
    /// feedback target, a failure may clear the body or add a Retry button. Forms that pass their
    /// own text block keep the list as it is.
    /// </summary>
    private async Task RunAsync(Func<Task> action, TextBlock? feedback = null)
    {
        // A call made while another action runs, or after unload, is dropped, not queued.
        if (busy || lifetime.IsCancellationRequested) return;
        busy = true;
        TextBlock message = feedback ?? status;
        message.Text = T("Се обработува…", "Working…");
        try
        {
            await action();
            message.Text = "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (XNetApiException error) when (error.Code is "dalmetix-structure-forbidden" or "dalmetix-access-required")
        {
            // The body is cleared only for the main list, so rows the user may not see don't stay
            // on screen.
            App.RecordResidentCheck("directory " + Kind + " failed " + error.Code);
            if (feedback == null) body.Children.Clear();
            message.Text = T("Немаш овластување за овој список.", "You do not have permission for this list.");
        }
        catch (XNetApiException error)
        {
            App.RecordResidentCheck("directory " + Kind + " failed " + error.Code);
            // Known codes get a specific message, and any other code falls to UnavailableMessage.
            message.Text = error.Code switch
            {
                "dalmetix-invalid-data" => T("Провери ги задолжителните полиња.", "Check the required fields."),
                "dalmetix-directory-embs-exists" => T("Веќе има фирма со овој ЕМБС.", "A company with this registration number already exists."),
                "dalmetix-version-conflict" => T("Записот е променет. Отвори го повторно.", "The entry changed. Open it again."),
                "dalmetix-resident-not-found" => T("Жителот не е пронајден во оваа општина.", "The resident was not found in this municipality."),
                "dalmetix-household-not-found" => T("Домаќинството не е пронајдено во оваа општина.", "The household was not found in this municipality."),
                "dalmetix-household-holder-in-use" => T("Жителот е носител. Прво смени го носителот во „Домаќинства“.", "This resident is a household head. Change the head in Households first."),
                "dalmetix-household-member-in-use" => T("Жителот веќе има улога во домаќинство. Провери го записот во „Жители“.", "This resident already has a household role. Check their entry in Residents."),
                "dalmetix-resident-in-use" => T("Жителот е носител на домаќинство. Прво смени го носителот.", "This resident is a household contact. Change the household contact first."),
                "dalmetix-settlement-not-found" => T("Населеното место не е пронајдено во оваа општина.", "The settlement was not found in this municipality."),
                "dalmetix-resident-street-required" => T("Избери улица од населеното место.", "Select a street in the settlement."),
                "dalmetix-street-in-use" => T("На улицата има заведени жители или фирми.", "Residents or companies are registered on this street."),
                "dalmetix-settlement-name-exists" => T("Веќе има населено место со овој назив.", "A settlement with this name already exists."),
                "dalmetix-settlement-in-use" => T("Населеното место се користи кај жители, домаќинства или улици и не може да се избрише.", "The settlement is used by residents, households or streets and cannot be deleted."),
                "dalmetix-street-name-exists" => T("Веќе има улица со овој назив во населеното место.", "A street with this name already exists in the settlement."),
                "dalmetix-resident-invalid-embg" => T("ЕМБГ треба да содржи 13 цифри.", "The personal ID number must contain 13 digits."),
                "dalmetix-resident-embg-exists" => T("Веќе има жител со овој ЕМБГ.", "A resident with this personal ID number already exists."),
                "dalmetix-resident-invalid-email" => T("Провери ја адресата за е-пошта.", "Check the email address."),
                "dalmetix-resident-invalid-birthdate" => T("Датумот на раѓање не може да биде во иднина.", "The date of birth cannot be in the future."),
                _ => UnavailableMessage(error.Code)
            };
            // AddRetry adds the button only when the body is empty, so a failed reload over rows
            // already shown doesn't add one.
            if (feedback == null) AddRetry();
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Covers network failures, JSON that doesn't parse, and cancellations that didn't come
            // from the lifetime token.
            App.RecordResidentCheck("directory " + Kind + " failed " + error.GetType().Name);
            message.Text = T("Врската е прекината. Обиди се повторно.", "The connection was interrupted. Try again.");
            if (feedback == null) AddRetry();
        }
        finally { busy = false; }
    }

    private void AddRetry()
    {
        // Shown only when nothing else is on screen. A failed reload over an existing page keeps
        // its Refresh button instead.
        if (body.Children.Count == 0) Button(body, T("Обиди се повторно", "Retry"), LoadAsync);
    }
    private string UnavailableMessage(string code)
    {
        string message = T("Списокот е привремено недостапен.", "The list is temporarily unavailable.");
        // The code is added only if it has 1 to 80 characters, all ASCII letters, digits or
        // hyphens. For example, "invalid-response" is shown, but a code with a space or one 81
        // characters long is left out.
        if (code.Length is > 0 and <= 80 && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            message += " " + T("Код на грешка", "Error code") + " · " + code;
        return message;
    }
    private async Task LoadAsync()
    {
        if (streets) { await LoadStreetsAsync(); return; }
        if (settlements) { await LoadSettlementsAsync(); return; }
        DirectoryList directory;
        // If a page past the end comes back empty, for example after its last rows were deleted,
        // the offset steps back by 50 until rows appear or offset is 0. With offset 100 and no
        // rows, the next read uses 50.
        while (true)
        {
            var response = await workspace.ReadAsync("directory.list", lifetime.Token,
                new { kind = Kind, offset, showHeads, showMembers, showUnspecified, settlementFilter });
            directory = JsonSerializer.Deserialize<DirectoryList>(response, StructureWorkspace.Json)
                        ?? throw new XNetApiException("invalid-response");
            if (directory.Rows.Length != 0 || offset == 0)
                break;
            offset = Math.Max(0, offset - 50);
        }
        App.RecordResidentCheck($"directory {Kind} loaded {directory.Rows.Length} rows");
        // The body is cleared only after a successful read, so a failed load leaves the previous
        // page in view.
        body.Children.Clear();
        StackPanel tools = Row(body);
        if (household)
        {
            Button add = new() { Content = T("Ново домаќинство", "New household") };
            // Household edits open directly, with no RunAsync, because no data is read first.
            add.Click += (_, _) => ShowHousehold(add);
            tools.Children.Add(add);
        }
        else
        {
            Button add = new() { Content = company ? T("Додај фирма", "Add company") : T("Додај жител", "Add resident") };
            // Company and resident forms read settlements and streets first, so they run through
            // RunAsync for progress and error messages.
            add.Click += (_, _) => _ = RunAsync(() => company ? ShowCompanyAsync(add) : ShowResidentAsync(add));
            tools.Children.Add(add);
        }
        Button(tools, T("Освежи", "Refresh"), LoadAsync);
        if (switchResidentDirectory != null)
        {
            Button switchDirectory = new() { Content = household ? T("Назад во „Жители“", "Back to Residents") : T("Домаќинства", "Households") };
            switchDirectory.Click += (_, _) => switchResidentDirectory();
            tools.Children.Add(switchDirectory);
        }
        // The filter toggles exist only for residents.
        if (Kind == "resident")
        {
            AddResidentFilter(tools, T("Носители", "Heads"), () => showHeads, value => showHeads = value);
            AddResidentFilter(tools, T("Членови", "Members"), () => showMembers, value => showMembers = value);
            AddResidentFilter(tools, T("Неопределени", "Unspecified"), () => showUnspecified, value => showUnspecified = value);
        }
        // Paging moves in fixed steps of 50, matching the step-back above; Previous is shown only
        // when offset is above 0. A failed load puts the offset back to the page still shown.
        int shown = offset;
        // The catch rethrows after restoring the offset, so the caller still sees the failure.
        if (offset > 0) Button(tools, T("Претходни", "Previous"), async () => { offset -= 50; try { await LoadAsync(); } catch { offset = shown; throw; } });
        if (directory.HasMore) Button(tools, T("Следни", "Next"), async () => { offset += 50; try { await LoadAsync(); } catch { offset = shown; throw; } });
        // The message says filters hide rows only when at least one resident filter is off.
        if (directory.Rows.Length == 0) body.Children.Add(new TextBlock { Text = Kind == "resident" && (!showHeads || !showMembers || !showUnspecified) ?
            T("Нема жители за избраните филтри.", "No residents match the selected filters.") :
            T("Сè уште нема внесени записи.", "No entries have been added yet.") });
        else if (company) AddCompanyCards(directory.Rows, directory.CanManage);
        else if (!household) AddResidentCards(directory.Rows, directory.CanManage);
        else
        {
            // The header row passes a null entry, so it is a plain grid and can't be clicked.
            AddColumns(NameLabel, T("Населено место", "Settlement"), AddressLabel, T("Членови", "Members"), null);
            foreach (Entry entry in directory.Rows)
                AddColumns(entry.Name, entry.Settlement, entry.AddressDetail is { } detail ? entry.Address + " · " + detail : entry.Address,
                    entry.MemberCount?.ToString(System.Globalization.CultureInfo.CurrentCulture), entry);
        }
        if (directory.CanManage)
            AddPermissions(directory);
    }
    /// <summary>
    /// Adds a toggle that applies one resident filter and reloads from the first page. If the
    /// reload doesn't complete, the filter, the offset and the toggle all go back to their old
    /// state.
    /// </summary>
    private void AddResidentFilter(Panel tools, string label, Func<bool> selected, Action<bool> select)
    {
        ToggleButton button = new() { Content = label, IsChecked = selected() };
        button.Click += async (_, _) =>
        {
            // The click has already flipped IsChecked, so when the panel is busy or unloaded the
            // toggle is set back to the stored value.
            if (busy || lifetime.IsCancellationRequested) { button.IsChecked = selected(); return; }
            bool previous = selected();
            int previousOffset = offset;
            bool loaded = false;
            await RunAsync(async () =>
            {
                // The filter changes and the offset resets inside the action, so they change only
                // if RunAsync actually runs it.
                select(button.IsChecked == true);
                offset = 0;
                await LoadAsync(); loaded = true;
            });
            // loaded stays false when RunAsync skipped the action or swallowed an error from
            // LoadAsync. For example, if unchecking Members meets a network failure, showMembers
            // goes back to true and the offset to the page still shown.
            if (!loaded)
            {
                select(previous);
                offset = previousOffset;
                button.IsChecked = previous;
            }
        };
        tools.Children.Add(button);
    }

    private void AddColumns(string name, string settlement, string address, string? extra, Entry? entry = null)
    {
        Grid row = new() { ColumnSpacing = 14 };
        string[] cells = [name, settlement, address, extra ?? ""];
        // Fixed widths for the four cells: 760 in all, plus 3 × 14 of column spacing.
        double[] widths = [250, 130, 240, 140];
        for (int i = 0; i < cells.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });
            TextBlock text = new() {
                Text = cells[i], TextWrapping = TextWrapping.Wrap
            };
            // Only a household row with a member count of exactly 0 gets SetTableNumber on its
            // last cell.
            if (i == 3 && household && entry is { MemberCount: 0 })
                SetTableNumber(text, 0);
            Grid.SetColumn(text, i);
            row.Children.Add(text);
        }
        // Header rows go in as they are. Data rows are wrapped in a button that opens that
        // household for editing.
        if (entry == null) body.Children.Add(row);
        else
        {
            Button summary = new() { Content = row, HorizontalAlignment = HorizontalAlignment.Left };
            // Screen readers announce "Edit" followed by the household name, since the button's
            // content is a grid.
            AutomationProperties.SetName(summary, T("Уреди", "Edit") + " " + entry.Name);
            summary.Click += (_, _) => ShowHousehold(summary, entry);
            body.Children.Add(summary);
        }
    }

    /// <summary>
    /// Seven cells in all: labels when entry is null, values otherwise. For entries, the Cases and
    /// Outstanding cells always show "—".
    /// </summary>
    private Grid CompanyColumns(Entry? entry = null)
    {
        Grid columns = DirectoryCardColumns(entry == null
            ? [NameLabel, T("Населено место", "Settlement"), AddressLabel, T("ЕМБС", "Registration number"), T("ЕДБ", "Tax number"), T("Предмети", "Cases"), T("Должи", "Outstanding")]
            : [entry.Name, entry.Settlement, entry.Address, entry.Embs ?? "—", entry.Edb ?? "—", "—", "—"], entry == null);
        // Settlement, address and tax number switch to star widths in the ratio 2 : 3 : 1.5.
        columns.ColumnDefinitions[1].Width = new GridLength(2, GridUnitType.Star);
        columns.ColumnDefinitions[2].Width = new GridLength(3, GridUnitType.Star);
        columns.ColumnDefinitions[4].Width = new GridLength(1.5, GridUnitType.Star);
        if (entry != null)
        {
            // Children 5 and 6 are taken as the Cases and Outstanding cells, which explain why
            // they show "—".
            ToolTipService.SetToolTip(columns.Children[5], T("Предметите сè уште не се поврзани со фирма.", "Cases are not yet linked to companies."));
            ToolTipService.SetToolTip(columns.Children[6], T("Нема поврзана евиденција на задолжувања.", "No receivables register is connected."));
        }
        return columns;
    }

    private void AddCompanyCards(Entry[] entries, bool canManage)
    {
        // The header uses the same CompanyColumns layout as each card, so their columns line up.
        body.Children.Add(new Border { Padding = new Thickness(12, 2, 12, 2), Child = CompanyColumns(null) });
        string deleteLabel = T("Избриши фирма", "Delete company");
        foreach (Entry entry in entries)
        {
            // The delete action is passed only when the list allows management, and it sends the
            // entry's id and version.
            body.Children.Add(DirectoryCard(CompanyColumns(entry), T("Уреди фирма", "Edit company"), deleteLabel,
                anchor => { _ = RunAsync(() => ShowCompanyAsync(anchor, entry)); },
                canManage ? () => ConfirmDirectoryDeleteAsync(deleteLabel, entry.Name, "directory.companies.delete",
                    new { kind = "company", id = entry.EntryId, version = entry.Version }) : null,
                true, false));
        }
    }

    /// <summary>
    /// Opens the new-company or edit-company flyout. Settlements and streets are read first; the
    /// form checks the registration number and then writes "directory.save".
    /// </summary>
    private async Task ShowCompanyAsync(Button anchor, Entry? entry = null)
    {
        Settlement[] settlements = await ReadSettlementsAsync(false, "company");
        Street[] streets = await ReadStreetsAsync("company");
        // The two reads may finish after the panel has unloaded, and then no flyout opens.
        if (lifetime.IsCancellationRequested) return;
        StackPanel form = new() { Width = 640, Spacing = 10 };
        form.Children.Add(new TextBlock { Text = entry == null ? T("Нова фирма", "New company") : T("Уреди фирма", "Edit company"), FontSize = 19 });
        StackPanel nameRow = Row(form);
        TextBox name = Field(nameRow, NameLabel, 240, entry?.Name, true);
        TextBox fullName = Field(nameRow, T("Целосен назив", "Full name"), 500, entry?.FullName, false);
        // The name takes a third of the row after spacing, and the full name takes the rest. With
        // spacing 10 that is 210 and 420.
        name.Width = (640 - nameRow.Spacing) / 3;
        fullName.Width = 640 - nameRow.Spacing - name.Width;
        StackPanel numberRow = Row(form);
        TextBox embs = Field(numberRow, T("ЕМБС", "Registration number"), 7, entry?.Embs, true);
        TextBox edb = Field(numberRow, T("ЕДБ", "Tax number"), 32, entry?.Edb, false);
        // Both number fields share the row equally after spacing.
        embs.Width = edb.Width = (640 - numberRow.Spacing) / 2;
        Guid? settlementId = entry?.SettlementId;
        // Entries without a stored settlement id are matched by name, ignoring case under the
        // current culture. The first match is used, and with no match the id stays null.
        if (entry != null && settlementId == null)
            settlementId = settlements.FirstOrDefault(place =>
                string.Equals(place.Name, entry.Settlement, StringComparison.CurrentCultureIgnoreCase))?.SettlementId;
        (ComboBox settlementBox, ComboBox streetBox, TextBox houseNumber, Func<AddressSelection> readAddress) =
            AddAddressFields(form, settlements, streets, settlementId, entry?.StreetId, entry?.HouseNumber);
        // Entries with no street id show their old address text for reference while a street is
        // picked.
        if (entry != null && entry.StreetId == null)
            form.Children.Add(new TextBlock
            {
                Text = T("Претходна адреса", "Previous address") + " · " + entry.Settlement + " · " + entry.Address,
                TextWrapping = TextWrapping.Wrap
            });
        ShowDirectoryFlyout(anchor, form, name, async requestId =>
        {
            string registration = Required(embs);
            // The registration number must be exactly 7 ASCII digits. "1234567" passes; "123456"
            // and "12345a7" fail, which focuses the field and throws before anything is written.
            if (registration.Length != 7 || !registration.All(char.IsAsciiDigit))
            {
                embs.Focus(FocusState.Programmatic);
                throw new XNetApiException("dalmetix-invalid-data");
            }
            AddressSelection address = readAddress();
            // A new company sends a null id and version 0. An edit sends the stored id and
            // version.
            await workspace.WriteAsync("directory.save", new
            {
                kind = "company", id = entry?.EntryId, version = entry?.Version ?? 0L, name = Required(name),
                fullName = Optional(fullName), embs = registration, edb = Optional(edb),
                settlementId = address.SettlementId, streetId = address.StreetId, houseNumber = address.HouseNumber
            }, lifetime.Token, requestId);
        }, settlements.Length != 0, [name, fullName, embs, edb, settlementBox, streetBox, houseNumber], 688);
    }
}
