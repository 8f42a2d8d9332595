using System.Text.Json;
using DalmeTix.Infrastructure;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class StructurePanel
{
    private async Task ActivateAsync()
    {
        // Each command item carries its method name and a write flag in its Tag; an unselected or
        // untagged item does nothing.
        if (select.SelectedItem is not ComboBoxItem { Tag: (string method, bool isWrite) }) return;
        // Parameters must be a JSON object; invalid JSON throws from Parse and a non-object root
        // throws FormatException before anything is sent.
        using var values = JsonDocument.Parse(input.Text);
        if (values.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException();
        output.Text = "";
        var response = isWrite
            ? await WriteAsync(method, values.RootElement)
            : await workspace.ReadAsync(method, workspaceId, values.RootElement);
        Render(response);
        if (!isWrite) return;
        // Publishing changes the live structure, so listeners are told before the panel reloads;
        // create, save and discard only need a reload while the structure view is showing.
        if (method == "draft.activate")
        {
            StructureActivated?.Invoke();
            await RefreshAsync();
        }
        else if (workspaceState == Structure && method is "draft.create" or "draft.save" or "draft.discard")
            await RefreshAsync();
    }

    private async Task<StructurePlacementAct[]> SearchActsAsync(string kind)
    {
        var acts = new List<StructurePlacementAct>();
        string? cursor = null;
        // Pages of 100 are requested until the server returns no nextCursor; an empty or missing
        // cursor ends the loop, and a missing items array adds nothing.
        do
        {
            var page = await workspace.ReadAsync("acts.list", workspaceId, new { kind, cursor, limit = 100 });
            acts.AddRange(JsonSerializer.Deserialize<StructurePlacementAct[]>(
                page.GetProperty("items"), StructureWorkspace.Json) ?? []);
            cursor = Field(page, "nextCursor");
        } while (!string.IsNullOrEmpty(cursor));
        return acts.ToArray();
    }

    private async Task ConfirmAsync()
    {
        form.Children.Clear();
        var draftResponse = await workspace.ReadAsync("draft.get", workspaceId);
        // Cleared right after a fresh draft read, so the confirm and publish writes below go out
        // with the revision just read instead of forcing another refresh first.
        refreshBeforeWrite = false;
        var draft = JsonSerializer.Deserialize<StructureDraft>(
            draftResponse.GetProperty("draft"), StructureWorkspace.Json);
        if (draft is null)
        {
            form.Children.Add(Label(T("Нема нацрт за објава.", "There is no draft to publish.")));
            return;
        }
        // A confirmed draft only offers publishing; VersionId and Revision are sent so the server
        // can reject a draft that changed since it was read.
        if (draft.Status == "confirmed")
        {
            form.Children.Add(Label(T("Потврден нацрт · важи од", "Confirmed draft · effective from") + " "
                + Field(draftResponse.GetProperty("draft"), "validFrom")));
            form.Children.Add(Action(T("Објави потврден нацрт", "Publish confirmed draft"), async () =>
            {
                await WriteAsync("draft.activate", new { draft.VersionId, draft.Revision });
                await RefreshAsync();
                StructureActivated?.Invoke();
                // Rebuilds the form from the new server state, so after publishing it shows the
                // next draft or the no-draft message.
                await ConfirmAsync();
            }));
            return;
        }
        form.Children.Add(Label(T("Потврдата и објавата се однесуваат на целиот нацрт на структурата.", "Confirmation and publication apply to the entire structure draft.")));
        var effectiveField = DateField(T("Датум на примена", "Effective date"));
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
            // Both acts must be valid on the chosen effective date; any missing choice or an act
            // outside its period rejects the confirmation before writing.
            if (effective is null || organization is null || systematization is null
                || !InPeriod(organization.EffectiveFrom, organization.EffectiveTo, effective.Value)
                || !InPeriod(systematization.EffectiveFrom, systematization.EffectiveTo, effective.Value))
                throw new FormatException();
            await WriteAsync("draft.confirm", new
            {
                draft.VersionId, draft.Revision, effectiveFrom = effective.Value,
                organizationActId = organization.ActId, systematizationActId = systematization.ActId
            });
            await RefreshAsync();
            await ConfirmAsync();
        }));
    }

    private async Task LoadLeadershipAsync(DalmeTix.Services.StructureUnit unit, StackPanel overview,
        TextBlock receipt, StackPanel editor, Func<LeadershipView?> selectedPolicy)
    {
        var response = await workspace.ReadAsync("leadership.get", workspaceId,
            new { unitId = unit.UnitId, asOf = Picked(date) });
        var state = JsonSerializer.Deserialize<LeadershipView>(response, StructureWorkspace.Json)
            ?? throw new FormatException();
        // The leadership just read is current, so the next write need not refresh first.
        refreshBeforeWrite = false;
        overview.Children.Clear();
        LeadershipOverview(overview, state);
    }
}
