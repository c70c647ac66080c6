namespace VelbeTec.Sdk.Tests.Hosting;

public class StartTests
{
    [Fact]
    public async Task StartupRunsOnceStartedAndShutdownWhenStopped()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        var host = await GameHost.StartAsync<RecordingServer>(platform);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        await host.DisposeAsync();
        Assert.Equal("shutdown", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task PlayerConnectsSendsAndLeaves()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        using var player = await host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1") });
        Assert.Equal("connected p1", await RecordingServer.NextAsync());
        await player.SendAsync("hi"u8.ToArray(), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
        Assert.Equal("message p1 hi", await RecordingServer.NextAsync());
        await player.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal("disconnected p1 ClientClosed", await RecordingServer.NextAsync());
    }
}
