/*
 * Builds StructureWorkspace for MK-307 over a fake sender. The sender records each operation with
 * its field dictionary and answers with the given reply, or an empty JSON object by default. The
 * tests check the operation prefix, how the municipality, entity id and request id are merged into
 * the fields, and how the migration mode picks legacy navigation.
 */
using System.Text.Json;
using DalmeTix.Services;
using Xunit;

namespace DalmeTix.Tests;

public class StructureWorkspaceTests
{
    private readonly List<(string Operation, Dictionary<string, JsonElement> Values)> sent = [];

    private StructureWorkspace Workspace(Func<string, JsonElement>? reply = null) => new("MK-307", (operation, values, _) =>
    {
        // The cast only works if the workspace hands its fields to the sender as a Dictionary of
        // JsonElement.
        sent.Add((operation, (Dictionary<string, JsonElement>)values!));
        return Task.FromResult(reply?.Invoke(operation) ?? JsonSerializer.SerializeToElement(new { }));
    });

    [Fact]
    public async Task ReadsAndWritesArePrefixedAndCarryTheMunicipalityAfterTheCallersFields()
    {
        var workspace = Workspace();
        var entity = Guid.NewGuid();

        // The caller's municipalityCode MK-999 ends up as MK-307, because the workspace adds its
        // own code after the caller's fields.
        await workspace.ReadAsync("grants.list", CancellationToken.None, new { municipalityCode = "MK-999", unitId = 7 });
        // ForEntity adds entityId, and a write given no request id gets a new one that is not
        // Guid.Empty.
        await workspace.ForEntity(entity).WriteAsync("draft.save", new { name = "x" }, CancellationToken.None);
        var retry = Guid.NewGuid();
        // A request id passed in is sent unchanged, so the same write can be repeated under one
        // id.
        await workspace.WriteAsync("draft.save", new { }, CancellationToken.None, retry);

        Assert.Equal(["dalmetix.structure.grants.list", "dalmetix.structure.draft.save", "dalmetix.structure.draft.save"], sent.Select(s => s.Operation));
        var read = sent[0].Values;
        Assert.Equal("MK-307", read["municipalityCode"].GetString());
        Assert.Equal(7, read["unitId"].GetInt32());
        // Reads carry neither a request id nor an entity id.
        Assert.False(read.ContainsKey("requestId"));
        Assert.False(read.ContainsKey("entityId"));
        var write = sent[1].Values;
        Assert.Equal(entity, write["entityId"].GetGuid());
        Assert.Equal("x", write["name"].GetString());
        Assert.NotEqual(Guid.Empty, write["requestId"].GetGuid());
        Assert.Equal(retry, sent[2].Values["requestId"].GetGuid());
    }

    [Fact]
    public async Task LegacyNavigationFollowsTheModeAndFallsBackOnlyForUnsupportedOperations()
    {
        Assert.True(await Workspace(_ => JsonSerializer.SerializeToElement(new { mode = "legacy" })).UseLegacyNavigationAsync(CancellationToken.None));
        Assert.False(await Workspace(_ => JsonSerializer.SerializeToElement(new { mode = "official" })).UseLegacyNavigationAsync(CancellationToken.None));
        // Both workspaces above write to the one sent list, so index 0 holds the first call, which
        // asks for the migration mode.
        Assert.Equal("dalmetix.structure.migration.mode", sent[0].Operation);

        // Only the unknown-operation code turns into false; any other code, such as server-error,
        // reaches the caller as the exception.
        var unsupported = new StructureWorkspace("MK-307", (_, _, _) => Task.FromException<JsonElement>(new XNetApiException("unknown-operation")));
        Assert.False(await unsupported.UseLegacyNavigationAsync(CancellationToken.None));
        var failing = new StructureWorkspace("MK-307", (_, _, _) => Task.FromException<JsonElement>(new XNetApiException("server-error")));
        Assert.Equal("server-error", (await Assert.ThrowsAsync<XNetApiException>(() => failing.UseLegacyNavigationAsync(CancellationToken.None))).Code);
    }
}
