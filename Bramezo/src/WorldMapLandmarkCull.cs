using System;
using Bramezo.Battling;
using Bramezo.Field;
using static Bramezo.Battling.BattlingMath;

namespace Bramezo;

/// <summary>
/// Far-plane test for a world-map landmark: the instance position is composed through its parents, taken relative to
/// the target, wrapped, and projected through the view; the landmark is drawn only while its depth stays below 3456.
/// </summary>
public static class WorldMapLandmarkCull {
    /// <summary>
    /// 0xd80 is 3456.
    /// </summary>
    public const int FarDepth = 0xd80;

    public static bool Drawn(WorldMapPackage map, WorldMapLandmarkInstance[] instances, int index,
        in BattlingMatrix view, int targetX, int targetZ, int h, int offsetY) {
        var projection = Origin(map, instances, index, view, targetX, targetZ, h, offsetY);
        // Bit 31 of the projection flag rejects the landmark whatever its depth.
        return (projection.Flag & 0x80000000u) == 0 && projection.Z < FarDepth;
    }

    public static GteProjection Origin(WorldMapPackage map, WorldMapLandmarkInstance[] instances, int index,
        in BattlingMatrix view, int targetX, int targetZ, int h, int offsetY) {
        // The instance is composed through its parents with Z negated.
        var instance = instances[index];
        var (vx, vy, vz) = (instance.X, instance.Y, -instance.Z);
        var depth = 0;
        unchecked {
            for (var parent = instance.Parent; parent >= 0; parent = instances[parent].Parent) {
                // A parent chain longer than the array can only loop, so the walk stops there.
                if (++depth > instances.Length)
                    throw new InvalidOperationException($"Landmark instance {index}: its parents (+0x50) form a loop.");
                var link = instances[parent];
                // Coordinates are cut to 16 bits before each parent rotation. Parent Z is
                // subtracted because Z runs negated here.
                var rotated = ApplyShort(link.Rotation, (short)vx, (short)vy, (short)vz, false);
                (vx, vy, vz) = (rotated.X + link.X, rotated.Y + link.Y, rotated.Z - link.Z);
            }
        }

        var originX = vx - targetX;
        // Z is negated back before taking it relative to the target, then negated again for the
        // view.
        var originZ = -vz - targetZ;
        WorldMapSeaObjects.WrapUnits(map, ref originX, ref originZ);
        var local = new BattlingVector(originX, vy, -originZ);
        Apply(in view, local, out var sum);
        // With an identity rotation and this translation, projecting the zero vector projects the
        // landmark's point.
        var transform = new GteMatrix(4096, 0, 0, 0, 4096, 0, 0, 0, 4096, sum.X + view.Tx, sum.Y + view.Ty, sum.Z + view.Tz);
        return FieldProjection.Rtps(transform, default, h, 160, offsetY);
    }
}
