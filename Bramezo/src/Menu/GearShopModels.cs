using Bramezo.Battle;
using Bramezo.Field;

namespace Bramezo.Menu;

/// <summary>One retained entry's rig, animation and grounding, read from the menu program's tables.</summary>
/// <param name="Gear">The retained-record slot, 0..16.</param>
/// <param name="Rig">The rig definition's index (directory 4 file <c>1722 + 2i</c>).</param>
/// <param name="Animation">The entry's byte in the animation table.</param>
/// <param name="Ground">The entry's signed halfword in the ground table.</param>
/// <param name="Scale">The entry's signed halfword in the scale table.</param>
public sealed record GearShopGear(int Gear, int Rig, int Animation, int Ground, int Scale)
{
    /// <summary>One halfword per gear: its directory-4 file.</summary>
    public const uint Files = 0x801D_6D7C;

    /// <summary>One byte per gear.</summary>
    public const uint Animations = 0x801D_6DA0;

    /// <summary>One signed halfword per gear.</summary>
    public const uint Grounds = 0x801D_6DB4;

    /// <summary>One signed halfword per gear.</summary>
    public const uint Scales = 0x801D_6DD8;

    public const int HeadingTurn = -0x400;

    public const int Tilt = -32;

    public const int LightColour = 1536;

    public const int BackColour = 960;

    public const int ColourUnit = 2048;

    public static readonly (int, int, int) LightDirection = (1350, -3641, 1350);

    /// <summary>Reads the retained record the way the item entry point does.</summary>
    public static GearShopGear? For(MenuProgram program, int gear)
    {
        // The unsigned cast refuses negative slots together with anything above 16.
        if ((uint)gear > 16) return null;
        int file = program.UHalf(Files + (uint)gear * 2);
        // A zero file marks an empty slot.
        if (file == 0) return null;
        // (file - 1722)/2 is the rig-definition index; any other file is reported
        // rather than hidden behind a 0 the caller cannot tell apart from rig 0.
        if (file < 1722 || ((file - 1722) & 1) != 0)
            throw new InvalidOperationException(
                $"Gear {gear}: 801d6d7c names directory-4 file {file:x}, not a rig's animation file.");
        // For example, file 1726 gives rig 2, while 1723 is refused as odd.
        return new GearShopGear(
            gear,
            (file - 1722) / 2,
            program.Byte(Animations + (uint)gear),
            program.Half(Grounds + (uint)gear * 2),
            program.Half(Scales + (uint)gear * 2));
    }
}

/// <summary>
/// The gear shop's camera: distance, height and heading eased from one table
/// entry to the next, starting at distance 1024, height 0 and heading -1024.
/// </summary>
public sealed class GearShopCamera
{
    /// <summary>Sub-steps per frame of the distance and height moves, and the fixed-point shift.</summary>
    public const int Steps = 16;

    public const int StartDistance = 1024;
    public const int StartHeight = 0;
    public const int StartHeading = -1024;

    /// <summary>The distance, height and heading tables, one signed halfword per entry.</summary>
    public const uint Distances = 0x801D_6DFC;

    public const uint Heights = 0x801D_6E18;
    public const uint Headings = 0x801D_6FB0;

    public int Distance { get; private set; } = StartDistance;
    public int Height { get; private set; }
    public short Heading { get; private set; } = StartHeading;

    /// <summary>Bit i set: part i is still moving.</summary>
    public int Moving { get; private set; }

    /// <summary>
    /// Parts are 0 distance, 1 height and 2 heading. _acc is the travel so far in 16.16. _down
    /// holds the direction, so _acc only ever grows.
    /// </summary>
    private readonly int[] _from = [StartDistance, StartHeight, StartHeading];
    private readonly int[] _to = [StartDistance, StartHeight, StartHeading];
    private readonly int[] _step = new int[3];
    private readonly int[] _acc = new int[3];
    private readonly bool[] _down = new bool[3];

    /// <summary>Moves to entry (gear, main, option); the distance column is keyed by gear alone.</summary>
    public void Turn(MenuProgram program, int gear, int main, int option)
    {
        // A new move starts from the previous goal, not from wherever an unfinished move had
        // reached.
        Array.Copy(_to, _from, 3);
        _to[0] = program.Half(GearShopCamera.Distances + (uint)gear * 2);
        // There are 12 height entries per gear and 4 per main. Headings are keyed by main and
        // option alone.
        _to[1] = program.Half(GearShopCamera.Heights + (uint)((gear * 3 + main) * 4 + option) * 2);
        _to[2] = program.Half(GearShopCamera.Headings + (uint)(main * 4 + option) * 2);
        Plan();
        // Plan runs first because it simulates the move using _acc.
        Moving = 0b111;
    }

    /// <summary>Moves back to the starting distance, height and heading.</summary>
    public void Back()
    {
        Array.Copy(_to, _from, 3);
        _to[0] = StartDistance;
        _to[1] = StartHeight;
        _to[2] = StartHeading;
        Plan();
        Moving = 0b111;
    }

    /// <summary>The whole part of a 16.16 value, rounded toward zero.</summary>
    private static int Whole(int value) => (value < 0 ? value + 0xFFFF : value) >> Steps;

    /// <summary>Whether a part's value is still short of its goal in its direction.</summary>
    private bool Short(int part, int value) => _down[part] ? _to[part] < value : value < _to[part];
    /// <summary>
    /// At adds or subtracts the travel from the start according to direction.
    /// </summary>
    private int At(int part) => _down[part] ? _from[part] - Whole(_acc[part]) : _from[part] + Whole(_acc[part]);

    /// <summary>Plans a move: distance and height share one schedule, and the heading spreads over its frame count.</summary>
    private void Plan()
    {
        _acc[0] = _acc[1] = _acc[2] = 0;
        int d0 = _to[0] - _from[0], d1 = _to[1] - _from[1];
        _down[0] = _to[0] < _from[0];
        _down[1] = _to[1] < _from[1];
        // For example, distance 1024→512 with height 0→128: distance leads at 0x10000 a sub-step,
        // and height steps 128·65536/512 = 0x4000.
        d0 = Math.Abs(d0); d1 = Math.Abs(d1);
        // The larger range steps by one whole unit, the other in proportion.
        if (d0 >= d1) { _step[1] = d0 == 0 ? 0 : (int)((long)(d1 << Steps) / d0); _step[0] = 0x10000; }
        else { _step[0] = (int)((long)(d0 << Steps) / d1); _step[1] = 0x10000; }

        int frame = 0;
        // Each pass simulates frames of 16 sub-steps and counts the frames that end still short.
        // 512 units at 16 a frame gives 31.
        for (int i = 0; i < 2; i++)
        {
            int n = 0;
            while (true)
            {
                for (int f = 0; f < Steps; f++) _acc[i] += _step[i];
                if (!Short(i, At(i))) break;
                n++;
            }
            frame = Math.Max(frame, n & 0xFF);
        }

        int dh = _to[2] - _from[2];
        _down[2] = _to[2] < _from[2];
        // No move at all, or a larger range of 16 units or fewer, leaves frame at 0.
        // The heading then completes its move in a single frame.
        if (frame == 0)
            frame = 1;
        // The heading covers its whole range in frame steps of one per frame. 1024 over 31 frames
        // is about 33 units a frame.
        _step[2] = (Math.Abs(dh) << Steps) / frame;
        // The simulation advanced _acc, so it is cleared before the move is played.
        _acc[0] = _acc[1] = _acc[2] = 0;
    }

    /// <summary>The view matrix: a fixed rotation, translated by the current height and distance.</summary>
    public GteMatrix View()
    {
        // The fixed Y rotation reuses the constant 1024; it does not follow Distance.
        GteMatrix m = PsxGte.RotMatrix(0, (short)StartDistance, 0);
        return m with { TX = 0, TY = Height, TZ = Distance };
    }

    /// <summary>Advances every moving part by one frame, stopping each at its goal.</summary>
    public void Step()
    {
        for (int i = 0; i < 3; i++)
        {
            int bit = 1 << i;
            if ((Moving & bit) == 0) continue;
            int v;
            // Distance and height take 16 sub-steps a frame, as in Plan, while the heading takes
            // one.
            if (i < 2) for (int f = 0; f < Steps; f++) _acc[i] += _step[i];
            else _acc[i] += _step[i];
            v = At(i);
            // An overshoot is clamped to the goal and the part's bit is cleared.
            if (!Short(i, v)) { v = _to[i]; Moving &= ~bit; }
            switch (i) { case 0: Distance = v; break; case 1: Height = v; break; default: Heading = (short)v; break; }
        }
    }
}
