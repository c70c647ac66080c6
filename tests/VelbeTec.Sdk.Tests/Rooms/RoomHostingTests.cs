/*
 * Tests RoomRegistry (lookup, capacity cap, concurrent creation, factory failure) and both tick
 * drivers: RoomTicker, which runs one room on its own timer, and RoomTickerLoop, which steps many
 * rooms on one pass. Ticks run on real timers, so the assertions poll with SpinWait and generous
 * timeouts rather than expect exact counts. The last test uses reflection on the loop's private
 * _rooms dictionary and TickRoom method to replay a stale entry.
 */
using System.Collections;
using System.Reflection;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public class RoomHostingTests
{
    [Fact]
    public void RegistryRoomsTickOnOneSharedLoop()
    {
        var rooms = new RoomRegistry<TestRoom>(name => new TestRoom(name), maxRooms: 4);
        using var loop = new RoomTickerLoop<Pl, Cfg>(tickHz: 100);
        using var a = rooms.GetOrCreate("host-a");
        using var b = rooms.TryCreate("host-b")!;
        loop.Add(a);
        loop.Add(b);
        Assert.Same(a, rooms.Find("host-a"));
        Assert.True(SpinWait.SpinUntil(() => a.Steps >= 3 && b.Steps >= 3, 5000));
    }

    [Fact]
    public void CapRefusesNewNamesButStillReturnsExistingRooms()
    {
        var rooms = new RoomRegistry<TestRoom>(name => new TestRoom(name), maxRooms: 1);
        using var a = rooms.GetOrCreate("cap-a");
        Assert.Throws<RoomCapacityExceededException>(() => rooms.GetOrCreate("cap-b"));
        Assert.Throws<RoomCapacityExceededException>(() => rooms.TryCreate("cap-b"));
        Assert.Same(a, rooms.GetOrCreate("cap-a"));
        Assert.Null(rooms.TryCreate("cap-a"));
    }

    [Fact]
    public void ConcurrentCreatorsShareOneRoomAndTryCreateRefusesTheTakenName()
    {
        var built = 0;
        var rooms = new RoomRegistry<TestRoom>(name => { Interlocked.Increment(ref built); return new TestRoom(name); });
        var got = new TestRoom[16];
        Parallel.For(0, got.Length, i => got[i] = rooms.GetOrCreate("race"));
        using var room = got[0];
        Assert.All(got, r => Assert.Same(room, r));
        Assert.Null(rooms.TryCreate("race"));
        Assert.Equal(1, built);
    }

    [Fact]
    public void FailedFactoryDoesNotWedgeTheName()
    {
        var fail = true;
        var rooms = new RoomRegistry<TestRoom>(name => fail ? throw new InvalidOperationException("boom") : new TestRoom(name), maxRooms: 1);
        Assert.Throws<InvalidOperationException>(() => rooms.GetOrCreate("wedge"));
        Assert.Throws<InvalidOperationException>(() => rooms.TryCreate("wedge"));
        Assert.Equal(0, rooms.Count);
        fail = false;
        using var room = rooms.GetOrCreate("wedge");
        Assert.Same(room, rooms.Find("wedge"));
    }

    [Fact]
    public void TimerTickerSurvivesAThrowingTickAndStops()
    {
        var threw = 0;
        using var room = new TestRoom("ticker") { OnStep = () => { if (Interlocked.Exchange(ref threw, 1) == 0) throw new InvalidOperationException(); } };
        using var ticker = new RoomTicker<Pl, Cfg>(room, tickHz: 100);
        ticker.Start();
        Assert.True(ticker.Holds(room));
        Assert.True(SpinWait.SpinUntil(() => room.Steps >= 3, 5000));
        ticker.Stop();
        Thread.Sleep(30);
        var steps = room.Steps;
        Thread.Sleep(50);
        Assert.Equal(steps, room.Steps);
    }

    [Fact]
    public void LoopSkipsABusyRoomWithoutStallingOthersAndDropsDisposedRooms()
    {
        using var busy = new TestRoom("loop-busy");
        using var free = new TestRoom("loop-free");
        using var loop = new RoomTickerLoop<Pl, Cfg>(tickHz: 100);
        lock (busy.Lock)
        {
            loop.Add(busy);
            loop.Add(free);
            Assert.True(SpinWait.SpinUntil(() => free.Steps >= 3, 5000));
            Assert.Equal(0, busy.Steps);
        }
        Assert.True(SpinWait.SpinUntil(() => busy.Steps >= 1, 5000));
        free.Dispose();
        Assert.True(SpinWait.SpinUntil(() => loop.Count == 1, 5000));
        Assert.True(loop.Holds(busy));
        using var twin = new TestRoom("loop-busy");
        Assert.False(loop.Holds(twin));
    }

    [Fact]
    public void LoopDroppingADisposedRoomKeepsTheNewRoomOfItsName()
    {
        using var loop = new RoomTickerLoop<Pl, Cfg>(tickHz: 1);
        var old = new TestRoom("loop-reuse");
        loop.Add(old);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Reads the old room's loop entry, keyed by room name, before that name is given to a new
        // room.
        var oldEntry = ((IDictionary)typeof(RoomTickerLoop<Pl, Cfg>).GetField("_rooms", Private)!.GetValue(loop)!)["loop-reuse"];
        old.Dispose();
        loop.Remove("loop-reuse");
        using var fresh = new TestRoom("loop-reuse");
        loop.Add(fresh);
        // The loop's pass still holds the old entry when it reaches it.
        typeof(RoomTickerLoop<Pl, Cfg>).GetMethod("TickRoom", Private)!.Invoke(loop, [oldEntry]);
        // The stale entry points at a disposed room; processing it must not evict the fresh room
        // now registered under the same name.
        Assert.True(loop.Holds(fresh));
    }
}
