/*
 * Builds and animates the battle command menu. BattleCommandRing turns a command page from
 * CommandRingTables into two pools of glyph packets. It rebuilds the pools only when the page
 * changes, and dims every packet by one step per call while the area is fading. Link, LinkDividers
 * and LinkCounter then add those pools, AP divider lines and an AP counter to a MenuOrderTable
 * entry. BattleControls holds the selected menu number and the target and camera state, and
 * animates eleven target markers. Link adds nothing until Advance has run once, and Reset returns
 * the ring to that unshown state.
 */
using Bramezo.Menu;

namespace Bramezo.Combat;

public readonly record struct BattleCommandArea(int Page, int[] Mapping, int Enabled, bool Fading, int Ap, int TurnAp, bool Counter = false, bool Ring = true);

public sealed class BattleCommandRing(Bramezo.Menu.GlyphTable glyphs, CommandRingTables tables)
{
    private readonly Bramezo.Menu.GlyphTable _glyphs = glyphs; private readonly CommandRingTables _tables = tables;
    private readonly System.Collections.Generic.List<Bramezo.Menu.MenuPacket>[] _pools =
    [
        new System.Collections.Generic.List<Bramezo.Menu.MenuPacket>(64),
        new System.Collections.Generic.List<Bramezo.Menu.MenuPacket>(64)
    ];
    private readonly System.Collections.Generic.List<Bramezo.Menu.MenuPacket> _scratch = new(16);
    /// <summary>
    /// 255 means no page is built, so the next non-fading Advance always rebuilds.
    /// </summary>
    private int _built = 255; private bool _shown;

    public void Reset()
    {
        _built = 255;
        _shown = false;
        _pools[0].Clear();
        _pools[1].Clear();
    }

    public void Advance(in BattleCommandArea area)
    {
        if (area.Fading) Fade(1);
        else if (area.Page != _built) Build(area.Page, area.Mapping, area.Enabled);
        // Storing 255 after a fade makes the next non-fading call rebuild full-brightness packets
        // instead of keeping the dimmed ones.
        _built = area.Fading ? 255 : area.Page;
        _shown = true;
    }

    public void Link(Bramezo.Menu.MenuOrderTable table, int entry)
    {
        if (!_shown) return;
        foreach (var pool in _pools) foreach (var packet in pool) table.Add(entry, packet);
    }

    public void LinkDividers(Bramezo.Menu.MenuOrderTable table, int entry, int ap, int turnAp)
    {
        // When AP equals turn AP, one fewer line is drawn. Indices from turnAp - 1 upward get a
        // zero-length line at the origin, so each rendered index still adds one packet. Example:
        // ap 4 and turnAp 3 give rendered 4 and extra 2; indices 0 and 1 read Dividers[18] and
        // Dividers[19], while indices 2 and 3 become empty lines.
        int rendered = ap == turnAp ? ap - 1 : ap, extra = System.Math.Max(0, turnAp - 1);
        for (int i = 0; i < rendered; i++)
        {
            if (i >= extra)
            {
                table.Add(entry, Bramezo.Menu.MenuPacket.Line((0, 0), (0, 0), 0xFFFFFF, false));
                continue;
            }
            // Dividers holds six heights per turn-AP value, each an offset below y 94; the line
            // runs from x 12 to x 18.
            int slot = 6 * turnAp + i;
            if ((uint)slot >= (uint)_tables.Dividers.Length)
                throw new System.IO.InvalidDataException($"No AP divider height for turn AP {turnAp}.");
            int y = 94 + _tables.Dividers[slot];
            table.Add(entry, Bramezo.Menu.MenuPacket.Line((12, y), (18, y), 0xFFFFFF, false));
        }
    }

    public void LinkCounter(Bramezo.Menu.MenuOrderTable table, int entry, int ap, int turnAp)
    {
        _scratch.Clear();
        // Three glyphs sit in a row at y 208, eight pixels apart: ap + 15, then fixed glyph 25,
        // then turnAp + 15.
        _glyphs.Emit(packet => _scratch.Add(packet), ap + 15, 42, 208, 0x1000);
        _glyphs.Emit(packet => _scratch.Add(packet), 25, 50, 208, 0x1000);
        _glyphs.Emit(packet => _scratch.Add(packet), turnAp + 15, 58, 208, 0x1000);
        foreach (var packet in _scratch) table.Add(entry, packet);
    }

    private void Build(int page, int[] mapping, int enabled)
    {
        if ((uint)page >= (uint)_tables.Entries.Length) throw new System.IO.InvalidDataException($"Command page {page:#x} has no ring entry.");
        if (mapping.Length != 28) throw new System.ArgumentException("A command mapping has 28 cells.");
        _pools[0].Clear(); _pools[1].Clear();
        var entry = _tables.Entries[page];
        // entry[0] and entry[1] name the destination pool for each pass, and 0xFF stops the loop
        // early; entry[2] and entry[3] pick the row list for that pass.
        for (int pool = 0; pool < 2 && entry[pool] != 0xFF; pool++)
        {
            var output = _pools[entry[pool]];
            foreach (var row in _tables.Rows[entry[2 + pool]])
            {
                int glyph = row.Glyph;
                // A glyph of 0x4000 or more is a placeholder whose low byte indexes the caller's
                // mapping; a mapped value of 0xFF hides the row.
                if (glyph >= 0x4000)
                {
                    glyph = mapping[glyph & 0xFF];
                    if (glyph == 0xFF) continue;
                }
                int grey = (row.Flags & 0xFF) >> 1;
                // For flags of 0x2000 or more, the low nibble picks a command mask. If enabled
                // shares any bit with that mask the grey is 0x10; otherwise it is bits 4-7 halved.
                // For example, flags 0x2043 with no shared bit give 0x20.
                if (row.Flags >= 0x2000) grey = (enabled & _tables.CommandMasks[row.Flags & 0xF]) != 0 ? 0x10 : (row.Flags & 0xF0) >> 1;
                _scratch.Clear();
                _glyphs.Emit(packet => _scratch.Add(packet), glyph, row.X, row.Y, 0x1000);
                foreach (var sourcePacket in _scratch)
                {
                    // Edits go to a copy of the words, so the array of the packet emitted by the
                    // glyph table keeps its values.
                    var words = (uint[])sourcePacket.Words.Clone();
                    if (grey != 0)
                    {
                        // A non-zero grey sets bit 25 and clears bit 24 of word 0, sets bit 21 of
                        // word 4, and writes the grey into the low three bytes. A zero grey only
                        // sets the colour to 0x808080.
                        words[0] = (words[0] | 0x2000000u) & ~0x1000000u;
                        words[0] = words[0] & (0xFFu << 24) | Grey(grey);
                        words[4] |= 0x200000;
                    }
                    else words[0] = words[0] & (0xFFu << 24) | Grey(0x80);
                    output.Add(new(words));
                }
            }
        }
    }

    private void Fade(int step)
    {
        foreach (var pool in _pools) for (int i = 0; i < pool.Count; i++)
        {
            var words = (uint[])pool[i].Words.Clone();
            int value = (int)words[0] & 0xFF;
            // Each step lowers the grey by 16, so 0x80 reaches 0 after eight steps; from then on
            // the colour stays unchanged.
            uint colour = value == 0 ? words[0] & 0xFFFFFF : Grey(value - 16 * step & 0xFF);
            words[0] = (words[0] | 0x2000000u) & ~0x1000000u;
            words[0] = words[0] & (0xFFu << 24) | colour;
            words[4] |= 0x200000;
            pool[i] = new(words);
        }
    }

    /// <summary>
    /// Copies one byte into all three colour bytes, for example 0x10 becomes 0x101010.
    /// </summary>
    private static uint Grey(int value) => (uint)(value | value << 8 | value << 16);
}

public readonly record struct BattleMenuRoute(int Destination, int Disabled, int Alternate = -1, int AlternateDisabled = 0);

public sealed class BattleControls
{
    public int Menu = 5, NavigationArmed, Buttons;
    public bool Ready = true;
    public int TargetMask;
    public long TurnSeen;
    public long PreviewReset;
    public int CameraActor = -1, CameraTarget = -1;
    public bool AttackPage => Menu is 5 or 25;
    public bool AttackCommand => Menu is 1 or 16;
    public bool ItemCommand => Menu is 2 or 8 or 17 or 22;
    public bool GuardCommand => Menu is 3 or 18;
    public bool TechniqueCommand => Menu is 4 or 19;
    public bool ComboCommand => Menu == 7;
    public bool EscapeCommand => Menu is 9 or 23;
    public bool GearCommand => Menu == 10;
    public bool BoosterCommand => Menu == 21;
    public bool SpecialCommand => Menu == 24;
    public bool ItemsEnabled, CommandCounts;
    public readonly AutomaticCommand Automatic = new();
    /// <summary>
    /// With no camera actor the target mask is used. Otherwise the mask is the actor's bit plus the
    /// target's bit when the target is 0 to 10; actor 2 with target 7 gives 0x84.
    /// </summary>
    public ushort CameraMask => (ushort)(CameraActor < 0 ? TargetMask : (1 << CameraActor) | (CameraTarget is >= 0 and < 11 ? 1 << CameraTarget : 0));
    public readonly BattleTargetMarker[] Markers = new BattleTargetMarker[11];
    public byte[] MarkerColors = [];

    /// <summary>
    /// Returns true only when the marker's visibility or animation changed.
    /// </summary>
    public bool AdvanceMarker(int slot, bool selected, int sourceHeight, long tick)
    {
        if ((uint)slot >= 11 || MarkerColors.Length != 64 || (uint)sourceHeight > ushort.MaxValue) throw new System.ArgumentException("Invalid original target cursor operands.");
        ref var marker = ref Markers[slot];
        if (!selected)
        {
            if (!marker.Visible) return false;
            marker.Visible = false; marker.Brightness = 1;
            return true;
        }
        // Setting the tick one behind makes the first selected call advance the age by one. The
        // height is (sourceHeight + 32) / 64, so 96 gives 2.
        if (!marker.Visible) { marker.Visible = true; marker.Age = 0; marker.Tick = tick - 1; marker.Height = (sourceHeight + 32) / 64d; }
        if (tick <= marker.Tick) return false;
        marker.Age += (uint)(tick - marker.Tick); marker.Tick = tick;
        // Brightness cycles through the 64 colour bytes, with 128 meaning 1.0. The angle makes a
        // full turn every 256 ticks of age.
        marker.Brightness = MarkerColors[(int)marker.Age & 63] / 128d;
        marker.Angle = (marker.Age & 255) * System.Math.Tau / 256;
        return true;
    }
}

public sealed class AutomaticCommand
{
    public int Kind;
    public int Ability;
    public bool Guarded;
    /// <summary>
    /// Starts at -1, the same no-target value CameraTarget uses.
    /// </summary>
    public int Target = -1;
}

public readonly record struct HitBody(int X, int Y, int Z, bool Side);
