/*
 * Adds elapsed Stopwatch ticks into six static counters with Interlocked adds. A background loop
 * started by Start drains them once per second, converts them to milliseconds and logs them beside
 * the process CPU used in that second. Buckets below FirstWallBucket count as accounted CPU, and
 * "unacc" is process CPU minus that sum.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// Attributes room host CPU time to named buckets and logs a summary once per second under load.
/// </summary>
internal static class PerfCpuProbe
{
    // Buckets.
    public const int RxParse = 0;
    public const int RpcExec = 1;
    public const int RespSer = 2;
    public const int PubSer = 3;
    public const int TickSim = 4;
    public const int TxIoWall = 5;    // send-socket write wall-clock
    /// <summary>
    /// Buckets from this index on measure wall-clock time, so they are left out of the accounted
    /// CPU sum.
    /// </summary>
    private const int FirstWallBucket = 5;
    private const int BucketCount = 6;

    private static readonly long[] Ticks = new long[BucketCount];

    public static long Begin() => Stopwatch.GetTimestamp();

    /// <summary>
    /// startTs must come from Begin, and bucket must be below BucketCount or the array index
    /// throws.
    /// </summary>
    public static void End(int bucket, long startTs) =>
        Interlocked.Add(ref Ticks[bucket], Stopwatch.GetTimestamp() - startTs);

    /// <summary>
    /// Converts milliseconds to Stopwatch ticks, dropping any fraction; 2.5 ms at a frequency of
    /// 10,000,000 adds 25,000 ticks.
    /// </summary>
    public static void AddMs(int bucket, double ms) =>
        Interlocked.Add(ref Ticks[bucket], (long)(ms / 1000.0 * Stopwatch.Frequency));

    /// <summary>One summary line per second when load is present (>=10ms of accounted CPU or >=100ms process CPU),
    /// otherwise one heartbeat line every 15 seconds.</summary>
    public static void Start(ILogger logger, CancellationToken stopping)
    {
        _ = Task.Run(() => RunReporterAsync(logger, stopping));
    }

    private static async Task RunReporterAsync(ILogger logger, CancellationToken stopping)
    {
        // One Process object is kept and refreshed each pass, so TotalProcessorTime is re-read
        // rather than cached.
        var procOld = Process.GetCurrentProcess();
        var lastProcMs = procOld.TotalProcessorTime.TotalMilliseconds;
        var quietSeconds = 0;
        while (!stopping.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(1), stopping); }
            catch (OperationCanceledException) { break; }

            procOld.Refresh();
            var procNow = procOld.TotalProcessorTime.TotalMilliseconds;
            var procDelta = procNow - lastProcMs;
            lastProcMs = procNow;
            var sum = new double[BucketCount];
            var wall = 0.0;
            for (var i = 0; i < BucketCount; i++)
            {
                // Exchange reads and zeroes each counter in one step, so each report covers only
                // the ticks added since the last drain.
                var t = Interlocked.Exchange(ref Ticks[i], 0);
                sum[i] = t * 1000.0 / Stopwatch.Frequency;
                if (i < FirstWallBucket) wall += sum[i];
            }
            // quietSeconds grows only when both loads are under their floors, so a quiet process
            // logs on every 15th second.
            if (procDelta < 100 && wall < 10 && ++quietSeconds < 15) continue; // load floor + 15s idle heartbeat
            quietSeconds = 0;
            var unaccounted = procDelta - wall;
            logger.LogInformation(
                "[PERF-CPU] procMs/s={Proc:F0} of {Cap} | rxParse={Rx:F0} rpcExec={Re:F0} respSer={Rs:F0} pubSer={Ps:F0} tickSim={Ts:F0} unacc={Un:F0} | wall: txIo={Tio:F0}",
                procDelta, Environment.ProcessorCount * 1000, sum[RxParse], sum[RpcExec], sum[RespSer], sum[PubSer], sum[TickSim], unaccounted, sum[TxIoWall]);
        }
    }
}
