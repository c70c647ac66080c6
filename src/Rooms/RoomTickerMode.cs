/*
 * Chooses between one shared loop and a separate timer for each room.
 */
namespace VelbeTec.Sdk.Rooms;

public enum RoomTickerMode
{
    SharedLoop = 0,
    TimerPerRoom = 1
}
