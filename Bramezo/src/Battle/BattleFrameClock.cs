using Bramezo.Combat;

namespace Bramezo.Battle;

// Each ended frame advances one frame plus the elapsed vblanks; scheduler catch-up
// is capped at MaxCatchUp extra passes.
public sealed class BattleFrameClock
{
    public const int MaxCatchUp = 4;

    public int FrameVblanks { get; private set; } = 1; // IO_XBESP's low bit is transparent in 60 Hz mode.
    public int CatchUp { get; private set; }
    public long Frames { get; private set; }
    public long Vblanks { get; private set; }
    public int Passes => 1 + CatchUp;
    public int HudTicks => 1 + CatchUp;

    /// <summary>
    /// Only the catch-up is dropped; FrameVblanks and the running totals are kept.
    /// </summary>
    public void PauseEnded() => CatchUp = 0;

    public void End(int elapsed)
    {
        if (elapsed < 0) throw new ArgumentOutOfRangeException(nameof(elapsed));
        // The cap equals MaxCatchUp, but Vblanks still adds the full elapsed count; elapsed 6
        // gives CatchUp 4, Passes 5 and FrameVblanks 7.
        CatchUp = Math.Min(elapsed, 4);
        FrameVblanks = elapsed + 1;
        Frames++;
        Vblanks += FrameVblanks;
    }
}

public static class BattleFrameCost
{
    public const int GearsPerBlank = 3;
    public const int MinGearBlanks = 2;

    // Every occupied, mounted actor counts toward the frame cost; empty slots are
    // ignored. With any actor scheduled the cost is at least MinGearBlanks.
    public static int Elapsed(BattleState state)
    {
        var scheduled = 0;
        for (var slot = 0; slot < 11; ++slot)
        {
            var actor = state[slot];
            if (actor is not null && actor.Filled && actor.Mounted) ++scheduled;
        }
        // Integer division means 1 to 8 actors cost 2 and 9 to 11 cost 3, so the result is only 0,
        // 2 or 3.
        return scheduled == 0 ? 0 : Math.Max(MinGearBlanks, scheduled / GearsPerBlank);
    }
}
