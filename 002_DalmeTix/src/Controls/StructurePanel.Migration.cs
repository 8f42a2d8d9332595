/*
 * Rebuilds the migration panel from the "migration.preview" document read through workspace. It
 * decodes the unit list, the placement acts and the header values, then clears results and lays
 * out a shared act picker, a reason box and three action buttons, followed by one editable row per
 * user item. Each row's combo box and reason box go into choices. All three buttons hand choices
 * to ConfirmMigration together with version, structureVersionId and stamp, and differ only in the
 * "save", "activate" or "rollback" argument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    private async Task RefreshMigrationAsync()
    {
        // The header reads up to structureVersionId happen before results is cleared, so a missing
        // property throws KeyNotFoundException and leaves the previous view on screen.
        var json = await workspace.ReadAsync("migration.preview", token);
        // A JSON null for units or acts deserializes to null and falls back to an empty array,
        // which leaves the matching picker empty instead of failing.
        var units = JsonSerializer.Deserialize<StructureUnit[]>(json.GetProperty("units"), StructureWorkspace.Json) ?? [];
        var acts = JsonSerializer.Deserialize<StructurePlacementAct[]>(json.GetProperty("acts"), StructureWorkspace.Json) ?? [];
        var version = json.GetProperty("version").GetInt64();
        var mode = Field(json, "mode");
        var canActivate = json.GetProperty("canActivate").GetBoolean();
        var stamp = Field(json, "stamp");
        var structureVersionId = json.GetProperty("structureVersionId").GetGuid();
        // The button callbacks capture this list itself, not a copy. The loop below fills it, so
        // by the time a button is clicked it holds one entry per preview item, in preview order.
        List<(int userId, long membershipVersion, ComboBox choice, TextBox note)> choices = [];
        results.Children.Clear();
        results.Children.Add(Label(T("Се менува приказот на менито. Постојните сметки и серверски дозволи остануваат со својата историја.", "The cutover changes the menu view. Existing accounts and server permissions retain their history."), 14));
        // Only "legacy" and "official" get their own labels; any other mode value, including an
        // empty one, shows the organogram label.
        results.Children.Add(Label(mode == "legacy" ? T("Тековно мени · фиксни сектори", "Current menu · legacy sectors")
            : mode == "official" ? T("Тековно мени · службени единици", "Current menu · official units")
            : T("Тековно мени · според објавениот органограм", "Current menu · follows the published organogram"), 14));
        var legalAct = Choice(T("Акт за потврда или промена", "Approval or change act"), acts, item => $"{item.Number} · {item.Issuer} · {item.IssuedOn:yyyy-MM-dd}");
        var reason = new TextBox { Header = T("Причина за дејството", "Reason for action"), MaxLength = 500 };
        results.Children.Add(legalAct); results.Children.Add(reason);
        results.Children.Add(Action(T("Потврди мапирање", "Confirm mappings"), () => ConfirmMigration(legalAct, reason, version, structureVersionId, stamp, choices, "save")));
        var activate = Action(T("Активирај службено мени", "Activate official menu"), () => ConfirmMigration(legalAct, reason, version, structureVersionId, stamp, choices, "activate"));
        // Only activation is gated by canActivate; the confirm and restore buttons stay enabled
        // whatever the preview says.
        activate.IsEnabled = canActivate;
        results.Children.Add(activate);
        results.Children.Add(Action(T("Врати фиксно мени", "Restore legacy menu"), () => ConfirmMigration(legalAct, reason, version, structureVersionId, stamp, choices, "rollback")));
        foreach (var item in json.GetProperty("items").EnumerateArray())
        {
            var userId = item.GetProperty("userId").GetInt32();
            var mapped = item.GetProperty("mapped");
            var candidates = item.GetProperty("candidates").EnumerateArray().Select(item => item.GetGuid()).ToArray();
            var combo = Choice(T("Службена единица", "Official unit"), units, unit => $"{unit.Label(language.Code)} · {unit.Kind}");
            // Inserting the manual-resolution entry at index 0 shifts every unit entry down by
            // one, and selecting it first makes "unresolved" the default for each user.
            combo.Items.Insert(0, new ComboBoxItem { Content = T("За рачно разрешување", "Needs manual resolution") });
            combo.SelectedIndex = 0;
            // A stored mapping with a parsable unitId replaces that default with the matching
            // entry; when no entry matches, the fallback to Items[0] keeps the selection from
            // becoming null.
            if (mapped.ValueKind == JsonValueKind.Object && Guid.TryParse(Field(mapped, "unitId"), out var unitId))
            {
                combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => IsPreviousUnit(item, unitId)) ?? combo.Items[0];
            }
            // The reason is prefilled only when mapped is an object; any other kind of value, such
            // as null, starts the box empty.
            var reasonBox = new TextBox { Header = T("Причина ако останува нерешено", "Reason if unresolved"), MaxLength = 500, Text = mapped.ValueKind == JsonValueKind.Object ? Field(mapped, "reason") : "" };
            var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 12) };
            panel.Children.Add(Label($"{PersonLabel(userId, Field(item, "name"))} · {Field(item, "legacySector")} · {GrantRole(Field(item, "role"))}", 14));
            // Zero candidates give the no-suggestion text and one names that unit; two or more
            // join every unit label with ", ", e.g. two ids yield "Multiple candidates · A, B".
            panel.Children.Add(Label(candidates.Length switch { 0 => T("Нема предложена единица.", "There is no suggested unit."), 1 => T("Предлог", "Suggestion") + " · " + UnitLabel(candidates[0], units), _ => T("Повеќе кандидати", "Multiple candidates") + " · " + string.Join(", ", candidates.Select(id => UnitLabel(id, units)))}, 14));
            panel.Children.Add(combo);
            panel.Children.Add(reasonBox);
            results.Children.Add(panel);
            // membershipVersion is kept with each row's controls, so every choice carries the
            // version the preview reported for that user.
            choices.Add((userId, item.GetProperty("membershipVersion").GetInt64(), combo, reasonBox));
        }
        // This flag is cleared only after the whole view is rebuilt; an exception anywhere above
        // leaves it unchanged.
        refreshBeforeWrite = false;
    }
}
