/*
 * Offers a fixed catalog of municipal work modules and lets a user tick the ones for their working
 * menu. The selection is stored as a JSON string array in a file kept per municipality and user
 * under local application data. SetupView builds the checklist from Catalog, pre-ticking codes
 * found in the set that Load returned, and its button writes through Save before calling the saved
 * callback. ModuleView maps a section key made of Prefix plus a catalog code back to its entry and
 * renders a simple page for it. Every visible text is a pair passed to a caller-supplied text
 * function.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;

namespace DalmeTix.Controls;

internal static class WorkModules
{
    /// <summary>
    /// Setup and Prefix are distinct section keys; a module section is Prefix plus a catalog code,
    /// for example "dalmetix-work-module:finance".
    /// </summary>
    internal const string Setup = "dalmetix-work-modules";
    internal const string Prefix = "dalmetix-work-module:";

    internal static FontIcon Icon(string glyph) => new() { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons") };

    /// <summary>
    /// Catalog order sets the checklist order. Code is what settings files store and what follows
    /// Prefix in section keys, so renaming a code orphans saved selections and section keys that
    /// use it.
    /// </summary>
    internal static readonly (string Code, string Albanian, string English, string Glyph, string DescriptionAlbanian, string DescriptionEnglish)[] Catalog =
    [
        ("office", "Кабинет", "Mayor’s office", "\uE8F9", "Координација, протокол и задачи", "Coordination, protocol and tasks"),
        ("legal", "Правни работи", "Legal affairs", "\uE8A5", "Акти, договори и правни мислења", "Acts, contracts and legal opinions"),
        ("education", "Образование", "Education", "\uE7BE", "Училишта, превоз и извештаи", "Schools, transport and reports"),
        ("finance", "Финансии", "Finance", "\uE8C7", "Буџет, сметководство и плаќања", "Budget, accounting and payments"),
        ("planning", "Урбанизам", "Urban planning", "\uE707", "Планови, градежно земјиште и предмети", "Plans, building land and cases"),
        ("utilities", "Комунални дејности", "Municipal services", "\uE90F", "Пријави, работни налози и јавна чистота", "Reports, work orders and public cleanliness"),
        ("inspection", "Инспекторат", "Inspectorate", "\uE9D9", "Планови за надзор, наоди и мерки", "Inspection plans, findings and measures"),
        ("hr", "Човечки ресурси", "Human resources", "\uE716", "Работни места и распоредувања", "Positions and assignments"),
        ("audit", "Внатрешна ревизија", "Internal audit", "\uE9D5", "Ревизиски планови, наоди и препораки", "Audit plans, findings and recommendations"),
        ("fire", "Противпожарна заштита", "Fire service", "\uE7C1", "Екипи, опрема и интервенции", "Crews, equipment and responses"),
        ("environment", "Животна средина", "Environment", "\uE8BE", "Програми, мерки и мониторинг", "Programs, measures and monitoring"),
        ("economy", "Локален економски развој", "Local economic development", "\uE9D2", "Проекти, повици и показатели", "Projects, calls and indicators"),
        ("culture", "Култура", "Culture", "\uE8D6", "Установи, програми и настани", "Institutions, programs and events"),
        ("sport", "Спорт и рекреација", "Sports and recreation", "\uEB40", "Објекти, термини и спортски програми", "Facilities, bookings and sports programs"),
        ("social", "Социјална и детска заштита", "Social and child protection", "\uE902", "Програми, услуги и капацитети", "Programs, services and capacity"),
        ("health", "Здравствена заштита", "Health protection", "\uE95E", "Локални превентивни програми", "Local prevention programs"),
        ("rescue", "Заштита и спасување", "Protection and rescue", "\uE814", "Планови, ресурси и задачи при настани", "Plans, resources and incident tasks"),
        ("registry", "Деловодник и архива", "Records and archives", "\uE8B7", "Прием, испраќање и архивирање предмети", "Receipt, dispatch and archiving of cases"),
        ("procurement", "Јавни набавки", "Public procurement", "\uE7BF", "Планови, постапки и договори", "Plans, procedures and contracts"),
        ("tax", "Локални даноци и такси", "Local taxes and fees", "\uE8EC", "Обврски, задолженија и приходи", "Liabilities, assessments and revenue"),
        ("transport", "Сообраќај и инфраструктура", "Transport and infrastructure", "\uE804", "Патишта, сообраќај и инфраструктурни проекти", "Roads, traffic and infrastructure projects"),
        ("energy", "Енергетска ефикасност", "Energy efficiency", "\uE945", "Потрошувачка, мерки и обновливи извори", "Consumption, measures and renewables"),
        ("relations", "Дијаспора и односи со јавност", "Diaspora and public relations", "\uE715", "Известувања, комуникација и соработка", "Announcements, communications and cooperation"),
        ("it", "ИТ и дигитализација", "IT and digital services", "\uE770", "Опрема, системи и дигитални услуги", "Equipment, systems and digital services"),
        ("council", "Поддршка на Советот", "Council support", "\uE7EF", "Подготовка на материјали и акти за Советот", "Preparation of council materials and acts"),
        ("other", "Други општински работи", "Other municipal activities", "\uE712", "Посебни локални работи и услуги", "Other local work and services")
    ];

    /// <summary>
    /// For municipality "x" and user 7 this resolves to
    /// LocalApplicationData\DalmeTix\work-modules\x-7.json, giving each municipality and user pair
    /// its own file.
    /// </summary>
    private static string SettingsPath(string municipality, int userId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmeTix", "work-modules", $"{municipality}-{userId}.json");

    /// <summary>
    /// Returns null rather than throwing when the file cannot be read, access is denied, or the
    /// content is not valid JSON for a string set. A missing file or folder counts as unreadable,
    /// since FileNotFoundException and DirectoryNotFoundException are IOExceptions. A file holding
    /// the JSON literal null also yields null, and duplicate codes collapse into one entry.
    /// </summary>
    internal static HashSet<string>? Load(string municipality, int userId)
    {
        try
        {
            return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(SettingsPath(municipality, userId)));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Content goes to a temporary file beside the target and is then moved over it, so the
    /// existing settings file is replaced only after the full JSON has been written.
    /// </summary>
    internal static void Save(string municipality, int userId, IEnumerable<string> modules)
    {
        var path = SettingsPath(municipality, userId);
        // The first save creates the work-modules folder; on later saves this call does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID in "N" form (32 hex digits) gives each call its own temp name, so overlapping
        // saves do not write into the same temporary file.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(modules));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and File.Delete does nothing;
            // it removes a leftover only when the write or move threw, and that exception still
            // reaches the caller.
            File.Delete(temp);
        }
    }

    internal static ScrollViewer SetupView(Func<string, string, string> text, string municipality, int userId, HashSet<string>? selected, Action saved)
    {
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = text("Работен органограм", "Working organogram"), FontSize = 26 });
        panel.Children.Add(new TextBlock { Text = text("Избери ги модулите за твоето работно мени. Изборот се зачувува на овој компјутер.", "Choose modules for your working menu. Your selection is saved on this computer."), TextWrapping = TextWrapping.Wrap });
        var choices = new List<(string Code, CheckBox Box)>();
        foreach (var item in Catalog)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(Icon(item.Glyph));
            row.Children.Add(new TextBlock { Text = text(item.Albanian, item.English), TextWrapping = TextWrapping.Wrap });
            // The == true comparison turns a null selected set into an unchecked box instead of a
            // null IsChecked.
            var box = new CheckBox { Content = row, IsChecked = selected?.Contains(item.Code) == true };
            choices.Add((item.Code, box));
            panel.Children.Add(box);
        }
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = text("Зачувај работен органограм", "Save working organogram") };
        // Only IOException and UnauthorizedAccessException become a status message, and saved runs
        // only after Save returns. A later successful save leaves any earlier error text in place.
        save.Click += (_, _) =>
        {
            try
            {
                Save(municipality, userId, choices.Where(item => item.Box.IsChecked == true).Select(item => item.Code));
                saved();
            }
            catch (IOException) { status.Text = text("Изборот не се зачува. Обиди се повторно.", "The selection could not be saved. Try again."); }
            catch (UnauthorizedAccessException) { status.Text = text("Нема пристап за зачувување на изборот.", "Access to save the selection was denied."); }
        };
        // Inserting at 2 and 3 places the button and status right after the title and intro, above
        // the checkboxes that were appended first.
        panel.Children.Insert(2, save);
        panel.Children.Insert(3, status);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    internal static FrameworkElement? ModuleView(string section, Func<string, string, string> text)
    {
        // The Setup key "dalmetix-work-modules" has "s" where Prefix has ":", so it fails this
        // test and returns null here.
        if (!section.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        foreach (var item in Catalog)
        {
            // The comparison is ordinal and case-sensitive: "dalmetix-work-module:finance" matches
            // the finance entry, while "dalmetix-work-module:Finance" falls through to the final
            // null.
            if (section != Prefix + item.Code) continue;
            var root = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            heading.Children.Add(Icon(item.Glyph));
            heading.Children.Add(new TextBlock { Text = text(item.Albanian, item.English), FontSize = 26 });
            root.Children.Add(heading);
            root.Children.Add(new TextBlock { Text = text(item.DescriptionAlbanian, item.DescriptionEnglish), TextWrapping = TextWrapping.Wrap });
            root.Children.Add(new TextBlock { Text = text("Работен модул · подготвен приказ", "Working module · starter view"), TextWrapping = TextWrapping.Wrap });
            return new ScrollViewer { Content = root };
        }
        return null;
    }
}
