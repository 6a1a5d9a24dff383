using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>
/// One battle frame's link-time half: the command panel link (8008881c),
/// the cockpit (frame +2324 gate: 8008d0e8's new-path store, else 8008d340
/// clears) and its decoration (frame +2320: 8008d39c..d41c ticks).
/// </summary>
public sealed class BattleCockpitFrame
{
    private readonly GlyphTable _glyphs;

    private GearCommandPanel? _panel;
    private bool _shown;
    private bool _decorated;
    public GearCockpitDecoration Decoration { get; }

    private readonly CockpitGlyph[] _cockpit = new CockpitGlyph[63];
    private readonly PartyWindowGlyph[] _fuel =
        new PartyWindowGlyph[9];
    private readonly List<MenuPacket> _scratch = new(32);
    private long _fuelValue;
    private long _maxFuel;

    public BattleCockpitFrame(GlyphTable glyphs, uint decorationSeed = 0)
    {
        _glyphs = glyphs;
        Decoration = new GearCockpitDecoration(decorationSeed);
    }

    /// <summary>Starts a command turn with its panel and restarts the decoration.</summary>
    /// <param name="panel">The command turn's panel, or null.</param>
    public void BeginTurn(GearCommandPanel? panel)
    {
        _panel = panel;
        Decoration.BeginTurn();
    }

    /// <summary>Frame +2324/+2320 gates and the live fuel for the next link.</summary>
    /// <param name="shown">Whether 8008d39c links the fuel readout.</param>
    /// <param name="decorated">Whether frame +2320 enables the handle loop.</param>
    public void Set(bool shown, bool decorated, long fuel, long maxFuel)
    {
        _shown = shown;
        _decorated = decorated;
        _fuelValue = fuel;
        _maxFuel = maxFuel;
    }

    /// <param name="table">The live OT (battle OT +2dc8).</param>
    /// <param name="entry">The command panel link's OT entry (800867a0).</param>
    public void Link(MenuOrderTable table, int entry)
    {
        // With neither gate set, nothing is linked and the decoration does not tick.
        if (!_shown && !_decorated) return;
        // The decoration ticks before the cockpit is built, so this frame shows its new state.
        if (_decorated) Decoration.Update();
        var fuelCount = 0;
        // The fuel line is built only when shown; otherwise the cockpit gets an empty fuel span.
        if (_shown && !GearFuelLine.Append(
            _fuel,
            ref fuelCount,
            _fuelValue,
            _maxFuel))
        {
            throw new InvalidOperationException(
                $"The Gear fuel line cannot show {_fuelValue}/{_maxFuel}.");
        }
        var cockpitCount = 0;
        if (!GearCockpit.Append(
            _cockpit,
            ref cockpitCount,
            _shown,
            _decorated,
            _panel,
            _fuel.AsSpan(0, fuelCount),
            Decoration))
        {
            throw new InvalidOperationException("The Gear cockpit does not fit its pools.");
        }
        // Glyphs are added last to first, so the table receives them in reverse of GearCockpit's
        // order.
        for (var i = cockpitCount - 1; i >= 0; i--)
        {
            var glyph = _cockpit[i];
            // The scratch list is cleared for each glyph, so a glyph's blend applies only to its
            // own packets.
            _scratch.Clear();
            _glyphs.Emit(_scratch.Add, glyph.Glyph, glyph.X, glyph.Y);
            foreach (var packet in _scratch)
            {
                if (glyph.Blend == 0)
                {
                    table.Add(entry, packet);
                    continue;
                }
                // Blended glyphs: a semi-transparent header, with the blend mode in the texture page word.
                var words = (uint[])packet.Words.Clone();
                words[0] = 0x2E808080;
                // Blend 1 sets 32 in the upper half of word 4, and any other nonzero blend sets
                // 64.
                words[4] |= (uint)((glyph.Blend == 1 ? 32 : 64) << 16);
                table.Add(entry, new MenuPacket(words));
            }
        }
    }
}
