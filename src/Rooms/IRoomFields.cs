/*
 * Small capability interfaces that player and input types can implement, each exposing one group
 * of fields such as position, health, input sequence, fire cooldown, respawn timer or score.
 */
using System.Net.WebSockets;
using System.Text.Json;
using VelbeTec.Sdk.Data;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Extends IHasPosition2D, so any implementer must also provide X, Z and Rot.
/// </summary>
public interface IHasBody2D : IHasPosition2D { float Speed { get; set; } }
public interface IHasHealth { int Hp { get; set; } bool Alive { get; set; } }
public interface IHasInputSeq { int LastInputSeq { get; set; } }
public interface ISequencedInput { int Seq { get; } }
public interface IHasFireCooldown { int LastShotTick { get; set; } }
public interface IRespawnable { float RespawnTimer { get; set; } }
public interface IHasPosition2D { float X { get; set; } float Z { get; set; } float Rot { get; set; } }
public interface IHasPersistedScore { int Score { get; set; } bool ScoreHydrated { get; set; } }
public interface ISteerInput2D { float Throttle { get; } float Steer { get; } }
