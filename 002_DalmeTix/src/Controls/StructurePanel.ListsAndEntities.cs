/*
 * Fills the panel's results area and its command area from workspace reads, then sends writes back
 * through one guarded path. RefreshAsync picks a view by the current section: a paged grants list,
 * a responsibilities list for one unit, or a tree of units and positions for the picked date.
 * RefreshEntitiesAsync builds one card per related entity, with JSON editors whose saves write and
 * then reload the list. Every write goes through WriteAsync, which shares refreshBeforeWrite with
 * the refresh methods, so a write that fails blocks further writes until a refresh completes.
 * AddCommands builds the advanced command box and, for the structure section, the draft editor
 * that replaces it.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    /// <summary>
    /// Rebuilds the results from scratch on each call. Each branch ends by clearing
    /// refreshBeforeWrite, and that happens only after its reads succeed. A read that throws leaves
    /// the flag as it was, so WriteAsync stays blocked.
    /// </summary>
    private async Task RefreshAsync()
    {
        results.Children.Clear();
        // With no date picked, asOf stays null. The reads then go without a date, and the
        // assignment branch at the no-version case can still run.
        var asOf = date.Date is { } picked ? DateOnly.FromDateTime(picked.Date) : (DateOnly?)null;
        if (section == Structure) ShowLeadershipUnits([], null);
        if (section == Grants)
        {
            // Grants return before the snapshot read below, so this view never loads the structure
            // at all.
            await AddListAsync("grants.list", new { asOf }, item =>
            {
                var kind = Field(item, "grantKind") is "delegated_grant" ? T("Делегиран", "Delegated") : T("Директен", "Direct");
                var source = Field(item, "sourceAct");
                var validity =
                    value("From") is
                    { } from && value("To") is { } to
                        ? $"{from} - {to}"
                        : value("From") is
                        { } start
                            ? $"{T("Од", "From")} {start}"
                            : value("To") is { } end
                                ? $"{T("До", "Until")} {end}"
                                : T("неограничено", "open-ended");

                // Builds the keys validityFrom and validityTo, so both ends of the period are read
                // the same way.
                string value(string key)
                {
                    return Field(item, $"validity{key}");
                }

                // Joins the parts with " · ". The act part is added only when sourceAct is a
                // non-empty string, so a grant without an act ends at its validity.
                return $"{Field(item, "user")} · {GrantRole(Field(item, "grantRole"))} · {Field(item, "responsibility")} · {kind} · {GrantStatus(Field(item, "status"))} · {validity}" +
                (source.Length == 0 ? "" : $" · {T("Акт", "Act")} {source}");
            });
            refreshBeforeWrite = false;
            return;
        }
        // One snapshot serves the rest of the method. It supplies the unit heading, provider names
        // in ResponsibilityLabel and the whole tree, all for the same asOf.
        var snapshot = await workspace.ReadStructureAsync(token, asOf);
        Guid? unitId;
        StructureUnit? selected;
        if (section == Competencies || section.StartsWith(UnitPrefix, StringComparison.Ordinal))
        {
            // The unit id is the text after UnitPrefix. The Competencies section, or a suffix that
            // is not a Guid, gives null, and the list request then goes without a unit filter.
            unitId = section.StartsWith(UnitPrefix, StringComparison.Ordinal) &&
                    Guid.TryParse(section[UnitPrefix.Length..], out var parsed)
                ? (Guid?)parsed
                : null;
            // When no snapshot unit matches, the heading and leadership card are skipped and only
            // the list is shown.
            selected = snapshot.Units.FirstOrDefault(unit => unit.UnitId == unitId);
            if (selected is not null)
            {
                results.Children.Add(Label(selected.Label(language.Code), 22));
                results.Children.Add(LeadershipCard(selected, null));
            }

            // A blank or whitespace-only code box becomes null. AddListAsync then removes that
            // filter entirely instead of sending an empty code.
            await AddListAsync("responsibilities.list", new
            {
                asOf,
                unitId,
                code = string.IsNullOrWhiteSpace(code.Text) ? null : code.Text.Trim()
            }, item =>
            {
                return ResponsibilityLabel(item, snapshot);
            });
            refreshBeforeWrite = false;
            return;
        }
        // A null version means nothing is published for the date. The method shows a message
        // instead of a tree.
        var version = snapshot.StructureVersion;
        if (version is null)
        {
            results.Children.Add(Label(T("За избраниот датум нема објавена структура.", "There is no published structure for this date."), 14));
            // Assignment options are loaded only for mayor or director and only when no date is
            // picked. A past date shows the message alone.
            if (role is "mayor" or "director" && !asOf.HasValue)
            {
                var assignment = await workspace.ReadAsync("assignment.options", token);
                // A JSON null body deserializes to null and is turned into a FormatException
                // rather than passed on.
                var options = JsonSerializer.Deserialize<StructureAssignmentOptions>(assignment, StructureWorkspace.Json) ??
                              throw new FormatException();
                ShowLeadershipUnits(options.Units, options);
            }
        }
        else
        {
            results.Children.Add(Label($"{T("Важи од", "Effective from")} {version.ValidFrom:yyyy-MM-dd}", 14));
            var tree = new TreeView { SelectionMode = TreeViewSelectionMode.None, CanDragItems = false, CanReorderItems = false };
            // Every node is created before any linking, so a child can be attached to its parent
            // whatever order the units arrive in. Two units with the same UnitId make ToDictionary
            // throw.
            var nodes = snapshot.Units.ToDictionary(unit => unit.UnitId, unit => new TreeViewNode { Content = unit.Label(language.Code) });
            foreach (var item in snapshot.Units)
            {
                var node = nodes[item.UnitId];
                // Positions hang under their own unit's node. For example, an occupied leadership
                // slot on a position with capacity 3 is labelled "Label (3) · filled".
                foreach (var position in snapshot.Positions.Where(position => position.UnitId == item.UnitId))
                {
                    var leadership = snapshot.LeadershipSlots.FirstOrDefault(required => required.PositionId == position.PositionId);
                    // The suffix is empty for positions with no leadership slot. Occupied chooses
                    // filled or vacant.
                    var status = leadership is null
                        ? ""
                        : leadership.Occupied
                            ? T(" · пополнето", " · filled")
                            : T(" · слободно", " · vacant");
                    node.Children.Add(new TreeViewNode { Content = $"{position.Label(language.Code)} ({position.Capacity}){status}" });
                }

                // A unit whose parent id is absent from this snapshot becomes a root instead of
                // being dropped.
                if (item.ParentUnitId is { } parent && nodes.TryGetValue(parent, out var parentNode)) parentNode.Children.Add(node);
                else tree.RootNodes.Add(node);
            }

            ShowLeadershipUnits(snapshot.Units, null);
            results.Children.Add(tree);
        }
        refreshBeforeWrite = false;
    }

    /// <summary>
    /// Pages through a list operation until the server stops returning a string "next" cursor. Each
    /// item becomes one label built by the format callback.
    /// </summary>
    private async Task AddListAsync(string operation, object filters, Func<JsonElement, string> format)
    {
        string? more = null;
        // The anonymous filter object is round-tripped through JSON into a mutable dictionary.
        // This lets null filters be removed and the "after" cursor be added per page.
        var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                         JsonSerializer.SerializeToElement(filters, StructureWorkspace.Json),
                         StructureWorkspace.Json)!;
        do
        {
            // Null-valued filters are removed, so the server sees the key as absent rather than
            // null. ToArray copies the matches first because the dictionary is changed inside the
            // loop.
            foreach (var item in fields.Where(field => field.Value.ValueKind == JsonValueKind.Null).ToArray())
                fields.Remove(item.Key);
            // The cursor from the previous page is sent as "after". The first request has no
            // cursor.
            if (more is not null) fields["after"] = JsonSerializer.SerializeToElement(more);
            var page = await workspace.ReadAsync(operation, token, fields);
            foreach (var item in page.GetProperty("items").EnumerateArray()) results.Children.Add(Label(format(item), 14));
            var next = page.GetProperty("next");
            // Any non-string "next", such as null or a missing value, ends the loop once this
            // page's items are added.
            more = next.ValueKind == JsonValueKind.String ? next.GetString() : null;
        } while (more is not null);
        // This counts all children of results, including any heading added before the call. The
        // empty message therefore appears only when the whole results area is still empty.
        if (results.Children.Count == 0)
        {
            if (operation == "assignment.options")
            {
                results.Children.Add(Label(T("Нема структурни единици, звања и ресурси за вашата улога.", "There are no organizational units, position titles, or resources for your role."), 14));
                return;
            }

            var message = operation == "grants.list"
                ? T("Нема дозволи что важат за избраниот датум.", "There are no grants effective on the selected date.")
                : T("Нема записи за избраниот датум.", "There are no records for the selected date.");
            results.Children.Add(Label(message, 14));
        }
    }

    /// <summary>
    /// Builds "catalog code · provider · responsibility kind" for one responsibilities item. The
    /// snapshot is used to turn a provider unit id into its label.
    /// </summary>
    private string ResponsibilityLabel(JsonElement item, StructureSnapshot snapshot)
    {
        var action = Field(item.GetProperty("applicability"), "catalogCode");
        var value = item.GetProperty("responsibility");
        // A non-object responsibility, such as null, means the scope has no provider, and only the
        // action code is shown.
        if (value.ValueKind != JsonValueKind.Object)
            return $"{action} · {T("Опфат без назначен вршител", "Scope without an assigned provider")}";

        var target = value.GetProperty("target");
        // A target with a unitId Guid names a unit. The unit's label comes from the snapshot, or
        // the raw Guid if that unit is not in it. Otherwise the target is shown as a separate
        // provider with its providerId.
        var provider = Guid.TryParse(Field(target, "unitId"), out var providerId)
            ? snapshot.Units.FirstOrDefault(unit => unit.UnitId == providerId)?.Label(language.Code) ?? $"{providerId}"
            : $"{T("Засебен вршител", "Separate provider")} · {Field(target, "providerId")}";
        // Any responsibility type not listed, including an empty one, falls to the competent-body
        // label.
        var kind = Field(value, "responsibilityType") switch
        {
            "coordination" => T("Координација", "Coordination"),
            "execution" => T("Извршување", "Delivery"),
            "reporting" => T("Известување", "Reporting"),
            "reportReceipt" => T("Прием на извештај", "Report receipt"),
            "oversight" => T("Надзор", "Oversight"),
            _ => T("Надлежен орган", "Competent body")
        };
        return $"{action} · {provider} · {kind}";
    }

    /// <summary>
    /// Known grant role codes get a label. Any other code is shown unchanged, so new roles still
    /// display.
    /// </summary>
    private string GrantRole(string value) => value switch
    {
        "department_head" => T("Раководител", "Department head"),
        "authorized_administrator" => T("Овластен администратор", "Authorized administrator"),
        "hr" => T("Човечки ресурси", "Human resources"),
        "inspector" => T("Инспектор", "Inspector"),
        "auditor" => T("Ревизор", "Auditor"),
        "director" => T("Директор", "Director"),
        "employee" => T("Вработен", "Employee"),
        _ => value
    };

    /// <summary>
    /// Same pattern for grant status: unknown codes pass through as they are.
    /// </summary>
    private string GrantStatus(string value) => value switch
    {
        "active" => T("Важи", "Active"),
        "pending" => T("Закажано", "Pending"),
        "expired" => T("Истечено", "Expired"),
        "suspended" => T("Суспендирано", "Suspended"),
        "revoked" => T("Одземено", "Revoked"),
        "unverified" => T("За проверка", "Unverified"),
        "inactive" => T("Неактивно", "Inactive"),
        _ => value
    };

    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string, so numbers, nulls and
    /// objects read as empty. Callers can therefore format without null checks.
    /// </summary>
    private static string Field(JsonElement item, string key)
    {
        return item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";
    }

    /// <summary>
    /// Runs one write with a fresh request id and remembers which receipt operation to query for
    /// it. The flag is set before the call and cleared only on success.
    /// </summary>
    private async Task<JsonElement> WriteAsync(string operation, object payload)
    {
        // Refuses to write while a previous write's outcome is unknown. Only a completed refresh
        // clears the flag.
        if (refreshBeforeWrite) throw new XNetApiException("dalmetix-version-conflict");
        lastRequestId = Guid.NewGuid();
        // Publishing access is checked through access.status. Every other write is checked through
        // write.status.
        lastReceiptOperation = operation == "access.publish" ? "access.status" : "write.status";
        refreshBeforeWrite = true;
        var result = await workspace.WriteAsync(operation, payload, token, lastRequestId);
        refreshBeforeWrite = false;
        return result;
    }

    /// <summary>
    /// Shows the receipt of the last write from this panel, looked up by its request id.
    /// </summary>
    private async Task ShowReceiptAsync(TextBlock output)
    {
        if (lastRequestId is not { } id)
        {
            output.Text = T("Нема испратено барање во овој приказ.", "No write has been sent from this view.");
            return;
        }

        // The id is shown first. If the receipt read throws, the id stays visible in the text
        // block.
        output.Text = id.ToString();
        output.Text = JsonSerializer.Serialize(await workspace.ReadAsync(lastReceiptOperation, token, new { requestId = id }),
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Builds the advanced command box: an action picker, a JSON input, run and receipt buttons,
    /// and an output label. For the structure section it also sets openDraftEditor, which later
    /// replaces the box's content with a draft editor.
    /// </summary>
    private void AddCommands()
    {
        var card = new StackPanel { Spacing = 8 };
        select = new ComboBox { Header = T("Дејство", "Action"), HorizontalAlignment = HorizontalAlignment.Stretch };
        // The grants section offers access and grant actions. All other sections offer draft, act
        // and placement actions.
        if (section == Grants)
        {
            Action("access.status", "Состојба на пристап", "Access status", false);
            Action("access.publish", "Објави потврдени записи", "Publish verified records", true);
            Action("grants.issue", "Додели или замени дозвола", "Issue or replace grant", true);
            Action("grants.restrict", "Суспендирај или одземи дозвола", "Suspend or revoke grant", true);
        }
        else
        {
            Action("draft.get", "Отвори нацрт", "Read draft", false);
            Action("draft.create", "Креирај нацрт", "Create draft", true);
            Action("draft.save", "Зачувај промени во нацрт", "Save draft changes", true);
            Action("acts.register", "Евидентирај акт", "Register act", true);
            Action("draft.confirm", "Потврди нацрт", "Confirm draft", true);
            Action("draft.activate", "Активирај потврден нацрт", "Activate confirmed draft", true);
            Action("draft.discard", "Откажи нацрт", "Discard draft", true);
            Action("placements.save", "Запиши распоредување", "Record placement", true);
            Action("placements.end", "Заврши распоредување", "End placement", true);
            Action("placements.list", "Прегледај распоредувања", "List placements", false);
        }
        // The receipt check is added in both branches, so it is always the last entry.
        Action("write.status", "Провери потврда за запишување", "Check write receipt", false);
        // Preselects the first action added for the section.
        select.SelectedIndex = 0;
        input = new TextBox
        {
            Header = T("Податоци за дејството (JSON)", "Action data (JSON)"),
            Text = "{}",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100
        };
        output = Label("", 14);
        card.Children.Add(select);
        card.Children.Add(input);
        card.Children.Add(Action(T("Изврши дејство", "Run action"), RunCommandAsync));
        card.Children.Add(Action(T("Провери го последното запишување", "Check last write"), () => ShowReceiptAsync(output)));
        card.Children.Add(output);
        var commands = new Expander { Header = T("Напредно управување", "Advanced administration"), Content = card };
        page.Children.Add(commands);

        // openDraftEditor is assigned only here. In other sections it keeps whatever value it had
        // before.
        if (section == Structure)
            openDraftEditor = draft =>
            {
                // Builds an editor for one draft and puts it in place of the command card at the
                // end. The draft passed in supplies the id and version sent with every save below.
                var editor = new StackPanel { Spacing = 8 };
                var name = new TextBox { Header = T("Име на нацрт", "Draft name"), Text = draft.Name };
                var reason = new TextBox { Header = T("Образложение", "Reason"), Text = draft.Reason, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
                var units = new TextBox
                {
                    Header = T("Структурни единици (JSON)", "Organizational units (JSON)"),
                    Text = JsonSerializer.Serialize(draft.Units, StructureWorkspace.Json),
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 500
                };
                var positions = new TextBox
                {
                    Header = T("Звања и систематизирани работни места (JSON)", "Positions (JSON)"),
                    Text = JsonSerializer.Serialize(draft.Positions, StructureWorkspace.Json),
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 500
                };
                editor.Children.Add(Label(T("Опфат: одделот на активниот корисник", "Scope: the active user's department"), 13));
                editor.Children.Add(name);
                editor.Children.Add(reason);
                editor.Children.Add(units);
                editor.Children.Add(positions);
                // The unit and position boxes are parsed only when Save is clicked. Invalid JSON
                // then throws from Deserialize and nothing is sent.
                editor.Children.Add(Action(T("Зачувај промени во нацрт", "Save draft changes"), () =>
                    SaveDraftAsync(new
                    {
                        draftId = draft.DraftId,
                        version = draft.Version,
                        name = name.Text,
                        reason = reason.Text,
                        units = JsonSerializer.Deserialize<JsonElement>(units.Text, StructureWorkspace.Json),
                        positions = JsonSerializer.Deserialize<JsonElement>(positions.Text, StructureWorkspace.Json)
                    })));
                // Units with an empty code get no edit button.
                foreach (var unit in draft.Units.Where(unit => unit.Code.Length > 0))
                    editor.Children.Add(Action($"{unit.Label(language.Code)} · {unit.Code}", () => EditUnitAsync(draft, unit)));
                foreach (var position in draft.Positions)
                    editor.Children.Add(Action(position.Label(language.Code), () => EditPositionAsync(draft, position)));
                var add = new StackPanel { Spacing = 8 };
                var addCode = new TextBox { Header = T("Шифра", "Code") };
                var addMayorName = new TextBox { Header = T("Име за градоначалник", "Mayor display name") };
                var addDirectorName = new TextBox { Header = T("Име за директор", "Director display name") };
                var addCapacity = Number(T("Број на вработени", "Number of employees"), 1, 1000, 1);
                var parent = new ComboBox
                {
                    Header = T("Зависи од единица", "Reports to unit"),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var anchor = new ComboBox
                {
                    Header = T("Единица за позиционирање", "Anchor unit"),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var relation = new ComboBox
                {
                    Header = T("Наредење", "Placement"),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // The first entry of both boxes carries null and stands for the future director's
                // unit. Draft units follow, carrying their TemporaryId.
                ComboItem(parent, T("Единицата на идниот директор", "Future director's unit"), (object?)null);
                ComboItem(anchor, T("Единицата на идниот директор", "Future director's unit"), (object?)null);
                foreach (var unit in draft.Units)
                {
                    ComboItem(parent, unit.Label(language.Code), unit.TemporaryId as object);
                    ComboItem(anchor, unit.Label(language.Code), unit.TemporaryId as object);
                }

                ComboItem(relation, T("Наредена издолу", "Placed below"), PlacementRelation.ChildOf);
                ComboItem(relation, T("Наредена настрана", "Placed beside"), PlacementRelation.SiblingOf);
                // The mayor, or any user with an empty draft, starts on the null entry. Others
                // start on the first draft unit, which is index 1.
                parent.SelectedIndex = role == "mayor" || draft.Units.Length == 0 ? 0 : 1;
                anchor.SelectedIndex = 0;
                relation.SelectedIndex = 0;
                ((ComboBoxItem)parent.Items[0]).IsEnabled = role == "mayor";
                ((ComboBoxItem)anchor.SelectedItem).IsEnabled = role == "mayor";
                add.Children.Add(Label(role == "mayor"
                    ? T("Додај управна установа или самостојна служба (не истовремено)", "Create an administrative body or an independent service (not both)")
                    : T("Додај единица во вашиот одд (не истовремено управна установа и самостојна служба)", "Create a unit in your department (not both kinds together)"), 14));
                add.Children.Add(addCode);
                add.Children.Add(addMayorName);
                add.Children.Add(addDirectorName);
                add.Children.Add(addCapacity);
                add.Children.Add(parent);
                add.Children.Add(anchor);
                add.Children.Add(relation);
                // The preview is computed once, from the selections in place when the editor is
                // built.
                add.Children.Add(Label(PlacementPreview(
                    Value(anchor.SelectedItem) as Guid?,
                    Value(relation.SelectedItem) as PlacementRelation?), 13));
                add.Children.Add(Action(T("Запиши единица во нацртот", "Add unit to draft"), () =>
                {
                    // The new unit gets a fresh temporary id for each click. Repeated clicks add
                    // separate units.
                    var unitId = Guid.NewGuid();
                    // A director adds a plain unit with no parent. Placement comes only from the
                    // anchor and relation boxes. The code doubles as the Macedonian name, and no
                    // positions are added.
                    if (role == "director")
                        return SaveDraftAsync(new
                        {
                            draftId = draft.DraftId,
                            version = draft.Version,
                            anchorUnitId = Value(anchor.SelectedItem) as Guid?,
                            relation = Value(relation.SelectedItem) as PlacementRelation?,
                            units = new[]
                            {
                                new
                                {
                                    unit = new
                                    {
                                        temporaryId = unitId,
                                        kind = "unit",
                                        code = addCode.Text.Trim(),
                                        parentTemporaryId = (Guid?)null
                                    },
                                    displayNameMk = addCode.Text.Trim(),
                                    displayNameEn = ""
                                }
                            },
                            positions = Array.Empty<object>()
                        });

                    // Only a Guid counts as a parent. The null entry leaves parentValue null.
                    object? parentValue = Value(parent.SelectedItem) is Guid guid ? guid : null;
                    // A code equal to "служба", ignoring case, makes the unit kind "service". Any
                    // other code gives "unit".
                    var kind = string.Equals(addCode.Text.Trim(), "служба", StringComparison.OrdinalIgnoreCase) ? "service" : "unit";
                    return SaveDraftAsync(new
                    {
                        draftId = draft.DraftId,
                        version = draft.Version,
                        anchorUnitId = parentValue is null ? null : Value(anchor.SelectedItem) as Guid?,
                        relation = parentValue is null ? null : Value(relation.SelectedItem) as PlacementRelation?,
                        units = new[]
                        {
                            new
                            {
                                unit = new
                                {
                                    temporaryId = unitId,
                                    kind,
                                    code = addCode.Text.Trim(),
                                    parentTemporaryId = parentValue
                                },
                                displayNameMk = addCode.Text.Trim(),
                                displayNameEn = ""
                            }
                        },
                        positions = Array.Empty<object>()
                    });
                }));
                // Only the mayor gets the combined form that adds a mayoralty unit and,
                // optionally, a sector under it.
                if (role == "mayor")
                {
                    var addSector = new TextBox { Header = T("Предлог сектор (опционално)", "Proposed sector (optional)") };
                    var addSectorName = new TextBox { Header = T("Име за сектор", "Sector display name") };
                    var addSectorCommander = new TextBox { Header = T("Име за командир", "Sector commander display name") };
                    var addSectorCapacity = Number(T("Број на вработени", "Number of employees"), 1, 1000, 1);
                    add.Children.Add(addSector);
                    add.Children.Add(addSectorName);
                    add.Children.Add(addSectorCommander);
                    add.Children.Add(addSectorCapacity);
                    add.Children.Add(Action(T("Запиши управна единица и сектор", "Add department and sector to draft"), () =>
                    {
                        // Each click creates fresh ids for the unit, the sector and both
                        // positions, so the sector and positions can refer to the new unit within
                        // one save.
                        Guid unitId = Guid.NewGuid(), sectorId = Guid.NewGuid(), mayorPositionId = Guid.NewGuid(), commanderPositionId = Guid.NewGuid();
                        object? parentValue = Value(parent.SelectedItem) as Guid?;
                        // A sector is included only when a parent unit is chosen and a sector code
                        // is entered. Otherwise just the mayoralty unit and its position are sent.
                        var sectorValue = parentValue is null || addSector.Text.Trim().Length == 0 ? null : new
                        {
                            temporaryId = sectorId,
                            code = addSector.Text.Trim(),
                            displayNameMk = addSectorName.Text.Trim(),
                            displayNameEn = ""
                        };
                        // The mayoralty unit always uses the code UO-001. When present, the sector
                        // is linked to it through parentTemporaryId = unitId.
                        object[] units = sectorValue is null
                            ? [new
                            {
                                unit = new
                                {
                                    temporaryId = unitId,
                                    kind = "mayoralty",
                                    code = "UO-001",
                                    parentTemporaryId = parentValue
                                },
                                displayNameMk = addCode.Text.Trim(),
                                displayNameEn = ""
                            }]
                            :
                        [
                            new
                            {
                                unit = new
                                {
                                    temporaryId = unitId,
                                    kind = "mayoralty",
                                    code = "UO-001",
                                    parentTemporaryId = parentValue
                                },
                                displayNameMk = addCode.Text.Trim(),
                                displayNameEn = ""
                            },
                            new
                            {
                                unit = new
                                {
                                    temporaryId = sectorId,
                                    kind = "sector",
                                    code = addSector.Text.Trim(),
                                    parentTemporaryId = unitId
                                },
                                displayNameMk = addSectorName.Text.Trim(),
                                displayNameEn = ""
                            }
                        ];
                        // The mayor position has code UO-001-M on the new unit. The commander
                        // position's code is the sector code plus "-010"; for example, sector S1
                        // gives S1-010. It is placed on the sector with title kind director.
                        object[] positions = sectorValue is null
                            ? [new
                            {
                                position = new
                                {
                                    temporaryId = mayorPositionId,
                                    unitTemporaryId = unitId,
                                    code = "UO-001-M",
                                    titleKind = "mayor",
                                    capacity = Capacity(addCapacity)
                                },
                                displayNameMk = addMayorName.Text.Trim(),
                                displayNameEn = ""
                            }]
                            :
                        [
                            new
                            {
                                position = new
                                {
                                    temporaryId = mayorPositionId,
                                    unitTemporaryId = unitId,
                                    code = "UO-001-M",
                                    titleKind = "mayor",
                                    capacity = Capacity(addCapacity)
                                },
                                displayNameMk = addMayorName.Text.Trim(),
                                displayNameEn = ""
                            },
                            new
                            {
                                position = new
                                {
                                    temporaryId = commanderPositionId,
                                    unitTemporaryId = sectorId,
                                    code = addSector.Text.Trim() + "-010",
                                    titleKind = "director",
                                    capacity = Capacity(addSectorCapacity)
                                },
                                displayNameMk = addSectorCommander.Text.Trim(),
                                displayNameEn = ""
                            }
                        ];
                        // As in the plain add, anchor and relation are sent only when a parent
                        // unit is chosen.
                        return SaveDraftAsync(new
                        {
                            draftId = draft.DraftId,
                            version = draft.Version,
                            anchorUnitId = parentValue is null ? null : Value(anchor.SelectedItem) as Guid?,
                            relation = parentValue is null ? null : Value(relation.SelectedItem) as PlacementRelation?,
                            units,
                            positions
                        });
                    }));
                }
                editor.Children.Add(new Expander { Header = T("Додади структурна единица", "Add organizational unit"), Content = add });
                commands.Content = editor;
            };
    }

    /// <summary>
    /// Reloads the entity list and rebuilds every card. Each save handler below calls this method
    /// again after its write, so the cards always show the post-write state.
    /// </summary>
    private async Task RefreshEntitiesAsync()
    {
        var list = await workspace.ReadAsync("entity.list", token);
        // asOf must be exactly yyyy-MM-dd. A missing value reads as "" and makes ParseExact throw
        // before anything is cleared.
        var asOf = DateOnly.ParseExact(Field(list, "asOf"), "yyyy-MM-dd");
        results.Children.Clear();
        if (list.GetProperty("canRegister").GetBoolean())
        {
            // The registration template is prefilled with new ids and zero codes and versions. The
            // relationship and director periods run from asOf to one year later, and both acts
            // start empty, for the user to edit as JSON.
            var input = new
            {
                entityId = Guid.NewGuid(),
                registration = new
                {
                    hostMunicipalityCode = 0,
                    registryVersion = 0,
                    relationshipId = Guid.NewGuid(),
                    relationshipActId = Guid.NewGuid(),
                    relationship = new { from = asOf, to = asOf.AddYears(1) },
                    directorPeriod = new { from = asOf, to = asOf.AddYears(1) },
                    directorAct = EmptyEvidence(asOf),
                    oversightAct = EmptyEvidence(asOf)
                }
            };
            results.Children.Add(EntityEditor(
                T("Евидентирај правна врска и директор", "Record relationship and director"),
                input,
                async value =>
                {
                    await WriteAsync("access.entity.register", value);
                    await RefreshEntitiesAsync();
                }));
        }

        // One card per listed entity. GetGuid and GetInt64 throw if the server sends these fields
        // in another form.
        foreach (var item in list.GetProperty("items").EnumerateArray())
        {
            var entityId = item.GetProperty("entityId").GetGuid();
            var host = Field(item, "hostMunicipalityCode");
            var version = item.GetProperty("registryVersion").GetInt64();
            var rawName = Field(item, "name");
            var relationship = item.GetProperty("relationship");
            // An entity without a name gets a generic title. The same title is passed on to the
            // nested workspace.
            var title = string.IsNullOrEmpty(rawName)
                ? T("Субјект со евидентирана правна врска", "Entity with recorded relationship")
                : rawName;
            var card = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 16) };
            card.Children.Add(Label(title, 20));
            card.Children.Add(Label(
                $"{EntityKind(Field(item, "kind"))} · {host} · {Field(item, "registrationNumber")}", 14));
            card.Children.Add(Label(
                $"{T("Правна врска", "Relationship")} · {RelationshipKind(Field(item, "relationshipKind"))} · {Field(relationship, "from")} – {Field(relationship, "to")}",
                14));
            // The legal-basis line appears only when relationshipAct is an object.
            if (item.GetProperty("relationshipAct").ValueKind == JsonValueKind.Object)
            {
                var evidence = item.GetProperty("relationshipAct");
                card.Children.Add(Label(
                    $"{T("Правен основ", "Legal basis")} · {Field(evidence, "number")} · {Field(evidence, "archiveReference")}",
                    14));
            }

            // Obligations are copied to an array because they are read twice: once for the
            // registry editor and once for the obligation rows.
            var obligations = item.GetProperty("obligations").EnumerateArray().ToArray();

            if (item.GetProperty("canEdit").GetBoolean())
            {
                // The registry editor starts from the current values. An empty kind defaults to
                // institution and an empty relationship kind to founder.
                card.Children.Add(EntityEditor(
                    T("Уреди регистар и обврски", "Edit registry and obligations"),
                    new
                    {
                        name = rawName,
                        kind = DefaultValue(Field(item, "kind"), "institution"),
                        registrationNumber = Field(item, "registrationNumber"),
                        relationshipKind = DefaultValue(Field(item, "relationshipKind"), "founder"),
                        founder = item.GetProperty("founder"),
                        ownership = item.GetProperty("ownershipPercent"),
                        obligations = obligations.Select(item => item.GetProperty("obligation"))
                    },
                    async registry =>
                    {
                        // The registry version read with the list is sent back with the edited
                        // registry.
                        await WriteAsync("entity.registry.save", new
                        {
                            entityId,
                            registryVersion = version,
                            registry
                        });
                        await RefreshEntitiesAsync();
                    }));
            }

            var leadership = new StackPanel { Spacing = 8 };
            // The director block appears only when directorUserId is a number that fits in an int.
            if (item.TryGetProperty("directorUserId", out var directorUser) &&
                directorUser.ValueKind == JsonValueKind.Number &&
                directorUser.TryGetInt32(out var userId))
            {
                leadership.Children.Add(Label(
                    T("Директор", "Director") + " · " + PersonLabel(userId, Field(item, "directorName")),
                    14));
                if (item.TryGetProperty("directorPeriod", out var period) && period.ValueKind == JsonValueKind.Object)
                    leadership.Children.Add(Label(Field(period, "from") + " – " + Field(period, "to"), 14));
                if (item.TryGetProperty("directorAct", out var directorAct) &&
                    directorAct.ValueKind == JsonValueKind.Object)
                    leadership.Children.Add(Label(
                        $"{T("Акт за назначување", "Appointment act")} · {Field(directorAct, "issuer")} · {Field(directorAct, "number")} · {Field(directorAct, "archiveReference")}",
                        14));
            }

            // Personnel managers get buttons that open the entity's own structure or grants panel
            // in place of the list.
            if (item.GetProperty("canManagePersonnel").GetBoolean())
            {
                leadership.Children.Add(Action(T("Структура и функции на субјектот", "Entity structure and functions"),
                    () => ShowEntityWorkspaceAsync(entityId, title, Structure)));
                leadership.Children.Add(Action(T("Дозволи на субјектот", "Entity access grants"),
                    () => ShowEntityWorkspaceAsync(entityId, title, Grants)));
            }

            // The leadership expander is added only if something was put in it.
            if (leadership.Children.Count > 0)
                card.Children.Add(new Expander { Header = T("Раководење и одговорности", "Leadership and responsibilities"), Content = leadership });

            foreach (var row in obligations)
            {
                var obligation = row.GetProperty("obligation");
                var period = obligation.GetProperty("period");
                card.Children.Add(Label(
                    $"{Field(obligation, "reportKind")} · {Field(obligation, "serviceCode")} · {Field(obligation, "municipalityCode")} · {Field(obligation, "territory")}\n{Field(obligation, "frequency")} · {Field(obligation, "deadline")} · {Field(obligation, "dataCategory")} · {Field(period, "from")} – {Field(period, "to")}",
                    14));
                // The oversight notice depends only on the row's hasOversight flag.
                if (row.GetProperty("hasOversight").GetBoolean())
                    card.Children.Add(Label(
                        T("Имате важечка дозвола за увид по оваа обврска.", "You have current oversight access for this obligation."),
                        14));
                // The oversight editor starts from the existing record when there is one.
                // Otherwise it starts from a template with no accepted id, the obligation's period
                // and empty evidence dated asOf.
                if (row.GetProperty("canAssign").GetBoolean())
                {
                    var obligationId = obligation.GetProperty("obligationId").GetGuid();
                    var expectedVersion = row.GetProperty("oversightVersion").GetInt64();
                    var existing = row.GetProperty("oversight");
                    var act = existing.ValueKind == JsonValueKind.Object
                        ? (object)existing
                        : new { acceptedId = (int?)null, period, evidence = EmptyEvidence(asOf) };
                    card.Children.Add(EntityEditor(
                        T("Евидентирај или одземи дозвола за увид", "Record or revoke oversight access"),
                        act,
                        async oversight =>
                        {
                            // Sends the entity, host, registry version, obligation id and the
                            // oversight version read with the list, together with the edited
                            // oversight.
                            await WriteAsync("entity.oversight.save", new
                            {
                                entityId,
                                municipalityCode = host,
                                registryVersion = version,
                                obligationId,
                                expectedVersion,
                                oversight
                            });
                            await RefreshEntitiesAsync();
                        }));
                }
            }

            results.Children.Add(card);
        }

        // The empty message depends on the item count. Cards shown to a registering user do not
        // hide it.
        if (list.GetProperty("items").GetArrayLength() == 0)
            results.Children.Add(Label(T("Нема субјекти во достапниот опфат.", "No entities in the accessible scope."), 14));
        refreshBeforeWrite = false;
    }

    private async Task ShowEntityWorkspaceAsync(Guid entityId, string title, string panel)
    {
        results.Children.Clear();
        // The back button reloads the entity list, which clears this nested view.
        results.Children.Add(Action(T("Назад кон субјектите", "Back to entities"), RefreshEntitiesAsync));
        results.Children.Add(Label(title, 22));
        // The nested panel works against the entity-scoped workspace, with role "director" and the
        // same token, and opens the requested section.
        var nested = new StructurePanel(workspace.ForEntity(entityId), language, panel, "director", token);
        // Работниот простор се содржи само во еден родител во секое време.
        var content = (UIElement)nested.View.Content!;
        // Without detaching the content from the nested view first, adding it to results would
        // fail.
        nested.View.Content = null;
        results.Children.Add(content);
        // The nested panel is opened only after its content is placed in this panel.
        await nested.OpenAsync();
    }

    /// <summary>
    /// Wraps a JSON text editor and a Save button in an expander. The value is shown indented with
    /// the shared serializer options, and on save the text is parsed and passed to submit.
    /// </summary>
    private Expander EntityEditor(string header, object value, Func<JsonElement, Task> submit)
    {
        var card = new StackPanel { Spacing = 8 };
        var input = new TextBox
        {
            Header = T("Податоци за дејството (JSON)", "Action data (JSON)"),
            Text = JsonSerializer.Serialize(value, new JsonSerializerOptions(StructureWorkspace.Json)
            {
                WriteIndented = true
            }),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 400
        };
        card.Children.Add(input);
        card.Children.Add(Action(T("Запиши", "Save"), async () =>
        {
            // The document is disposed when the handler ends. Submit must finish using the element
            // before it returns, which the awaited saves above do.
            using var document = JsonDocument.Parse(input.Text);
            // Only a JSON object is accepted. Arrays and scalars throw before anything is written.
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException();
            await submit(document.RootElement);
        }));
        return new Expander { Header = header, Content = card };
    }

    /// <summary>
    /// Creates an evidence template with a fresh actId on each call and empty issuer, number and
    /// archive reference.
    /// </summary>
    private static object EmptyEvidence(DateOnly issuedOn)
    {
        return new
        {
            actId = Guid.NewGuid(),
            issuer = "",
            number = "",
            issuedOn,
            archiveReference = ""
        };
    }

    /// <summary>
    /// Returns the fallback only for an empty value.
    /// </summary>
    private static string DefaultValue(string value, string fallback) => value.Length == 0 ? fallback : value;

    /// <summary>
    /// Unknown or empty entity kinds fall to the generic related-entity label.
    /// </summary>
    private string EntityKind(string value) => value switch
    {
        "public-enterprise" => T("Јавно претпријатие", "Public enterprise"),
        "institution" => T("Установа", "Institution"),
        "company" => T("Друштво", "Company"),
        "contractor" => T("Договорен вршител", "Contracted provider"),
        "service" => T("Служба", "Service"),
        _ => T("Поврзан субјект", "Related entity")
    };

    /// <summary>
    /// Unknown or empty relationship kinds fall to the generic recorded-relationship label.
    /// </summary>
    private string RelationshipKind(string value) => value switch
    {
        "founder" => T("Основач", "Founder"),
        "shareholder" => T("Сопственичко учество", "Shareholding"),
        "contract" => T("Договор", "Contract"),
        "intermunicipal" => T("Меѓуопштинска соработка", "Intermunicipal cooperation"),
        "city-coordination" => T("Град Скопје и општина во градот", "City of Skopje and a city municipality"),
        _ => T("Евидентирана врска", "Recorded relationship")
    };
}
