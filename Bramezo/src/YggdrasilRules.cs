/*
 * Holds immutable rule data: speeds, arrive and turn values, arctangent and octant tables, and
 * departures keyed by int, each with waypoints, a wait, field and entry.
 */
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Field;
namespace Bramezo;

public sealed class WorldMapYggdrasilRules
{
    public required int?[] Speeds { get; init; }
    public required int Arrive { get; init; }
    public required int Turn { get; init; }
    public required BattlingArctangent Arctangent { get; init; }
    public required short[] Octant { get; init; }
    public required Dictionary<int, WorldMapDeparture> Departures { get; init; }
}

public sealed record WorldMapDeparture(
    (int X, int Z)[] Waypoints, int Wait, int Field, int Entry);
