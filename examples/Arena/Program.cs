// Example game on the SDK: players are seated in the room their admission names, move along a line with
// text messages ("2.5" moves right, "-1" left), each seat is mirrored as a runtime-data row, and each room
// publishes a snapshot of their positions.
using System.Text;
using VelbeTec.Sdk;
using VelbeTec.Sdk.Rooms;
using VelbeTec.Sdk.Rpc;

// Rooms are made when the platform asks (room_create) and ticked by one shared loop.
Platform.RegisterRoomCreator((roomName, attributes, launch, ct) =>
{
    var room = ArenaServer.Rooms.TryCreate(roomName);
    if (room is null) return Task.FromResult(RoomCreateOutcome.Refused("room_exists", roomName));
    ArenaServer.Ticker.Add(room);
    return Task.FromResult(RoomCreateOutcome.Created());
});
await PlatformGameServer.RunAsync<ArenaServer>(args);

public sealed class ArenaServer : PlatformGameServer
{
    public static readonly RoomRegistry<ArenaRoom> Rooms = new(name => new ArenaRoom(name), maxRooms: 16);
    public static readonly RoomTickerLoop<ArenaPlayer, ArenaConfig> Ticker = new(tickHz: 20);

    protected override async Task OnPlayerConnected(PlayerSession session)
    {
        var room = Rooms.Find(session.AdmittedRoomName ?? "");
        if (room is null)
        {
            await session.SendAsync(Encoding.UTF8.GetBytes("no room was named for you"));
            return;
        }
        room.AddPlayer(new ArenaPlayer(session.Id));
        await session.SendAsync(Encoding.UTF8.GetBytes($"welcome to {room.RoomName}, {session.DisplayName}"));
    }

    protected override Task OnPlayerMessage(PlayerSession session, byte[] message)
    {
        var room = Rooms.Find(session.AdmittedRoomName ?? "");
        if (room?.GetPlayer(session.Id) is { } player && float.TryParse(Encoding.UTF8.GetString(message), out var dx))
        {
            room.PublishInput(session.Id, new Move(dx));
            room.MarkActive(player);
        }
        return Task.CompletedTask;
    }

    protected override Task OnPlayerDisconnected(PlayerSession session, DisconnectReason reason)
    {
        Rooms.Find(session.AdmittedRoomName ?? "")?.RemovePlayer(session.Id);
        return Task.CompletedTask;
    }

    /// <summary>Where everyone stands in one room.</summary>
    [Rpc("positions")]
    public object Positions(RoomQuery query) =>
        Rooms.Find(query.Room)?.Players.Select(p => new { p.Id, p.X }).ToArray() as object ?? new RpcFailure("no such room");
}

public sealed record RoomQuery(string Room);
public sealed record Move(float Dx);
public sealed record ArenaConfig(float Speed);

public sealed class ArenaPlayer(string id) : RoomPlayer(id)
{
    public float X { get; set; }
}

public sealed class ArenaRoom : Room<ArenaPlayer, ArenaConfig>
{
    public ArenaRoom(string name) : base(name, new ArenaConfig(Speed: 1f), capacity: 4)
    {
        AddPlayerSystem(new MoveSystem());
        // Each seat is mirrored as a runtime-data row of its client; an update from the platform moves the player.
        DeclareDataMirror(new EntityMirrorPlan<ArenaPlayer>
        {
            Entity = "positions",
            KeyPath = "id",
            Key = p => p.Id,
            Project = p => new { x = p.X },
            ApplyUpdate = (p, update) =>
            {
                if (!update.IsDelete && update.Data.TryGetProperty("x", out var x)) p.X = x.GetSingle();
            },
        });
        DeclareSnapshot<object>(plan =>
        {
            plan.Cadence = SnapshotCadence.EveryN(20);
            plan.Assemble(ctx => new { tick = ctx.Tick, players = Players.Select(p => new { id = p.Id, x = SnapshotWire.Q1(p.X) }) });
        });
    }

    /// <summary>Applies each player's latest move, scaled by the room's speed.</summary>
    private sealed class MoveSystem : IPlayerSimSystem<ArenaPlayer, ArenaConfig>
    {
        public SimPhase Phase => SimPhase.Movement;

        public void Step(Room<ArenaPlayer, ArenaConfig> room, ArenaPlayer player, float dt)
        {
            if (room.DrainInput<Move>(player.Id) is { } move) player.X += move.Dx * room.Config.Speed;
        }
    }
}
