/*
 * Checks the host lifecycle against a FakePlatform. Starting a GameHost for RecordingServer runs
 * its startup hook and points the SDK's static loggers at the host's ILoggerFactory, and disposing
 * it runs shutdown. A launch_ended message on the uplink stops the host by itself and sets the
 * process exit code to 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Hosting;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Hosting;

public class StartTests
{
    [Fact]
    public async Task StartupRunsOnceStartedAndShutdownWhenStopped()
    {
        RecordingServer.Reset();
        // Both statics are cleared first, so the asserts below show that starting this host set
        // them.
        SdkLogging.Factory = null!;
        RoomTickDiagnostics.Logger = null;
        await using var platform = await FakePlatform.StartAsync();
        var host = await GameHost.StartAsync<RecordingServer>(platform);
        Assert.Same(host.App.Services.GetRequiredService<ILoggerFactory>(), SdkLogging.Factory);
        Assert.NotNull(RoomTickDiagnostics.Logger);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        await host.DisposeAsync();
        Assert.Equal("shutdown", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task LaunchEndedStopsHostWithExitCodeOne()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        // RunContinuationsAsynchronously keeps the test from resuming inline inside the host's
        // stopping callback.
        var stopping = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.App.Lifetime.ApplicationStopping.Register(() => stopping.TrySetResult());
        try
        {
            var uplink = await host.DialUplinkAsync();
            await uplink.ReceiveTypeAsync("uplink_hello");
            await uplink.SendAsync(new { type = "launch_ended", reason = "superseded" });
            await stopping.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("shutdown", await RecordingServer.NextAsync());
            Assert.Equal(1, Environment.ExitCode);
            // Reads until the host has closed the uplink, then completes the close.
            while (await uplink.ReceiveAsync() is not null) { }
            await uplink.CloseAsync();
        }
        finally
        {
            // ExitCode is process-wide, so it goes back to 0 for the rest of the test run.
            Environment.ExitCode = 0;
        }
    }
}
