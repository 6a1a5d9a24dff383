namespace Bramezo.Battle;

/// <summary>A clear colour, optionally marking the arena and carrying a source and a tint.</summary>
public sealed record BattleClearColour(int Red, int Green, int Blue, bool IsArena = false, BattleClearColour? Source = null, (bool Active, int R0, int G0, int B0, int R1, int G1) Tint = default)
{
    public static readonly BattleClearColour Black = new(0, 0, 0);
    public static readonly BattleClearColour Arena = new(0, 0, 0, IsArena: true);
}

/// <summary>The arena's tint animation and its saved clear colour.</summary>
public sealed class BattleArenaTint
{
    public BattleClearColour SavedClear = BattleClearColour.Arena;
    public int Start;
    public int Goal;
    public int Level;
    public int Shown;
    public int Total;
    public int Remaining;
    public int Word48, Word4a, Word4c, Word4e;
    public (bool Active, int R0, int G0, int B0, int R1, int G1) Slot;

    /// <summary>Counts the remaining steps down and moves Level from Start towards Goal in
    /// 32nds; true while the animation runs or a level is left.</summary>
    public bool Tick()
    {
        if (Remaining != 0)
        {
            Remaining--;
            // Total must be non-zero while steps remain. For Start 0, Goal 32, Total 4 and
            // Remaining 4, the first tick gives a 24 and Level 8; the last tick gives Level 32.
            int a = (Remaining << 5) / Total;
            int b = (Goal - Start) * a;
            // Adding 31 makes the shift round negative values towards zero: -40 gives -1, not -2.
            Level = (short)(Goal - ((b < 0 ? b + 31 : b) >> 5));
            return true;
        }
        // After the steps run out, the tint keeps reporting until Level is back at 0.
        return Level != 0;
    }

    /// <summary>Fills the tint slot when the level changed since it was last shown.</summary>
    public bool Draw()
    {
        // An unchanged level leaves the slot as it is, so repeated calls do not refill it.
        if (Shown == Level) return false;
        Shown = Level;
        // The second component is 32 - Level, so Level 0 gives 32.
        Slot = (true, Word48 & 255, 32 - Level & 255, Word4a & 255, Word4c & 255, Word4e & 255);
        return true;
    }
}
