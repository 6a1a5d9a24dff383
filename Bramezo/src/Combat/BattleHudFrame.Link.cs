using Bramezo.Menu;

namespace Bramezo.Combat;

public sealed partial class BattleHudFrame
{
    /// <summary>
    /// Builds the current buffer's table. The table draws its newest packets first, so the layers
    /// are linked from the top down and the draw modes, gauges and windows last, beneath them:
    /// the target arrows, the Deathblow display, the lists, the name labels, the cockpit, the
    /// command ring with its AP dividers and counter, then each member's party window (HP and fuel
    /// digits, AP or fuel bar, time label and the portrait that moves to the command gauge).
    /// A hidden HUD links nothing.
    /// </summary>
    MenuOrderTable Link(ReadOnlySpan<BattleHudMember> party, int mode, bool hidden)
    {
        Table.Clear();
        if (hidden) return Table;
        Arrows.Link(Table, HudEntry);
        Deathblow?.Link(Table, HudEntry);
        Lists.LinkPieces(Table, HudEntry);
        Lists.Link(Table, HudEntry);
        Labels?.LinkLabels(Table, HudEntry);
        Cockpit.Link(Table, HudEntry);
        if (_command is { } area)
        {
            if (area.Counter) _ring.LinkCounter(Table, HudEntry, area.Ap, area.TurnAp);
            _ring.LinkDividers(Table, HudEntry, area.Ap, area.TurnAp);
            if (area.Ring) _ring.Link(Table, HudEntry);
        }
        if (mode == 1) PartyWindows(party);
        DrawModes(party, mode);
        return Table;
    }

    /// <summary>Each filled member's party window, laid out by the number of filled members.</summary>
    void PartyWindows(ReadOnlySpan<BattleHudMember> party)
    {
        var filled = 0;
        foreach (var member in party) if (member.Filled) filled++;
        if (filled == 0) return;
        var layout = filled - 1;
        for (var slot = 0; slot < 3 && slot < party.Length; slot++)
        {
            var member = party[slot];
            _drawable[slot] = member.Filled;
            if (!member.Filled)
            {
                _moveState[slot] = 0;
                continue;
            }
            // The portrait leaves the window for the command gauge when the member takes the
            // command, and returns when it yields.
            if (member.Commanding && _moveState[slot] == 0) StartMove(slot, layout, member);
            else if (!member.Commanding) _moveState[slot] = 0;
            if (_moveState[slot] == 2)
            {
                StepMove(slot);
                Rotated(BattleHudSource.PortraitGlyph + slot, _moveX, _moveY, _moveScaleDrawn, _moveAngleDrawn, true);
                Rotated(BattleHudSource.PortraitGlyph + slot, _moveX, _moveY, _moveScaleDrawn, _moveAngleDrawn);
            }
            var count = 0;
            if (GearPartyWindow.Append(_rows, ref count, _source.Columns, _source.Offsets, layout, slot,
                    member.Hp, member.MaxHp, member.Mounted ? member.Fuel : 0))
                for (var i = 0; i < count; i++)
                {
                    var row = _rows[i];
                    // Fuel digits are never shaded; HP digits take the row's warning shade.
                    Glyph(row.Glyph, row.X, row.Y, 0x1000, false, IsPoint(row.Glyph) ? 0 : row.Shade);
                }
            if (BattlePartyWindow.Bar(_source.Offsets, layout, slot, member.Selector, member.ApStock,
                    member.Fuel, member.MaxFuel == 0 ? 1 : member.MaxFuel, out var bar, out var shown) && shown)
                Table.Add(HudEntry, MenuPacket.FlatQuad(
                    [(bar.X0, bar.Y0), (bar.X1, bar.Y0), (bar.X0, bar.Y1), (bar.X1, bar.Y1)], Rgb(bar.Colour)));
            var labels = 0;
            if (BattlePartyWindow.AppendTimeLabel(_labels, ref labels, _source.Offsets, layout, slot))
                for (var i = 0; i < labels; i++)
                    Glyph(_labels[i].Glyph, _labels[i].X, _labels[i].Y, _labels[i].Scale, _labels[i].Shadow);
        }
    }
}
