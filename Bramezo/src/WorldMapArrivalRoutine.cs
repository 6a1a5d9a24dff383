/*
 * Picks where and facing which way an arrival lands on the world map, taking the first case that
 * applies: a pending resume, a battle return, a flagged saved position, the map entry matching
 * position, then the origin. Coordinates come back shifted left 12 bits into fixed point.
 */
using System;

namespace Bramezo;

public readonly record struct WorldMapArrivalPlace(
    int X,
    int? Y,
    int Z,
    int Heading,
    WorldMapArrivalSource Source);

public static class WorldMapArrivalRoutine
{
    public static WorldMapArrivalPlace Resolve(
        WorldMapTravelState travel, WorldMapPackage map, int position,
        int heading, bool battleReturn, int travelMode)
    {
        heading &= 0xFFFF;
        // Resume is cleared before branching, so the next call falls through to the later cases.
        if (travel.Resume != 0)
        {
            travel.Resume = 0;
            return travelMode switch
            {
                1 or 2 => new(travel.Saved[0] << 12, null, travel.Saved[1] << 12,
                    travel.Saved[2], WorldMapArrivalSource.SavedPlace),
                4 or 5 or 7 => SavedYggdrasil(travel),
                _ => new(0, null, 0, heading, WorldMapArrivalSource.Unplaced)
            };
        }
        if (battleReturn)
            return new(0, null, 0, heading, WorldMapArrivalSource.BattleReturn);
        if (travel.ArrivesAtSavedPosition)
        {
            travel.Flags = (ushort)(travel.Flags & ~0x2000);
            return SavedYggdrasil(travel);
        }
        position &= 0xFFFF;
        foreach (var e in map.Entries)
            if (e.Id == position)
                return new(e.X << 12, 0, e.Z << 12, heading, WorldMapArrivalSource.Entry);
        return new(0, 0, 0, heading, WorldMapArrivalSource.Origin);
    }

    /// <summary>
    /// Each short cast keeps the stored value's low 16 bits as signed, so a stored 0xFFFF becomes
    /// -1 and then -4096 after the shift.
    /// </summary>
    private static WorldMapArrivalPlace SavedYggdrasil(WorldMapTravelState travel) => new(
        (short)travel.YggdrasilX << 12,
        (short)travel.YggdrasilY << 12,
        (short)travel.YggdrasilZ << 12,
        travel.YggdrasilHeading,
        WorldMapArrivalSource.SavedYggdrasil);
}
