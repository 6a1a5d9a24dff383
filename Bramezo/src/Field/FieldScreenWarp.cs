using System;

namespace Bramezo.Field;

/// <summary>The parameters the field fades and warps the screen with, stepped toward their
/// targets one frame at a time in 16.16 fixed point.</summary>
public sealed class FieldScreenWarp
{
    /// <summary>The banked parameters; the last two drive the phases.</summary>
    public const int Parameters = 6;
    public readonly int[] Values = new int[Parameters];
    public readonly int[] Steps = new int[Parameters];
    public short Active, Release, Ticks;
    public ushort PhaseX, PhaseY;

    /// <summary>Steps every parameter toward its target over <paramref name="frames"/>; zero
    /// counts as one.</summary>
    public void Retarget(ReadOnlySpan<int> targets, int frames)
    {
        if (frames == 0) frames = 1;
        // Targets are whole numbers shifted into 16.16, and the step truncates toward zero. For
        // example, from 0 to 3 over 2 frames the step is 0x18000 and the value lands exactly on
        // 0x30000, while uneven splits can fall short of the target.
        for (int i = 0; i < Parameters; i++) Steps[i] = ((targets[i] << 16) - Values[i]) / frames;
        Ticks = (short)frames;
    }

    /// <summary>One frame: elapse through the count, else release. The caller then draws the
    /// picture with whatever this leaves in <see cref="PhaseX"/> and <see cref="PhaseY"/>.
    /// Reports whether the warp is active.</summary>
    public bool Frame()
    {
        if (Active == 0) return false;
        if (Ticks > 0)
        {
            for (int i = 0; i < Parameters; i++) Values[i] += Steps[i];
            Ticks--;
        }
        else if (Release != 0)
        {
            // Once the count has run out and Release is set, the values are zeroed and the warp
            // goes inactive. This frame still advances the phases by zero and returns true.
            Array.Clear(Values);
            Active = 0;
        }
        // The phases keep adding the integer parts of values 4 and 5 every active frame, even
        // while holding at the target, and wrap at 16 bits.
        PhaseX = (ushort)(PhaseX + (short)(Values[4] >> 16));
        PhaseY = (ushort)(PhaseY + (short)(Values[5] >> 16));
        return true;
    }

    /// <summary>The integer part of a value.</summary>
    public short High(int index) => (short)(Values[index] >> 16);
}
