namespace Bramezo;

using System;
using Bramezo.Battle;
using Bramezo.Battling;
using Bramezo.Field;

/// <summary>The ship parts task: the placement of the two turning submodels, the messages that raise and lower them, their speeds and angles, and whether they hang from the hull.</summary>
public sealed class WorldMapShipParts
{
    /// <summary>
    /// This is shared by every instance, so the program words are checked at most once per process.
    /// </summary>
    private static bool _verified;

    /// <summary>The task state: 0 at rest, 1 turning up, 2 turning down, 3 fully turned.</summary>
    public int State { get; private set; }

    /// <summary>The pending message: 9 raises, 10 lowers. A message while one is pending is refused.</summary>
    public int Message { get; private set; }

    /// <summary>The angle of submodel 2, advanced by <see cref="SpeedTwo"/> every frame.</summary>
    public int AngleTwo { get; private set; }

    /// <summary>The angle of submodel 3, reduced by <see cref="SpeedThree"/> every frame.</summary>
    public int AngleThree { get; private set; } = 64;

    /// <summary>The turning speed of submodel 2, clamped to 0..128.</summary>
    public int SpeedTwo { get; private set; }

    /// <summary>The turning speed of submodel 3, clamped to 0..128.</summary>
    public int SpeedThree { get; private set; }

    /// <summary>Whether the submodels are posed from their angles rather than from their placement.</summary>
    public bool Turned { get; private set; }

    /// <summary>Whether the submodels hang from the hull, so that <see cref="Drawn"/> composes them after it.</summary>
    public bool Hung { get; private set; } = true;

    /// <summary>Creates the task; travel modes 4 to 7 start fully turned.</summary>
    public WorldMapShipParts(WorldMapProgram program, int travelMode)
    {
        Expect(program);
        if (travelMode >= 4 && travelMode < 8)
        {
            State = 3;
            SpeedTwo = SpeedThree = 128;
        }
    }

    /// <summary>Checks, once, the program words the task was transcribed from.</summary>
    private static void Expect(WorldMapProgram program)
    {
        if (_verified)
            return;
        program.Expect("Yggdrasil parts task",
            (0x80090778L, 0x24020040u), (0x80090798L, 0x24020003u), (0x800907a0L, 0x24020080u), (0x80090828L, 0x24020009u), (0x8009083cL, 0x2402000au), (0x800908a0L, 0x24420004u), (0x800908a8L, 0x28420011u), (0x800908c4L, 0x28420080u), (0x80090920L, 0x2442fffcu), (0x80090928L, 0x28420070u), (0x8009099cL, 0x00441021u), (0x800909a0L, 0x00651823u), (0x80072804L, 0x3c048009u), (0x80072808L, 0x248407c4u), (0x80072810L, 0x24050008u));
        // This is set only after Expect returns, so a check that does not return is tried again on
        // the next construction.
        _verified = true;
    }

    /// <summary>Posts a message, refused while one is still pending.</summary>
    /// <param name="message">9 or 10.</param>
    /// <returns>Whether the message was accepted.</returns>
    public bool Send(int message)
    {
        // Frame clears the pending message, so at most one message is taken per frame.
        if (Message != 0)
            return false;
        Message = message;
        return true;
    }

    /// <summary>Hangs the parts from the hull again.</summary>
    public void Resume() => Hung = true;

    /// <summary>Records the landing: the parts are back at their placement and no longer hang from the hull.</summary>
    public void Placed()
    {
        Turned = false;
        Hung = false;
    }

    /// <summary>One frame of the task: the pending message, the speeds of the current state, then the angles.</summary>
    public void Frame()
    {
        // The message is consumed before the state switch, so a raise or lower takes effect on the
        // same frame.
        if (Message == 9)
        {
            Message = 0;
            State = 1;
        }
        else if (Message == 10)
        {
            Message = 0;
            State = 2;
        }

        switch (State)
        {
            case 0:
                SpeedTwo = 0;
                SpeedThree = 0;
                break;
            case 1:
                // Submodel 3 lags: from rest, SpeedTwo reaches 20 on the fifth frame before
                // SpeedThree starts. SpeedTwo caps at frame 32 and SpeedThree at frame 36, which
                // enters state 3.
                SpeedTwo += 4;
                if (SpeedTwo >= 17)
                    SpeedThree += 4;
                if (SpeedTwo >= 128)
                    SpeedTwo = 128;
                if (SpeedThree >= 128)
                    SpeedThree = 128;
                if (SpeedTwo >= 128 && SpeedThree >= 128)
                    State = 3;
                break;
            case 2:
                // The reverse ramp lags the same way. From 128, SpeedTwo drops below 112 on the
                // fifth frame, and both reach 0 by frame 36.
                SpeedTwo -= 4;
                if (SpeedTwo < 112)
                    SpeedThree -= 4;
                if (SpeedTwo < 0)
                    SpeedTwo = 0;
                if (SpeedThree < 0)
                    SpeedThree = 0;
                if (SpeedTwo == 0 && SpeedThree == 0)
                    State = 0;
                break;
        }

        // Angles advance in every state. State 3 has no case, so it keeps turning at full speed.
        // The angles are unbounded ints and wrap only through the short cast in Local.
        AngleTwo += SpeedTwo;
        AngleThree -= SpeedThree;
        // Any Frame sets this again, so Placed lasts only until the next frame.
        Turned = true;
    }

    /// <summary>A submodel's local pose as a full transform, before the hull: when turned, the rotation from its angle and its placement's roll; otherwise its placement rotation; in both cases over the placement's translation.</summary>
    public void Local(WorldMapPackage map, int instance, out BattlingMatrix local)
    {
        if (instance < 2 || instance > 3)
            throw new ArgumentOutOfRangeException(nameof(instance), instance, "Slot 8 turns landmark instances 2 and 3.");
        var placement = map.Placements[instance];
        // Clearing first leaves every element not written below at zero.
        local = default;
        if (Turned)
        {
            // RotMatrix numbers its elements from 1 and local from 0, so the copy shifts each
            // index by one.
            var rot = BattleCamera.RotMatrix(0, (short)(instance == 2 ? AngleTwo : AngleThree), (short)placement.RotationZ);
            local.M00 = rot.M11;
            local.M01 = rot.M12;
            local.M02 = rot.M13;
            local.M10 = rot.M21;
            local.M11 = rot.M22;
            local.M12 = rot.M23;
            local.M20 = rot.M31;
            local.M21 = rot.M32;
            local.M22 = rot.M33;
        }
        else
        {
            BattlingMath.RotMatrixYXZ((short)placement.RotationX, (short)placement.RotationY, (short)placement.RotationZ, ref local);
        }

        local.Tx = placement.X;
        local.Ty = placement.Y;
        local.Tz = placement.Z;
    }

    /// <summary>The hull transform the parts are drawn against, from the ship's pose and its fixed-point position.</summary>
    public static BattlingMatrix Hull(int pitch, int heading, int roll, int x, int y, int z)
    {
        BattlingMatrix hull = default;
        // Pitch is fixed point and is reversed; heading and roll pass through unchanged. For
        // example, a pitch of 0x5000 gives -5.
        BattlingMath.RotMatrixYXZ((short)-(pitch >> 12), (short)heading, (short)roll, ref hull);
        hull.Tx = x >> 12;
        hull.Ty = y >> 12;
        // Depth is flipped: z = 0x3000 gives Tz = -3.
        hull.Tz = -(z >> 12);
        return hull;
    }

    /// <summary>The submodel as drawn: its local pose, composed after the hull while hung.</summary>
    public void Drawn(WorldMapPackage map, int instance, in BattlingMatrix hull, out BattlingMatrix drawn)
    {
        Local(map, instance, out var local);
        if (Hung)
            BattlingMath.Compose(hull, local, out drawn);
        else
            drawn = local;
    }
}
