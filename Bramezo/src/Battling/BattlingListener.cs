using Bramezo.Field;

namespace Bramezo.Battling;

/// <summary>The listener's view: a look-at matrix from the eye towards the reference point,
/// scaled for the screen, and the projection of world points through it.</summary>
public readonly struct BattlingListener(in BattlingVector eye, in BattlingVector reference)
{
    public readonly GteMatrix View = PlayPlace(eye, reference);
    public readonly BattlingVector Reference = reference;
    public const int Distance = 192;
    public const int OffsetX = 160;
    public const int OffsetY = 109;

    /// <param name="reference">The point subtracted from the eye before rotating.</param>
    private static GteMatrix PlayPlace(BattlingVector eye, BattlingVector reference)
    {
        // Each difference is truncated to 16 bits before the axes are built.
        var delta = new BattlingVector((short)(eye.X - reference.X), (short)(eye.Y - reference.Y), (short)(eye.Z - reference.Z));
        var z = Normal(new BattlingVector(-delta.X, -delta.Y, -delta.Z));
        // 4096 is one in the 12-bit fixed point, so the side axis is the up vector crossed with
        // the viewing axis.
        var x = Normal(BattlingMath.OuterProduct12(new BattlingVector(0, 4096, 0), z));
        var y = Normal(BattlingMath.OuterProduct12(z, x));
        var rotation = new BattlingMatrix { M00 = (short)x.X, M01 = (short)x.Y, M02 = (short)x.Z,
            M10 = (short)y.X, M11 = (short)y.Y, M12 = (short)y.Z, M20 = (short)z.X, M21 = (short)z.Y, M22 = (short)z.Z };
        // The translation is minus the rotated eye offset. Projecting a point taken relative to
        // Reference therefore yields its rotation relative to the eye.
        var rotated = BattlingMath.ApplyShort(rotation, delta.X, delta.Y, delta.Z);
        int halfWidth = 2790;
        int halfHeight = 2534;
        // In 12-bit fixed point these scale x by about 0.681 and y by about 0.619, and leave z at
        // 1.0.
        var scale = new BattlingMatrix { M00 = (short)halfWidth, M11 = (short)halfHeight, M22 = 4096 };
        var projection = default(BattlingMatrix);
        BattlingMath.MulMatrix0(scale, rotation, ref projection);
        return new(projection.M00, projection.M01, projection.M02, projection.M10, projection.M11, projection.M12,
            projection.M20, projection.M21, projection.M22, -rotated.X, -rotated.Y, -rotated.Z);
    }

    private static BattlingVector Normal(BattlingVector v)
    {
        BattlingMath.Normalize(v.X, v.Y, v.Z, out var unit);
        return new(unit.X, unit.Y, unit.Z);
    }

    /// <summary>A world position projected through the view, taken relative to
    /// BattlingListener.Reference with each difference truncated to 16 bits.</summary>
    public GteProjection Project(in BattlingVector point) =>
        FieldProjection.Rtps(View,
            ((short)((short)point.X - Reference.X), (short)((short)point.Y - Reference.Y), (short)((short)point.Z - Reference.Z)),
            Distance, OffsetX, OffsetY);
}
