/*
 * Tests how a room ties player rows, a persisted score counter and a project config to platform
 * data, using FakeUplink as the platform. Each test installs a fresh fake and builds a room,
 * usually bound to a client key. It declares one or more plans, then drives joins, counter bumps
 * and pushed updates. It then compares the writes, subscriptions and reads the fake recorded. A
 * room that never binds an identity is expected to write nothing, subscribe to nothing and never
 * query.
 */
using System.Text.Json;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public class RoomDataBindingTests
{
    /// <summary>
    /// Parses a JSON literal into its root element, used both for pushed update payloads and for
    /// fake query answers.
    /// </summary>
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Shapes an update the way the uplink delivers it; Data defaults to an empty object, so even
    /// delete updates carry a valid element.
    /// </summary>
    static UplinkDataUpdate Update(string client, string entity, string id, string op, string data = "{}") =>
        new() { ClientKey = client, Entity = entity, Id = id, Op = op, Data = J(data) };

    /// <summary>
    /// Mirrors Pl into the "players" entity, keyed by player id. Project copies Row, so the room
    /// gets the row's contents at that moment rather than the live dictionary. When a list is
    /// passed, ApplyUpdate logs "id:rawjson" or "id:delete", which shows which pushed updates
    /// reached which player.
    /// </summary>
    static EntityMirrorPlan<Pl> MirrorPlan(List<string>? applied = null) => new()
    {
        Entity = "players",
        KeyPath = "room_id",
        Key = p => p.Id,
        Project = p => new Dictionary<string, object>(p.Row),
        ApplyUpdate = (p, u) => applied?.Add($"{p.Id}:{(u.IsDelete ? "delete" : u.Data.GetRawText())}"),
    };

    /// <summary>
    /// Stores each player's score in "scores"."score", keyed by player id. The counter test expects
    /// each bump to also send an increment of 1 to ("stats", "kills").
    /// </summary>
    static PersistedCounterPlan<Pl> CounterPlan() => new()
    {
        Entity = "scores",
        KeyPath = "room_id",
        Field = "score",
        Key = p => p.Id,
        SiblingIncrement = ("stats", "kills"),
    };

    /// <summary>
    /// Maps the single "room-config" row to Cfg. GetProperty throws when "speed" is absent, and the
    /// last config test expects such a row to leave the current config in place.
    /// </summary>
    static ProjectConfigPlan<Cfg> ConfigPlan() => new()
    {
        Entity = "config",
        Id = "room-config",
        Map = row => new Cfg(row.GetProperty("speed").GetSingle()),
    };

    /// <summary>
    /// Binds to a client key plus project "proj". The fake stores the first argument of each write
    /// or subscribe as Client, and these tests expect that value to be the client key given here.
    /// </summary>
    static TestRoom BoundRoom(string name, string client)
    {
        var room = new TestRoom(name);
        room.BindPlatformIdentity(client, "proj");
        return room;
    }

    [Fact]
    public void MirrorWritesThePlayerRowOnJoinAndDeletesItOnLeave()
    {
        var up = FakeUplink.Install();
        using var room = BoundRoom("data-main", "client-m");
        room.Mirror(MirrorPlan());
        var p = new Pl("a");
        p.Row["hp"] = 10;
        room.AddPlayer(p);
        room.RemovePlayer("a");
        Assert.Contains(("client-m", "players", "room_id"), up.Subscribed);
        Assert.Equal(new[] { """upsert a {"hp":10}""", "delete a {}" }, up.WritesOf("client-m", "players"));
    }

    [Fact]
    public void MirrorSendsOnlyChangedFieldsAndTheWholeRowWhenAFieldDisappears()
    {
        var up = FakeUplink.Install();
        using var room = BoundRoom("data-diff", "client-d");
        room.Mirror(MirrorPlan());
        var p = new Pl("a");
        p.Row["hp"] = 10;
        p.Row["name"] = "x";
        room.AddPlayer(p);
        p.Row["hp"] = 9;
        room.Data.UpsertMirror(p);
        room.Data.UpsertMirror(p);
        p.Row.Remove("name");
        room.Data.UpsertMirror(p);
        Assert.Equal(new[] { """upsert a {"hp":10,"name":"x"}""", """upsert a {"hp":9}""", """upsert a {"hp":9}""" },
            up.WritesOf("client-d", "players"));
    }

    [Fact]
    public void MirrorUpdatesReachOnlyTheMatchingPlayerOfTheClient()
    {
        var up = FakeUplink.Install();
        var applied = new List<string>();
        using var room = BoundRoom("data-in", "client-i");
        room.Mirror(MirrorPlan(applied));
        room.AddPlayer(new Pl("a"));
        up.Update(Update("client-i", "players", "a", "upsert", """{"hp":3}"""));
        up.Update(Update("other-client", "players", "a", "upsert"));
        up.Update(Update("client-i", "players", "ghost", "upsert"));
        up.Update(Update("client-i", "players", "a", "delete"));
        Assert.Equal(new[] { """a:{"hp":3}""", "a:delete" }, applied);
    }

    [Fact]
    public async Task RoomWithoutClientKeyRunsNoBindings()
    {
        var up = FakeUplink.Install();
        var reads = 0;
        up.Query = (_, _) => { reads++; return Task.FromResult<JsonElement?>(J("""{"speed":2,"score":1}""")); };
        using var room = new TestRoom("data-anon");
        room.Mirror(MirrorPlan());
        room.Counter(CounterPlan());
        room.ProjectConfig(ConfigPlan());
        var p = new Pl("a");
        room.AddPlayer(p);
        room.Data.BumpCounter(p);
        await room.PrepareFirstJoinAsync(room.ApplyConfig);
        Assert.Empty(up.Writes);
        Assert.Empty(up.Subscribed);
        Assert.Equal(0, reads);
        Assert.Equal(new Cfg(1f), room.Config);
    }

    [Fact]
    public void CounterHydrateMergesAndBumpsBeforeItWriteOnlyTheSibling()
    {
        var up = FakeUplink.Install();
        var read = new TaskCompletionSource<JsonElement?>();
        up.Query = (entity, id) => entity == "scores" && id == "a" ? read.Task : Task.FromResult<JsonElement?>(null);
        using var room = BoundRoom("data-counter", "client-c");
        room.Counter(CounterPlan());
        var p = new Pl("a");
        room.AddPlayer(p);
        p.Score = 1;
        room.Data.BumpCounter(p);
        p.Score = 2;
        room.Data.BumpCounter(p);
        Assert.Empty(up.WritesOf("client-c", "scores"));
        read.SetResult(J("""{"score":10}"""));
        // The hydration continuation runs after SetResult on another path, so the test polls for
        // the first score write instead of checking at once.
        Assert.True(SpinWait.SpinUntil(() => up.WritesOf("client-c", "scores").Length > 0, 3000));
        Assert.Equal(12, p.Score);
        p.Score = 13;
        room.Data.BumpCounter(p);
        Assert.Equal(new[] { """upsert a {"score":12}""", """upsert a {"score":13}""" }, up.WritesOf("client-c", "scores"));
        Assert.Equal(Enumerable.Repeat("""increment a {"kills":1}""", 3), up.WritesOf("client-c", "stats"));
    }

    [Fact]
    public async Task CounterHydrateWithoutAnAnswerLeavesTheStoredValueAlone()
    {
        var up = FakeUplink.Install();
        up.Query = (_, _) => Task.FromCanceled<JsonElement?>(new CancellationToken(true));
        using var room = BoundRoom("data-counter-lost", "client-cl");
        room.Counter(CounterPlan());
        var p = new Pl("a");
        room.AddPlayer(p);
        p.Score = 2;
        await room.HydratePersistedCounterAsync("a");
        room.Data.BumpCounter(p);
        Assert.Empty(up.WritesOf("client-cl", "scores"));
        Assert.False(p.ScoreHydrated);
    }

    [Fact]
    public void CounterUpdatesFromThePlatformSetTheScore()
    {
        var up = FakeUplink.Install();
        using var room = BoundRoom("data-counter-in", "client-ci");
        room.Counter(CounterPlan());
        var p = new Pl("a");
        room.AddPlayer(p);
        up.Update(Update("client-ci", "scores", "a", "upsert", """{"score":40}"""));
        Assert.Equal((40, true), (p.Score, p.ScoreHydrated));
        up.Update(Update("client-ci", "scores", "a", "delete"));
        Assert.Equal(0, p.Score);
    }

    [Fact]
    public async Task ProjectConfigIsReadOnFirstJoinAndFollowsLiveUpdates()
    {
        var up = FakeUplink.Install();
        var reads = new List<string>();
        up.Query = (entity, id) => { reads.Add($"{entity}/{id}"); return Task.FromResult<JsonElement?>(J("""{"speed":2}""")); };
        using var room = BoundRoom("data-config", "client-cfg");
        room.ProjectConfig(ConfigPlan());
        await room.PrepareFirstJoinAsync(room.ApplyConfig);
        await room.PrepareFirstJoinAsync(room.ApplyConfig);
        Assert.Equal(new[] { "config/room-config" }, reads);
        Assert.Equal(new Cfg(2f), room.Config);
        Assert.Contains(up.Subscribed, s => s.Client == "client-cfg" && s.Entity == "config");
        up.Update(Update("client-cfg", "config", "room-config", "upsert", """{"speed":3}"""));
        Assert.Equal(new Cfg(3f), room.Config);
        up.Update(Update("client-cfg", "config", "room-config", "delete", """{"speed":5}"""));
        up.Update(Update("client-cfg", "config", "room-config", "upsert", """{"bad":true}"""));
        Assert.Equal(new Cfg(3f), room.Config);
    }
}
