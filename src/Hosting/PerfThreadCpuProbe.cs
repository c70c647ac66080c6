using System.Linq;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// Per-thread CPU by .NET thread role on Linux (/proc/self/task/*/stat). Logs one line per second
/// under load (>=100ms of thread CPU), otherwise a heartbeat every 15 seconds. Deltas are tracked
/// per thread; a thread whose role changes starts a new baseline, and exited threads are dropped.
/// </summary>
internal static class PerfThreadCpuProbe
{
    /// <summary>
    /// Kernel stat times are in clock ticks; at 100 per second one tick is 10 ms.
    /// </summary>
    private const double MsPerClockTick = 1000.0 / 100; // USER_HZ assumed 100

    // Buckets (order = report order).
    private const int TpBucket = 0, GcBucket = 1, SockBucket = 2, JitBucket = 3, TimerBucket = 4, OtherBucket = 5;
    private static readonly string[] BucketNames = { "threadpool", "gc", "sockets", "jit", "timer", "other" };

    public static void Start(ILogger logger, CancellationToken stopping)
    {
        if (!OperatingSystem.IsLinux()) return;
        _ = Task.Run(() => RunReporterAsync(logger, stopping));
    }

    private static async Task RunReporterAsync(ILogger logger, CancellationToken stopping)
    {
        var prev = new Dictionary<int, (int Bucket, long Ticks)>(); // TID => (bucket, cumulative ticks)
        var deltas = new double[BucketNames.Length];
        var quietSeconds = 0;
        while (!stopping.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(1), stopping); }
            catch (OperationCanceledException) { break; }

            // Deltas are per interval, so each pass starts from zero.
            Array.Clear((Array)deltas);
            var threads = 0;
            var totalMs = 0.0;
            // Threads seen this pass; any tracked TID missing from it has exited.
            var seen = new HashSet<int>();
            try
            {
                foreach (var dir in Directory.EnumerateDirectories("/proc/self/task"))
                {
                    string stat;
                    try { stat = File.ReadAllText(dir + "/stat"); }
                    catch (IOException) { continue; } // thread exited mid-scan
                    catch (UnauthorizedAccessException) { continue; }
                    if (!TryParseStat(stat, out var tid, out var comm, out var ticks)) continue;
                    threads++;
                    seen.Add(tid);
                    var bucket = Classify(comm);
                    // A thread first seen, or whose role changed, counts its whole cumulative time
                    // from zero on this pass.
                    var old = prev.TryGetValue(tid, out var p) && p.Bucket == bucket ? p.Ticks : 0; // new thread / role changed → new baseline
                    prev[tid] = (bucket, ticks);
                    // E.g. 150 ticks now against 120 before gives 30 × 10 = 300 ms.
                    var d = (ticks - old) * MsPerClockTick;
                    // A drop in ticks, as when a TID is reused, is ignored instead of subtracted.
                    if (d > 0) { deltas[bucket] += d; totalMs += d; }
                }
                // Stale TIDs can exist only when more are tracked than were seen.
                if (prev.Count > seen.Count)
                    foreach (var gone in prev.Keys.Where(tid => !seen.Contains(tid)).ToList())
                        prev.Remove(gone);
            }
            catch (Exception e)
            {
                // Any failure outside the per-file reads ends sampling for the life of the
                // process.
                logger.LogDebug(e, "[PERF-CPU-THREADS] sampler failed; stopping");
                break;
            }
            // Same rule as the process report: log under load, otherwise every 15th quiet second.
            if (totalMs < 100 && ++quietSeconds < 15) continue; // load floor + 15s idle heartbeat, like the process report
            quietSeconds = 0;
            logger.LogInformation(
                "[PERF-CPU-THREADS] totalMs/s={Total:F0} | threadpool={Tp:F0} gc={Gc:F0} sockets={Sock:F0} jit={Jit:F0} timer={Timer:F0} other={Other:F0} | threads={Threads}",
                totalMs, deltas[TpBucket], deltas[GcBucket], deltas[SockBucket], deltas[JitBucket], deltas[TimerBucket], deltas[OtherBucket], threads);
        }
    }

    /// <summary>Maps a kernel thread name to a bucket by the prefixes the .NET runtime gives its threads.</summary>
    internal static int Classify(string comm) =>
        comm.StartsWith(".NET ThreadPool", StringComparison.Ordinal) || comm.StartsWith(".NET TP ", StringComparison.Ordinal) || comm.StartsWith(".NET Long Runni", StringComparison.Ordinal) ? TpBucket
        : comm.StartsWith(".NET Server GC", StringComparison.Ordinal) || comm.StartsWith(".NET BGC", StringComparison.Ordinal) ? GcBucket
        : comm.StartsWith(".NET Sockets", StringComparison.Ordinal) ? SockBucket
        : comm.StartsWith(".NET Tiered Com", StringComparison.Ordinal) ? JitBucket
        : comm.StartsWith(".NET Timer", StringComparison.Ordinal) ? TimerBucket
        : OtherBucket;

    /// <summary>One /proc/self/task/.../stat line: comm is parenthesized (may contain spaces/parens), utime is
    /// the 12th token after comm, stime the next. Bad/truncated line → false.</summary>
    internal static bool TryParseStat(string statLine, out int tid, out string comm, out long cpuTicks)
    {
        tid = 0;
        comm = "";
        cpuTicks = 0;
        var open = statLine.IndexOf('(');
        var close = statLine.LastIndexOf(')'); // comm may itself contain ')' — last one is the terminator
        // Requires at least one character before "(", the TID followed by a space.
        if (open < 1 || close <= open) return false;
        // The TID is everything before the space that precedes "(".
        if (!int.TryParse(statLine.AsSpan(0, open - 1), out tid)) return false;
        comm = statLine.Substring(open + 1, close - open - 1);
        var rest = statLine.AsSpan(close + 1).Trim();
        var field = 0;
        long utime = -1, stime = -1;
        while (!rest.IsEmpty)
        {
            var space = rest.IndexOf(' ');
            ReadOnlySpan<char> token = space < 0 ? rest : rest.Slice(0, space);
            field++;
            // Fields are counted from the one after comm: 12 is utime and 13 is stime.
            if (field == 12 && !long.TryParse(token, out utime)) return false;
            if (field == 13)
            {
                if (!long.TryParse(token, out stime)) return false;
                break;
            }
            rest = space < 0 ? default : rest.Slice(space + 1).TrimStart();
        }
        // A line that ends before field 13 leaves one of them at -1 and is rejected.
        if (utime < 0 || stime < 0) return false;
        cpuTicks = utime + stime;
        return true;
    }
}
