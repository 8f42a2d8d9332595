/*
 * Runs the structure panel's command box and draft workflow against the workspace service. A
 * command chosen in the select box is sent with the JSON object typed into the input box: reads go
 * through workspace.ReadAsync, writes through WriteAsync, and the reply is shown indented in the
 * output block. The confirmation form reads the current draft. It offers publishing for a
 * confirmed draft, and confirming or discarding for any other draft. Each of these actions
 * rebuilds the form by calling ConfirmAsync again. Draft units and positions are edited in dialogs
 * built by AskAsync and saved one item at a time through draft.save.
 */
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    /// <summary>
    /// The select items carry an (operation, write) tuple in their Tag, which RunCommandAsync
    /// pattern-matches to pick the read or write path.
    /// </summary>
    private ComboBox select = null!;
    private TextBox input = null!;
    private TextBlock output = null!;

    /// <summary>Adds a command to the action box: its operation and whether it writes travel in the Tag.</summary>
    private void Action(string operation, string mk, string en, bool write) =>
        select.Items.Add(new ComboBoxItem { Content = T(mk, en), Tag = (operation, write) });

    private void Render(JsonElement response) =>
        output.Text = JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });

    private async Task RunCommandAsync()
    {
        // With no selection, or an item whose Tag is not a (string, bool) tuple, the method
        // returns without doing anything.
        if (select.SelectedItem is not ComboBoxItem { Tag: (string method, bool isWrite) }) return;
        // Malformed JSON throws here. The document stays undisposed until the method ends, so its
        // RootElement stays valid across the awaited call.
        using var values = JsonDocument.Parse(input.Text);
        // Only a JSON object is accepted, so input such as [] or 5 throws before anything is sent.
        if (values.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException();
        // The old reply is cleared first, so a call that throws leaves the output empty rather
        // than stale.
        output.Text = "";
        var response = isWrite
            ? await WriteAsync(method, values.RootElement)
            : await workspace.ReadAsync(method, token, values.RootElement);
        Render(response);
        if (!isWrite) return;
        // Activation raises StructureActivated and refreshes in every section. The other three
        // draft writes refresh only while the Structure section is showing, because the or-pattern
        // applies to method alone.
        if (method == "draft.activate")
        {
            StructureActivated?.Invoke();
            await RefreshAsync();
        }
        else if (section == Structure && method is "draft.create" or "draft.save" or "draft.discard")
            await RefreshAsync();
    }

    /// <summary>
    /// Follows nextCursor page by page, 100 acts per request, until the cursor is null or empty. A
    /// JSON null items array adds nothing.
    /// </summary>
    private async Task<StructurePlacementAct[]> SearchActsAsync(string kind)
    {
        var acts = new List<StructurePlacementAct>();
        string? cursor = null;
        do
        {
            var page = await workspace.ReadAsync("acts.list", token, new { kind, cursor, limit = 100 });
            acts.AddRange(JsonSerializer.Deserialize<StructurePlacementAct[]>(
                page.GetProperty("items"), StructureWorkspace.Json) ?? []);
            cursor = Field(page, "nextCursor");
        } while (!string.IsNullOrEmpty(cursor));
        return acts.ToArray();
    }

    private async Task ConfirmAsync()
    {
        form.Children.Clear();
        // The form is cleared before this read, so it stays empty while the draft loads and if the
        // read fails.
        var draftResponse = await workspace.ReadAsync("draft.get", token);
        refreshBeforeWrite = false;
        var draft = JsonSerializer.Deserialize<StructureDraft>(
            draftResponse.GetProperty("draft"), StructureWorkspace.Json);
        // A JSON null draft deserializes to null and leaves only the message.
        if (draft is null)
        {
            form.Children.Add(Label(T("Нема нацрт за објава.", "There is no draft to publish.")));
            return;
        }
        if (draft.Status == "confirmed")
        {
            form.Children.Add(Label(T("Потврден нацрт · важи од", "Confirmed draft · effective from") + " "
                + Field(draftResponse.GetProperty("draft"), "validFrom")));
            // Publishing sends the VersionId and Revision read when this form was built, then
            // refreshes, raises StructureActivated and rebuilds this form.
            form.Children.Add(Action(T("Објави потврден нацрт", "Publish confirmed draft"), async () =>
            {
                await WriteAsync("draft.activate", new { draft.VersionId, draft.Revision });
                await RefreshAsync();
                StructureActivated?.Invoke();
                await ConfirmAsync();
            }));
            return;
        }
        form.Children.Add(Label(T("Потврдата и објавата се однесуваат на целиот нацрт на структурата.", "Confirmation and publication apply to the entire structure draft.")));
        var effectiveField = DateField(T("Датум на примена", "Effective date"));
        // Both act searches finish before any field is added to the form.
        var organizationChoice = Choice(T("Акт за организација", "Organization act"),
            await SearchActsAsync("organization"), ActLabel);
        var systematizationChoice = Choice(T("Акт за систематизација", "Systematization act"),
            await SearchActsAsync("systematization"), ActLabel);
        form.Children.Add(effectiveField);
        form.Children.Add(organizationChoice);
        form.Children.Add(systematizationChoice);
        form.Children.Add(Action(T("Потврди го нацртот", "Confirm draft"), async () =>
        {
            var effective = Picked(effectiveField);
            var organization = Selected<StructurePlacementAct>(organizationChoice);
            var systematization = Selected<StructurePlacementAct>(systematizationChoice);
            // No write happens unless a date and both acts are chosen, and each act is in force on
            // that date as InPeriod judges its EffectiveFrom and EffectiveTo.
            if (effective is null || organization is null || systematization is null
                || !InPeriod(organization.EffectiveFrom, organization.EffectiveTo, effective.Value)
                || !InPeriod(systematization.EffectiveFrom, systematization.EffectiveTo, effective.Value))
                throw new FormatException();
            // The draft's VersionId and Revision come from the read at the top of ConfirmAsync,
            // not from a fresh read.
            await WriteAsync("draft.confirm", new
            {
                draft.VersionId, draft.Revision, effectiveFrom = effective.Value,
                organizationActId = organization.ActId, systematizationActId = systematization.ActId
            });
            await RefreshAsync();
            await ConfirmAsync();
        }));
        // An unconfirmed draft can also be given up, at the revision read here, once the user agrees.
        form.Children.Add(Action(T("Откажи го нацртот", "Discard draft"), async () =>
        {
            if (!await AskAsync(T("Да се откаже нацртот?", "Discard this draft?"))) return;
            await WriteAsync("draft.discard", new { draft.VersionId, draft.Revision });
            await RefreshAsync();
            await ConfirmAsync();
        }));
    }

    private async Task<LeadershipView> LoadLeadershipAsync(DalmeTix.Services.StructureUnit unit, StackPanel overview,
        TextBlock receipt, StackPanel editor, Func<Task> reload, Func<LeadershipView> selectedPolicy)
    {
        // The unit's leadership is read as of the date in the date picker.
        var response = await workspace.ReadAsync("leadership.get", token,
            new { unitId = unit.UnitId, asOf = Picked(date) });
        // The whole response is taken as the view, and a JSON null throws FormatException.
        var state = JsonSerializer.Deserialize<LeadershipView>(response, StructureWorkspace.Json)
            ?? throw new FormatException();
        refreshBeforeWrite = false;
        overview.Children.Clear();
        // The overview is rebuilt from the new state, and reload, selectedPolicy and the editor
        // panel are handed on to Build.
        Build(overview, unit, state, reload, selectedPolicy, editor);
        return state;
    }

    /// <summary>
    /// Saves to the draft, then reopens the editor on the draft as read back, so the next save
    /// carries the new revision.
    /// </summary>
    private async Task SaveDraftAsync(object changes)
    {
        await WriteAsync("draft.save", changes);
        var saved = JsonSerializer.Deserialize<StructureDraft>(
            (await workspace.ReadAsync("draft.get", token)).GetProperty("draft"), StructureWorkspace.Json);
        // When the read-back draft is null, the editor is not reopened.
        if (saved is not null) openDraftEditor?.Invoke(saved);
    }

    /// <summary>
    /// Passing null capacity hides the employee count. The unit keeps its temporary id, kind and
    /// parent, so only its code and names change, and no positions are sent.
    /// </summary>
    private Task EditUnitAsync(StructureDraft draft, StructureDraftUnit unit) => EditDraftItemAsync(unit.Label(language.Code),
        unit.Code, unit.OfficialNames, null, (code, mk, en, _) => new
        {
            draftId = draft.DraftId, version = draft.Version,
            units = new[] { new { unit = new { temporaryId = unit.TemporaryId, kind = unit.Kind, code, parentTemporaryId = unit.ParentTemporaryId }, displayNameMk = mk, displayNameEn = en } },
            positions = Array.Empty<object>()
        });

    /// <summary>
    /// The position keeps its temporary id, unit and title kind, while the code, names and the
    /// capacity from the dialog are replaced. No units are sent.
    /// </summary>
    private Task EditPositionAsync(StructureDraft draft, StructureDraftPosition position) => EditDraftItemAsync(position.Label(language.Code),
        position.Code, position.OfficialNames, position.Capacity, (code, mk, en, capacity) => new
        {
            draftId = draft.DraftId, version = draft.Version, units = Array.Empty<object>(),
            positions = new[] { new { position = new { temporaryId = position.TemporaryId, unitTemporaryId = position.UnitTemporaryId, code, titleKind = position.TitleKind, capacity }, displayNameMk = mk, displayNameEn = en } }
        });

    /// <summary>
    /// One draft unit or position in a dialog: its code, its names and, for a position, its
    /// number of employees; an agreed dialog saves that one item through draft.save.
    /// </summary>
    private async Task EditDraftItemAsync(string title, string currentCode, StructureName[] names, int? capacity,
        Func<string, string, string, int, object> changes)
    {
        // Language tags match case-insensitively, and a missing name starts as an empty box.
        string Name(string tag) => names.FirstOrDefault(name => string.Equals(name.LanguageTag, tag, StringComparison.OrdinalIgnoreCase))?.Text ?? "";
        var code = new TextBox { Header = T("Шифра", "Code"), Text = currentCode };
        var mk = new TextBox { Header = T("Име на македонски", "Macedonian name"), Text = Name("mk") };
        var en = new TextBox { Header = T("Име на англиски", "English name"), Text = Name("en") };
        // Employees range from 1 to 1000 and start at the current capacity, or 1 when there is
        // none.
        var count = Number(T("Број на вработени", "Number of employees"), 1, 1000, capacity ?? 1);
        if (capacity is null) count.Visibility = Visibility.Collapsed;
        if (!await AskAsync(title, code, mk, en, count)) return;
        // Code and Macedonian name must both pass Clean or the save throws. The English name is
        // only trimmed and may be empty.
        if (Clean(code) is not { } newCode || Clean(mk) is not { } macedonian) throw new FormatException();
        // The four dialog values are handed to the caller's changes builder, which shapes the
        // draft.save payload.
        await SaveDraftAsync(changes(newCode, macedonian, en.Text.Trim(), Capacity(count)));
    }

    /// <summary>Shows a dialog over the panel; true when the user agrees.</summary>
    private async Task<bool> AskAsync(string title, params UIElement[] fields)
    {
        var content = new StackPanel { Spacing = 8 };
        foreach (var field in fields) content.Children.Add(field);
        var dialog = new ContentDialog { XamlRoot = page.XamlRoot, Title = title, Content = content,
            PrimaryButtonText = T("Во ред", "OK"), CloseButtonText = T("Назад", "Back") };
        // Back, or closing the dialog any other way, returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private static NumberBox Number(string header, int minimum, int maximum, int value) =>
        new() { Header = header, Minimum = minimum, Maximum = maximum, Value = value, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };

    /// <summary>A cleared box counts as one employee.</summary>
    private static int Capacity(NumberBox box) => double.IsNaN(box.Value) ? 1 : (int)box.Value;

    /// <summary>
    /// The tag stored here is read back by Value, which returns null for anything that is not a
    /// ComboBoxItem.
    /// </summary>
    private static void ComboItem(ComboBox box, string label, object? value) => box.Items.Add(new ComboBoxItem { Content = label, Tag = value });

    private static object? Value(object? item) => (item as ComboBoxItem)?.Tag;

    /// <summary>
    /// SiblingOf reads as beside, while ChildOf or a null relation reads as below. A null anchor
    /// names the future director's unit, and any other anchor is shown as its Guid text.
    /// </summary>
    private string PlacementPreview(Guid? anchor, PlacementRelation? relation) =>
        (relation == PlacementRelation.SiblingOf ? T("Новата единица ќе стои настрана од", "The new unit will stand beside")
            : T("Новата единица ќе стои под", "The new unit will stand below")) + " " +
        (anchor is null ? T("единицата на идниот директор", "the future director's unit") : anchor.Value.ToString());

    private enum PlacementRelation { ChildOf, SiblingOf }
}
