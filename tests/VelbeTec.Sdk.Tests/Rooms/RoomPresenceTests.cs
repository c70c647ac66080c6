/*
 * Tests how RoomPresence reports joins, leaves and rosters. RoomPresence keeps static state
 * (enabled flag, sink override, ticket marks), so the constructor and Dispose both reset it, and
 * no test sees another's settings. Some tests go through FakeUplink and read its Presence queue.
 * Others use Capture, which replaces the sink with a list filtered to one room.
 */
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public sealed class RoomPresenceTests : IDisposable
{
    public RoomPresenceTests() => RoomPresence.ResetForTesting();

    public void Dispose() => RoomPresence.ResetForTesting();

    static List<UplinkRoomPresence> Capture(string roomName)
    {
        var frames = new List<UplinkRoomPresence>();
        // The sink is a static hook shared by every room, so frames are filtered by room name and
        // added under a lock.
        RoomPresence.SinkOverrideForTesting = (_, f) => { if (f.RoomName == roomName) lock (frames) frames.Add(f); };
        return frames;
    }

    /// <summary>
    /// Single-player frames render as "join:a" or "leave:a". Roster frames have no PlayerId and
    /// list their members joined by "+", e.g. "roster:b".
    /// </summary>
    static string Describe(UplinkRoomPresence f) =>
        $"{f.Event}:{f.PlayerId ?? string.Join("+", f.Players!.Select(m => m.PlayerId))}";

    [Fact]
    public void JoinLeaveAndRosterReachThePlatform()
    {
        var up = FakeUplink.Install();
        RoomPresence.SetEnabled(true);
        using var room = new TestRoom("pres-main");
        room.BindPlatformIdentity("client-p", "proj");
        room.AddPlayer(new Pl("a"));
        room.AddPlayer(new Pl("b"));
        room.AddPlayer(new Pl("bot1", bot: true));
        room.AddPlayer(new Pl("bot2", bot: true));
        room.RemovePlayer("a");
        room.RemovePlayer("bot2");
        up.Reconnected();
        var sent = up.Presence.Where(p => p.Frame.RoomName == "pres-main").ToList();
        Assert.All(sent, p => Assert.Equal("client-p", p.Route));
        Assert.Equal(new[] { "join:a", "join:b", "leave:a", "roster:b" }, sent.Select(p => Describe(p.Frame)));
    }

    [Fact]
    public void NothingIsSentWhilePresenceIsNotEnabled()
    {
        var up = FakeUplink.Install();
        using var room = new TestRoom("pres-gate");
        room.AddPlayer(new Pl("a"));
        room.RemovePlayer("a");
        RoomLoad.ReportRoster("pres-gate");
        Assert.DoesNotContain(up.Presence, p => p.Frame.RoomName == "pres-gate");
        RoomPresence.SetEnabled(true);
        room.AddPlayer(new Pl("a"));
        Assert.Equal("join:a", Describe(Assert.Single(up.Presence, p => p.Frame.RoomName == "pres-gate").Frame));
    }

    [Fact]
    public void SeqRisesStrictlyPerRoom()
    {
        var frames = Capture("pres-seq");
        using var room = new TestRoom("pres-seq");
        for (var i = 0; i < 5; i++)
        {
            room.AddPlayer(new Pl($"p{i}"));
            room.RemovePlayer($"p{i}");
        }
        RoomLoad.ReportRoster("pres-seq");
        Assert.Equal(11, frames.Count);
        Assert.All(frames.Zip(frames.Skip(1)), pair => Assert.True(pair.Second.Seq > pair.First.Seq));
    }

    [Fact]
    public void TicketAdmittedJoinIsNotReportedAgain()
    {
        var frames = Capture("pres-ticket");
        using var room = new TestRoom("pres-ticket");
        RoomPresence.MarkAdmittedViaTicket("pres-ticket", "a");
        room.AddPlayer(new Pl("a"));
        room.RemovePlayer("a");
        room.AddPlayer(new Pl("a"));
        Assert.Equal(new[] { "leave:a", "join:a" }, frames.Select(Describe));
    }
}
