using Bramezo.Field;

namespace Bramezo.Menu;

/// <summary>
/// The menu's zoom camera: zooming in turns about X while closing from far to near in 48-unit steps; zooming out turns about Y
/// while backing off in 64-unit steps.  A finished zoom returns to idle (state 0).
/// </summary>
public sealed class MenuScreenMatrix
{
    /// <summary>A camera that has finished zooming in, at the near distance.</summary>
    public static MenuScreenMatrix Near()
    {
        var matrix = new MenuScreenMatrix(); matrix.ZoomIn();
        while (!matrix.Settled || matrix.Distance != NearDistance) matrix.Step();
        return matrix;
    }

    public const int Far = 2048;
    public const int NearDistance = 512;
    public int State { get; private set; }
    public short AngleX { get; private set; }
    public short AngleY { get; private set; }
    public short AngleZ { get; private set; }
    public int Distance { get; private set; } = Far;
    public MenuScreenMatrix Clone() => (MenuScreenMatrix)MemberwiseClone();

    public void ZoomIn() => State = 3;
    public void ZoomOut() => State = 4;
    public bool Settled => State == 0;
    public void Step()
    {
        switch (State)
        {
            case 3:
            case 4:
                // The first step of either zoom only resets the distance and angles, without
                // moving.
                Distance = State == 3 ? Far : NearDistance; AngleZ = AngleY = AngleX = 0; State = State == 3 ? 1 : 2;
                break;
            case 1:
                AngleX += 0x7C; Distance -= 48;
                // A finished zoom-in is clamped to 512 and unrotated, so the settled camera always
                // faces square on.
                if (Distance < NearDistance) { Distance = NearDistance; AngleZ = AngleY = AngleX = 0; State = 0; }
                break;
            case 2:
                AngleY -= 0x60; Distance += 64;
                // Zooming out from 512 in steps of 64 reaches 3584 in exactly 48 steps. The Y
                // angle is left where it ended.
                if (Distance >= 3584) State = 0;
                break;
        }
    }

    public GteMatrix Matrix { get { var matrix = PsxGte.RotMatrix(AngleX, AngleY, AngleZ); return matrix with { TX = 0, TY = 0, TZ = Distance }; } }

    /// <summary>RTPS with the menu space's own focal length and screen centre, at Z of 0.</summary>
    public (int X, int Y) Point(int x, int y)
    {
        // Points are taken relative to the screen centre. At distance 512 with no rotation, a
        // focal length of 512 returns each point to where it started.
        var matrix = Matrix; var projection = FieldProjection.Rtps(matrix, ((short)(x - 160), (short)(y - 112), 0), NearDistance, 160, 112);
        return (projection.X, projection.Y);
    }

    /// <summary>Every XY pair of a packet through the matrix, leaving the palette word and GPU code untouched.</summary>
    public MenuPacket Project(MenuPacket packet)
    {
        // These are the XY word indices for each GPU primitive. Textured and shaded quads
        // interleave UV or colour words, and a polyline's points run up to its terminator word.
        var words = packet.Code switch
        {
            0x28 or 0x29 or 0x2A or 0x2B => new[] { 1, 2, 3, 4 },
            0x2C or 0x2D or 0x2E or 0x2F => new[] { 1, 3, 5, 7 },
            0x38 or 0x39 or 0x3A or 0x3B => new[] { 1, 3, 5, 7 },
            0x3C or 0x3D or 0x3E or 0x3F => new[] { 1, 4, 7, 10 },
            0x48 or 0x49 or 0x4A or 0x4B => [.. Enumerable.Range(1, packet.Words.Length - 2)],
            _ => Array.Empty<int>()
        };
        if (words.Length == 0) return packet;
        // The input packet is copied, so it is never changed.
        var output = (uint[])packet.Words.Clone();
        foreach (var index in words)
        {
            // X is the low half of the word and Y the high half, each a signed 16-bit value.
            var (x, y) = Point((short)output[index], (short)(output[index] >> 16));
            output[index] = PsxMath.PackPoint(x, y);
        }
        return new(output);
    }

    /// <summary>Passes projected packets onto a table.</summary>
    public Action<MenuPacket> Through(Action<MenuPacket> add) => packet => add(Project(packet));
}
