/*
 * Manages two battle displays. BattleDamageDisplays keeps eleven fixed number slots and a growing
 * list of drifting copies of a running total. Begin or Dispatch fills a slot, and AdvanceTick
 * collects every live object's order key, updates them newest first, then prunes finished copies.
 * Each object can hold a count-window token through the CountWindow and CountChange callbacks, and
 * gives it back when it ends. BattleDeathblowDisplay reads tables prepared by
 * DeathblowDisplayTables.Read, turns Gear inputs into icon, label and fuel packets (drawing the
 * text into VRAM strips), and Link hands those packets to an order table while Shown is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bramezo.Battle;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Combat;

// The battle's damage displays: the floating digits that rise from a struck body, and
// the total of every hit a turn put upon the current target.
public sealed class BattleDamageDisplays : IKernelUpdateObjects
{
    // Eleven pool slots.
    const int PopupSlots = 11;

    /// <summary>
    /// Indexed by slot. Bit i of ActiveMask says whether slot i is live, and every loop here tests
    /// that bit rather than the slot's own flag.
    /// </summary>
    readonly BattleDamagePopup[] _popups = new BattleDamagePopup[PopupSlots];
    /// <summary>
    /// Local order counter. It is used only when no Serial callback is supplied, so the first order
    /// it hands out is 1.
    /// </summary>
    long _order;

    // A bitmask of live cells.
    public ushort ActiveMask { get; private set; }

    /// <summary>One pool slot's number, live or not.</summary>
    public BattleDamagePopup Popup(int slot) => _popups[slot];

    /// <summary>
    /// Count-window token held by the total while it is shown. Zero means no token is held, so
    /// FreeCount does nothing.
    /// </summary>
    int _totalCountWindow;

    public IReadOnlyList<BattleTotalCopy> Copies => _copies;
    /// <summary>
    /// Gains one entry each time Rebuild sees a new total value. EndPass drops finished entries
    /// after each pass.
    /// </summary>
    readonly List<BattleTotalCopy> _copies = new();

    public bool TotalShown { get; private set; }
    public int TotalValue;
    /// <summary>
    /// The 0xFF start falls into the default arm of TotalColourOf, which gives grey.
    /// </summary>
    public int TotalKind = 0xFF;

    /// <summary>
    /// Reports the task as held for as long as a total is on screen.
    /// </summary>
    bool IKernelUpdateObjects.HoldsAllowedTask => TotalShown;

    public long TotalOrder { get; private set; }
    /// <summary>
    /// -1 makes the first Rebuild after MakeTotal treat any total other than -1 as changed.
    /// </summary>
    public int TotalLast { get; private set; } = -1;

    // What the running number recorded when it last built.
    public bool TotalBuilt { get; private set; }
    public int TotalBuiltValue { get; private set; }
    public (byte Red, byte Green, byte Blue) TotalColour { get; private set; }

    /// <summary>
    /// While set, MakeTotal opens no total and Rebuild spawns no copies.
    /// </summary>
    public bool Suppressed;

    // The total copy's random angle draws from the kernel's generator.
    public Func<int>? Random;

    /// <summary>
    /// Returns 0 for no window. AllocateCount then takes no token, so CountChange is never called
    /// for that object.
    /// </summary>
    public Func<int>? CountWindow;
    public Action<int>? CountChange;
    public Func<long>? Serial;

    public bool InFramePass;

    /// <summary>
    /// Takes one token: it reports +1 through CountChange and returns the window number. It returns
    /// 0 without reporting when the callback is missing or yields 0. Every nonzero result must
    /// later reach FreeCount exactly once, or the external count drifts.
    /// </summary>
    int AllocateCount()
    {
        if (CountWindow?.Invoke() is not (int window and not 0)) return 0;
        CountChange?.Invoke(1);
        return window;
    }

    void FreeCount(int window)
    {
        if (window != 0) CountChange?.Invoke(-1);
    }

    /// <summary>
    /// Orders only grow, so sorting them descending in AdvanceTick puts the most recently begun
    /// objects first.
    /// </summary>
    long NextOrder() => Serial?.Invoke() ?? ++_order;
    /// <summary>
    /// Counts slots in ActiveMask plus entries in the copy list that share the window. Window 0
    /// always counts 0.
    /// </summary>
    public int Counted(int window)
    {
        if (window == 0) return 0;
        int n = 0;
        for (int i = 0; i < PopupSlots; i++)
            if ((ActiveMask & (1 << i)) != 0 && _popups[i].CountWindow == window) n++;
        foreach (BattleTotalCopy c in _copies)
            if (c.CountWindow == window) n++;
        return n;
    }

    // Returns whether the slot accepted the number.
    public bool Begin(int slot, int kind, int amount, HitBody body, bool driver = true)
    {
        // The uint casts make negative slot, kind or amount values fail the same range checks.
        // Kind must be 0 to 11, and amount must be below 0xFFFF.
        if ((uint)slot >= PopupSlots || (uint)kind > 11u || (uint)amount >= 0xFFFF) return false;
        // A driving hit opens the total before its number appears. MakeTotal does nothing if a
        // total is already shown.
        if (driver) MakeTotal();
        ref BattleDamagePopup cell = ref _popups[slot];
        // Each reuse of a slot gets a serial one above the slot's previous one, so a Cancel
        // holding an older serial is refused. The checked block throws instead of wrapping.
        long generation = checked(cell.Serial + 1);
        // Replacing a live number would otherwise leak its token.
        if (cell.Active) FreeCount(cell.CountWindow);
        cell = new BattleDamagePopup
        {
            Kind = kind, Amount = amount, Serial = generation, Order = NextOrder(), X = body.X, Y = body.Y, Z = body.Z, Side = body.Side,
            Red = 128, Green = 128, Blue = 128, Code = 45, Timer = 8, Stage = HitStage.Drift, Active = true,
            CountWindow = AllocateCount(),
        };
        // Kinds not listed keep grey (128,128,128) with code 45. For example, kind 2 gives green
        // (0,128,0) with code 44, and kind 4 becomes a miss that lives 64 ticks.
        switch (kind)
        {
            case 2: cell.Red = cell.Blue = 0; cell.Code = 44; break;
            case 3: cell.Green = 0; cell.Code = 44; break;
            case 4: cell.Timer = 64; cell.Code = 46; cell.Stage = HitStage.Miss; break;
            case 5: cell.Green = cell.Blue = 0; cell.Code = 44; break;
            case 11: cell.Red = cell.Green = 0; cell.Code = 44; break;
        }
        ActiveMask |= (ushort)(1 << slot);
        return true;
    }

    /// <summary>
    /// Shows one result record's numbers for a hit by <paramref name="actor"/> (-1 for an event's
    /// hit): every slot whose packet has a type and whose body is drawn gets its number, and the
    /// total takes the running total the last of them carried.
    /// </summary>
    public void Dispatch(BattleState battle, int actor, ReadOnlySpan<DamagePacket> packets,
        Func<int, HitBody?> body, bool driver)
    {
        // Stops at whichever is shorter: the eleven slots or the packets given.
        for (int slot = 0; slot < PopupSlots && slot < packets.Length; slot++)
        {
            DamagePacket packet = packets[slot];
            // A type of -1 marks a slot the record left untouched.
            if (packet.Type < 0 || !battle[slot].Filled || body(slot) is not { } at) continue;
            // A rejected number leaves the total alone. Only slots that Begin accepted feed
            // TotalValue.
            if (!Begin(slot, packet.Type, (int)packet.Amount, at, driver)) continue;
            // Later accepted slots overwrite earlier ones, so the highest accepted slot's total
            // wins.
            TotalValue = packet.Total;
            TotalKind = packet.TotalKind;
        }
    }

    public bool Cancel(int slot, long serial)
    {
        // Succeeds only for the live number with exactly this serial. Numbers already ended or
        // replaced are left untouched.
        if ((uint)slot >= PopupSlots || !_popups[slot].Active || _popups[slot].Serial != serial) return false;
        FreeCount(_popups[slot].CountWindow);
        _popups[slot].Active = false;
        ActiveMask &= (ushort)~(1 << slot);
        return true;
    }

    void MakeTotal()
    {
        // Opens at most one total at a time; later driving hits only reuse it.
        if (TotalShown || Suppressed) return;
        _totalCountWindow = AllocateCount(); TotalShown = true;
        // Clearing TotalBuilt and resetting TotalLast makes the next Rebuild spawn a fresh copy.
        TotalOrder = NextOrder(); TotalBuilt = false; TotalLast = -1;
    }

    // Idempotent.
    public void EndTotal()
    {
        if (!TotalShown) return;
        // Zeroing the token stops a repeated call from freeing it twice; the guard above already
        // makes repeats no-ops.
        FreeCount(_totalCountWindow); _totalCountWindow = 0;
        TotalShown = false;
    }

    public static (byte Red, byte Green, byte Blue) TotalColourOf(int kind) =>
        kind switch
        {
            3 => (128, 0, 128),
            2 => (0, 128, 0),
            11 => (0, 0, 128),
            _ => (128, 128, 128),
        };

    void Rebuild()
    {
        // A copy is spawned only when the total has changed since the last one. Repeated updates
        // with the same value add nothing.
        if (!TotalShown || Suppressed || TotalValue == TotalLast) return;
        TotalLast = TotalValue;
        // The low two bits r give -(r-2)*8: r=0→16, 1→8, 2→0, 3→-8. Zero is then replaced by 6, so
        // a copy always turns. Throws when no Random was supplied.
        int angle = -(((Random ?? throw new InvalidOperationException(
            "The total's drifting copy draws the kernel random (8003fa38), which the hit display was not given."))
            .Invoke() & 3) - 2) * 8;
        if (angle == 0) angle = 6;
        (byte red, byte green, byte blue) = TotalColourOf(TotalKind);
        // Lives 32 ticks. Its colour starts at the kind's colour and drops 4 per tick, so full 128
        // channels reach 0 just as Life runs out.
        _copies.Add(new BattleTotalCopy
        {
            Value = TotalValue, Life = 32, Step = angle, Scale = 8192, Red = red, Green = green, Blue = blue,
            Order = NextOrder(), Active = true, CountWindow = AllocateCount(),
        });
        (TotalBuilt, TotalBuiltValue, TotalColour) = (true, TotalValue, (red, green, blue));
    }

    // One display-object pass.
    public void AdvanceTick()
    {
        // Orders are gathered before any update runs. A copy that Rebuild adds during this pass is
        // therefore not updated until the next pass.
        List<long> serials = [];
        Collect(serials);
        serials.Sort(static (a, b) => b.CompareTo(a));
        foreach (long serial in serials) Update(serial);
        EndPass();
    }

    // Live numbers first, then the active copies.
    public void Collect(List<long> serials)
    {
        for (int i = 0; i < PopupSlots; i++)
            if ((ActiveMask & (1 << i)) != 0) serials.Add(_popups[i].Order);
        foreach (var copy in _copies) if (copy.Active) serials.Add(copy.Order);
    }

    /// <summary>
    /// Looks the order up linearly, numbers first, then live copies. An order that no longer
    /// matches anything is ignored.
    /// </summary>
    public void Update(long serial)
    {
        for (int i = 0; i < PopupSlots; i++)
            if ((ActiveMask & (1 << i)) != 0 && _popups[i].Order == serial) { UpdateNumber(i); return; }
        for (int i = 0; i < _copies.Count; i++)
            if (_copies[i].Active && _copies[i].Order == serial) { UpdateCopy(i); return; }
    }

    /// <summary>
    /// Pruning waits until after every update, so the list does not shrink while the pass runs.
    /// </summary>
    public void EndPass() => _copies.RemoveAll(static c => !c.Active);

    void UpdateNumber(int slot)
    {
        ref BattleDamagePopup p = ref _popups[slot];
        p.Age++;
        // Every live number's update lets the total spawn a copy as soon as TotalValue changes.
        Rebuild();
        switch (p.Stage)
        {
            case HitStage.Drift:
                // Drift moves X by 0xC0000 per tick in the direction Side picks. A start Timer of
                // 8 lasts 9 ticks before it goes negative and Hold begins.
                p.X += p.Side ? 0xC0000 : -0xC0000;
                if (--p.Timer < 0) { p.Timer = 16; p.Stage = HitStage.Hold; }
                break;
            case HitStage.Hold:
                // Sets bit 1 and clears bit 0 of Code. Both 44 and 45 become 46 when fading
                // starts.
                if (--p.Timer < 0) { p.Timer = 16; p.Code = (byte)((p.Code | 2) & ~1); p.Stage = HitStage.Fade; }
                break;
            case HitStage.Fade:
                p.Red = Clamp(p.Red - 8);
                p.Green = Clamp(p.Green - 8);
                p.Blue = Clamp(p.Blue - 8);
                // Fading ends after 17 ticks, or sooner once every channel reaches 0. Grey 128
                // falling by 8 reaches 0 on the 16th tick.
                if (--p.Timer < 0 || (p.Red | p.Green | p.Blue) == 0) p.Active = false;
                break;
            case HitStage.Miss:
                p.Red -= 2; p.Green -= 2; p.Blue -= 2;
                // A miss ends on its timer alone, 65 ticks from the start value of 64.
                if (--p.Timer < 0) p.Active = false;
                break;
        }
        // Frees the token and clears the mask bit in the same tick the number ends, which keeps
        // Counted and Collect consistent.
        if (!p.Active) { FreeCount(p.CountWindow); ActiveMask &= (ushort)~(1 << slot); }
    }

    void UpdateCopy(int i)
    {
        // The entry is read out, changed, and written back into the list at the end.
        BattleTotalCopy c = _copies[i];
        c.Angle += (ushort)c.Step;
        // Scale grows 816 per tick: 8192 at spawn, 8192+32×816 = 34304 at the end of life.
        c.Scale += 816;
        c.Red = Clamp(c.Red - 4);
        c.Green = Clamp(c.Green - 4);
        c.Blue = Clamp(c.Blue - 4);
        // Ends after exactly 32 updates from a Life of 32.
        if (--c.Life == 0)
        {
            c.Active = false;
            FreeCount(c.CountWindow);
        }
        _copies[i] = c;
    }

    static byte Clamp(int value) => PsxMath.ClipByte(value);
}

/// <summary>
/// Holds fixed lookup tables read from the battle overlay: 13 seven-byte code patterns, 12 rows of
/// 23 bytes, 16 rank masks, per-pattern second indices, and 16 Gear row bytes.
/// </summary>
public sealed class DeathblowDisplayTables
{
    public const int Patterns = 13, Width = 7, RowBytes = 23, Loadouts = 12;
    public byte[][] Codes { get; }
    public byte[][] Rows { get; }
    public int[] Masks { get; }
    public int[] Second { get; }
    public byte[] GearRows { get; }

    DeathblowDisplayTables(byte[][] codes, byte[][] rows, int[] masks, int[] second,
        byte[] gearRows)
        => (Codes, Rows, Masks, Second, GearRows) = (codes, rows, masks, second, gearRows);

    public static DeathblowDisplayTables Read(BattleOverlayTables overlay)
    {
        var codes = new byte[Patterns][];
        for (uint slot = 0; slot < Patterns; slot++)
            codes[(int)slot] = overlay.PointerBytes(overlay.Word(0x800C3160u + 4 * slot), Width).ToArray();
        var rows = new byte[Loadouts][];
        for (uint row = 0; row < Loadouts; row++)
            rows[(int)row] = overlay.PointerBytes(overlay.Word(0x800C31ACu + 4 * row), RowBytes).ToArray();
        var masks = new int[16];
        for (uint rank = 0; rank < 16; rank++)
            masks[(int)rank] = (ushort)overlay.Half(0x800C3468u + 2 * rank);

        // Both bounds and the extra value differ between the Japanese and other builds. The signed
        // literals are cast to uint so they compare with unsigned overlay words.
        uint lowPattern = (uint)(overlay.IsJapanese ? -2146936268 : -2146932952);
        uint highPattern = (uint)(overlay.IsJapanese ? -2146936244 : -2146932928);
        uint extra = (uint)(overlay.IsJapanese ? -2146935804 : -2146932484);
        var second = new int[Patterns];
        for (uint slot = 0; slot < Patterns; ++slot)
            if (slot >= 9) second[slot] = -1;
            else
            {
                uint dispatch = overlay.Word(0x800702F0u + 4 * slot);
                // Only 4-byte-aligned words in the range count. For example, dispatch equal to
                // highPattern gives 0 and dispatch equal to lowPattern gives (high−low)/4 = 6.
                // Patterns 9 to 12 always get -1.
                second[slot] = dispatch >= lowPattern && dispatch <= highPattern && (dispatch & 3) == 0
                    ? (int)((highPattern - dispatch) / 4) : -1;
                // The one value outside the range that is accepted becomes -1. Any other word
                // stops loading with an exception.
                if (second[slot] < 0 && dispatch != extra)
                    throw new InvalidDataException($"Unverified Deathblow display dispatch {dispatch:x8} for pattern {slot}.");
            }
        return new DeathblowDisplayTables(codes, rows, masks, second,
            overlay.Bytes(0x800C34CCu, 16).ToArray());
    }
}

// The Deathblow display above the actor rows.
public sealed class BattleDeathblowDisplay
{
    public const int StripX = 960, StripY = 26, StripWords = 30, Rows = 13;
    const int DigitWords = 6;
    readonly GlyphTable _glyphs;
    readonly PsxVram _vram;
    readonly DeathblowDisplayTables _tables;
    readonly BramezoFont _font;
    readonly BramezoDisc? _disc;
    readonly Func<int, int, byte[]> _name;

    int _gearCount, _gearTriggered;
    readonly byte[] _gearCodes = new byte[7];
    /// <summary>
    /// Empty until GearDisplay allocates three strips. Line pairs share a strip: line/2 picks the
    /// strip and line&amp;1 picks the half.
    /// </summary>
    ushort[][] _strips = [];
    /// <summary>
    /// Built once, on the first Gear label that needs fuel digits.
    /// </summary>
    ushort[][]? _digits;

    public bool Shown { get; private set; }
    public int Chain { get; private set; } = -1;

    readonly List<MenuPacket> _icons = new(64), _labels = new(8), _fuel = new(8);

    public BattleDeathblowDisplay(GlyphTable glyphs, PsxVram vram, DeathblowDisplayTables tables,
        BramezoFont font, Func<int, int, byte[]> name, BramezoDisc? disc = null)
        => (_glyphs, _vram, _tables, _font, _disc, _name) = (glyphs, vram, tables, font, disc, name);

    /// <summary>
    /// Leaves the packet lists as they are; Link simply skips them while Shown is false.
    /// </summary>
    public void Clear() { Shown = false; Chain = -1; }

    void Icon(int glyph, int x, int y)
        => _glyphs.Emit(_icons.Add, glyph, (short)x, (short)y, 0x1000);

    int RenderStrip(int line, byte[] text)
    {
        ushort[] pixels = _strips[line / 2];
        int width = LabelRaster.Render(_font, text, _disc, pixels, StripWords, line & 1, 108);
        _vram.Write(StripX + StripWords * (line / 2), StripY, StripWords, Rows, pixels);
        return width;
    }
    int Label(int character, int line, int column, int row, int offset)
    {
        byte[] text = _name(character, row)
            ?? throw new InvalidDataException($"Character {character} has no Deathblow name {row} (80033784).");
        int width = RenderStrip(line, text);
        int x = ((column + offset + 1) << 4) + 80 + 4 * line & 0xFFFC,
            y = (200 - 16 * line) & 0xFFF8, fx = (120 * (line / 2)) & 248, fw = width & 255;
        _labels.Add(MenuPacket.TexturedQuad(
            [((short)x, y), ((short)(x + fw), y), ((short)x, y + Rows), ((short)(x + fw), y + Rows)],
            [(fx, StripY), (fx + fw, StripY), (fx, 39), (fx + fw, 39)],
            (line & 1) != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut,
            MenuPacket.Page(0, 0, StripX, 0), 0x808080, false, true));
        return line + 1;
    }
    public void Link(MenuOrderTable table, int entry)
    {
        // Labels go in first, then icons, then fuel, all under the same order-table entry.
        if (!Shown) return;
        foreach (var label in _labels) table.Add(entry, label);
        foreach (var icon in _icons) table.Add(entry, icon);
        foreach (var tray in _fuel) table.Add(entry, tray);
    }

    /// <summary>
    /// Must be called at the start of a turn's Gear inputs, so that stored codes and the trigger
    /// state do not carry over.
    /// </summary>
    public void BeginGearTurn() { _gearCount = 0; _gearTriggered = 0; }

    public int GearInput(int code, int step, int level, bool marked, int gear,
        int learned, Func<int, bool> disabled, Func<int, int> fuel)
    {
        // The increment affects only the GearDisplay call below. Afterwards the trigger is set to
        // 1 exactly when that call returned 0.
        if (_gearCount != 0) ++_gearTriggered;
        int shown = GearDisplay(code & 0xFF, step, level, marked, gear, learned, disabled, fuel);
        _gearTriggered = shown == 0 ? 1 : 0;
        return shown;
    }

    int GearDisplay(int code, int step, int level, bool marked, int gear,
        int learned, Func<int, bool> disabled, Func<int, int> fuel)
    {
        byte[] rows = _tables.GearRows;
        int Row(int i) => rows[i];
        int Mask(int i) => _tables.Masks[Row(i)];
        bool Learned(int i) => Row(i) < 16 && (learned & Mask(i)) != 0;
        int baseRow = (code + 1) * 3;
        // Unmarked input outside level 4 resolves the chain straight from the row table and keeps
        // the old packets.
        if (!marked && level != 4) { Chain = rows[code]; return 1; }
        // At level 0, or when code ≥ level, a zero step settles the chain on the code itself.
        if (level == 0 || level - 1 < code)
            if (step == 0) { Chain = code; return 1; }
        // 1560/4 = 390 words, enough for StripWords 30 × Rows 13 per strip.
        _strips = [new ushort[1560 / 4], new ushort[1560 / 4], new ushort[1560 / 4]];

        // Seven codes at most; an eighth input throws.
        if (_gearCount == _gearCodes.Length)
            throw new InvalidDataException("80086f98: more Gear inputs than the seven code bytes.");
        _gearCodes[_gearCount++] = (byte)code;
        // Once triggered, the row comes from the first stored code. For example, a first code of 1
        // and a code of 2 give 2 + 2×3 = 8.
        if (_gearTriggered != 0)
            baseRow = code + (_gearCodes[0] + 1) * 3;
        _icons.Clear(); _labels.Clear(); _fuel.Clear();
        int line = 0, i = 0, last = 0;
        for (; i < _gearCount; ++i)
        {
            int icon = _gearCodes[i];
            if (icon == 0xFF) continue;
            // Codes 0, 1 and 2 map to glyphs 94, 95 and 93. Any other code reuses the previous
            // glyph, and before any mapped code that glyph is 0. Each code's icon sits 16 pixels
            // further right.
            last = icon switch { 0 => 94, 1 => 95, 2 => 93, _ => last };
            Icon(last, 128 + 16 * i, 208 - 16 * line);
        }
        // At level 4, rows start at 12, and code 255 maps to row 12 itself.
        if (level == 4) baseRow = code == 255 ? 12 : code + 12;
        int shown = 0;
        // Learned needs the row byte below 16 and its rank mask bit set in learned.
        if (Learned(baseRow))
        {
            if (_gearTriggered == 0)
            {
                shown = 1;
                if (!disabled(0)) { Icon(8, 128 + 16 * i, 208 - 16 * line);
                    line = GearLabel(gear, line, i - 1, baseRow, fuel); }
            }
            else { line = GearLabel(gear, line, i - 1, baseRow, fuel); shown = 1; }
            // A triggered, learned base row resolves the chain through the row table and returns
            // 0, so GearInput sets the trigger.
            if (_gearTriggered != 0 && shown != 0)
            { if (_gearCodes[0] == 255) baseRow = code + 12;
                Chain = rows[baseRow]; Shown = true; return 0; }
        }
        Chain = code;
        // Outside level 4, code c uses rows 3(c+1)+1 and +2 for its two options; code 0 gives rows
        // 4 and 5. Level 4 uses rows 13 and 14.
        int first = level == 4 ? 13 : (code + 1) * 3 + 1;
        if (Learned(first) && !disabled(1)) { shown = 1; Icon(9, 132 + 16 * i, 208 - 16 * line);
            line = GearLabel(gear, line, i, first, fuel); }
        int second = level == 4 ? 14 : (code + 1) * 3 + 2;
        if (Learned(second) && !disabled(2)) { shown = 1; Icon(7, 136 + 16 * i, 208 - 16 * line);
            GearLabel(gear, line, i, second, fuel); }
        Shown = true;
        return shown;
    }

    int GearLabel(int gear, int line, int column, int chain, Func<int, int> fuel)
    {
        // The name comes from text bank 28+gear, at the row byte looked up for this chain.
        int row = _tables.GearRows[chain];
        byte[] text = _name(28 + gear, row) ?? // 800339c8: item index 28 + gear
            throw new InvalidDataException($"Gear {gear} has no Deathblow name {row} (800339c8).");
        int width = RenderStrip(line, text);
        int x = ((column + 1) << 4) + 134 + 4 * line & 0xFFFE, y = (200 - 16 * line) & 0xFFF8,
            fx = (120 * (line / 2)) & 248, fw = width & 255;
        _labels.Add(Sprite(x, y, fx, StripY, fw,
            (line & 1) != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut));
        _digits ??= Digits();
        int amount = fuel(row) & 0xFFFF, width9 = 0;
        Span<int> digit = stackalloc int[9];
        // Splits the low 16 bits into nine decimal places, with the most significant place first.
        for (int n = 8; n >= 0; n--) { digit[n] = amount % 10; amount /= 10; }
        bool started = false;
        // Leading zeros become 255, but the last place is always kept, so an amount of 0 still
        // draws one "0".
        for (int n = 0; n < 9; n++) { if (digit[n] != 0 || n == 8) started = true;
            if (!started) digit[n] = 255; }
        // Only the last four places are uploaded. For 250, places 6 to 8 give 2, 5, 0, so width9
        // is 3 and the sprite is 24 pixels wide.
        for (int n = 5; n < 9; n++)
            if (digit[n] != 255)
            {
                // Digits sit 2 words apart in VRAM, and lines sit 8 words apart, starting at x
                // 990.
                _vram.Write(990 + 8 * line + 2 * width9, 0, 6, Rows, _digits[digit[n]]);
                width9++;
            }
        int fuelX = ((column + 1) << 4) + 234 + 4 * line & 0xFFFE, fuelY = 120 + 32 * line & 248;
        _fuel.Add(Sprite(fuelX, y, fuelY, 0, width9 * 8 & 255, BattleHudLabels.EvenClut));
        return line + 1;
    }

    ushort[][] Digits()
    {
        // Each digit image is 6 words by 13 rows, drawn from text bank 18 at that digit's index.
        var pages = new ushort[10][];
        for (int digit = 0; digit < 10; digit++)
        {
            pages[digit] = new ushort[6 * Rows];
            byte[] text = _name(18, digit) ?? // 800338d8: Gil/number strings
                throw new InvalidDataException($"System text bank 18 has no digit {digit} (800338d8).");
            LabelRaster.Render(_font, text, _disc, pages[digit], 6, 0, 12);
        }
        return pages;
    }

    /// <summary>
    /// Builds a w by Rows quad whose texture rectangle at (u,v) is the same size. It uses a fixed
    /// page at StripX and neutral 0x808080 colour.
    /// </summary>
    static MenuPacket Sprite(int x, int y, int u, int v, int w, int clut) => MenuPacket.TexturedQuad(
        [((short)x, y), ((short)(x + w), y), ((short)x, y + Rows), ((short)(x + w), y + Rows)],
        [(u, v), (u + w, v), (u, v + Rows), (u + w, v + Rows)],
        clut, MenuPacket.Page(0, 0, StripX, 0), 0x808080, false, true);
}
