using Bramezo.Field;

namespace Bramezo.Battle;

// The colour a drawn body's primitives use: red, green and blue at
// task+0x28/+0x29/+0x2a, bit 0 of task+0x2b marks a raw colour and bit 1
// enables the rate taken from the parts word at task+0x3c (one below the
// selected level); without it the rate is -1.
public readonly record struct SpritePrimitiveLook(int Red, int Green, int Blue, bool Raw, int Rate)
{
    /// <summary>
    /// Mode 3 with bit 1 set gives rate 2, and mode 0 gives 0. With bit 1 clear the rate is -1,
    /// whatever the mode.
    /// </summary>
    public static SpritePrimitiveLook Of(BattleEffectTask task)
    {
        int mode = (int)task.U32(0x3C) >> 5 & 7;
        return new(task.U8(0x28), task.U8(0x29), task.U8(0x2A),
            (task.U8(0x2B) & 1) != 0,
            (task.U8(0x2B) & 2) == 0 ? -1 : mode == 0 ? 0 : mode - 1);
    }
}
