/*
 * Sends commands to a central server as JSON envelopes and checks each reply before handing back
 * its data. LoginAsync sends "user.login" with the given credentials, checks the returned user and
 * access, and only then stores the credentials. SendAsync reuses them for later commands and fails
 * with "login-required" until a login succeeds, or after SignOut. Every rejected reply surfaces as
 * XNetApiException carrying a short code. One HttpClient and one session id last for the client's
 * lifetime, and Dispose clears the credentials and the client.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DalmeTix.Services;

internal sealed record XNetAccess(
    string MunicipalityCode,
    string NameMk,
    string NameEn,
    string Role,
    string Department,
    long Version);

internal sealed record XNetUser(
    int UserId,
    string Username,
    string Email,
    string Name,
    string Surname,
    XNetAccess Access)
{
    /// <summary>
    /// Joins the non-blank parts of Name and Surname with a space and falls back to Username when
    /// both are blank; for example, Name "Ana" with Surname " " gives "Ana".
    /// </summary>
    public string DisplayName =>
        string.Join(" ", new[] { Name, Surname }.Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } full
            ? full
            : Username;
}

/// <summary>
/// The code string also serves as the exception message, so callers can branch on Code or show
/// Message.
/// </summary>
internal sealed class XNetApiException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>
/// Client for the command API of the central server.
/// </summary>
internal sealed class XNetApiClient : IDisposable
{
    public const string AppId = "dalmetix";
    public const string Endpoint = "https://server.example:50443/api/commands";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    // DALMETIX_ENDPOINT points a run or a test at another server; without it the constant is used.
    private readonly string requestEndpoint = Environment.GetEnvironmentVariable("DALMETIX_ENDPOINT") is { Length: > 0 } endpoint ? endpoint : Endpoint;
    private readonly Guid clientSessionId;
    /// <summary>
    /// Held in memory as plain strings after a successful login and sent inside the envelope of
    /// every later command.
    /// </summary>
    private string? authenticatedUsername;
    private string? authenticatedPassword;

    public async Task<XNetUser> LoginAsync(
        string username,
        string password,
        string municipalityCode,
        CancellationToken cancellationToken)
    {
        var data = await SendCoreAsync("user.login", username, password, new { municipalityCode }, cancellationToken);
        XNetUser? user;
        try
        {
            user = JsonSerializer.Deserialize<XNetUser>(data, JsonOptions);
        }
        catch (JsonException)
        {
            throw new XNetApiException("invalid-response");
        }

        // The reply is rejected unless the access belongs to the requested municipality and the
        // role is one of the four known values; "council_chair" is accepted only when logging in
        // to "MK-307".
        if (user is null || user.UserId <= 0 || string.IsNullOrWhiteSpace(user.Username) ||
            user.Access is null || user.Access.MunicipalityCode != municipalityCode ||
            user.Access.Role is not ("mayor" or "employee" or "department_head" or "council_chair") ||
            (user.Access.Role == "council_chair" && municipalityCode != "MK-307"))
            throw new XNetApiException("invalid-response");
        // Credentials are stored only after every check passes, so a failed login leaves any
        // earlier stored credentials untouched.
        authenticatedUsername = username;
        authenticatedPassword = password;
        return user;
    }

    /// <summary>
    /// Both null checks run before SendCoreAsync is called, so no request reaches the network
    /// without a prior login.
    /// </summary>
    internal Task<System.Text.Json.JsonElement> SendAsync(string operation, object data, CancellationToken ct) =>
        SendCoreAsync(operation, authenticatedUsername ?? throw new XNetApiException("login-required"),
            authenticatedPassword ?? throw new XNetApiException("login-required"), data, ct);

    internal void SignOut()
    {
        authenticatedUsername = null;
        authenticatedPassword = null;
    }

    private async Task<JsonElement> SendCoreAsync(
        string operation,
        string username,
        string password,
        object data,
        CancellationToken cancellationToken)
    {
        var messageId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // Each request gets fresh message and correlation ids, with sequence fixed at 1 and an
        // expiry two minutes after creation.
        var request = new
        {
            schemaVersion = 1,
            messageId,
            sender = new { username, password },
            client = new { appId = AppId, version = "1.0.0", sessionId = clientSessionId },
            correlation = new { correlationId = Guid.NewGuid(), sequence = 1 },
            operation,
            createdAtUtc = now,
            expiresAtUtc = now.AddMinutes(2),
            data,
        };

        using var response = await http.PostAsJsonAsync(requestEndpoint, request, JsonOptions, cancellationToken);
        XNetResponse? parsed;
        try
        {
            parsed = await response.Content.ReadFromJsonAsync<XNetResponse>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            throw new XNetApiException("invalid-response");
        }

        // Matching the message id and operation ties the reply to this exact request; a reply to
        // any other message counts as invalid.
        if (parsed is null || parsed.SchemaVersion != 1 || parsed.ReplyToMessageId != messageId || parsed.Operation != operation)
            throw new XNetApiException("invalid-response");
        // The envelope checks run first, so an error response whose body cannot be parsed gives
        // "invalid-response" rather than a server code.
        if (!response.IsSuccessStatusCode || parsed.Status != "completed")
            throw new XNetApiException(parsed.Error?.Code ?? "server-error");
        return parsed.Data;
    }

    public void Dispose()
    {
        SignOut();
        http.Dispose();
    }

    public XNetApiClient()
    {
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) // /api is a JSON RPC endpoint; a redirect is suspect and must not receive credentials.
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Fixed for this instance and sent with every request, so the server can group all of its
        // calls.
        clientSessionId = Guid.NewGuid();
    }

    /// <summary>
    /// Read with web JSON defaults, so camelCase property names in the reply bind to these members.
    /// </summary>
    private sealed record XNetResponse(
        int SchemaVersion,
        Guid ReplyToMessageId,
        string Operation,
        string Status,
        JsonElement Data,
        XNetError? Error);

    private sealed record XNetError(string Code);
}
