/*
 * Tests how a room publishes snapshots: the default group and event type, direct delivery versus a
 * group event, fixed cadence with publishes forced by events, and adaptive cadence derived from an
 * ops budget. TickSteps(0f) runs a tick with no sim step, and snapshots still fire on it; the
 * first tick is numbered 1.
 */
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public class SnapshotTests
{
    sealed record Snap(int Tick, int Hits);
    sealed record Hit;

    [Fact]
    public void SnapshotIsPublishedToTheRoomGroup()
    {
        var up = FakeUplink.Install();
        using var room = new TestRoom("snap-main");
        room.AddPlayer(new Pl("a") { X = 2.5f });
        room.Snapshot<object>(plan => plan.Assemble(ctx => new { tick = ctx.Tick, xs = room.Players.Select(p => p.X) }));
        room.TickSteps(0f);
        var (group, type, data) = Assert.Single(up.Published, p => p.Group == "snap-main");
        Assert.Equal("snapshot", type);
        Assert.Equal("""{"tick":1,"xs":[2.5]}""", data.GetRawText());
    }

    [Fact]
    public void DeliverGoesDirectAndEventTypePublishesAGroupEvent()
    {
        var up = FakeUplink.Install();
        var delivered = new List<Snap>();
        using var direct = new TestRoom("snap-direct");
        direct.Snapshot<Snap>(p => { p.EventType = "state"; p.Deliver = delivered.Add; p.Assemble(c => new Snap(c.Tick, 0)); });
        using var evented = new TestRoom("snap-event");
        evented.Snapshot<Snap>(p => { p.Group = "lobby-x"; p.EventType = "state"; p.Assemble(c => new Snap(c.Tick, 0)); });
        direct.TickSteps(0f);
        evented.TickSteps(0f);
        Assert.Equal(new[] { new Snap(1, 0) }, delivered);
        var sent = Assert.Single(up.Published, p => p.Group is "snap-direct" or "snap-event" or "lobby-x");
        Assert.Equal(("lobby-x", "state"), (sent.Group, sent.Type));
    }

    [Theory]
    [InlineData(false, 0, "1,7")]
    [InlineData(true, 0, "1,2")]
    [InlineData(true, 3, "1,4")]
    public void PublishesEveryNthTickOrEarlierForAnEvent(bool force, int minGap, string ticks)
    {
        var sent = new List<Snap>();
        using var room = new TestRoom("snap-cadence");
        room.Snapshot<Snap>(p =>
        {
            p.Cadence = SnapshotCadence.EveryN(6);
            p.ForcePublishOnEvent = force;
            p.ForcedPublishMinGapTicks = minGap;
            p.Deliver = sent.Add;
            p.Assemble(c => new Snap(c.Tick, room.Events.Peek<Hit>().Count));
        });
        for (var t = 1; t <= 7; t++)
        {
            if (t == 2) room.Events.Emit(new Hit());
            room.TickSteps(0f);
        }
        Assert.Equal(ticks, string.Join(",", sent.Select(s => s.Tick)));
        Assert.Equal(1, sent.Sum(s => s.Hits));
    }

    [Theory]
    [InlineData(40, null, 9)]
    [InlineData(0, null, 4)]
    [InlineData(10, null, 4)]
    [InlineData(1000, null, 30)]
    [InlineData(1000, "10", 6)]
    [InlineData(0, "100", 1)]
    [InlineData(40, "abc", 9)]
    public void AdaptiveCadenceSplitsTheBudgetOverOnlinePlayers(int online, string? fixedHz, int everyN)
    {
        // A unique variable name per run keeps parallel test cases from seeing each other's
        // setting; the finally block unsets it.
        var env = "VTEST_ROOMS_HZ_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(env, fixedHz);
        try
        {
            var ticks = new List<int>();
            using var room = new TestRoom("snap-adaptive") { Step = 1f / 60f };
            room.Snapshot<Snap>(p =>
            {
                p.AdaptiveCadence = new AdaptiveCadencePolicy { WsOpsBudget = 300, MinHz = 2, OnlineSignal = () => online, FixedHzEnvVar = env };
                p.Deliver = s => ticks.Add(s.Tick);
                p.Assemble(c => new Snap(c.Tick, 0));
            });
            // Runs 2N + 1 ticks, enough to catch exactly the publishes at ticks 1, 1 + N and 1 +
            // 2N.
            for (var i = 0; i <= 2 * everyN; i++) room.TickSteps(0f);
            Assert.Equal(new[] { 1, 1 + everyN, 1 + 2 * everyN }, ticks);
        }
        finally
        {
            Environment.SetEnvironmentVariable(env, null);
        }
    }
}
