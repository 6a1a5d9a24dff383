using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>Menu words measured with their font.</summary>
public sealed class MenuText
{
    /// <summary>
    /// One MenuText per disc, held only while that disc stays reachable; For builds it on first
    /// request and returns the stored one after that.
    /// </summary>
    private static readonly ConditionalWeakTable<BramezoDisc, MenuText> Cache = [];
    private readonly BramezoFont _font;
    private readonly byte[] _menu;
    private readonly byte[] _weapons;
    private readonly byte[] _accessories;
    private readonly byte[] _gearWeapons;
    private readonly byte[] _gearAccessories;
    private readonly byte[] _items;
    private readonly byte[] _itemText;
    private readonly byte[] _ethers;
    private readonly byte[] _etherText;
    private readonly BramezoDisc _disc;
    private readonly BramezoNameCodes _codes;
    private readonly byte[] _itemRecords;
    private readonly byte[][] _techniques;
    private readonly byte[] _shopWeaponText, _shopAccessoryText, _shopItemText;
    private readonly byte[] _weaponRecords, _accessoryRecords;
    private readonly byte[][] _gearPartNames, _gearPartText, _equipText;

    private MenuText(BramezoDisc disc)
    {
        _disc = disc;
        // The font loads first because _codes below needs _font.Lead.
        _font = BramezoFont.Load(disc);
        _menu = BramezoDisc.Unpack(ResourceContainer.Split(disc.DirectoryFile(16, -1), 1, 0xFF, true)[3]);
        // This file is unpacked whole and then split; the menu file below is split first and each
        // part unpacked on its own.
        byte[][] tables = ResourceContainer.Split(BramezoDisc.Unpack(disc.DirectoryFile(1, 5)), 1, 0xFF, true);
        _weapons = tables[23];
        _accessories = tables[17];
        _gearAccessories = tables[50];
        _gearWeapons = tables[51];
        _items = tables[22];
        byte[][] menu = ResourceContainer.Split(disc.DirectoryFile(16, 0), 1, 0xFF, true);
        _itemText = BramezoDisc.Unpack(menu[14]);
        _etherText = BramezoDisc.Unpack(menu[15]);
        _ethers = tables[20];
        _itemRecords = BramezoDisc.Unpack(menu[0]);
        _techniques = new byte[11][];
        // Eleven technique tables come from parts 3 to 13; EtherTarget picks one by character and
        // reads two bytes at 880 plus 40 per cell.
        for (int c = 0; c < 11; c++) _techniques[c] = BramezoDisc.Unpack(menu[3 + c]);
        _codes = new BramezoNameCodes(tables[27], _font.Lead);
        _weaponRecords = BramezoDisc.Unpack(menu[1]);
        _accessoryRecords = BramezoDisc.Unpack(menu[2]);
        _equipText = [BramezoDisc.Unpack(menu[52]), BramezoDisc.Unpack(menu[53]),
            BramezoDisc.Unpack(menu[54]), BramezoDisc.Unpack(menu[55])];
        _shopWeaponText = BramezoDisc.Unpack(menu[39]);
        _shopAccessoryText = BramezoDisc.Unpack(menu[40]);
        _shopItemText = BramezoDisc.Unpack(menu[41]);
        // The order follows kinds 0 to 4, and the last two reuse the gear name tables, so those
        // must be set before this.
        _gearPartNames =
        [
            BramezoDisc.Unpack(menu[44]),
            BramezoDisc.Unpack(menu[45]),
            BramezoDisc.Unpack(menu[46]),
            _gearAccessories,
            _gearWeapons
        ];
        // Parts 51 and 50 are taken in that order so that index 3 is the accessory and index 4 the
        // weapon, matching the names.
        _gearPartText =
        [
            BramezoDisc.Unpack(menu[47]),
            BramezoDisc.Unpack(menu[48]),
            BramezoDisc.Unpack(menu[49]),
            BramezoDisc.Unpack(menu[51]),
            BramezoDisc.Unpack(menu[50])
        ];
    }

    /// <summary>Bytes of one gear-part name; kinds are 0 head, 1 hand, 2 body, 3 accessory, 4 weapon.</summary>
    public byte[] GearPartName(int kind, int id)
        => BattleInterfaceSource.Entry(_gearPartNames[kind], id, 0xFE);

    /// <summary>Bytes of one equipment description line, three lines per entry.</summary>
    public byte[] EquipDescription(int table, int id, int line)
        => BattleInterfaceSource.Entry(_equipText[table], id * 3 + line, 0xFE);

    /// <summary>Bytes of one gear-part description; kinds are 0 head, 1 hand, 2 body,
    /// 3 accessory, 4 weapon.</summary>
    public byte[] GearPartDescription(int kind, int id)
        => BattleInterfaceSource.Entry(_gearPartText[kind], id, 0xFE);

    /// <summary>The sixteen bytes of one weapon record.</summary>
    public ReadOnlySpan<byte> WeaponRecord(int id) => _weaponRecords.AsSpan(id * 16, 16);

    /// <summary>Every weapon's record.</summary>
    public int WeaponRecords => _weaponRecords.Length / 16;

    /// <summary>Every accessory's record.</summary>
    public int AccessoryRecords => _accessoryRecords.Length / 16;

    /// <summary>The sixteen bytes of one accessory record.</summary>
    public ReadOnlySpan<byte> AccessoryRecord(int id) => _accessoryRecords.AsSpan(id * 16, 16);

    /// <summary>Bytes of one shop merchandise description; categories are item, weapon, accessory.</summary>
    public byte[] ShopDescription(int category, int id) => BattleInterfaceSource.Entry(category switch
    {
        0 => _shopItemText,
        1 => _shopWeaponText,
        2 => _shopAccessoryText,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    }, id, 0xFE);

    public static MenuText For(BramezoDisc disc) => Cache.GetValue(disc, static d => new MenuText(d));

    /// <summary>The pixel width of menu text, zero for an empty string.</summary>
    public int Width(byte[] encoded)
        => encoded is { Length: > 0 }
            ? LabelRaster.Render(_font, encoded, _disc)?.Width ?? 0
            : 0;

    /// <summary>Bytes of one item name.</summary>
    public byte[] ItemName(int id) => BattleInterfaceSource.Entry(_items, id, 0xFE);

    /// <summary>Bytes of one item description.</summary>
    public byte[] ItemDescription(int id) => BattleInterfaceSource.Entry(_itemText, id, 0xFE);

    /// <summary>An item's targeting class, read from its sixteen-byte record.</summary>
    public int ItemTarget(int id) => BinaryPrimitives.ReadUInt16LittleEndian(_itemRecords.AsSpan(id * 16 + 4));

    /// <summary>An Ether technique's targeting class, in the same terms as the items, from the
    /// character's technique table.</summary>
    public int EtherTarget(int character, int cell)
        => BinaryPrimitives.ReadUInt16LittleEndian(_techniques[character].AsSpan(880 + cell * 40));

    /// <summary>Bytes of one Ether name. <paramref name="character"/> and
    /// <paramref name="cell"/> come from the selected index divided and residued by 4.</summary>
    public byte[] EtherName(int character, int cell) => BattleInterfaceSource.Entry(_ethers, character * 16 + cell, 0xFE);

    /// <summary>Bytes of one Ether description row.</summary>
    public byte[] EtherDescription(int index) => BattleInterfaceSource.Entry(_etherText, index, 0xFE);

    /// <summary>Bytes of a possession count: a blank or the tens digit, then the units digit.</summary>
    public byte[] Quantity(int quantity)
    {
        // hundreds holds quantity / 10. For 37 that is 3, giving codes 19 then 23; for 5 it is 0,
        // giving 195 then 21.
        int hundreds = quantity / 10 % 256;
        Span<byte> bytes = stackalloc byte[20];
        // Codes sit at even offsets with a zero between them, and the unused tail must stay zero
        // too.
        bytes.Clear();
        bytes[0] = (byte)(hundreds == 0 ? 195 : 16 + hundreds);
        bytes[2] = (byte)(quantity - quantity / 10 * 10 + 16);
        return Bytes(bytes);
    }

    /// <summary>Bytes of a price: five digits with leading zeroes shown as blanks.</summary>
    public byte[] Price(int price)
    {
        Span<byte> bytes = stackalloc byte[20];
        bytes.Clear();
        bool shown = false;
        int i = 0;
        // For 1205 this gives 195, 17, 18, 16, then 21 at offsets 0 to 8; a price of 0 gives four
        // 195s, then 16.
        foreach (int weight in (ReadOnlySpan<int>)[10_000, 1_000, 100, 10])
        {
            int digit = price / weight;
            // Once a nonzero digit has shown, later zero digits print as 16 instead of 195.
            if (digit != 0 || shown)
            {
                bytes[i] = (byte)(digit + 16);
                shown = true;
                price -= digit * weight;
            }
            else bytes[i] = 195;
            i += 2;
        }
        // The units digit is always written, so even a zero price shows one digit.
        bytes[i] = (byte)(price % 10 + 16);
        return Bytes(bytes);
    }

    /// <summary>Trimmed bytes of some packed codes.</summary>
    private byte[] Bytes(ReadOnlySpan<byte> codes)
    {
        // ToBytes fills a 20-byte buffer; the result ends at its first zero byte, or keeps all 20
        // bytes when there is none.
        byte[] bytes = new byte[20];
        _codes.ToBytes(codes, bytes);
        int end = Array.IndexOf(bytes, (byte)0);
        return bytes[..(end < 0 ? bytes.Length : end)];
    }

    /// <summary>Bytes of one weapon's name.</summary>
    public byte[] WeaponName(int id) => BattleInterfaceSource.Entry(_weapons, id, 0xFE);

    /// <summary>Bytes of one accessory name.</summary>
    public byte[] AccessoryName(int id) => BattleInterfaceSource.Entry(_accessories, id, 0xFE);

    /// <summary>The width of one menu string.</summary>
    public int Menu(int id) => Width(BattleInterfaceSource.Entry(_menu, id, 0xFE));

    /// <summary>The width of one weapon name.</summary>
    public int Weapon(int id) => Width(BattleInterfaceSource.Entry(_weapons, id, 0xFE));

    /// <summary>The width of one accessory name.</summary>
    public int Accessory(int id) => Width(BattleInterfaceSource.Entry(_accessories, id, 0xFE));

    /// <summary>The width of one gear weapon name.</summary>
    public int GearWeapon(int id) => Width(BattleInterfaceSource.Entry(_gearWeapons, id, 0xFE));

    /// <summary>The width of one gear accessory name.</summary>
    public int GearAccessory(int id) => Width(BattleInterfaceSource.Entry(_gearAccessories, id, 0xFE));
}
