/*
 * Builds the battle HUD's per-frame draw list and the name labels drawn with it. BattleHudFrame
 * keeps a bar-move state, which Tick advances by adding pending steps and turns on every call. On
 * every other call Tick also rotates four gauge palette rows, copied from VRAM at construction,
 * and writes them back so the gauges cycle colour. Draw links packets into Table under HudEntry
 * and then flips Buffer; Lists reads Buffer through a delegate. BattleHudLabels renders names into
 * two-label VRAM strips and links the shown ones, centred, into the same kind of table.
 */
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>
/// The battle HUD's own frame: every layer the field engine does not have, in one table.
///
/// So this owns what the path owns: the command ring, the cockpit's frame, the gauge
/// rows' colour cycle and the order table, with the display buffer flipped per draw.
/// </summary>
public sealed partial class BattleHudFrame
{
    /// <summary>
    /// Order-table slot under which every packet this frame adds is linked.
    /// </summary>
    public const int HudEntry = 1;

    /// <summary>
    /// Normal is both the colour written into shaded glyph packets and the angle added per turn in
    /// StepMove.
    /// </summary>
    const int Normal = 0x80, Grey = 0x4F, Shadow = 0x40;
    /// <summary>
    /// Each gauge palette row is 198 16-bit words wide, read from and written back to VRAM at x 1.
    /// </summary>
    const int GaugeRowWords = 198;

    readonly BattleHudSource _source;
    /// <summary>
    /// Filled in the constructor from glyph source 92: the gauge art's depth, texture position and
    /// palette position.
    /// </summary>
    readonly int _gaugeDepth, _gaugeX, _gaugeY, _gaugeClutX, _gaugeClutY;
    readonly BattleCommandRing _ring;
    int _ticks, _cycle;
    /// <summary>
    /// One bar move: start point, 8.8 fixed-point horizontal step, accumulated travel and the
    /// current on-screen position.
    /// </summary>
    int _moveStartX, _moveStartY, _moveStepX, _moveTravelX, _moveTravelY, _moveX, _moveY;
    int _moveScaleDrawn, _moveAngleDrawn;
    ushort _moveScale, _moveAngle;
    byte _moveSteps, _moveTurns;
    bool _moving;
    BattleCommandArea? _command;
    public MenuOrderTable Table { get; } = new();
    public BattleHudArrows Arrows { get; } = new();
    public PsxVram Vram => _source.Vram;
    public BattleCockpitFrame Cockpit { get; }
    public BattleHudLists Lists { get; }
    public int Buffer { get; private set; }

    readonly ushort[][] _gaugeRows = new ushort[4][];
    /// <summary>
    /// Per-slot move state: StartMove sets 2 and StepMove sets 1 once the bar leaves its area.
    /// </summary>
    readonly int[] _moveState = new int[3];
    readonly bool[] _drawable = new bool[3];

    public BattleHudFrame(BattleHudSource source, uint decorationSeed = 0)
    {
        _source = source;
        _ring = new(source.Glyphs, source.Ring);
        Cockpit = new(source.Glyphs, decorationSeed);
        // A delegate rather than the value, so Lists sees each flip Draw makes.
        Lists = new(source, () => Buffer);

        (_, _gaugeDepth, _gaugeClutX, _gaugeClutY, _gaugeX, _gaugeY) = source.Glyphs.Source(92);
        // The rows are copied once, and Tick always shifts from these copies rather than from what
        // it last wrote.
        for (var i = 0; i < 4; i++)
            _gaugeRows[i] = source.Vram.Read(1, _gaugeClutY + GaugeRowOffsets[i],
                GaugeRowWords, 1);
    }

    void StartMove(int slot, int layout, in BattleHudMember member)
    {
        // Offsets holds three entries per layout; each slot also sits 96 pixels further right.
        var x = _source.Offsets[layout * 3 + slot] + 96 * slot;
        // Character 7 is placed as unmounted even when Mounted is set.
        var mounted = member.Mounted && member.Character != 7;
        _moveStartX = x + (mounted ? 68 : 72);
        _moveStartY = mounted ? 36 : 28;
        var rows = (uint)(152 - (_moveStartY + 5));
        // The step makes the bar reach x 21 as y reaches 147. Unmounted at x 200, start is (272,
        // 28), rows is 119 and the step is 251·256/119 = 539, about 2.1 pixels left per row.
        _moveStepX = (int)((uint)((_moveStartX - 5 - 16) << 8) / rows);
        _moveScale = 2048;
        _moveSteps = 6;
        _moveTravelX = _moveTravelY = 0;
        _moveAngle = 0;
        _moveTurns = 1;
        _moveState[slot] = 2;
    }

    void StepMove(int slot)
    {
        // Steps come only from Tick, so a second StepMove without a Tick between throws.
        if (_moveSteps == 0)
            throw new InvalidOperationException("The bar's move has no step due (80076710 would draw from an unset place).");
        // Replays every step Tick has accumulated: each moves left by the step and down by 256,
        // one pixel in 8.8.
        for (var i = 0; i < _moveSteps; i++)
        {
            _moveTravelX -= _moveStepX;
            _moveTravelY += 256;
            _moveX = (short)((_moveTravelX >>> 8) + _moveStartX);
            _moveY = (short)((_moveTravelY >>> 8) + _moveStartY);
        }
        _moveSteps = 0;
        // The values drawn are those from before this call's turns are applied.
        _moveScaleDrawn = _moveScale;
        _moveAngleDrawn = _moveAngle;
        // Each turn adds 102 to a scale that starts at 2048 and 128 to the angle, both wrapping as
        // ushort.
        for (var i = 0; i < _moveTurns; i++)
        {
            _moveScale += 102;
            _moveAngle += Normal;
        }
        _moveTurns = 0;
        // The test is unsigned, so it ends the move when x is 0 to 16 or y is 152 or more.
        if ((ushort)_moveX <= 16 || (ushort)_moveY >= 152)
            _moveState[slot] = 1;
    }

    public bool Tick()
    {
        // 80065cd0's letter arm runs while a window is open: per box +6, per turn +1.
        _moveSteps += 6;
        _moveTurns++;
        // The shift runs on odd counts, so the first call shifts and returns true.
        if ((++_ticks & 1) == 0) return false;
        // 80029ca8 slides the four gauge rows sixteen bytes every other tick
        // through the 198-word row; the cycle wraps at 199.
        var shifted = new ushort[GaugeRowWords];
        for (var r = 0; r < 4; r++)
        {
            for (var i = 0; i < GaugeRowWords; i++)
                shifted[i] = _gaugeRows[r][(2 * _cycle + i) % GaugeRowWords];
            _source.Vram.Write(1, _gaugeClutY + GaugeRowOffsets[r],
                GaugeRowWords, 1, shifted);
        }
        _cycle += 4;
        // Cycle runs 0, 4, … 196, and the next value, 200, resets it to 0.
        if (_cycle >= 199) _cycle = 0;
        return true;
    }

    public BattleHudLabels? Labels { get; set; }
    public BattleDeathblowDisplay? Deathblow { get; set; }

    public void Command(BattleCommandArea? area)
    {
        _command = area;
        // The ring advances only while the area asks for it; a null area or any other area resets
        // it.
        if (area is { Ring: true } a) _ring.Advance(a);
        else _ring.Reset();
    }

    /// <summary>Links and presents the current buffer's table, then flips the buffer.</summary>
    public MenuOrderTable Draw(ReadOnlySpan<BattleHudMember> party, int mode, bool hidden)
    {
        // The finally flips the buffer even when linking throws, so the next Draw always uses the
        // other buffer.
        try { return Link(party, mode, hidden); }
        finally { Buffer ^= 1; }
    }

    readonly PartyWindowGlyph[] _rows = new PartyWindowGlyph[11];

    readonly PartyWindowSprite[] _labels = new PartyWindowSprite[3];

    void DrawModes(ReadOnlySpan<BattleHudMember> party, int mode)
    {
        var page = MenuPacket.Page(_gaugeDepth, 0, _gaugeX, _gaugeY);
        // The first draw mode opens a full 256×256 window with all fields zero.
        Table.Add(HudEntry, MenuPacket.DrawMode(page, false, false, Window(0, 0, 256, 256)));
        if (mode == 1)
        {
            // The count covers the whole span, and filled − 1 selects the layout: two filled
            // members pick layout 1.
            var filled = 0;
            foreach (var member in party) if (member.Filled) filled++;
            // Gauges for yielded members come before those for commanding ones, and members that
            // are neither get none.
            for (var slot = 0; slot < 3; slot++)
            {
                var member = party[slot];
                if (member.Filled && member.State == BattleMemberState.Yielded
                    && BattlePartyWindow.Gauge(_source.Offsets, filled - 1, slot, true,
                        member.Mounted, member.Character, member.Readiness,
                        member.SavedReadiness, member.Fuel, member.MaxFuel,
                        member.Status7c, member.Status84, member.Status86, out var g))
                    Gauge(g);
            }
            for (var slot = 0; slot < 3; slot++)
            {
                var member = party[slot];
                if (member.Filled && member.State != BattleMemberState.Yielded && member.Commanding
                    && BattlePartyWindow.Gauge(_source.Offsets, filled - 1, slot, false,
                        member.Mounted, member.Character, member.Readiness,
                        member.SavedReadiness, member.Fuel, member.MaxFuel,
                        member.Status7c, member.Status84, member.Status86, out var g))
                    Gauge(g);
            }
        }
        // The second draw mode moves the window to the gauge art's texture origin.
        Table.Add(HudEntry, MenuPacket.DrawMode(page, false, false,
            Window(2 * (_gaugeX & 0x3F), _gaugeY, 256, 256)));
        Lists.LinkWindows(Table, HudEntry);
        Labels?.LinkWindows(Table, HudEntry);
    }

    void Gauge(in PartyWindowGauge gauge)
    {
        var x = 2 * (_gaugeX & 0x3F);
        var y = _gaugeY & 0xFF;
        // The u coordinates are twice the x positions within the 64-word page, and the right edge
        // is truncated to a byte.
        var right = (byte)(2 * (gauge.Width + (_gaugeX & 0x3F)));
        // These shifts are the same offsets as GaugeRowOffsets entries 0, 3 and 2, so each gauge
        // samples one rotating row.
        var shift = gauge.Clut switch { 0 => -1, 1 => -3, 2 => -2, _ => 0 };
        // Grey top vertices and black bottom vertices shade the 4-texel-tall strip from top to
        // bottom.
        const int grey = 0x808080;
        Table.Add(HudEntry, MenuPacket.ShadedTexturedQuad(
            [(gauge.X0, gauge.Y0), (gauge.X1, gauge.Y1), (gauge.X2, gauge.Y2), (gauge.X3, gauge.Y3)],
            [(x, y), (right, y), (x, (byte)(y + 4)), (right, (byte)(y + 4))],
            [grey, grey, 0, 0],
            MenuPacket.Clut(_gaugeClutX, _gaugeClutY + shift),
            MenuPacket.Page(_gaugeDepth, 0, _gaugeX, _gaugeY), false, false));
    }

    readonly List<MenuPacket> _scratch = new(16);

    void Rotated(int glyph, int x, int y, int scale, int angle, bool shadow = false)
    {
        // The scratch list is shared with Glyph and cleared first, so only this call's packets are
        // linked.
        _scratch.Clear();
        _source.Glyphs.EmitRotated(_scratch.Add, glyph, x, y, scale, scale, angle);
        foreach (var packet in _scratch)
            Table.Add(HudEntry, shadow ? Shadowed(packet) : packet);
    }

    static MenuPacket Shadowed(MenuPacket packet)
    {
        // The same quad, semi-transparent at the shadow grey.
        var words = (uint[])packet.Words.Clone();
        words[0] = 0x2E40_4040;
        words[4] |= 0x0040_0000;
        return new MenuPacket(words);
    }

    /// <summary>
    /// Ten glyphs, 131 through 140 inclusive.
    /// </summary>
    static bool IsPoint(int glyph) => glyph is >= 131 and <= 140;

    static int Rgb(int colour) =>
        colour >> 16 & 0xFF | colour & 0xFF00 | (colour & 0xFF) << 16;

    /// <summary>80028dd4's draw-window mask word in packet h-offset layout.</summary>
    static uint Window(int x, int y, int width, int height) =>
        (uint)((-width & 0xFF) >> 3 | (-height & 0xFF) >> 3 << 5
            | (x & 0xFF) >> 3 << 10 | (y & 0xFF) >> 3 << 15);

    /// <summary>
    /// The shadow setting wins over shade. Shade 1 writes 0x8080 after command 0x2C, any other
    /// non-zero shade writes Normal, and 0 keeps the packet's own colour.
    /// </summary>
    void Glyph(int glyph, int x, int y, int scale = 0x1000, bool shadow = false, int shade = 0)
    {
        _scratch.Clear();
        _source.Glyphs.Emit(_scratch.Add, glyph, x, y, scale);
        foreach (var packet in _scratch)
        {
            if (shadow) Table.Add(HudEntry, Shadowed(packet));
            else
            {
                var words = (uint[])packet.Words.Clone();
                if (shade != 0)
                    words[0] = (uint)(0x2C00_0000 | (shade == 1 ? 0x8080 : Normal));
                Table.Add(HudEntry, new MenuPacket(words));
            }
        }
    }

    /// <summary>
    /// Row r is read at the gauge palette's y plus this offset.
    /// </summary>
    static readonly int[] GaugeRowOffsets = [-1, 0, -2, -3];
}

/// <summary>
/// The battle's name labels: the enemy's name in label 0 and up to seven more,
/// rendered into strips in VRAM and drawn centred inside the name and enemy windows.
/// </summary>
public sealed class BattleHudLabels
{
    /// <summary>
    /// Two labels share each strip, so the eight labels fill four strips.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// The two labels in one strip use these different palettes, chosen by label &amp; 1.
    /// </summary>
    public static readonly int EvenClut = MenuPacket.Clut(0, 496);
    public static readonly int OddClut = MenuPacket.Clut(16, 496);

    /// <summary>
    /// Strip k is 13 rows of 60 words at VRAM x 960, starting at y 13·k.
    /// </summary>
    public const int Rows = 13, Words = 60, StripX = 960;
    public const int EnemyWindow = 5, NameWindow = 4;

    readonly PsxVram _vram;
    readonly BramezoFont _font;
    readonly BramezoDisc? _disc;
    readonly IReadOnlyList<MenuPacket> _enemyWindow, _nameWindow;
    bool _enemyWindowShown, _nameWindowShown;
    /// <summary>
    /// Starts at 1 because label 0 belongs to the enemy's name.
    /// </summary>
    public int Counter { get; private set; } = 1;

    public BattleHudLabels(PsxVram vram, BramezoFont font, BattleWindowFrame windows, BramezoDisc? disc = null)
    {
        _vram = vram;
        _font = font;
        _disc = disc;
        for (var i = 0; i < _strips.Length; i++) _strips[i] = new ushort[Rows * Words];
        _enemyWindow = windows.Build(8, 42, 112, 18, 2);
        _nameWindow = windows.Build(32, 200, 244, 18, 2);
    }

    readonly ushort[][] _strips = new ushort[4][];
    readonly int[] _widths = new int[Count];
    readonly bool[] _shown = new bool[Count];

    /// <summary>Renders the enemy's name into label 0 and shows the enemy window.</summary>
    public void EnemyName(ReadOnlySpan<byte> name)
    {
        Render(0, name);
        _shown[0] = true;
        _enemyWindowShown = true;
    }

    /// <summary>Restarts the label counter; the strips keep their text.</summary>
    public void BeginTurn() => Counter = 1;

    /// <summary>
    /// Renders the name into the next label and returns that label, or -1 once the
    /// counter has passed the eight.
    /// </summary>
    public int Name(ReadOnlySpan<byte> name)
    {
        // After BeginTurn, seven calls return labels 1 to 7, and an eighth finds Counter at 8 and
        // throws.
        if (Counter >= Count + 1) return -1;
        if (Counter >= Count) throw new InvalidDataException($"Label counter {Counter} names a label past the eight (800d36c8 + 60h * i).");
        var label = Counter++;
        Render(label, name);
        return label;
    }

    /// <summary>Renders a plan row's name into the given label.</summary>
    public void Name(int label, ReadOnlySpan<byte> name)
    {
        // Only labels 1 to 7 pass both checks.
        Check(label);
        if (label == 0) throw new ArgumentOutOfRangeException(nameof(label), "Label 0 is the enemy's name (80071d18), not a plan row's.");
        Render(label, name);
    }

    public void Show(int label)
    {
        Check(label);
        _shown[label] = true;
        _nameWindowShown = true;
    }
    public void Hide(int label)
    {
        Check(label);
        _shown[label] = false;
        // This clears the name-window flag even while other name labels stay shown.
        _nameWindowShown = false;
    }

    public void HideAll()
    {
        Array.Clear(_shown);
        _enemyWindowShown = _nameWindowShown = false;
    }

    static void Check(int label)
    {
        if ((uint)label >= Count) throw new ArgumentOutOfRangeException(
            nameof(label), $"Label {label} is not one of the eight.");
    }

    void Render(int label, ReadOnlySpan<byte> text)
    {
        var rows = _strips[label / 2];
        // The stored width comes from the renderer. The whole strip is written back, so its other
        // label is rewritten too.
        _widths[label] = LabelRaster.Render(_font, text, _disc, rows, Words, label & 1, 228);
        _vram.Write(StripX, Rows * (label / 2), Words, Rows, rows);
    }

    /// <summary>Links each shown label's strip, centred in its window.</summary>
    public void LinkLabels(MenuOrderTable table, int entry)
    {
        var page = MenuPacket.Page(0, 0, StripX, 0);
        for (var i = 0; i < Count; i++)
        {
            if (!_shown[i]) continue;
            // Only the width's low byte is used.
            var width = _widths[i] & 0xFF;
            // The enemy's name centres on 64 in its window, the others on 154.
            var x = (short)(i == 0 ? 64 - width / 2 : 154 - width / 2);
            var y = i == 0 ? 44 : 202;
            // Strip rows start at 13 per strip, so label 5 reads from v 26.
            var v = i == 0 ? 0 : (byte)(Rows * (i / 2));
            table.Add(entry, MenuPacket.TexturedQuad(
                [(x, y), ((short)(x + width), y), (x, y + Rows), ((short)(x + width), y + Rows)],
                [(0, v), (width, v), (0, v + Rows), (width, v + Rows)],
                (i & 1) != 0 ? OddClut : EvenClut, page, 0x808080, false, true));
        }
    }

    /// <summary>Links the shown windows, the name window first.</summary>
    public void LinkWindows(MenuOrderTable table, int entry)
    {
        // Name window packets are linked before enemy window packets.
        if (_nameWindowShown)
            foreach (var packet in _nameWindow) table.Add(entry, packet);
        if (_enemyWindowShown)
            foreach (var packet in _enemyWindow) table.Add(entry, packet);
    }
}
