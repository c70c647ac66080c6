/*
 * Tests the simulation side of Room: latest-input handling, seat rules, capacity precedence, the
 * fixed-step accumulator and its catch-up cap, idle pause, phase ordering of systems, the event
 * bus, reconnect linger and placement state. TestRoom.TickSteps returns how many sim steps one
 * OnTick produced, which is how step counts are asserted.
 */
using VelbeTec.Sdk.Matchmaking;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public class RoomSimulationTests
{
    sealed record Move(float Dx);
    sealed record Hit(string Target);

    [Fact]
    public void LatestInputMovesThePlayerOnTheNextTick()
    {
        using var room = new TestRoom("sim-main");
        room.AddPlayerSystem(new Sys(SimPhase.Movement, (r, p) =>
        {
            if (r.DrainInput<Move>(p!.Id) is { } m) p.X += m.Dx * r.Config.Speed;
        }));
        room.ApplyConfig(new Cfg(2f));
        Assert.True(room.AddPlayer(new Pl("a")));
        // Both moves arrive before any tick, and DrainInput yields only the latest, Move(3). The
        // first tick moves X by 3 × speed 2 = 6. The second tick finds nothing to drain, so X
        // stays 6 and the input is not reapplied.
        room.PublishInput("a", new Move(1f));
        room.PublishInput("a", new Move(3f));
        room.TickSteps(room.Step);
        room.TickSteps(room.Step);
        Assert.Equal(6f, room.GetPlayer("a")!.X);
    }

    [Fact]
    public void SeatsRefuseAFullRoomADuplicateIdAndADisposedRoom()
    {
        using var room = new TestRoom("sim-seats", capacity: 2);
        Assert.True(room.AddPlayer(new Pl("a")));
        Assert.False(room.AddPlayer(new Pl("a")));
        Assert.True(room.AddPlayer(new Pl("b")));
        Assert.False(room.AddPlayer(new Pl("c")));
        Assert.False(room.AddPlayer(new Pl("bot", bot: true)));
        Assert.NotNull(room.RemovePlayer("a"));
        Assert.Null(room.RemovePlayer("a"));
        Assert.True(room.AddPlayer(new Pl("c")));
        room.Dispose();
        Assert.False(room.AddPlayer(new Pl("d")));
    }

    [Fact]
    public void HumanOnlySeatsLetBotsRideAlong()
    {
        using var room = new TestRoom("sim-bots", capacity: 1);
        room.SetHumanOnlySeats();
        Assert.True(room.AddPlayer(new Pl("bot1", bot: true)));
        Assert.True(room.AddPlayer(new Pl("h")));
        Assert.True(room.AddPlayer(new Pl("bot2", bot: true)));
        Assert.False(room.AddPlayer(new Pl("h2")));
        Assert.Null(room.EmptySinceUtc);
        room.RemovePlayer("h");
        Assert.NotNull(room.EmptySinceUtc);
    }

    [Fact]
    public void PlatformCapacityAppliesUntilTheRoomOverridesIt()
    {
        using var room = new TestRoom("sim-cap", capacity: 2);
        room.ApplyPlatformCapacity(0);
        Assert.Equal(2, room.Capacity);
        room.ApplyPlatformCapacity(5);
        Assert.Equal(5, room.Capacity);
        room.Override(3);
        room.ApplyPlatformCapacity(8);
        Assert.Equal(3, room.Capacity);
    }

    [Theory]
    [InlineData(0.01f, 0)]
    [InlineData(0.75f, 3)]
    [InlineData(5f, 4)]
    public void TickRunsWholeStepsUpToTheCap(float dt, int steps)
    {
        using var room = new TestRoom("sim-steps") { Step = 0.25f, CatchUp = 4 };
        Assert.Equal(steps, room.TickSteps(dt));
    }

    [Fact]
    public void DebtBeyondTheCapIsWorkedOffLaterAndShortFramesAddUpToAStep()
    {
        using var room = new TestRoom("sim-debt") { Step = 0.25f, CatchUp = 3 };
        var steps = new[] { 2.75f, 0f, 0f, 0f, 0.1f, 0.1f, 0.1f }.Select(room.TickSteps);
        Assert.Equal(new[] { 3, 3, 3, 2, 0, 0, 1 }, steps);
    }

    [Fact]
    public void IdlePauseFreezesTheSimAndDropsTheDebt()
    {
        using var room = new TestRoom("sim-idle") { Step = 0.25f, CatchUp = 3 };
        room.IdlePause(0.1f);
        room.TouchActivity();
        Assert.Equal(3, room.TickSteps(2.75f));
        Assert.True(SpinWait.SpinUntil(() => room.IdleSimPaused, 3000));
        Assert.Equal(0, room.TickSteps(1f));
        room.TouchActivity();
        Assert.Equal(1, room.TickSteps(room.Step));
    }

    [Fact]
    public void SystemsRunInPhaseOrderPlayerSystemsFirst()
    {
        var log = new List<string>();
        using var room = new TestRoom("sim-phases");
        room.AddPlayer(new Pl("a"));
        foreach (var phase in Enum.GetValues<SimPhase>().Reverse())
        {
            room.AddSystem(new Sys(phase, (_, _) => log.Add($"room:{phase}")));
            room.AddPlayerSystem(new Sys(phase, (_, p) => log.Add($"{p!.Id}:{phase}")));
        }
        room.AddSystem(new Sys(SimPhase.Input, (_, _) => log.Add("room:Input2")));
        room.TickSteps(room.Step);
        var expected = new[] { "a:Input", "room:Input", "room:Input2", "a:AI", "room:AI", "a:Movement", "room:Movement",
            "a:Collision", "room:Collision", "a:Combat", "room:Combat", "a:Spawn", "room:Spawn", "a:Scoring", "room:Scoring",
            "a:Cleanup", "room:Cleanup" };
        Assert.Equal(expected, log);
    }

    [Fact]
    public void EventsEmittedInOnePhaseAreDrainedInALaterOne()
    {
        var seen = new List<Hit>();
        using var room = new TestRoom("sim-events");
        room.AddSystem(new Sys(SimPhase.Scoring, (r, _) => seen.AddRange(r.Events.Drain<Hit>())));
        room.AddSystem(new Sys(SimPhase.Combat, (r, _) => r.Events.Emit(new Hit("b"))));
        room.TickSteps(room.Step);
        Assert.Equal(new[] { new Hit("b") }, seen);
        Assert.False(room.Events.HasAny);
    }

    [Theory]
    [InlineData(true, "bot,fresh")]
    [InlineData(false, "bot,fresh,stale")]
    public void LingerExpiresStaleHumansAfterTheirHook(bool remove, string left)
    {
        var seatedInHook = new List<string>();
        using var room = new TestRoom("sim-linger");
        room.Reconnect(5f, remove, p => { if (room.GetPlayer(p.Id) is not null) seatedInHook.Add(p.Id); });
        room.AddPlayer(new Pl("stale") { LastActiveAt = DateTimeOffset.UtcNow.AddSeconds(-6) });
        room.AddPlayer(new Pl("fresh"));
        room.AddPlayer(new Pl("bot", bot: true) { LastActiveAt = DateTimeOffset.UtcNow.AddMinutes(-5) });
        room.TickSteps(0f);
        Assert.Equal(new[] { "stale" }, seatedInHook);
        Assert.Equal(left, string.Join(",", room.Players.Select(p => p.Id).Order()));
    }

    [Fact]
    public void PlacementClosesReopensAndStaysClosedDuringADrain()
    {
        using var room = new TestRoom("sim-placement");
        room.ClosePlacement();
        room.OpenPlacement();
        room.ApplyPlacementAck(new RoomPlacementAck(Draining: false, DrainUntil: null, OpenRefused: false));
        Assert.True(room.OpenToPlacement);
        room.ApplyPlacementAck(new RoomPlacementAck(false, null, OpenRefused: true));
        Assert.False(room.OpenToPlacement);
        room.ApplyPlacementAck(new RoomPlacementAck(false, null, false));
        Assert.False(room.OpenToPlacement);
        var until = DateTimeOffset.UtcNow.AddMinutes(5);
        room.ApplyPlacementAck(new RoomPlacementAck(true, until, false));
        Assert.Equal(until, Assert.Throws<PlacementDrainedException>(room.OpenPlacement).DrainUntil);
        Assert.False(room.OpenToPlacement);
        room.ApplyPlacementAck(new RoomPlacementAck(false, null, false));
        room.OpenPlacement();
        Assert.True(room.OpenToPlacement);
    }
}
