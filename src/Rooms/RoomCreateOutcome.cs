namespace VelbeTec.Sdk.Rooms;

/// <summary>A registry at its room cap refused to create a new room.</summary>
public sealed class RoomCapacityExceededException(int maxRooms, string roomName)
    : Exception($"room cap of {maxRooms} reached; room '{roomName}' was not created");

/// <summary>
/// A room creator's answer to the platform's <c>room_create</c>. <see cref="AfterAnswer"/>, when set on success,
/// runs once the answer is sent.
/// </summary>
public sealed record RoomCreateOutcome(bool Ok, string? Reason, string? Detail, Func<Task>? AfterAnswer)
{
    public static RoomCreateOutcome Created(Func<Task>? afterAnswer = null) => new(true, null, null, afterAnswer);

    public static RoomCreateOutcome Refused(string reason, string? detail) => new(false, reason, detail, null);
}

/// <summary>The deployment a room is launched from, when the platform's <c>room_create</c> names one.</summary>
public sealed record RoomLaunch(string DeploymentId, string DeploymentToken, string? ImageRef);
