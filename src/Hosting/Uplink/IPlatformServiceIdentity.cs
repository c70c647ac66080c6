using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using Microsoft.Extensions.Hosting;
using VelbeTec.Sdk.Rooms;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Returns a value that may be null, so callers must handle having no authorization to send.
/// </summary>
internal interface IPlatformServiceIdentity
{
    ValueTask<string?> GetAuthorizationAsync(CancellationToken ct);
}
