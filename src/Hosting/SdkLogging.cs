using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// Process-wide logger factory for the SDK's source-emitted types (the generated WebSocket route
/// pump, <see cref="ReliableStream"/>). Those can't take a per-instance logger, so the host sets
/// <see cref="Factory"/> once at startup (or on every room boot). Defaults to
/// <see cref="NullLoggerFactory"/>, so everything still compiles and runs silently unless a host wires it.
/// </summary>
internal static class SdkLogging
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    internal static ILoggerFactory Factory
    {
        get => _factory;
        // Assigning null restores silence instead of storing null, so readers never see a null
        // factory.
        set => _factory = value ?? NullLoggerFactory.Instance;
    }

    internal static ILogger CreateLogger(string category)
    {
        // A factory disposed between read and use yields a silent logger rather than throwing into
        // the caller.
        try { return _factory.CreateLogger(category); }
        catch (ObjectDisposedException) { return NullLogger.Instance; } // host's factory already gone
    }

    /// <summary>Reset a (possibly disposed) factory back to Null — called on room teardown so a dispose
    /// racing the next boot can't leave the factory pointing at a torn-down host.</summary>
    internal static void Release(ILoggerFactory factory)
    {
        // Atomic reference check, so a late teardown of an old room only clears its own factory
        // and leaves one a newer boot already installed.
        Interlocked.CompareExchange(ref _factory, NullLoggerFactory.Instance, factory);
    }
}
