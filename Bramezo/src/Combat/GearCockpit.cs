/*
 * Builds a gear's cockpit glyph list for battle. GearCommandPanel.Latch reduces raw gear state to
 * GearPanelValues. TryBuild then lays those out once in a fixed array, recording where each
 * section ends. GearCockpitDecoration moves one point by fixed-point line stepping toward randomly
 * chosen targets and fills random glyph rows; it is advanced by Update each tick and its seed
 * carries over between ticks. GearCockpit.Flags decides whether the panel is shown and decorated.
 * Append copies the chosen sections, the fuel line and the decoration glyphs into a caller's span,
 * advances the panel's Blink counter, and reverses what it added.
 */
namespace Bramezo.Combat;

/// <summary>A deathblow announcement with its damage record, animation, install state and combo cost.</summary>
public readonly record struct BattleFootDeathblow(
    int DamageRecord,
    int Animation,
    bool Installed,
    int ComboCost = -1);

/// <summary>One state-driven, velocity-limited point with random rows; fixed-point and seed state are retained.</summary>
public sealed class GearCockpitDecoration
{
    /// <summary>
    /// The most one tick adds: 20 row glyphs from AppendRows plus 4 point glyphs from AppendPoint.
    /// </summary>
    public const int Capacity = 24;
    public const int RowLength = 10;
    public const uint InitialSeed = 0;

    /// <summary>
    /// State of the linear congruential generator in Roll; Update writes it back, so the sequence
    /// continues from tick to tick.
    /// </summary>
    public uint Seed
    {
        get;
        private set;
    }

    public int StartX;
    public int StartY;
    public int EndX;
    public int EndY;
    /// <summary>
    /// Q8 increments per movement: the major axis gets 256 (one pixel) and the minor axis gets its
    /// ratio to the major one.
    /// </summary>
    public int StepX;
    public int StepY;
    /// <summary>
    /// Signed Q8 offsets from StartX/StartY. Dividing by 256 truncates toward zero, so -255 still
    /// reads as 0.
    /// </summary>
    public int AccumulatorX;
    public int AccumulatorY;
    /// <summary>
    /// Movements per Step, rolled from 1 to 8 in Start.
    /// </summary>
    public int Speed;
    public bool NegativeX;
    public bool NegativeY;
    /// <summary>
    /// Stays true until Start accepts a target, and becomes true again once Step sees the major
    /// axis pass its end.
    /// </summary>
    public bool Idle = true;
    public bool RowsBuilt;
    public bool PointBuilt;

    // The idle point starts at this centre.
    public int X = 160;
    public int Y = 100;
    /// <summary>
    /// Two rows of RowLength glyph codes; while the point moves, each code is in 0xba..0xc3.
    /// </summary>
    public readonly int[] Rows = new int[20];

    private static readonly int[] TargetX = [160, 190, 130, 100, 220];
    private static readonly int[] TargetY = [100, 110, 90, 80, 120];

    public GearCockpitDecoration(uint seed = InitialSeed) => Seed = seed;

    /// <summary>
    /// Recentres the point and hides both glyph groups until the next Update. Idle and the motion
    /// fields are kept, so a motion in progress resumes from its own StartX/StartY.
    /// </summary>
    public void BeginTurn()
    {
        X = 160;
        Y = 100;
        RowsBuilt = PointBuilt = false;
        Array.Clear(Rows);
    }

    private static int Roll(ref uint seed, int low, int high)
    {
        // Wraps modulo 2^32 under unchecked arithmetic.
        seed = unchecked(seed * 1103515245u + 12345u);
        int value = (int)(seed >>> 16) & 0x7fff;
        // Only the low byte of the 15-bit output is used. A span of 255 or more returns that byte
        // as it is; smaller spans map it to low..high by modulo, e.g. Roll(0,99) is
        // (value&0xff)%100.
        return (high - low >= 255 ? value & 0xff : low + ((value & 0xff) % (high - low + 1))) & 0xff;
    }

    /// <summary>Runs the point movement and the random rows once per display tick.</summary>
    public void Update()
    {
        // A property can't be passed by ref, so the seed goes through a local and is stored back
        // after Run.
        uint seed = Seed;
        Run(ref seed);
        Seed = seed;
    }

    private void Run(ref uint seed)
    {
        // Only an idle point can pick a new target, and only on a roll of 96 to 99.
        if (Idle && Roll(ref seed, 0, 99) >= 96)
        {
            int x = TargetX[Roll(ref seed, 0, TargetX.Length - 1)], y = TargetY[Roll(ref seed, 0, TargetY.Length - 1)];
            // If the target shares a row or column with the point, Start returns with Idle still
            // true, and the point waits for a later roll.
            Start(X & 0xffff, Y & 0xffff, x, y, ref seed);
        }
        if (!Idle)
        {
            Step();
            // Example: from (160,100) toward (220,120), StepX is 256 and StepY is (20<<8)/60 = 85.
            // With Speed 3, one Step gives accumulators 768 and 255, so X becomes 163 and Y stays
            // 100.
            X = StartX + AccumulatorX / 256 & 0xffff;
            Y = StartY + AccumulatorY / 256 & 0xffff;
        }
        PointBuilt = true;
        // Rows are regenerated only while the point moves. On the tick Step stops it, the previous
        // rows are kept.
        if (!Idle)
        {
            for (int index = 0; index < Rows.Length; index++)
                Rows[index] = 0xba + Roll(ref seed, 0, 9);
            RowsBuilt = true;
        }
    }

    /// <summary>
    /// Integer DDA that prefers the longer displacement, with a Q8 step from truncating division.
    /// A target on the same row or column leaves the point idle.
    /// </summary>
    private void Start(int x, int y, int targetX, int targetY, ref uint seed)
    {
        StartX = x;
        StartY = y;
        EndX = targetX;
        EndY = targetY;
        // Returning here skips setting Idle, so a target on the same row or column never starts a
        // motion.
        if (targetX == x || targetY == y)
            return;
        NegativeX = targetX < x;
        int tx = Math.Abs(targetX - x);
        NegativeY = targetY < y;
        int ty = Math.Abs(targetY - y);
        // Ties go to X, so when both steps are 256, Step tests X as the major axis.
        if (tx >= ty)
        {
            StepX = 256;
            StepY = (ty << 8) / tx;
        }
        else
        {
            StepY = 256;
            StepX = (tx << 8) / ty;
        }
        AccumulatorX = AccumulatorY = 0;
        Speed = Roll(ref seed, 1, 8);
        Idle = false;
    }

    /// <summary>Advances both accumulators and turns idle once the major axis has passed its end.</summary>
    private void Step()
    {
        for (int movement = 0; movement < Speed; movement++)
        {
            AccumulatorX = NegativeX ? AccumulatorX - StepX : AccumulatorX + StepX;
            AccumulatorY = NegativeY ? AccumulatorY - StepY : AccumulatorY + StepY;
        }
        // The major axis is the one whose step is 256.
        if (StepX == 256)
        {
            int position = AccumulatorX / 256 + StartX;
            // The point stops only once it is strictly past the end, so it halts between 1 and
            // Speed pixels beyond the target.
            if (NegativeX ? position < EndX : EndX < position)
                Idle = true;
        }
        else
        {
            int position = AccumulatorY / 256 + StartY;
            if (NegativeY ? position < EndY : EndY < position)
                Idle = true;
        }
    }

    internal void AppendRows(Span<CockpitGlyph> output, ref int count)
    {
        // Rows stay hidden until the first moving Update after BeginTurn.
        if (!RowsBuilt)
            return;
        // Indices 0-9 form the top row at y 10 and indices 10-19 the bottom row at y 0xc7; both
        // start at x 0x82 and step 6 pixels.
        for (int index = 0; index < Rows.Length; index++)
            output[count++] = new(Rows[index], 0x82 + 6 * (index % RowLength), index < RowLength ? 10 : 0xc7, 1);
    }

    internal void AppendPoint(Span<CockpitGlyph> output, ref int count)
    {
        if (!PointBuilt)
            return;

        // X and Y hold 16-bit values; the short casts restore their sign for placement.
        int x = (short)X, y = (short)Y;
        // The low four bits of each coordinate pick the glyph variant; the 0xa9 glyph stays at the
        // screen centre.
        output[count++] = new(0xc9 + (Y & 0xf), x, y, 2);
        output[count++] = new(0xa9 + (X & 0xf), 160, 100, 1);
        output[count++] = new(0xb9, x, y, 1);
        output[count++] = new(0x82, x, y, 1);
    }
}

/// <summary>One UI character with its position and blend mode.</summary>
public readonly record struct CockpitGlyph(int Glyph, int X, int Y, int Blend);

/// <summary>The values shown on the gear command panel.</summary>
public readonly record struct GearPanelValues(
    int StatusIcons,
    bool Booster,
    int Level,
    int Offence,
    int InfinityChance,
    int DefenceLoss,
    int Agility);

/// <summary>
/// The 30-slot gear command panel: one fixed glyph array, with no heap.
/// </summary>
public sealed class GearCommandPanel
{
    /// <summary>
    /// TryBuild writes at most 27 glyphs: five fixed, up to five icons, three single glyphs, and up
    /// to 5+3+4+2 for the numeric fields.
    /// </summary>
    public const int Capacity = 30;
    public GearPanelValues Values { get; }
    private readonly CockpitGlyph[] _glyphs = new CockpitGlyph[Capacity];
    /// <summary>
    /// End indices of each section in _glyphs, in write order. Each span below runs from the
    /// previous marker to its own.
    /// </summary>
    private int _glow, _frame, _shadow, _icons, _booster, _levelAdd, _levelSub, _offence, _chance, _loss, _agility;

    // Updated once per rendered cockpit packet.
    public int Blink;

    private GearCommandPanel(GearPanelValues values) => Values = values;

    /// <summary>
    /// Reduces a gear's state to panel values. Offence is clamped to 0-65535.
    /// Returns false for an invalid slot or a maximum HP below ten when damaged.
    /// </summary>
    public static bool Latch(
        out GearPanelValues values,
        int slot,
        int status7c,
        int status80,
        int fuel,
        int maxFuel,
        int engineOutput,
        int powerScale,
        int powerTrait0,
        int powerTrait2,
        int commandLoadout,
        int agility,
        int defenceLoss,
        uint hp,
        uint maxHp,
        int hyperGauge,
        bool advancedDeathblows,
        int pilotLevel,
        int gearId,
        int attackLevel)
    {
        values = default;
        // The uint cast also rejects negative slots.
        if ((uint)slot > 2)
            return false;
        fuel &= 0xffff;
        maxFuel &= 0xffff;
        // Four status7c bits map to icon bits 0x8000 down to 0x1000. Bit 0x800 marks low fuel,
        // below an eighth of maxFuel: with maxFuel 800 it lights under 100.
        int icons = ((status7c & 0x100) != 0 ? 0x8000 : 0) | ((status7c & 0x200) != 0 ? 0x4000 : 0)
            | ((status7c & 0x80) != 0 ? 0x2000 : 0) | ((status7c & 0x10) != 0 ? 0x1000 : 0)
            | (fuel < maxFuel >> 3 ? 0x800 : 0);
        // & binds last, so the whole sum is masked to 16 bits. powerTrait2 counts only when
        // commandLoadout is 4. Example: 12*20+5 = 245.
        int offence = (engineOutput & 0xff) * (powerScale & 0xff) + (powerTrait0 & 0xff)
            + ((commandLoadout & 0xff) == 4 ? powerTrait2 & 0xff : 0) & 0xffff;
        uint infinity;
        // At full HP the base is slot+1. Otherwise it is the missing HP in tenths of maxHp, forced
        // to at least 1 in the low byte: maxHp 1000 and hp 650 give 350/100 = 3.
        if (hp == maxHp)
            infinity = (uint)slot + 1;
        else
        {
            uint tenth = maxHp / 10;
            if (tenth == 0)
                return false;
            infinity = (maxHp - hp) / tenth;
            if ((infinity & 0xff) == 0)
                infinity++;
        }
        // Scaled by hyperGauge+5, so a base of 3 with gauge 2 gives 21.
        infinity = (infinity & 0xff) * (uint)((hyperGauge & 0xff) + 5);
        if (!advancedDeathblows || (pilotLevel & 0xff) < 50 || (gearId & 0xff) == 3)
            infinity = 0;
        if ((gearId & 0xff) == 15)
            infinity = 99;
        // Only the low byte is tested here, and only the low byte is stored in values.
        if ((infinity & 0xff) >= 100)
            infinity = 99;
        bool booster = fuel != 0 && (status80 & 0x8000) != 0;
        values = new(icons, booster, attackLevel & 0xff, offence, (int)infinity & 0xff, defenceLoss & 0xff, agility & 0xff);
        return true;
    }

    public static bool TryBuild(GearPanelValues values, out GearCommandPanel panel)
    {
        // The panel exists even when validation fails; all its markers are zero, so every section
        // span is empty.
        panel = new(values);
        if ((uint)values.StatusIcons > 0xffff || (uint)values.Level > 255 || (uint)values.Offence > 0xffff
            || (uint)values.InfinityChance > 0xffff || (uint)values.DefenceLoss > 255 || (uint)values.Agility > 255)
            return false;

        var buffer = panel._glyphs;
        int count = 0;
        buffer[count++] = new(0x9e, 160, 100, 1);
        buffer[count++] = new(0x9f, 160, 100, 1);
        panel._frame = count;
        buffer[count++] = new(0xa8, 160, 100, 1);
        panel._glow = count;
        buffer[count++] = new(0xda, 160, 100, 2);
        buffer[count++] = new(0xd9, 160, 100, 2);
        panel._shadow = count;
        // Icon bits are scanned from 0x8000 down to 0x800. Each set bit is stacked 10 pixels lower
        // at x 224, so cleared bits leave no gaps on screen.
        for (int bit = 0, visible = 0; bit < 5; bit++)
            if ((values.StatusIcons & 0x8000 >> bit) != 0)
                buffer[count++] = new(0xc4 + bit, 224, 110 + 10 * visible++, 0);
        panel._icons = count;
        buffer[count++] = new(values.Booster ? 0xa1 : 0xa0, 160, 100, 1);
        panel._booster = count;
        // Level glyph codes wrap within a byte.
        buffer[count++] = new(values.Level + 0xa3 & 0xff, 160, 100, 1);
        panel._levelAdd = count;
        buffer[count++] = new(values.Level + 0xdb & 0xff, 160, 100, 2);
        panel._levelSub = count;
        Digits(buffer, ref count, values.Offence, 5, 70);
        panel._offence = count;
        // Below level 4 the chance is shown as digits followed by the 0x9d glyph; from level 4, a
        // single 0xa2 glyph replaces it.
        if (values.Level < 4)
        {
            int digits = Digits(buffer, ref count, values.InfinityChance, 2, 78);
            // The count returned by Digits puts the trailing glyph one cell after the last digit.
            buffer[count++] = new(0x9d, 0x11a + 6 * digits, 78, 1);
        }
        else buffer[count++] = new(0xa2, 0x11a, 78, 1);
        panel._chance = count;
        int lossDigits = Digits(buffer, ref count, values.DefenceLoss, 3, 86);
        buffer[count++] = new(0x9d, 0x11a + 6 * lossDigits, 86, 1);
        panel._loss = count;
        Digits(buffer, ref count, values.Agility, 2, 94);
        panel._agility = count;
        return true;
    }

    // Writes the number without leading zeros; the ones digit is always written.
    private static int Digits(CockpitGlyph[] output, ref int count, int value, int digits, int y)
    {
        int visible = 0;
        for (int digit = digits - 1; digit >= 0; digit--)
        {
            int magnitude = digit switch { 0 => 1, 1 => 10, 2 => 100, 3 => 1000, _ => 10000 };
            // Leading places are skipped while the value is below their magnitude. Once one place
            // is written, every lower place is written too: 305 in three places gives 3, 0, 5, and
            // 7 in five places gives one glyph.
            if (digit > 0 && value < magnitude)
                continue;
            // Digits are left-aligned from x 0x11a. A value wider than its places keeps only the
            // low ones, so 150 in two places shows 5 and 0.
            output[count++] = new(0x92 + value / magnitude % 10, 0x11a + 6 * visible++, y, 1);
        }
        return visible;
    }

    /// <summary>
    /// Frame is the first two glyphs, Glow is the single 0xa8 glyph, and Shadow is the 0xda/0xd9
    /// pair, following the order TryBuild wrote them in.
    /// </summary>
    internal ReadOnlySpan<CockpitGlyph> Glow => _glyphs.AsSpan(_frame, _glow - _frame);
    internal ReadOnlySpan<CockpitGlyph> Frame => _glyphs.AsSpan(0, _frame);
    internal ReadOnlySpan<CockpitGlyph> Shadow => _glyphs.AsSpan(_glow, _shadow - _glow);
    internal ReadOnlySpan<CockpitGlyph> Icons => _glyphs.AsSpan(_shadow, _icons - _shadow);
    internal ReadOnlySpan<CockpitGlyph> Booster => _glyphs.AsSpan(_icons, _booster - _icons);
    internal ReadOnlySpan<CockpitGlyph> LevelAdd => _glyphs.AsSpan(_booster, _levelAdd - _booster);
    internal ReadOnlySpan<CockpitGlyph> LevelSub => _glyphs.AsSpan(_levelAdd, _levelSub - _levelAdd);
    internal ReadOnlySpan<CockpitGlyph> Offence => _glyphs.AsSpan(_levelSub, _offence - _levelSub);
    internal ReadOnlySpan<CockpitGlyph> Chance => _glyphs.AsSpan(_offence, _chance - _offence);
    internal ReadOnlySpan<CockpitGlyph> Loss => _glyphs.AsSpan(_chance, _loss - _chance);
    internal ReadOnlySpan<CockpitGlyph> Agility => _glyphs.AsSpan(_loss, _agility - _loss);
}

public static class GearCockpit
{
    /// <summary>
    /// Append requires this many free slots before it writes anything.
    /// </summary>
    public const int Capacity = 7 + 12 + 15 + 24 + 1 + 4;

    /// <summary>Returns whether the player gear panel is shown and whether it is decorated.</summary>
    public static void Flags(BattleEncounter encounter, out bool shown, out bool decorated) =>
        Flags(encounter, out shown, out decorated, out _);

    /// <summary>Also returns the slot whose panel is shown.</summary>
    public static void Flags(BattleEncounter encounter, out bool shown, out bool decorated, out int slot)
    {
        BattleState state = encounter.State;
        // An event cockpit value of 0-2 forces the panel on and decorated for that slot, whatever
        // the turn state.
        if (state.EventCockpit is >= 0 and < 3)
        {
            shown = decorated = true;
            slot = state.EventCockpit;
            return;
        }
        slot = state.Cycle.Slot;
        shown = state.Phase == BattlePhase.Player && state.Cycle.Stage == TurnStage.Active
            && state.Cycle.Slot is >= 0 and < 3
            && state.Cycle.Requested != state.Cycle.Completed;
        // Decoration also requires that the player can act, no gear step or planned action is
        // pending, and the selection is not committed.
        decorated = shown && encounter.PlayerCanAct && state.GearStep == 0 && state.PlayerPlan.Count == 0
            && state.Selection.Stage != BattleSelectionStage.Committed;
    }

    public static bool Append(
        Span<CockpitGlyph> output,
        ref int count,
        bool panelShown,
        bool decorated,
        GearCommandPanel? panel,
        ReadOnlySpan<PartyWindowGlyph> fuelLine,
        GearCockpitDecoration? decoration)
    {
        // It rejects before writing, so count is unchanged when it returns false.
        if (output.Length - count < Capacity || fuelLine.Length > 9)
            return false;
        int first = count;
        // The fuel line sits between the two level glyphs, and its blend mode is forced to 0.
        if (panelShown)
        {
            if (panel != null)
                Copy(output, ref count, panel.LevelAdd);
            foreach (var item in fuelLine)
                output[count++] = new(item.Glyph, item.X, item.Y, 0);
            if (panel != null)
                Copy(output, ref count, panel.LevelSub);
        }
        if (decorated)
        {
            decoration?.AppendRows(output, ref count);
            if (panel != null)
            {
                Copy(output, ref count, panel.Glow);
                Copy(output, ref count, panel.Frame);

                // The icons blink off for the upper part of the cycle, then the cycle restarts.
                panel.Blink = unchecked((short)(panel.Blink + 1));
                // After the increment, Blink values 1 to 14 copy the icons and 15 to 20 do not. 21
                // resets to 0, also hidden, so each 21-call cycle shows the icons 14 times. Blink
                // advances only on decorated calls that have a panel.
                if (panel.Blink < 15)
                    Copy(output, ref count, panel.Icons);
                else if (panel.Blink >= 21)
                    panel.Blink = 0;

                Copy(output, ref count, panel.Booster);
                Copy(output, ref count, panel.Offence);
                Copy(output, ref count, panel.Chance);
                Copy(output, ref count, panel.Loss);
                Copy(output, ref count, panel.Agility);
                Copy(output, ref count, panel.Shadow);
            }
            decoration?.AppendPoint(output, ref count);
        }

        // The appended glyphs are reversed into draw order.
        int appended = first;
        // Only this call's glyphs are reversed, so earlier contents of output keep their order;
        // afterwards the decoration point glyphs come first and the LevelAdd glyph last.
        output[appended..count].Reverse();
        return true;
    }

    private static void Copy(Span<CockpitGlyph> output, ref int count, ReadOnlySpan<CockpitGlyph> glyphs)
    {
        // Span.CopyTo throws if the rest of output is shorter than glyphs.
        glyphs.CopyTo(output[count..]);
        count += glyphs.Length;
    }
}
