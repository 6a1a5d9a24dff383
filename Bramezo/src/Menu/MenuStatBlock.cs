namespace Bramezo.Menu;

/// <summary>The equipment and command menus' status block: attack, hit, defence, evade, ether,
/// ether defence and agility.</summary>
public static partial class MenuStatBlock
{
    /// <summary>Draws the shown readings beside the compared ones.</summary>
    public static void Draw(MenuProgram program, int x, int y, int page, CharacterDisplayStats shown,
        CharacterDisplayStats compare, Action<MenuPacket> add, bool compared = false)
        => Draw(program, x, y, page, new[]
        {
            shown.Attack, shown.Hit, shown.Defence, shown.Evade,
            shown.Ether, shown.EtherDefence, shown.Agility
        }, new[]
        {
            compare.Attack, compare.Hit, compare.Defence, compare.Evade,
            compare.Ether, compare.EtherDefence, compare.Agility
        }, add, compared);

    /// <summary>
    /// Scales to 64 pixels through a truncated percentage: 50 of 200 gives 25, then 16. A max of
    /// zero or below gives 0, and values above max go past 64.
    /// </summary>
    private static int Width(int value, int max) => max > 0 ? value * 100 / max * 64 / 100 : 0;

    /// <summary>Replaces the colour of a packet's first word, keeping its top bits.</summary>
    private static MenuPacket Shade(MenuPacket packet, uint colour)
    {
        // Clone so the given packet keeps its own words.
        uint[] words = (uint[])packet.Words.Clone();
        // Keeps the top seven bits and clears bit 24; the colour fills the rest.
        words[0] = words[0] & 0xFE00_0000 | colour;
        return new MenuPacket(words);
    }

    /// <summary>A packet with its colour set to dark grey.</summary>
    public static MenuPacket Dim(MenuPacket packet)
    {
        uint[] words = (uint[])packet.Words.Clone();
        words[0] = words[0] & 0xFE00_0000 | 0x0040_4040;
        return new MenuPacket(words);
    }
}
