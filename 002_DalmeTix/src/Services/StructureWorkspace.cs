/*
 * Wraps a caller-supplied send delegate so that every structure request names a
 * "dalmetix.structure." operation and carries the municipality code. It also carries the entity id
 * when the instance came from ForEntity. Reads and writes share one path, and writes also carry a
 * request id. On top of this, helpers read the whole structure snapshot and ask whether legacy
 * navigation is active.
 */
using System.Text.Json;

namespace DalmeTix.Services;

internal sealed class StructureWorkspace(string municipalityCode, Func<string, object?, CancellationToken, Task<JsonElement>> send, Guid? entityId = null)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal StructureWorkspace ForEntity(Guid id) => new(municipalityCode, send, id);
    internal Task<JsonElement> ReadAsync(string operation, CancellationToken token, object? filters = null) => SendAsync(operation, filters, token, false);
    internal Task<JsonElement> WriteAsync(string operation, object values, CancellationToken token, Guid? requestId = null) => SendAsync(operation, values, token, true, requestId);
    private Task<JsonElement> SendAsync(string operation, object? fields, CancellationToken token, bool write, Guid? requestId = null)
    {
        // Fields are round-tripped through JSON with web defaults (camelCase) into a dictionary,
        // so any object shape can be sent; the fixed keys added next override same-named fields.
        var values = fields is null ? [] : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.SerializeToElement(fields, Json), Json) ?? throw new FormatException();
        values["municipalityCode"] = JsonSerializer.SerializeToElement(municipalityCode);
        if (entityId is { } id) values["entityId"] = JsonSerializer.SerializeToElement(id);
        // A new Guid is made per call unless the caller supplies one.
        if (write) values["requestId"] = JsonSerializer.SerializeToElement(requestId ?? Guid.NewGuid());
        return send("dalmetix.structure." + operation, values, token);
    }
    /// <summary>
    /// A null deserialization result is reported as invalid-response.
    /// </summary>
    internal async Task<StructureSnapshot> ReadStructureAsync(CancellationToken token, DateOnly? asOf = null) =>
        JsonSerializer.Deserialize<StructureSnapshot>(await ReadAsync("get", token, new { asOf }), Json) ?? throw new XNetApiException("invalid-response");

    /// <summary>
    /// Servers that refuse or do not know the migration.mode operation count as not legacy; other
    /// API errors propagate.
    /// </summary>
    internal async Task<bool> UseLegacyNavigationAsync(CancellationToken token)
    {
        try
        {
            var migration = await ReadAsync("migration.mode", token);
            return migration.GetProperty("mode").GetString() == "legacy";
        }
        catch (XNetApiException ex) when (ex.Code is "operation-not-allowed-for-client" or "unknown-operation" or "unsupported-operation") { return false; }
    }
}

internal sealed record StructureSnapshot(StructureVersion StructureVersion, StructureUnit[] Units, StructurePosition[] Positions, StructureLeadership[] LeadershipSlots);
