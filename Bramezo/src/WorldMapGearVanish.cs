namespace Bramezo;

using System;
using Bramezo.Field;

/// <summary>The phases 24 to 26 a gear runs to vanish: the burst, a wait, hiding, a second wait, then the pose reset and the return to phase 2.</summary>
internal static class WorldMapGearVanish
{
    /// <summary>Advances the vanishing instance by one frame. Identity 7 skips the burst and the first wait.</summary>
    public static void Step(ref int state, ref int countdown, ref bool hidden, ref int pose, bool sprite, int identity, int task, int x, int y, int z, Action<int, int, int, int>? burst)
    {
        switch (state)
        {
            case 24:
                if (identity == 7)
                {
                    // A countdown of 1 makes phase 26 end on its first frame, so identity 7
                    // finishes one frame after entering.
                    countdown = 1;
                    state = 26;
                    break;
                }
                // Positions are fixed point with 12 fraction bits, so only the whole part reaches
                // the burst.
                burst?.Invoke(task + 1, x >> 12, y >> 12, z >> 12);
                countdown = 8;
                state = 25;
                break;
            case 25:
                // The countdown is decremented before the test, so 8 gives eight frames here and
                // 16 gives sixteen in phase 26.
                if (--countdown > 0)
                    break;
                hidden = true;
                countdown = 16;
                state = 26;
                break;
            case 26:
                if (--countdown > 0)
                    break;
                if (sprite)
                    pose = 3;
                hidden = true;
                state = 2;
                break;
            default:
                throw new InvalidOperationException($"Gear task {task} phase {state:x} is not part of the vanish.");
        }
    }
}
