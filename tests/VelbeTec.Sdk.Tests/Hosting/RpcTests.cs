/*
 * Drives the host's /rpc HTTP endpoint against a FakePlatform. Each test starts a GameHost running
 * the nested Server and posts a JSON envelope with a bearer key. It then checks the HTTP status
 * and the status, result or message in the body. A method bound by a matching Rpc attribute is
 * tried before OnRpcAsync, and an RpcFailure return still answers 200, while a throw, a bad key or
 * a malformed envelope gets an HTTP error code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk.Tests.Hosting;

public class RpcTests
{
    /// <summary>
    /// Well-formed add envelope for the key cases, so only the Authorization header decides their
    /// 401.
    /// </summary>
    private const string Add = """{"method_name":"add","player_id":"p1","display_name":"Ann","payload_base64":"eyJuIjoyfQ=="}""";

    /// <summary>
    /// With payload {"n":2}, add answers n+1 = 3 and the kind taken from caller_kind; other has no
    /// bound method, so OnRpcAsync answers with its name. GetRawText compares exact JSON text, so
    /// property order and compact spacing matter.
    /// </summary>
    [Theory]
    [InlineData("add", "server", """{"n":3,"caller":"Server"}""")]
    [InlineData("other", "player", """{"handledBy":"other","caller":"Player"}""")]
    public async Task BoundMethodFirstElseOnRpcAsync(string method, string callerKind, string result)
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        var envelope = JsonSerializer.Serialize(new
        {
            method_name = method,
            player_id = "p1",
            display_name = "Ann",
            payload_base64 = Convert.ToBase64String("""{"n":2}"""u8),
            caller_kind = callerKind,
        });
        var (status, body) = await PostAsync(host, FakePlatform.Key, envelope);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.Equal(result, body.GetProperty("result").GetRawText());
    }

    [Fact]
    public async Task RpcFailureIsStatusErrorWithHttp200()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        // Unlike boom, which throws and gets 500, deny returns an RpcFailure and is answered with
        // HTTP 200.
        var (status, body) = await PostAsync(host, FakePlatform.Key, """{"method_name":"deny"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("error", body.GetProperty("status").GetString());
        Assert.Equal("not allowed", body.GetProperty("message").GetString());
    }

    /// <summary>
    /// A null key sends no Authorization header at all. The 400 cases are a body that is not JSON,
    /// an envelope without method_name, and payload_base64 values add cannot use ("***" is not
    /// Base64).
    /// </summary>
    [Theory]
    [InlineData(null, Add, 401)]
    [InlineData("wrong-key", Add, 401)]
    [InlineData(FakePlatform.Key, "not json", 400)]
    [InlineData(FakePlatform.Key, """{"player_id":"p1"}""", 400)]
    [InlineData(FakePlatform.Key, """{"method_name":"add","payload_base64":"***"}""", 400)]
    [InlineData(FakePlatform.Key, """{"method_name":"add","payload_base64":"InRleHQi"}""", 400)]
    [InlineData(FakePlatform.Key, """{"method_name":"boom"}""", 500)]
    public async Task RefusedOrFailedCallGetsHttpStatus(string? key, string envelope, int expected)
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        using var response = await SendAsync(host, key, envelope);
        Assert.Equal(expected, (int)response.StatusCode);
    }

    private static async Task<GameHost> StartHostAsync(FakePlatform platform)
    {
        // RecordingServer state is static and shared across tests, so it is reset before the host
        // starts.
        RecordingServer.Reset();
        return await GameHost.StartAsync<Server>(platform);
    }

    private static async Task<(HttpStatusCode, JsonElement)> PostAsync(GameHost host, string key, string envelope)
    {
        using var response = await SendAsync(host, key, envelope);
        // The body is read before the response is disposed; Clone detaches the element from its
        // JsonDocument.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    private static Task<HttpResponseMessage> SendAsync(GameHost host, string? key, string envelope)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(host.BaseUri, "/rpc"))
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/json"),
        };
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return host.Http.SendAsync(request);
    }

    private sealed class Server : PlatformGameServer
    {
        public sealed record Num(int N);

        /// <summary>
        /// Num comes from the decoded payload; InvocationCaller is the caller of the running call.
        /// </summary>
        [Rpc("add")]
        private Task<object> AddAsync(Num payload, RpcRequestContext request, CancellationToken ct) =>
            Task.FromResult<object>(new { n = payload.N + 1, caller = Platform.InvocationCaller?.Kind.ToString() });

        [Rpc("deny")]
        private RpcFailure Deny() => new("not allowed");

        [Rpc("boom")]
        private void Boom() => throw new InvalidOperationException("boom");

        protected override Task<object?> OnRpcAsync(RpcRequestContext request, CancellationToken ct) =>
            Task.FromResult<object?>(new { handledBy = request.MethodName, caller = Platform.InvocationCaller?.Kind.ToString() });
    }
}
