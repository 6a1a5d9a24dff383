/*
 * Provides fixed-point math helpers, a window of 16-bit script variables, and a merchant shop
 * driven by button presses. ScriptVariables maps even byte offsets in a 0x800-byte space onto a
 * smaller array of words. ShopCatalog parses one merchant's JSON into stock rows and a sale table
 * keyed by category*256 plus item id. ShopState picks one of its installed catalogs in Request,
 * moves between pages in Press, and builds sale lists from the campaign's inventory or a
 * character's accessories. Sell checks every selected row before it changes inventory, accessories
 * or gold. Request must succeed first, because the sale builders and Sell need Campaign.
 */
using System;
using System.Collections.Generic;

namespace Bramezo;

/// <summary>Fixed-point primitives used by the original PlayStation formulas.</summary>
internal static class PsxMath
{
    /// <summary>
    /// Adding 0xFFF before the arithmetic shift makes negative products round toward zero rather
    /// than down: -1 gives (4094)&gt;&gt;12 = 0, and -4096 gives -1.
    /// </summary>
    public static int Round12(int product) => (product < 0 ? product + 0xFFF : product) >> 12;
    public static long Round12(long product) => (product < 0 ? product + 0xFFF : product) >> 12;
    /// <summary>
    /// The product is taken in int, so value*scale must fit 32 bits; e.g. 100*2048 = 204800, which
    /// gives 50.
    /// </summary>
    public static int Scale12(int value, int scale) => Round12(value * scale);
    /// <summary>
    /// Widens to long before multiplying so that large value*scale products cannot wrap before the
    /// shift.
    /// </summary>
    public static int Scale12Long(int value, int scale) => (int)Round12((long)value * scale);
    public static byte ClipByte(int value) => (byte)Math.Clamp(value, 0, 0xFF);
    /// <summary>
    /// The result is non-negative for a positive size, unlike %: Mod(-1, 4) = ((-1)+4)%4 = 3.
    /// </summary>
    public static int Mod(int value, int size) => ((value % size) + size) % size;
    /// <summary>
    /// Both operands are cut to their low 16 bits and sign-extended first, so 0x18000 acts as
    /// -32768; the largest square, 2^30, still fits an int.
    /// </summary>
    public static int Square16(int value) => (short)value * (short)value;
    /// <summary>
    /// x fills the low half and y the high half: x=-1, y=2 gives 0x0002FFFF.
    /// </summary>
    public static uint PackPoint(int x, int y) => (ushort)x | ((uint)(ushort)y << 16);
    /// <summary>
    /// Adds the sign bit before shifting, so the division rounds toward zero: Half(-3) =
    /// (-3+1)&gt;&gt;1 = -1, Half(3) = 1.
    /// </summary>
    public static int Half(int value) => (value + (value >>> 31)) >> 1;
}

/// <summary>
/// Holds a contiguous slice of a 0x800-byte variable space as 16-bit words; callers still address
/// it by absolute byte offset.
/// </summary>
public sealed class ScriptVariables
{
    public const int ByteLength = 0x800;
    private readonly ushort[] _words;
    private readonly int _byteBase;

    public ScriptVariables(int byteBase = 0, int byteLength = ByteLength)
    {
        // The slice must start and end on even bytes, hold at least one word, and end within 0x800
        // bytes.
        if (byteBase < 0 || byteLength < 2 || (byteBase & 1) != 0 || (byteLength & 1) != 0 || byteBase > ByteLength - byteLength)
            throw new ArgumentOutOfRangeException(nameof(byteLength));
        _byteBase = byteBase;
        _words = new ushort[byteLength / 2];
    }

    public int Read(int byteOffset, bool signed)
    {
        // Converts an absolute offset into the slice; e.g. base 0x100 and offset 0x104 give local
        // 4, which is word 2.
        int local = byteOffset - _byteBase;
        // The uint cast turns offsets below the base into huge values, so one comparison rejects
        // both ends; odd offsets are rejected too.
        if ((uint)local >= _words.Length * 2 || (local & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(byteOffset));
        ushort raw = _words[local >> 1];
        // When signed is set the word is sign-extended, so 0xFFFF reads as -1 instead of 65535.
        return signed ? unchecked((short)raw) : raw;
    }

    public void Write(int byteOffset, long value)
    {
        int local = byteOffset - _byteBase;
        if ((uint)local >= _words.Length * 2 || (local & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(byteOffset));

        // Only the low 16 bits are kept: writing 0x12345 stores 0x2345.
        _words[local >> 1] = unchecked((ushort)value);
    }

    /// <summary>
    /// Exposes the live backing array for saving; Load expects a span of exactly the same word
    /// count.
    /// </summary>
    public ReadOnlySpan<ushort> Words => _words;
    public void Load(ReadOnlySpan<ushort> words)
    {
        if (words.Length != _words.Length)
            throw new ArgumentException("A script-variable save has the wrong source memory size.", nameof(words));
        words.CopyTo(_words);
    }
}

/// <summary>
/// One purchasable row; Item is an item code below 0x300 whose low byte is non-zero.
/// </summary>
public readonly record struct ShopStockEntry(int Item, uint Price);
/// <summary>
/// A default value (Exists false) marks an item the merchant has no sale price for.
/// </summary>
public readonly record struct ShopSaleDefinition(bool Exists, uint Price, bool Allowed);

/// <summary>A merchant catalog. Stock and allow-list memory are identity, not inventory or roster state.</summary>
public sealed class ShopCatalog
{
    private readonly ShopStockEntry[] _stock;
    /// <summary>
    /// Indexed directly by item code, category*256 plus item id, over three 256-entry categories.
    /// </summary>
    private readonly ShopSaleDefinition[] _sales = new ShopSaleDefinition[0x300];
    public int Merchant { get; }
    public ReadOnlySpan<ShopStockEntry> Stock => _stock;

    public ShopCatalog(System.Text.Json.JsonElement source)
    {
        // Only schema 1 is accepted; the merchant id must be below 40.
        if (source.GetProperty("schema").GetInt32() != 1)
            throw new ArgumentException("Unsupported merchant resource schema.");
        Merchant = source.GetProperty("merchant").GetInt32();
        if ((uint)Merchant >= 40)
            throw new ArgumentException("Invalid original merchant identity.");
        var stock = source.GetProperty("stock");
        if (stock.GetArrayLength() > 90)
            throw new ArgumentException("Invalid original merchant stock count.");
        // Sized to the JSON array up front; count tracks how many rows are filled and is also the
        // range searched for duplicates.
        _stock = new ShopStockEntry[stock.GetArrayLength()];
        int count = 0;
        foreach (var row in stock.EnumerateArray())
        {
            int item = row.GetProperty("item").GetInt32();
            uint price = row.GetProperty("price").GetUInt32();
            // Item ids with a zero low byte are rejected, so id 0 in each category never appears
            // as stock; buy prices must fit 16 bits.
            if ((uint)item >= 0x300 || (item & 0xff) == 0 || price > ushort.MaxValue)
                throw new ArgumentException("Invalid original shop stock record.");
            for (int i = 0; i < count; i++)
                if (_stock[i].Item == item) throw new ArgumentException("A merchant stock item occurs twice.");
            _stock[count++] = new ShopStockEntry(item, price);
        }
        foreach (var row in source.GetProperty("sales").EnumerateArray())
        {
            int item = row.GetProperty("item").GetInt32();
            uint price = row.GetProperty("price").GetUInt32();
            // Sale prices are limited to 32767, and the Exists flag of an already filled entry
            // rejects a second row for the same item.
            if ((uint)item >= _sales.Length || (item & 0xff) == 0 || price > short.MaxValue || _sales[item].Exists)
                throw new ArgumentException("Invalid original shop sale record.");
            _sales[item] = new ShopSaleDefinition(true, price, row.GetProperty("allowed").GetBoolean());
        }
    }

    /// <summary>
    /// Out-of-range codes return the default entry instead of throwing, so callers can test Exists
    /// alone.
    /// </summary>
    public ShopSaleDefinition Sale(int item) => (uint)item < _sales.Length ? _sales[item] : default;
}

/// <summary>Continuable source-memory shop. Campaign mutation occurs only after a shared confirmation window opens.</summary>
public sealed partial class ShopState
{
    private readonly ShopCatalog[] _catalogs;
    /// <summary>
    /// One basket per catalog, parallel to that catalog's stock, holding the quantity chosen for
    /// each stock row.
    /// </summary>
    private readonly int[][] _baskets;
    public CalnoDex.Flow.PresentationReceipt? Receipt { get; private set; }
    public BramezoWorld? Campaign { get; private set; }
    public ShopPage Page { get; private set; }
    public ShopResult Result { get; private set; }
    public int Cursor, Scroll;
    public int SaleCount { get; private set; }
    public int EquippedCount { get; private set; }
    public int EquippedCursor;
    public CharacterState? EquipmentOwner { get; private set; }
    public bool Confirmation;
    public int Selection = 2, Category = 3;
    public int SaleCategory { get; private set; }
    public bool SellingEquipped { get; private set; }
    /// <summary>
    /// Parallel rows for the sale list: SaleItems holds the category*256 item code, SaleSlots the
    /// inventory index or accessory slot it came from, and SaleQuantities the amount chosen.
    /// </summary>
    public readonly int[] SaleQuantities = new int[200], SaleItems = new int[200], SaleSlots = new int[200];
    public readonly CharacterState?[] EquippedChoices = new CharacterState?[11];
    public ShopCatalog Catalog { get; private set; } = null!;
    public int[] Basket { get; private set; }
    public ReadOnlySpan<ShopCatalog> Catalogs => _catalogs;
    public ShopState(params ShopCatalog[] catalogs)
    {
        // Between one and 40 catalogs, one per merchant id, matching ShopCatalog's merchant range.
        if (catalogs.Length is < 1 or > 40)
            throw new ArgumentException("A shop owner needs its installed merchant catalogs.");
        _catalogs = catalogs;
        _baskets = new int[catalogs.Length][];
        for (int i = 0; i < catalogs.Length; i++)
        {
            for (int j = 0; j < i; j++)
                if (catalogs[j].Merchant == catalogs[i].Merchant)
                    throw new ArgumentException("A merchant catalog occurs twice.");
            _baskets[i] = new int[catalogs[i].Stock.Length];
        }
        Catalog = catalogs[0];
        Basket = _baskets[0];
    }
    public bool IsOpen => Receipt != null;
    /// <summary>
    /// Overflow throws through checked arithmetic instead of wrapping; prices are read again from
    /// the current catalog.
    /// </summary>
    public uint SaleTotal { get { uint total = 0; for (int i = 0; i < SaleCount; i++) total = checked(total + (uint)SaleQuantities[i] * Catalog.Sale(SaleItems[i]).Price); return total; } }
    public uint MoneyOwned => Campaign?.Gold ?? 0;
    /// <summary>
    /// On the buy pages the basket cost is subtracted from gold; on every other page the sale value
    /// is added.
    /// </summary>
    public uint MoneyResult => Page is ShopPage.Buy or ShopPage.BuyConfirm or ShopPage.BuyCancel ? MoneyOwned - PurchaseTotal : MoneyOwned + SaleTotal;

    /// <param name="merchant">The original merchant index to open; omit to keep this owner's installed catalog.</param>
    public bool Request(BramezoWorld world, in CalnoDex.Flow.PresentationReceipt receipt, int merchant = -1)
    {
        // Refused while the shop is open, while the receipt is not awaited, or during a battle; an
        // unknown merchant also returns false.
        if (IsOpen || !receipt.Awaited || world.Battle != null) return false;
        if (merchant < 0) merchant = Catalog.Merchant;
        int catalog = 0;
        while (catalog < _catalogs.Length && _catalogs[catalog].Merchant != merchant) catalog++;
        if (catalog == _catalogs.Length) return false;
        Catalog = _catalogs[catalog];
        Basket = _baskets[catalog];
        Campaign = world; Receipt = receipt; Page = ShopPage.Main;
        Selection = 2; Category = 3; Cursor = Scroll = EquippedCursor = 0;
        Confirmation = false; Result = ShopResult.None;
        // Each opening starts from an empty basket and sale list, so choices do not carry over
        // between visits.
        Array.Clear(Basket);
        Array.Clear(SaleQuantities);
        SaleCount = EquippedCount = 0;
        EquipmentOwner = null;
        SellingEquipped = false;
        return true;
    }

    public bool Cancel(in CalnoDex.Flow.PresentationReceipt receipt)
    {
        // Only the receipt that opened the shop can close it.
        if (Receipt != receipt) return false;
        Receipt = null; Campaign = null; Page = ShopPage.Closed;
        return true;
    }

    /// <summary>
    /// Returns how many more units of a sale row can still be added, and 0 once the recorded slot
    /// no longer holds the recorded item.
    /// </summary>
    public int SaleRemaining(int row)
    {
        if ((uint)row >= SaleCount)
            return 0;
        if (SellingEquipped)
        {
            int slot = SaleSlots[row];
            int expected = SaleItems[row] & 0xff;
            if (EquipmentOwner!.Accessories[slot] != expected)
                return 0;
            // An accessory row can be sold once, so this is 1 until the row's quantity reaches 1.
            return Math.Max(0, 1 - SaleQuantities[row]);
        }

        ref var stack = ref Campaign!.Inventory.Categories[SaleCategory][SaleSlots[row]];
        int expectedItem = SaleItems[row] & 0xff;
        if (stack.Item != expectedItem)
            return 0;
        return Math.Max(0, stack.Quantity - SaleQuantities[row]);
    }

    public void Press(int button, uint availableMask)
    {
        // Buttons 0 to 5 map to Up, Right, Down, Left, Circle and Cross as named below.
        if ((uint)button > 5) throw new ArgumentOutOfRangeException(nameof(button));
        if (!IsOpen || Page == ShopPage.Closed) return;
        const int Up = 0, Right = 1, Down = 2, Left = 3, Circle = 4, Cross = 5;
        switch (Page)
        {
            case ShopPage.Main:
                // Right steps Selection down and Left steps it up, wrapping over 0..2; 0 closes
                // the shop, 1 opens the sale categories and 2 the buy list.
                if (button == Right) Selection = (Selection + 2) % 3;
                else if (button == Left) Selection = (Selection + 1) % 3;
                else if (button == Cross || (button == Circle && Selection == 0)) Page = ShopPage.Closed;
                else if (button == Circle && Selection == 2) { Array.Clear(Basket); Cursor = Scroll = 0; Result = ShopResult.None; Page = ShopPage.Buy; }
                else if (button == Circle) { Category = 3; Page = ShopPage.Categories; }
                break;
            case ShopPage.Categories:
                // Category wraps over 0..3 the same way; 0 lists equipped characters, while 3, 2
                // and 1 map to sale categories 0, 1 and 2.
                if (button == Right) Category = (Category + 3) % 4; else if (button == Left) Category = (Category + 1) % 4;
                else if (button == Cross) Page = ShopPage.Main;
                else if (button == Circle)
                {
                    if (Category == 0) SelectEquipment(availableMask);
                    else SelectSaleCategory(Category == 3 ? 0 : Category == 2 ? 1 : 2);
                }
                break;
            case ShopPage.Equipped:
                if (button == Cross) Page = ShopPage.Categories;
                else if (EquippedCount > 0 && button == Up) EquippedCursor = (EquippedCursor + 1) % EquippedCount;
                else if (EquippedCount > 0 && button == Down) EquippedCursor = (EquippedCursor + EquippedCount - 1) % EquippedCount;
                else if (EquippedCount > 0 && button == Circle) SelectEquipmentOwner(EquippedCursor);
                break;
            case ShopPage.Buy:
                // Cursor is the row within an eight-row window and Scroll the window start, so the
                // selected stock row is Scroll + Cursor.
                if (button == Right) { if (Cursor < 7) Cursor++; else if (Scroll + 8 < Basket.Length) Scroll++; }
                else if (button == Left) { if (Cursor > 0) Cursor--; else Scroll = Math.Max(0, Scroll - 1); }
                else if (button == Up && CanBuy(Scroll + Cursor)) Basket[Scroll + Cursor]++;
                else if (button == Down && Scroll + Cursor < Basket.Length && Basket[Scroll + Cursor] > 0) Basket[Scroll + Cursor]--;
                else if ((button is Circle or Cross) && PurchaseTotal > 0) { Page = button == Circle ? ShopPage.BuyConfirm : ShopPage.BuyCancel; Confirmation = false; }
                else if (button == Cross) Page = ShopPage.Main;
                break;
            case ShopPage.Sell:
                if (button == Right) { if (Cursor < 7) Cursor++; else if (Scroll + 8 < SaleCount) Scroll++; }
                else if (button == Left) { if (Cursor > 0) Cursor--; else if (Scroll > 0) Scroll--; }
                else if (button is Up or Down) { int row = Cursor + Scroll; if (row < SaleCount && button == Up && SaleRemaining(row) > 0) SaleQuantities[row]++; else if (row < SaleCount && button == Down && SaleQuantities[row] > 0) SaleQuantities[row]--; }
                else if ((button is Circle or Cross) && SaleTotal > 0) { Page = button == Circle ? ShopPage.SellConfirm : ShopPage.SellCancel; Confirmation = false; }
                else if (button == Cross) Page = ShopPage.Categories;
                break;
            case ShopPage.BuyConfirm:
            case ShopPage.BuyCancel:
            case ShopPage.SellConfirm:
            case ShopPage.SellCancel:
                // Up selects no and Down selects yes; Cross always answers no.
                if (button == Up) Confirmation = false; else if (button == Down) Confirmation = true;
                else if (button is Circle or Cross)
                {
                    if (button == Cross) Confirmation = false;
                    // Answering no returns to the list with the basket or sale quantities kept.
                    if (!Confirmation) { Page = Page is ShopPage.BuyConfirm or ShopPage.BuyCancel ? ShopPage.Buy : ShopPage.Sell; return; }
                    if (Page == ShopPage.BuyCancel) { Array.Clear(Basket); Page = ShopPage.Main; }
                    else if (Page == ShopPage.SellCancel) { Array.Clear(SaleQuantities); Page = ShopPage.Categories; }
                    else if (Page == ShopPage.BuyConfirm) Page = Purchase() == ShopResult.Ok ? ShopPage.Main : ShopPage.Buy;
                    else Page = Sell() == ShopResult.Ok ? ShopPage.Categories : ShopPage.Sell;
                }
                break;
        }
    }

    /// <param name="category">0 healing, 1 weapon, or 2 armor sale category.</param>
    public void SelectSaleCategory(int category)
    {
        var world = Campaign ?? throw new InvalidOperationException("The shop has no campaign.");
        // The category must be below 3 and must exist in the inventory.
        if ((uint)category >= 3 || category >= world.Inventory.Categories.Length) throw new ArgumentOutOfRangeException(nameof(category));
        SaleCategory = category;
        SellingEquipped = false;
        EquipmentOwner = null;
        Scroll = Cursor = SaleCount = 0;
        Result = ShopResult.None;
        Array.Clear(SaleQuantities);
        var bank = world.Inventory.Categories[category];
        // Sale rows are stored in fixed 200-entry arrays, so a larger bank cannot be listed.
        if (bank.Length > SaleSlots.Length) throw new InvalidOperationException("The original inventory bank exceeds the menu's source capacity.");
        for (int i = 0; i < bank.Length; i++)
        {
            ref var stack = ref bank[i];
            // Builds the catalog key; item 5 in category 1 becomes 261.
            int item = category * 256 + stack.Item;
            var sale = Catalog.Sale(item);
            // Only occupied stacks that the catalog both prices and allows are listed.
            if (stack.Item != 0 && stack.Quantity > 0 && sale.Exists && sale.Allowed)
            {
                SaleItems[SaleCount] = item;
                SaleSlots[SaleCount++] = i;
            }
        }
        Page = ShopPage.Sell;
    }

    public void SelectEquipment(uint availableMask)
    {
        var world = Campaign ?? throw new InvalidOperationException("The shop has no campaign.");
        EquippedCursor = EquippedCount = 0; Array.Clear(EquippedChoices);
        // Bits 0 to 10 of availableMask select candidate characters, who must also be in the
        // roster and marked Available.
        for (int character = 0; character < 11; character++)
            if ((availableMask & (1u << character)) != 0 && world.Roster.TryGet(character, out var state) && state.Available)
                EquippedChoices[EquippedCount++] = state;
        Page = ShopPage.Equipped;
    }

    public void SelectEquipmentOwner(int choice)
    {
        if ((uint)choice >= EquippedCount) throw new ArgumentOutOfRangeException(nameof(choice));
        EquipmentOwner = EquippedChoices[choice]!;
        SellingEquipped = true; Scroll = Cursor = SaleCount = 0;
        Result = ShopResult.None; Array.Clear(SaleQuantities);
        // Each of the three accessory slots is looked up as 512 plus its item id, e.g. item 7
        // becomes 519 in the armor category.
        for (int slot = 0; slot < 3; slot++)
        {
            int item = EquipmentOwner.Accessories[slot];
            int source = 512 + item;
            var sale = Catalog.Sale(source);
            if (item != 0 && sale.Exists && sale.Allowed)
            {
                SaleItems[SaleCount] = source;
                SaleSlots[SaleCount++] = slot;
            }
        }
        Page = ShopPage.Sell;
    }

    public ShopResult Sell()
    {
        var world = Campaign ?? throw new InvalidOperationException("The shop no longer owns a campaign invocation.");
        uint total = 0;
        bool selectedAny = false;
        // Rows beyond the list must be empty; any stray quantity there fails the whole sale.
        for (int i = SaleCount; i < SaleQuantities.Length; i++) if (SaleQuantities[i] != 0) return Result = ShopResult.MerchantFault;
        // This first pass only checks and totals, so a failing row leaves inventory, accessories
        // and gold untouched.
        for (int i = 0; i < SaleCount; i++)
        {
            int quantity = SaleQuantities[i];
            if (quantity is < 0 or > 99) return Result = ShopResult.MerchantFault;
            if (quantity == 0) continue;
            selectedAny = true;
            if (SaleItems[i] <= 0 || (SaleItems[i] & 0xff) == 0) return Result = ShopResult.MerchantFault;
            var sale = Catalog.Sale(SaleItems[i]);
            if (!sale.Exists || !sale.Allowed) return Result = ShopResult.Unsellable;
            if (SellingEquipped)
            {
                // The owner must still be the same roster instance, and each accessory row must
                // sell exactly one item still in its recorded slot.
                if (EquipmentOwner == null || world.Roster.Get(EquipmentOwner.Id) != EquipmentOwner) return Result = ShopResult.MerchantFault;
                int expectedSlot = SaleSlots[i];
                int expectedItem = EquipmentOwner.Accessories[expectedSlot];
                if (quantity != 1 || expectedItem != (SaleItems[i] & 0xff)) return Result = ShopResult.MerchantFault;
            }
            else
            {
                ref var stack = ref world.Inventory.Categories[SaleCategory][SaleSlots[i]];
                // The stack must still hold the listed item in at least the chosen quantity.
                if (stack.Item != (SaleItems[i] & 0xff) || stack.Quantity < quantity) return Result = ShopResult.MerchantFault;
            }
            total = checked(total + (uint)quantity * sale.Price);
        }
        if (!selectedAny) return Result = ShopResult.NoSelection;
        // Second pass: applies the removals after every row has passed the checks.
        for (int i = 0; i < SaleCount; i++)
        {
            int quantity = SaleQuantities[i];
            if (quantity == 0) continue;
            if (SellingEquipped)
            {
                int item = SaleItems[i] & 0xff;
                for (int slot = 0; slot < 3; slot++)
                    if (EquipmentOwner!.Accessories[slot] == item) { EquipmentOwner.Accessories[slot] = 0; break; }
            }
            else
            {
                ref var stack = ref world.Inventory.Categories[SaleCategory][SaleSlots[i]];
                stack.Quantity -= quantity;
                // A stack sold down to zero is reset to an empty default entry.
                if (stack.Quantity == 0) stack = default;
            }
        }
        // Gold is capped at 9,999,999; e.g. 9,999,000 plus a total of 2,000 stores 9,999,999.
        world.Gold = (uint)Math.Min(9_999_999L, (long)world.Gold + total);
        Array.Clear(SaleQuantities);
        return Result = ShopResult.Ok;
    }
}
