/*
 * Declares an internal AfterTick hook that takes no arguments and returns nothing.
 */
using System.Net.WebSockets;
using VelbeTec.Sdk.Data;

namespace VelbeTec.Sdk.Rooms;

internal interface ISnapshotRunner { void AfterTick(); }
