using Bramezo.Disc;

namespace Bramezo.Menu;

// The menu's own display memory: the images of the menu bundle, the name and portrait strips and the
// text labels the menu screens draw, each label rasterized from the font into VRAM.
public sealed class MenuVram
{
    // The menu's texture pool.
    public PsxVram Vram { get; } = new();

    private readonly MenuProgram _program;
    private readonly BramezoFont _font;
    private readonly BramezoDisc _disc;

    public MenuVram(MenuProgram program, BramezoFont font, BramezoDisc disc)
    {
        _program = program;
        _font = font;
        _disc = disc;
        // The bundle is split into its TIMs and must hold exactly 33. A different count stops
        // construction before anything reaches VRAM.
        byte[][] images = ResourceContainer.Split(BramezoDisc.Unpack(program.Bundle[1]), 1, 255, true);
        if (images.Length != 33)
            throw new InvalidDataException($"The menu image bundle holds {images.Length} TIMs, not 33.");
        // Each TIM of the bundle, uploaded where its own header places it.
        foreach (byte[] tim in images)
            Vram.Upload(PsxTim.Read(tim, 0));
        // The 32 halfwords the program holds at 0x80050190, written to VRAM row 465.
        ushort[] statusRow = new ushort[32];
        for (int i = 0; i < 32; i++)
            statusRow[i] = (ushort)program.UHalf((uint)(0x80050190 + i * 2));
        Vram.Write(0, 465, 32, 1, statusRow);
    }

    // A character's portrait, 2848 bytes apart in the bundle, uploaded at the page and CLUT of the first
    // glyph piece of glyph 331 + slot.
    public void Portrait(int slot, int character)
    {
        PsxTim raw = PsxTim.Read(BramezoDisc.Unpack(_program.Bundle[4]), character * 2848);
        GlyphPiece piece = _program.Glyphs[331 + slot][0];
        // Texels per VRAM halfword: 4 at depth 0 (4-bit), 2 at depth 1 (8-bit), 1 otherwise
        // (16-bit).
        int perHalf = piece.Depth switch { 0 => 4, 1 => 2, _ => 1 };
        // The page origin is snapped to 64 halfwords across and 256 rows down, then U is turned
        // from texels into halfwords. For example, a 4-bit piece with PageX 0x2C5 and U 40 lands
        // at x 640 + 10 = 650.
        Vram.Upload(raw, ((piece.PageX & ~63) + piece.U / perHalf, (piece.PageY & ~255) + piece.V),
            (piece.ClutX, piece.ClutY));
    }

    // A character's name in one of the name strips: the strip's x from the halfwords at 0x801EA578 and its
    // y from those at 0x801EA5C4, four bytes a strip.
    public void NameStrip(int strip, int character, Func<int, string> name)
        => NamePair(character, 384 + _program.UHalf(
            (uint)(0x801EA578 + strip * 4)),
            _program.UHalf((uint)(0x801EA5C4 + strip * 4)), name);

    // A name label holding the two characters of a pair, the even one first.
    public void NamePair(int character, int x, int y, Func<int, string> name)
    {
        // The encoded string's last byte is cut off, so only the codes before it reach the raster.
        byte[] Encoded(int id) => BramezoText.Encode(name(id), 0xFE)[..^1];
        // Either member of a pair draws the same label. Characters 4 and 5 both give 4 in the
        // first layer and 5 in the second.
        TextPair(Encoded(character & ~1), Encoded(character | 1), x, y, 40);
    }

    // The Gear shop's selected Gear's name.
    public void GearShopName(string name) => TextPair(BramezoText.Encode(name, 0xFE)[..^1], null,
        384, 72, 40);

    // The party order's six name pairs, each cell's x from the halfwords at 0x801CB344 and its y from the
    // bytes at 0x801CB390.
    public void PartyOrderNames(Func<int, string> name)
    {
        // Six cells of two names each cover characters 0 to 11.
        for (int cell = 0; cell < 6; cell++)
            NamePair(cell * 2, 384 + _program.UHalf((uint)(0x801CB344 + cell * 4)),
                _program.Byte((uint)(0x801CB390 + cell * 4)), name);
    }

    // A party slot's name strips: the slot's own character, and the equipped Gear's name three strips on,
    // or that strip cleared.
    public void PartyStrips(int slot, int character, int gear, Func<int, string> name)
    {
        NameStrip(slot, character, name);
        // A negative gear leaves no name, so the strip three on is cleared with an empty pair. A
        // null pair still writes zeros.
        if (gear >= 0)
            NameStrip(slot + 3, gear + 11, name);
        else
            TextPair(null, null, 384 + _program.UHalf(
                (uint)(0x801EA578 + (slot + 3) * 4)),
                _program.UHalf((uint)(0x801EA5C4 + (slot + 3) * 4)), 40);
    }

    // A frame's own string rows, two texts a label.
    public void MenuTexts(ReadOnlySpan<int> texts, int vbase)
    {
        for (int i = 0; i < texts.Length; i += 2)
            TextPair(MenuString(texts[i]), i + 1 < texts.Length ? MenuString(texts[i + 1]) : null,
                320 + ((i / 2) & 1) * 32, (i + vbase) / 4 * 13, 28);
    }

    // The status frame's labels and its equipment rows.
    public void StatusPage(int weapon, ReadOnlySpan<int> accessories)
    {
        Span<int> texts = stackalloc int[6];
        for (int i = 0; i < 6; i++)
            texts[i] = _program.Byte((uint)(0x801EA534 + i));
        MenuTexts(texts, 4);
        EquipmentRows(weapon, accessories);
    }

    // The Gear frame's labels, its two weapons and its three accessories.
    public void GearPage(bool mounted, int weapon, int secondGun, ReadOnlySpan<int> accessories)
    {
        Span<int> texts = stackalloc int[6];
        // A mounted Gear reads the second six label bytes.
        for (int i = 0; i < 6; i++)
            texts[i] = _program.Byte((uint)(0x801EA568 + ((mounted ? 6 : 0) + i)));
        MenuTexts(texts, 4);
        byte[][] system = ResourceContainer.Split(BramezoDisc.Unpack(_disc.DirectoryFile(1, 5)), 1, 255, true);
        TextPair(Asl(weapon), Asl(secondGun), 320, 39, 40);
        TextPair(Asm(accessories[0]), Asm(accessories[1]), 352, 39, 40);
        TextPair(Asm(accessories[2]), null, 320, 52, 40);

        byte[] Asl(int id) => BattleInterfaceSource.Entry(system[0x33], id);
        byte[] Asm(int id) => BattleInterfaceSource.Entry(system[0x32], id);
    }

    // The equipment frame's labels and, by page, its equipment rows or the named entries.
    public void EquipPage(ReadOnlySpan<int> named, int page)
    {
        Span<int> texts = stackalloc int[6];
        for (int i = 0; i < 6; i++)
            texts[i] = _program.Byte((uint)(0x801EA558 + i));
        MenuTexts(texts, 4);
        // Page 0 takes named[0] as the weapon and the rest as accessories. Other pages draw four
        // entries as two labels.
        if (page == 0) { EquipmentRows(named[0], named[1..]); return; }
        byte[][] system = ResourceContainer.Split(BramezoDisc.Unpack(_disc.DirectoryFile(1, 5)), 1, 255, true);
        for (int i = 0; i < 4; i += 2)
            TextPair(BattleInterfaceSource.Entry(system[0x17], named[i]),
                BattleInterfaceSource.Entry(system[0x17], named[i + 1]),
                320 + ((i / 2) & 1) * 32, 39 + i / 4 * 13, 40);
    }

    // The equipment list: each row's weapon or accessory name and quantity, and the described item's
    // three description lines.
    public void EquipList(MenuEquipView view, MenuText text)
    {
        if (view.Rows != null)
            for (int cell = 0; cell < view.Rows.Length; cell++)
                if (view.Rows[cell] is { } row)
                    TextPair(view.ListAccessory ? text.AccessoryName(row.Item) : text.WeaponName(row.Item),
                        text.Quantity(row.Quantity), 384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
        // Zero means no item is described.
        if (view.Described == 0)
            return;
        // The description lines take the grid places of cells 8, 9 and 10: (384,180), (408,180)
        // and (384,193).
        for (int i = 0; i < 3; i++)
            TextPair(text.EquipDescription(view.DescribedTable, view.Described, i), null, 384 + ((i + 8) & 1) * 24,
                128 + ((i + 8) >> 1) * 13, 40);
    }

    // The weapon and accessory text rows.
    public void EquipmentRows(int weapon, ReadOnlySpan<int> accessories)
    {
        byte[][] system = ResourceContainer.Split(BramezoDisc.Unpack(_disc.DirectoryFile(1, 5)), 1, 255, true);
        byte[][] rows = [BattleInterfaceSource.Entry(system[0x17], weapon),
            BattleInterfaceSource.Entry(system[0x11], accessories[0]), BattleInterfaceSource.Entry(system[0x11], accessories[1]),
            BattleInterfaceSource.Entry(system[0x11], accessories[2])];
        for (int i = 0; i < 4; i += 2)
            TextPair(rows[i], rows[i + 1], 320 + ((i / 2) & 1) * 32, 39 + i / 4 * 13, 40);
    }

    // The items page: its labels, each row's name and quantity, and the selected row's description.
    public void ItemsPage(MenuItemsView view, Func<int, byte[]> name, Func<int, byte[]> description, Func<int, byte[]> quantity)
    {
        MenuTexts(MenuItemsScreen.LabelTextIds(_program), 4);
        for (int cell = 0; cell < view.Rows.Length; cell++)
            if (view.Rows[cell] is { } row)
                TextPair(name(row.Item), quantity(row.Quantity), 384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
        // The described cell must index Rows. An empty row there draws no description.
        if (view.Description is { } described && view.Rows[described.Cell] is { } selected)
            TextPair(description(selected.Item), null, 320, 78, 60);
    }

    // The shop's purchase page: its labels, each row's name and price, the item's description and the
    // stored quantity.
    public void ShopBuyPage(MenuShopBuyView view, MenuText text)
    {
        // A vbase of 2 puts the first label on y 0 rather than y 13.
        MenuTexts(MenuShopBuyScreen.LabelTextIds(_program), 2);
        for (int cell = 0; cell < view.Rows.Length; cell++)
            if (view.Rows[cell] is { } row)
                TextPair(MenuShopBuyScreen.Name(text, row.Item), text.Price(row.Price), 384 + (cell & 1) * 24,
                    128 + (cell >> 1) * 13, 40);
        if (view.Item != 0)
            TextPair(MenuShopBuyScreen.Description(text, view.Item), null, 320, 78, 60);
        // The quantity box.
        TextPair(null, text.Quantity(view.Stored), 408, 180, 40);
    }

    // The Gear shop's list page: its labels, each row's part name and price, the part's description, and
    // either the part now fitted or the stored quantity.
    public void GearShopListPage(MenuGearShopListView view, GearShopState shop, MenuText text)
    {
        MenuTexts(MenuGearShopListScreen.LabelTextIds(_program), 2);
        for (int cell = 0; cell < view.Rows.Length; cell++)
            if (view.Rows[cell] is { } row)
                TextPair(text.GearPartName(row.Kind, row.Item), text.Price(row.Price),
                    384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
        if (view.Item != 0)
            TextPair(text.GearPartDescription(view.Kind, view.Item), null, 320, 78, 60);
        // In tune mode the box names the part now fitted instead of a count.
        if (view.Tune)
            TextPair(text.GearPartName(view.Kind, shop.Present((GearPartKind)view.Kind)), null, 408, 180, 40);
        else
            TextPair(null, text.Quantity(view.Item == 0 ? 0 : shop.Stored((GearPartKind)view.Kind, view.Item)), 408, 180, 40);
    }

    // The Gear shop's selling page: up to eight rows from the scroll position with their held counts, and
    // the item under the cursor with its sale price.
    public void GearShopSalePage(GearShopState shop, GearShopSale sale, MenuText text)
    {
        // This stops after eight cells or at the list's end, whichever comes first.
        for (int cell = 0; cell < 8 && sale.Scroll + cell < sale.Items.Length; cell++)
            TextPair(text.GearPartName(sale.Kind, sale.Items[sale.Scroll + cell]),
                text.Price(sale.Held[sale.Scroll + cell]),
                384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
        int item = sale.CursorItem;
        if (item != 0)
            TextPair(text.GearPartName(sale.Kind, item), text.Price((int)shop.SalePrice(sale.Kind, item)),
                320, 78, 60);
    }

    // The shop's sale page: each row's name and held count, and the item's name and price.
    public void ShopSellPage(MenuShopSellView view, MenuText text)
    {
        for (int cell = 0; cell < view.Rows.Length; cell++)
            if (view.Rows[cell] is { } row)
                TextPair(MenuShopBuyScreen.Name(text, row.Item), text.Price(row.Held),
                    384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
        if (view.Item != 0)
            TextPair(MenuShopBuyScreen.Name(text, view.Item), text.Price(view.Price),
                320, 78, 60);
    }

    // The abilities page: its labels, 14 rows of name and value, the name of the first twelve cells
    // carried on to the rows after, and the selected ability's two description lines.
    public void AbilitiesPage(MenuAbilitiesView view, Func<int, int, byte[]> name, Func<int, byte[]> description, Func<int, byte[]> digits)
    {
        MenuTexts(MenuItemsScreen.LabelTextIds(_program), 4);
        byte[]? nameText = null;
        for (int cell = 0; cell < 14; cell++)
            if (view.Rows[cell] is { } row)
            {
                // Only cells 0 to 11 fetch a name. Cells 12 and 13 reuse the last one fetched, and
                // if none was, they show only their value.
                if (cell < 12)
                    nameText = name(view.Character, cell);
                TextPair(nameText, digits(row.Value), 384 + (cell & 1) * 24, 128 + (cell >> 1) * 13, 40);
            }
        if (view.Description is not null)
        {
            // Each character has 16 cells of two lines each. Character 2, cell 3 reads entries 70
            // and 71.
            int entry = (view.Character * 16 + view.Cell) * 2;
            TextPair(description(entry), description(entry + 1), 320, 78, 60);
        }
    }

    // Both cards' save-file icons from each file's 200h-byte header: its 16-colour palette and the three
    // frames of its 16x16 image.
    public void CardIcons(MenuFileView view)
    {
        for (int card = 0; card < 2; card++)
            for (int file = 0; file < view.Files[card].Length; file++)
            {
                byte[] header = view.Files[card][file];
                ushort[] Words(int at, int count)
                {
                    var words = new ushort[count];
                    for (int i = 0; i < count; i++)
                        words[i] = (ushort)(header[at + i * 2] | header[at + i * 2 + 1] << 8);
                    return words;
                }
                // Each card gives 16 files. The palette sits at x index*16 on row 449 or 450. Card
                // 1's images start back at x 320, but 16 rows lower.
                int index = card * 16 + file, texelX = index * 16;
                // Checked before the first read: the last frame ends at byte 0x200.
                if (header.Length < 0x200)
                    throw new InvalidDataException($"Card file {file} of card {card + 1} has {header.Length} bytes, not its 200h-byte header.");
                Vram.Write(texelX, 449 + card, 16, 1, Words(0x60, 16));
                // Each frame is 4 halfwords (16 four-bit texels) by 16 rows, and frames are 32
                // rows apart.
                for (int plane = 0; plane < 3; plane++)
                    Vram.Write(320 + index * 4 - card * 64, 128 + card * 16 + plane * 32, 4, 16,
                        Words(0x80 + plane * 128, 64));
            }
    }

    // The lines a choice window's message occupies.
    public void MessageLines(int message)
    {
        TextPair(MenuString(message), MenuString(message + 1), 320, 78, 58);
        TextPair(MenuString(message + 2), null, 320, 91, 58);
    }

    // A glyph quad's first and last columns holding any non-zero colour.
    public (int, int) Ink(GlyphPiece piece)
    {
        int perHalf = piece.Depth switch { 0 => 4, 1 => 2, _ => 1 }, bits = 16 / perHalf;
        // The CLUT x is snapped to 16 halfwords.
        int first = -1, last = -1, x = piece.PageX & ~63, y = piece.PageY & ~255, clut = piece.ClutX & ~15;
        // Columns are scanned in order, stopping at the first inked row. So first keeps the
        // earliest inked column and last the latest.
        for (int c = 0; c < piece.Width; c++)
            for (int row = 0; row < piece.Height; row++)
            {
                int texel = piece.U + c, packed = Vram[x + texel / perHalf, y + piece.V + row];
                // The texel's field is shifted out of its halfword and looked up in the CLUT. A
                // 16-bit texel is tested as is. For a 4-bit texel 7, this is halfword 1 shifted by
                // 12.
                if ((perHalf == 1 ? packed : Vram[clut + (packed >> texel % perHalf * bits & ((1 << bits) - 1)), piece.ClutY]) != 0)
                { first = first < 0 ? c : first; last = c; break; }
            }
        // A glyph with no coloured texel has no ink range, so this throws.
        if (first < 0)
            throw new InvalidDataException($"The glyph quad at texels ({piece.U},{piece.V}) shows no colour.");
        return (first, last);
    }

    // One of the menu's message texts.
    private byte[] MenuString(int id)
        => BattleInterfaceSource.Entry(BramezoDisc.Unpack(_program.Bundle[3]), id);

    // Two texts on one pixel grid into one label, the second in the next two bits of each texel.
    public void TextPair(byte[]? first, byte[]? second, int x, int y, int words)
    {
        // The label is 4-bit, 13 rows of `words` halfwords, each holding four texels. The first
        // text fills bits 0-1 of each nibble and the second fills bits 2-3, so a CLUT can show
        // either layer.
        var raster = new ushort[words * 13];
        for (int i = 0; i < 2; i++)
        {
            byte[]? codes = i == 0 ? first : second;
            // A null or empty text leaves its layer zero. Two of them clear the label area.
            if (codes is { Length: > 0 })
            {
                int[,] cells = LabelRaster.Cells(_font, codes, _disc, out int advance);
                for (int row = 0; row < 13; row++)
                    for (int col = 0; col < Math.Min(advance, words * 4); col++)
                        raster[row * words + col / 4] |= (ushort)((cells[row, col] & 3) << i * 2 << (col % 4 * 4));
            }
        }
        Vram.Write(x, y, words, 13, raster);
    }
}
