using System.Buffers.Binary;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>The party formation's shape: the three active slots, then the reserve that scrolls through a six-slot window.</summary>
public sealed record MenuPartyView(MenuMember?[] Party, MenuMember?[] Reserve, int Cursor, int? Picked = null);

/// <summary>
/// The party formation screen: the cursor and the grabbed member's cursor, the reserve rows, the three active members, the window
/// and the backdrop.
/// </summary>
public static class MenuPartyScreen {
    /// <summary>The active-party block's column and row tables, one word per place.</summary>
    public const uint PartyX = 0x801CB22C, PartyY = 0x801CB2B8;
    /// <summary>The reserve block's column and row tables.  The two blocks have different strides.</summary>
    public const uint ReserveX = 0x801CB1E8, ReserveY = 0x801CB274;
    public const int PartyStride = 56, ReserveStride = 32, ReserveRows = 6;
    /// <summary>The nine label glyph codes, one word each.</summary>
    public const uint Labels = 0x801CB3DC;
    public const uint NameU = 0x801CB344, NameV = 0x801CB390, CursorX = 0x801CB1A0, CursorY = 0x801CB1C4;
    public static readonly MenuWindow Window = new(2, 120, 6, 184, 200, false, 4, false);

    public static void Draw(MenuProgram program, MenuPartyView view, MenuOrderTable table)
    {
        table.AddElement(MenuFileScreen.SmallCursor(program, view.Cursor, CursorX, CursorY));
        // The grabbed member's cursor uses the same tables as the live cursor and is drawn after
        // it.
        if (view.Picked is { } picked) table.AddElement(MenuFileScreen.SmallCursor(program, picked, CursorX, CursorY));
        // A reserve shorter than the window leaves the remaining rows blank.
        for (int row = 0; row < ReserveRows; row++) if (row < view.Reserve.Length && view.Reserve[row] is { } reserve)
                Block(program, ReserveX, ReserveY, ReserveStride, row, reserve, table.AddElement);
        for (int place = 0; place < 3; place++) if (view.Party[place] is { } member)
                Block(program, PartyX, PartyY, PartyStride, place, member, table.AddElement);
        MenuWindows.Link(program, table, [Window]);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>One member's card: the element glyph, the name, the nine labels, then the level, HP and EP figures.</summary>
    public static void Block(MenuProgram program, uint xs, uint ys, int stride, int index, MenuMember member, Action<MenuPacket> add)
    {
        // Places 0 to 8 are the labels, 9 the element glyph, 10 the level, 12 to 15 HP and EP, and
        // 16 the name.
        int X(int place) => program.Word(xs + (uint)(place * 4));
        // Each card sits stride rows below the last, so reserve row 2 at stride 32 lands 64 below
        // row 0.
        int Y(int place) => program.Word(ys + (uint)(place * 4)) + stride * index;
        program.Glyphs.Emit(add, 334 + member.Character, X(9), Y(9), 4096);
        int name = member.Character / 2;
        // Two characters share one name entry. The U word is shifted and cut to a byte, so 0x45
        // gives 0x14.
        add(MenuMainScreen.NameQuad(X(16), Y(16), (program.Word((uint)(NameU + name * 4)) << 2) & 0xFF, program.Byte((uint)(NameV + name * 4)), member.Character));
        for (int label = 0; label < 9; label++)
        {
            int code = program.Word((uint)(Labels + label * 4));
            // A code of 0xFFFF marks a label place with nothing to draw.
            if (code != 0xFFFF) program.Glyphs.Emit(add, code, X(label), Y(label), 4096);
        }
        Figure(program, (uint)member.Level, 6, 3, X(10), Y(10), true, add);
        Figure(program, (uint)member.Hp, 6, 3, X(12), Y(12), true, add);
        Figure(program, (uint)member.MaxHp, 6, 3, X(13), Y(13), false, add);
        Figure(program, (uint)member.Ep, 7, 2, X(14), Y(14), true, add);
        Figure(program, (uint)member.MaxEp, 7, 2, X(15), Y(15), false, add);
    }

    private static void Figure(MenuProgram program, uint value, int first, int count, int x, int y, bool byPosition, Action<MenuPacket> add) =>
        MenuCharacterPage.Figure(program, value, first, count, x, y, byPosition, add);

    /// <summary>The display index of a row on either side: the active places first, then the reserve rows.</summary>
    public static int Place(PartySide side, int row) => (side == PartySide.Reserve ? 3 : 0) + row;

    /// <summary>The screen's shape for a formation state.</summary>
    public static MenuPartyView View(BramezoWorld world, PartyOrganizationState state, int first)
    {
        // Reserve rows are absolute and become window rows by subtracting first. With first 5,
        // reserve row 7 is window row 2 and display index 5.
        var view = View(world, state.Party, state.Reserve, first, Place(state.Side, state.Row - (state.Side == PartySide.Reserve ? first : 0)))
            with { Picked = state.Picked ? Place(state.PickedSide, state.PickedRow - (state.PickedSide == PartySide.Reserve ? first : 0)) : null };
        return view;
    }

    public static MenuPartyView View(BramezoWorld world, ReadOnlySpan<int> party, ReadOnlySpan<int> reserve, int first, int cursor)
    {
        static MenuMember? Member(int id, BramezoWorld world) => id >= 0 && world.Roster.TryGet(id, out var member) ? MenuViews.Member(member) : null;
        var actives = new MenuMember?[3];
        // The party span must hold at least three ids. A negative or unknown id leaves its place
        // empty.
        for (int i = 0; i < 3; i++) actives[i] = Member(party[i], world);
        var reserves = new MenuMember?[ReserveRows];
        // Rows past the end of the reserve stay empty.
        for (int row = 0; row < ReserveRows; row++) reserves[row] = first + row < reserve.Length ? Member(reserve[first + row], world) : null;
        return new(actives, reserves, cursor);
    }
}

/// <summary>
/// The loaded menu program.  The overlay is a raw file, linked at <see cref="Base"/>; the executable is kept too, and addresses
/// outside the overlay are read from its image.
/// </summary>
public sealed class MenuProgram
{
    /// <summary>The address the overlay is linked at.</summary>
    public const uint Base = 0x801C5000;
    public byte[] Overlay { get; }
    public byte[] Executable { get; }
    /// <summary>The RAM address the executable's data spans at; it runs 0x800 file bytes behind this.</summary>
    public uint ExecutableLoad { get; }
    public bool IsJapanese { get; }
    public GlyphTable Glyphs { get; }
    public byte[][] Bundle { get; }

    /// <summary>The overlay's length picks how far its file bytes sit from the linked addresses.</summary>
    public MenuProgram(byte[] overlay, byte[] executable, byte[][] bundle)
    {
        // The delta is added to an address's distance from Base to give its file byte, so with -20
        // the address Base + 0x100 reads file byte 0xEC. Any other length throws, so no table is
        // read from an unknown layout.
        _overlayDelta = overlay.Length switch { 26012 or 53860 or 82080 or 153864 => 0, 153384 => -0x1B8, 25992 => -20, 54040 => 180, 82140 => 60, _ => throw new InvalidDataException($"The menu program is {overlay.Length} bytes, not a recognized US or Japanese menu overlay.") };
        Overlay = overlay;
        Executable = executable;
        Bundle = bundle;
        // The load address is the little-endian word at file offset 0x18.
        ExecutableLoad = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(0x18));
        IsJapanese = BramezoExecutable.IsJapanese(executable);
        // The bundle must hold at least three entries, because the glyphs come from its third.
        Glyphs = new(BramezoDisc.Unpack(bundle[2]));
    }
    private readonly int _overlayDelta;
    /// <summary>The general menu's overlay, file 3 of directory 16, with that directory's resource bundle.</summary>
    public static MenuProgram Load(Bramezo.Disc.BramezoDisc disc) => Load(disc, 3);
    public static MenuProgram Load(Bramezo.Disc.BramezoDisc disc, int file) => new(disc.DirectoryFile(16, file), disc.Executable(), Bramezo.Disc.ResourceContainer.Split(disc.DirectoryFile(16, -1), 1, 255, true));

    private ReadOnlySpan<byte> At(uint address, int size)
    {
        // Only addresses whose whole span fits inside the overlay are read from it; anything else
        // falls through to the executable.
        if (address >= Base && (long)address - Base + _overlayDelta is >= 0 and var offset && offset + size <= Overlay.Length) return Overlay.AsSpan((int)offset, size);
        // File offsets below 0x800 are refused because that part of the file lies outside the
        // image.
        if (address >= ExecutableLoad) { var fileOffset = BramezoExecutable.FileOffset(Executable, address); if (fileOffset >= 0x800 && fileOffset + size <= Executable.Length) return Executable.AsSpan(fileOffset, size); }
        throw new InvalidDataException($"{address:x8} is neither in the menu program nor in the executable's image.");
    }

    public int Word(uint address) => BinaryPrimitives.ReadInt32LittleEndian(At(address, 4));
    public int Half(uint address) => BinaryPrimitives.ReadInt16LittleEndian(At(address, 2));
    public int UHalf(uint address) => BinaryPrimitives.ReadUInt16LittleEndian(At(address, 2));
    public int Byte(uint address) => At(address, 1)[0];
    public int[] ByteArray(uint address, int count) { var source = At(address, count); var output = new int[count]; for (int i = 0; i < count; i++) output[i] = source[i]; return output; }
    public ReadOnlySpan<byte> Bytes(uint address, int size) => At(address, size);
    /// <summary>
    /// Always set on the Japanese disc; otherwise set when the overlay is long enough and its word at <c>0x801D7950</c> is zero.
    /// </summary>
    public bool MetricWeights => IsJapanese || (Overlay.Length >= 0x12954 && Word(0x801D7950) == 0);
    public static bool IsMetric(Bramezo.Disc.BramezoDisc disc) => disc.IsJapanese ||
        (disc.DirectoryFile(16, 3) is { Length: >= 0x12954 } overlay && BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(0x12950)) == 0);
}
