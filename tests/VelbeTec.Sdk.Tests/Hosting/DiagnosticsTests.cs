/*
 * Tests the SDK's diagnostic log lines: CPU probe reports, room tick and adaptive cadence reports,
 * and uplink frame tracing with secret fields masked plus throughput lines. CaptureLog acts as
 * both logger factory and logger, queueing each formatted message, and WaitForAsync polls that
 * queue until a line matches, optionally running a poke action each round to generate the activity
 * being reported. Each test puts back the global it changes: it cancels the probe loops, restores
 * RoomTickDiagnostics.Logger, or resets the trace environment variable.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Hosting;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Hosting;

public class DiagnosticsTests
{
    [Fact]
    public async Task CpuProbesReportUnderLoad()
    {
        var log = new CaptureLog();
        using var stop = new CancellationTokenSource();
        try
        {
            // Recorded before the probe starts, so the first report's rxParse figure must be at
            // least 50.
            PerfCpuProbe.AddMs(PerfCpuProbe.RxParse, 50);
            PerfCpuProbe.Start(log, stop.Token);
            PerfThreadCpuProbe.Start(log, stop.Token);

            var cpu = await log.WaitForAsync(l => l.StartsWith("[PERF-CPU] "));
            Assert.True(int.Parse(Regex.Match(cpu, @"rxParse=(\d+)").Groups[1].Value) >= 50, cpu);
            // The per-thread CPU line is expected only on Linux.
            if (OperatingSystem.IsLinux())
                Assert.Contains("threads=", await log.WaitForAsync(l => l.StartsWith("[PERF-CPU-THREADS] ")));
        }
        finally
        {
            // Cancelling the shared token stops both probe loops so they do not outlive the test.
            stop.Cancel();
        }
    }

    [Fact]
    public async Task RoomsReportTickAndCadence()
    {
        var log = new CaptureLog();
        // The logger is a static setting, so the previous one is saved and restored in finally.
        var saved = RoomTickDiagnostics.Logger;
        RoomTickDiagnostics.Logger = log;
        try
        {
            // With a budget of 100 and a constant online count of 20, the test expects an applied
            // rate of 5 Hz in the cadence line.
            var plan = new SnapshotPlan<object>
            {
                AdaptiveCadence = new AdaptiveCadencePolicy { WsOpsBudget = 100, OnlineSignal = () => 20, FixedHzEnvVar = "" },
            };
            // The runner is not kept; constructing it is enough for the cadence line the next wait
            // looks for.
            _ = new SnapshotRunner<object>(new SimEventBus(), plan, () => 1f / 30f);
            await log.WaitForAsync(l => l.StartsWith("[PERF-CADENCE] online=20 appliedHz=5 rooms="));

            // The poke records a tick on every polling round until a PERF-TICK report appears, and
            // that report must count at least one late tick.
            var tick = await log.WaitForAsync(l => l.StartsWith("[PERF-TICK]"), () =>
            {
                RoomTickDiagnostics.Record(120, 2, 50, "diag-room");
                return Task.CompletedTask;
            });
            Assert.Matches(@"^\[PERF-TICK\] ticks/s=\d+ .* lateTicks=[1-9]", tick);
        }
        finally
        {
            RoomTickDiagnostics.Logger = saved;
        }
    }

    [Fact]
    public async Task UplinkTracesFramesWithSecretsRedactedAndReportsThroughput()
    {
        var log = new CaptureLog();
        // The trace flag is restored right after construction, yet tracing is still expected, so
        // the test relies on the UplinkServer reading it in its constructor.
        var saved = Environment.GetEnvironmentVariable("VELBETEC_UPLINK_TRACE");
        Environment.SetEnvironmentVariable("VELBETEC_UPLINK_TRACE", "1");
        UplinkServer uplink;
        // The RPC handler answers every call with status "ok".
        try { uplink = new UplinkServer(log, (call, _) => Task.FromResult(new UplinkRpcResult { Id = call.Id, Status = "ok" }), dialInMode: true); }
        finally { Environment.SetEnvironmentVariable("VELBETEC_UPLINK_TRACE", saved); }

        // A raw socket pair over loopback TCP gives the uplink a WebSocket without any HTTP
        // server.
        var (sdk, platform) = await SocketPairAsync();
        // Not awaited yet: the handshake run lasts until the platform side closes the socket.
        var run = uplink.RunDialInHandshakeForTestingAsync(sdk, "inst-1");
        var peer = new UplinkPeer(platform);
        await peer.ReceiveTypeAsync("uplink_hello");
        await peer.SendAsync(new { type = "uplink_hello_ack", session_token = "secret-token" });
        // The secret sits in a nested object, so masking has to reach below the top level of a
        // frame.
        await peer.SendAsync(new { type = "note", meta = new { authorization = "Bearer secret-key" } });

        // Each polling round sends a ping and waits for the pong, producing traffic until a
        // throughput line is logged.
        await log.WaitForAsync(l => l.StartsWith("[PERF-UPLINK-TX]"), () => PingAsync(peer));
        await log.WaitForAsync(l => l.StartsWith("[PERF-UPLINK-RX]"), () => PingAsync(peer));
        await peer.CloseAsync();
        // Closing the platform side must let the handshake run finish within 10 seconds.
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains(log.Lines, l => l.StartsWith("[UPLINK-TX]") && l.Contains("\"instance_id\":\"inst-1\""));
        Assert.Contains(log.Lines, l => l.StartsWith("[UPLINK-RX]") && l.Contains("\"session_token\":\"***\""));
        Assert.Contains(log.Lines, l => l.StartsWith("[UPLINK-RX]") && l.Contains("\"authorization\":\"***\""));
        // No "secret-" text may appear in any line, traced or not.
        Assert.DoesNotContain(log.Lines, l => l.Contains("secret-"));
    }

    private static async Task PingAsync(UplinkPeer peer)
    {
        await peer.SendAsync(new { type = "ping" });
        await peer.ReceiveTypeAsync("pong");
    }

    /// <summary>
    /// Connects a loopback TCP client to a listener on port 0, accepts it, and wraps each stream as
    /// a WebSocket: the client side as the SDK's end, the accepted side as the platform's server
    /// end.
    /// </summary>
    private static async Task<(WebSocket Sdk, WebSocket Platform)> SocketPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // One connection is all that is needed, so the listener stops once it has been accepted.
        listener.Stop();
        return (WebSocket.CreateFromStream(client.GetStream(), false, null, Timeout.InfiniteTimeSpan),
            WebSocket.CreateFromStream(server.GetStream(), true, null, Timeout.InfiniteTimeSpan));
    }

    /// <summary>A logger factory and logger that keep every formatted line.</summary>
    private sealed class CaptureLog : ILoggerFactory, ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new();

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds and returns the earliest queued line that
        /// matches; the poke, if given, runs before every check.
        /// </summary>
        public async Task<string> WaitForAsync(Func<string, bool> match, Func<Task>? poke = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                if (poke is not null) await poke();
                if (Lines.FirstOrDefault(match) is { } line) return line;
                await Task.Delay(50);
            }
            // The timeout message includes every captured line to show what was logged instead.
            throw new TimeoutException("no matching log line; got:\n" + string.Join("\n", Lines));
        }

        /// <summary>
        /// Every category gets this same instance, so all SDK output lands in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Level and event id are ignored; only the formatter's text is kept.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));
    }
}
