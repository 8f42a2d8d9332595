/*
 * Provides the form for registering official placement acts and the helpers that turn leadership
 * data into bilingual labels through T. The act form validates its fields and sends an
 * acts.register write. It then awaits reload and rebuilds the caller's picker from state(), so the
 * picker reflects the reloaded act list and the new act ends up selected. Periods are treated as
 * half-open throughout: a day equal to the end date counts as outside the period.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    /// <summary>
    /// Returns a collapsible form whose save button registers a placement act, refills picker with
    /// every placement act and selects the new one.
    /// </summary>
    private Expander LeadershipActEditor(ComboBox picker, Func<Task> reload, Func<LeadershipView> state)
    {
        var fields = new StackPanel { Spacing = 8 };
        var issuer = new TextBox { Header = T("Надлежен орган / издавач", "Competent body / issuer"), MaxLength = 180 };
        var number = new TextBox { Header = T("Број на акт", "Act number"), MaxLength = 100 };
        var reference = new TextBox { Header = T("Архивска референца", "Archive reference"), MaxLength = 240 };
        var issued = DateField(T("Датум на актот", "Act date"), state().Today);
        var starts = DateField(T("Важи од", "Effective from"), state().Today);
        // The end date starts empty, which leaves the act open-ended unless the user picks a date.
        var ends = DateField(T("Крај, датумот не е вклучен", "Ends before this date"), null);

        foreach (UIElement item in new UIElement[] { issuer, number, reference, issued, starts, ends })
        {
            fields.Children.Add(item);
        }

        var expander = new Expander
        {
            Header = T("Евидентирај службен акт", "Register official act"),
            Content = fields
        };

        // The save button is appended after the six fields, so it sits at the bottom of the form.
        fields.Children.Add(Action(T("Зачувај и избери го актот", "Save and select the act"), async () =>
        {
            // A blank issuer, number or reference, a missing act date, an act date later than
            // today, a missing start date, or an end date that is not after the start date each
            // throw FormatException before anything is written.
            if (Clean(issuer) is not { } actIssuer) throw new FormatException();
            if (Clean(number) is not { } actNumber) throw new FormatException();
            if (Clean(reference) is not { } actReference) throw new FormatException();
            if (Picked(issued) is not { } issuedOn || issuedOn > state().Today) throw new FormatException();
            if (Picked(starts) is not { } startsOn || (Picked(ends) is { } finishesOn && finishesOn <= startsOn)) throw new FormatException();

            // The id is generated here so the act can be recognised and selected once the picker
            // is rebuilt from the reloaded state.
            var actId = Guid.NewGuid();
            await WriteAsync("acts.register", new
            {
                revision = 0,
                act = new
                {
                    actId,
                    kind = "placement",
                    issuer = actIssuer,
                    number = actNumber,
                    evidenceRef = actReference,
                    issuedOn,
                    effectiveFrom = startsOn,
                    effectiveTo = Picked(ends)
                }
            });
            // Reload must complete first, because state() afterwards supplies the act list that
            // now includes the new act.
            await reload();
            picker.Items.Clear();
            // Only acts of kind "placement" are offered; each entry carries the act in Tag and
            // uses the same label format as ActLabel.
            foreach (var act in state().Acts.Where(item => item.Kind == "placement"))
            {
                var choice = new ComboBoxItem
                {
                    Content = $"{act.Issuer} · {act.Number} · {act.IssuedOn:yyyy-MM-dd}",
                    Tag = act
                };
                picker.Items.Add(choice);
                if (act.ActId == actId) picker.SelectedItem = choice;
            }
            expander.IsExpanded = false;
        }));
        return expander;
    }

    /// <summary>
    /// Whitespace-only text counts as missing and yields null; any other text comes back trimmed.
    /// </summary>
    private static string? Clean(TextBox field) => string.IsNullOrWhiteSpace(field.Text) ? null : field.Text.Trim();

    /// <summary>
    /// The end is exclusive: with from on day 1 and to on day 5, day 4 is inside and day 5 is not.
    /// A null end means the period never closes.
    /// </summary>
    private static bool InPeriod(DateOnly from, DateOnly? to, DateOnly day) =>
        from <= day && (to is null || day < to);

    /// <summary>
    /// Falls back to the raw id text when the person is not in the loaded list.
    /// </summary>
    private string LeadershipPerson(LeadershipView data, Guid personId) =>
        data.People.FirstOrDefault(p => p.PersonId == personId)?.Name ?? personId.ToString();

    private string LeadershipPeriod(DateOnly from, DateOnly? to) =>
        $"{from:yyyy-MM-dd} – {(to?.ToString("yyyy-MM-dd") ?? T("отворен период", "open-ended"))}";

    /// <summary>
    /// An end on or before the given day means the period has ended, which matches the exclusive
    /// end in InPeriod. Otherwise the period is active once started and scheduled before that.
    /// </summary>
    private string LeadershipStatus(DateOnly from, DateOnly? to, DateOnly day)
    {
        if (to is not null && to <= day) return T("Завршено", "Ended");
        return from <= day ? T("Активно", "Active") : T("Закажано", "Scheduled");
    }

    /// <summary>
    /// Any kind other than the two named ones is labelled as an official assignment.
    /// </summary>
    private string PlacementKind(string kind) => kind switch
    {
        "acting" => T("Вршител на должност", "Acting holder"),
        "temporaryReplacement" => T("Привремена замена", "Temporary replacement"),
        _ => T("Службено распоредување", "Official assignment")
    };

    private string LeadershipFunction(string kind) => kind switch
    {
        "coordination" => T("Контакт за координација", "Coordination contact"),
        "financePreparation" => T("Подготовка на финансиско дејство", "Financial action preparation"),
        "financeReview" => T("Проверка на финансиско дејство", "Financial action review"),
        "financeApproval" => T("Одговорност за финансиско одобрување", "Financial approval responsibility"),
        "inspection" => T("Инспекциски надзор", "Inspection"),
        "audit" => T("Внатрешна ревизија", "Internal audit"),
        "councilChair" => T("Претседател на Совет", "Council chair"),
        "councilMember" => T("Член на Совет", "Council member"),
        "boardMember" => T("Член на управен одбор", "Management board member"),
        "supervisoryMember" => T("Член на надзорен одбор", "Supervisory board member"),
        "position" => T("Функција од органограмот", "Function from the organogram"),
        _ => T("Одговорно лице за работа", "Person responsible for a task")
    };

    private string LeadershipScopeText(LeadershipScope scope, StructureUnit[] units)
    {
        // For "area" scopes the area text itself becomes the main label.
        string unit = scope.Kind switch
        {
            "subunits" => string.Join(", ", scope.UnitIds.Select(id => UnitLabel(id, units))),
            "area" => scope.Area!,
            _ => T("Цела единица", "Entire unit")
        };
        // Blank parts are dropped before joining. Area is skipped for "area" scopes so it does not
        // appear twice.
        return string.Join(" · ", new[] { unit, scope.Kind == "area" ? null : scope.Area, scope.Territory, scope.Duties,
            scope.AuditArrangement is { } arrangement ? AuditArrangement(arrangement) : null }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Any value other than the two named ones is shown as a contracted auditor.
    /// </summary>
    private string AuditArrangement(string value) => value switch
    {
        "ownUnit" => T("Сопствена ревизиска единица", "Own audit unit"),
        "sharedService" => T("Заедничка ревизиска служба", "Shared audit service"),
        _ => T("Договорен ревизор", "Contracted auditor")
    };

    internal static string ActLabel(StructurePlacementAct act) => $"{act.Issuer} · {act.Number} · {act.IssuedOn:yyyy-MM-dd}";

    private sealed record LeadershipChoice(string Value, string Label);
}
