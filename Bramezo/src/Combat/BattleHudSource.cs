/*
 * Loads the battle HUD's resources from the disc in one pass. The glyph table, textures, text
 * palette and party portraits go into VRAM. Column, offset, ring and deathblow tables come from
 * the battle overlay, along with the font, system files and messages. The glyph table must be read
 * before portraits are uploaded, because each portrait's VRAM place comes from a glyph's source.
 * Labels and DeathblowDisplay hand these resources on to new display objects.
 */
using System.Buffers.Binary;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>Immutable retail resources for the normal battle HUD.</summary>
public sealed class BattleHudSource
{
    public const int PortraitGlyph = 97, GaugeGlyph = 92, PortraitBytes = 1120;
    public GlyphTable Glyphs { get; }
    public PsxVram Vram { get; }
    public int[] Columns { get; }
    public int[] Offsets { get; }
    public CommandRingTables Ring { get; }
    public DeathblowDisplayTables Deathblows { get; }
    public BramezoFont Font { get; }
    public byte[][] System { get; }
    public BramezoDisc Disc { get; }
    public byte[] Messages { get; }

    private BattleHudSource(BramezoDisc disc, GlyphTable glyphs, PsxVram vram, int[] columns, int[] offsets, CommandRingTables ring,
        DeathblowDisplayTables deathblows, BramezoFont font, byte[][] system, byte[] messages)
    {
        Messages = messages;
        Disc = disc; Glyphs = glyphs; Vram = vram; Columns = columns; Offsets = offsets; Ring = ring;
        Deathblows = deathblows; Font = font; System = system;
    }

    /// <summary>
    /// Returns null for a character outside System, with negatives caught by the uint cast.
    /// Otherwise it takes that row's entry using the font's Lead.
    /// </summary>
    public byte[]? DeathblowName(int character, int row) =>
        (uint)character < (uint)System.Length ? BattleInterfaceSource.Entry(System[character], row, Font.Lead) : null;

    public BattleHudLabels Labels() => new(Vram, Font, new(Glyphs, 0x547688, 2), Disc);
    public BattleDeathblowDisplay DeathblowDisplay() => new(Glyphs, Vram, Deathblows, Font, DeathblowName, Disc);

    public static BattleHudSource Load(BramezoDisc disc, PsxVram vram, ReadOnlySpan<int> party)
    {
        // Records 0, 1, 35 and 37 of this container supply the glyphs, textures, portraits and
        // messages.
        byte[][] records = ResourceContainer.Split(disc.DirectoryFile(12, 1), 1, 1024);
        var glyphs = new GlyphTable(BramezoDisc.Unpack(records[0]));
        ModelTextures.Upload(vram, BramezoDisc.Unpack(records[1]), false);
        UploadTextPalette(disc, vram);
        UploadPortraits(vram, glyphs, BramezoDisc.Unpack(records[35]), party);
        var overlay = new BattleOverlayTables(disc);
        int[] columns = new int[72], offsets = new int[9];
        // Both tables are runs of 16-bit values at consecutive overlay addresses, two bytes apart.
        for (int i = 0; i < columns.Length; i++) columns[i] = overlay.Half(0x800C3068U + (uint)i * 2);
        for (int i = 0; i < offsets.Length; i++) offsets[i] = overlay.Half(0x800C3254U + (uint)i * 2);
        byte[][] files = ResourceContainer.Split(BramezoDisc.Unpack(disc.DirectoryFile(1, 5)), 1, 1024);
        return new(disc, glyphs, vram, columns, offsets, CommandRingTables.Read(overlay), DeathblowDisplayTables.Read(overlay), BramezoFont.Load(disc), files, BramezoDisc.Unpack(records[37]));
    }

    /// <summary>
    /// Reads 32 little-endian 16-bit colours at that executable address and writes them as a 32 by
    /// 1 row at VRAM (0, 496).
    /// </summary>
    public static void UploadTextPalette(BramezoDisc disc, PsxVram vram)
    {
        byte[] executable = disc.Executable();
        int start = BramezoExecutable.FileOffset(executable, 0x80050190U);
        var colors = new ushort[32];
        for (int i = 0; i < colors.Length; i++) colors[i] = BinaryPrimitives.ReadUInt16LittleEndian(executable.AsSpan(start + i * 2));
        vram.Write(0, 496, 32, 1, colors);
    }

    /// <summary>
    /// Uploads at most the first three party slots, skipping negative characters. Portraits are
    /// 1120-byte images laid end to end, so character 2 starts at byte 2240, and one past the
    /// data's end throws. Each slot lands 6 units further right of the glyph source's place.
    /// </summary>
    public static void UploadPortraits(PsxVram vram, GlyphTable glyphs, byte[] portraits, ReadOnlySpan<int> party)
    {
        for (int slot = 0; slot < Math.Min(3, party.Length); slot++)
        {
            int character = party[slot];
            if (character < 0) continue;
            if ((character + 1) * PortraitBytes > portraits.Length) throw new InvalidDataException($"No battle portrait for character {character}.");
            var image = PsxTim.Read(portraits, character * PortraitBytes);
            var source = glyphs.Source(PortraitGlyph + slot);
            vram.Upload(image, (source.Item5 + 6 * slot, source.Item6), (source.Item3, source.Item4));
        }
    }
}
