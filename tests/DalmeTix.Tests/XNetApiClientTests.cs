/*
 * Each test gets its own listener on a free loopback port and a client built while
 * DALMETIX_ENDPOINT points at it. ServeAsync records each request body and answers with the
 * current reply function, which by default echoes the request into a completed envelope with empty
 * data. Most tests log in first through LoginAsync. They then check that later commands carry the
 * login's credentials and session, that login replies breaking the access rules or replies naming
 * another message or operation are refused, and that failure statuses surface the right error
 * code.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalmeTix.Services;
using Xunit;

namespace DalmeTix.Tests;

/// <summary>
/// Runs XNetApiClient against a small command server on 127.0.0.1, pointed at through DALMETIX_ENDPOINT.
/// </summary>
[Collection("environment")]
public sealed class XNetApiClientTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<JsonNode> requests = [];
    /// <summary>
    /// Tests swap this function before sending, and the serve loop reads it for each request, so a
    /// swap applies from the next request on.
    /// </summary>
    private Func<JsonNode, (HttpStatusCode, object)> reply = request => (HttpStatusCode.OK, Completed(request, new { }));
    private readonly XNetApiClient client;

    public XNetApiClientTests()
    {
        // Binding port 0 makes the OS choose an unused port, which is freed again for the
        // HttpListener.
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The serve loop is not awaited; it ends when Dispose closes the listener, because
        // GetContextAsync then throws.
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("DALMETIX_ENDPOINT", $"http://127.0.0.1:{port}/api/commands");
        client = new XNetApiClient();
        // The variable is cleared at once so it does not reach other tests in the environment
        // collection; the tests only work if the client reads it while being constructed.
        Environment.SetEnvironmentVariable("DALMETIX_ENDPOINT", null);
    }

    public void Dispose()
    {
        client.Dispose();
        listener.Close();
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = JsonNode.Parse(context.Request.InputStream)!;
            // Each request is recorded before its reply is built, so a reply the client refuses
            // still counts in requests.
            lock (requests) requests.Add(request);
            var (status, body) = reply(request);
            context.Response.StatusCode = (int)status;
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// The reply echoes the request's messageId and operation, which the client compares with what
    /// it sent; the error is null unless a code is given.
    /// </summary>
    private static object Completed(JsonNode request, object data, string status = "completed", string? error = null) => new
    {
        schemaVersion = 1,
        replyToMessageId = request["messageId"]!.GetValue<Guid>(),
        operation = request["operation"]!.GetValue<string>(),
        status,
        data,
        error = error is null ? null : new { code = error },
    };

    /// <summary>
    /// Only the municipality and role in the access block change between calls; every other field
    /// is fixed.
    /// </summary>
    private static object User(string municipality, string role) => new
    {
        userId = 12, username = "ana", email = "ana@example.org", name = "Ана", surname = "",
        access = new { municipalityCode = municipality, nameMk = "Кичево", nameEn = "Kichevo", role, department = "", version = 1 },
    };

    private Task<XNetUser> LoginAsync(string municipality = "MK-307", string role = "mayor")
    {
        reply = request => (HttpStatusCode.OK, Completed(request, User(municipality, role)));
        // The login always asks for MK-307, so any other municipality in the reply differs from
        // the one requested.
        return client.LoginAsync("ana", "secret", "MK-307", CancellationToken.None);
    }

    private static async Task<string> CodeAsync(Func<Task> call) => (await Assert.ThrowsAsync<XNetApiException>(call)).Code;

    [Fact]
    public async Task LoginIsAcceptedAndLaterCommandsCarryItsCredentials()
    {
        var user = await LoginAsync();

        Assert.Equal(("ana", "mayor", "Ана"), (user.Username, user.Access.Role, user.DisplayName));
        Assert.Equal("user.login", requests[0]["operation"]!.GetValue<string>());
        Assert.Equal("MK-307", requests[0]["data"]!["municipalityCode"]!.GetValue<string>());

        reply = request => (HttpStatusCode.OK, Completed(request, new { total = 3 }));
        var data = await client.SendAsync("directory.overview", new { }, CancellationToken.None);

        Assert.Equal(3, data.GetProperty("total").GetInt32());
        // The second request is the command, and it carries the login password as sender.password
        // and the same client.sessionId as the login.
        Assert.Equal("secret", requests[1]["sender"]!["password"]!.GetValue<string>());
        Assert.Equal(requests[0]["client"]!["sessionId"]!.GetValue<Guid>(), requests[1]["client"]!["sessionId"]!.GetValue<Guid>());
    }

    [Fact]
    public async Task LoginReplyBreakingTheMunicipalityOrRoleRuleIsRefusedAndNoSessionIsKept()
    {
        // MK-501 differs from the requested MK-307, and administrator is refused as a role.
        // council_chair for MK-501 is refused even when MK-501 is the municipality requested.
        Assert.Equal("invalid-response", await CodeAsync(() => LoginAsync(municipality: "MK-501")));
        Assert.Equal("invalid-response", await CodeAsync(() => LoginAsync(role: "administrator")));
        reply = request => (HttpStatusCode.OK, Completed(request, User("MK-501", "council_chair")));
        Assert.Equal("invalid-response", await CodeAsync(() => client.LoginAsync("ana", "secret", "MK-501", CancellationToken.None)));

        Assert.Equal("login-required", await CodeAsync(() => client.SendAsync("cases.list", new { }, CancellationToken.None)));
        // The three refused logins were sent, but the command was not, so no refused login left a
        // session behind.
        Assert.Equal(3, requests.Count);
    }

    [Fact]
    public async Task CommandsBeforeLoginAndAfterSignOutAreRefusedWithoutBeingSent()
    {
        Assert.Equal("login-required", await CodeAsync(() => client.SendAsync("cases.list", new { }, CancellationToken.None)));
        // Nothing reached the server, so the login check comes before any request is built.
        Assert.Empty(requests);

        await LoginAsync();
        // After SignOut the command is refused again, and requests still holds only the login.
        client.SignOut();

        Assert.Equal("login-required", await CodeAsync(() => client.SendAsync("cases.list", new { }, CancellationToken.None)));
        Assert.Single(requests);
    }

    [Fact]
    public async Task ReplyForAnotherMessageOrOperationIsRefused()
    {
        await LoginAsync();

        // Changing messageId or operation in the request node before Completed echoes it makes the
        // reply name a different message or operation.
        reply = request => { request["messageId"] = Guid.NewGuid(); return (HttpStatusCode.OK, Completed(request, new { })); };
        Assert.Equal("invalid-response", await CodeAsync(() => client.SendAsync("cases.list", new { }, CancellationToken.None)));
        reply = request => { request["operation"] = "cases.get"; return (HttpStatusCode.OK, Completed(request, new { })); };
        Assert.Equal("invalid-response", await CodeAsync(() => client.SendAsync("cases.list", new { }, CancellationToken.None)));
    }

    [Fact]
    public async Task FailedStatusSurfacesTheServersErrorCode()
    {
        await LoginAsync();

        // A failed status with an error code gives that code, here with HTTP 409. A rejected
        // status without a code gives server-error.
        reply = request => (HttpStatusCode.Conflict, Completed(request, new { }, "failed", "stale-version"));
        Assert.Equal("stale-version", await CodeAsync(() => client.SendAsync("teams.position.save", new { }, CancellationToken.None)));
        reply = request => (HttpStatusCode.OK, Completed(request, new { }, "rejected"));
        Assert.Equal("server-error", await CodeAsync(() => client.SendAsync("teams.position.save", new { }, CancellationToken.None)));
    }
}
