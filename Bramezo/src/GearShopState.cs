/*
 * Runs a Gear shop menu over a campaign world. Request binds a world, a merchant's stock and the
 * first eligible pilot. Move and OpenOptions then walk the four top rows, and OpenList, OpenSale
 * or OpenFuel open a buy or tune list, a sell list or a fuel prompt. Input codes go through
 * ListPress, SalePress and QuestionPress, where a confirm raises a GearShopQuestion whose answer
 * QuestionPress sends to Purchase, SaleApply or FuelAnswer, which write gold, inventory stacks and
 * the pilot's gear. List, Sale and Question are the shared working state, and Cancel or Finish
 * with the matching receipt clears all of it.
 */
using System;
using System.Collections.Generic;
using CalnoDex.Flow;

namespace Bramezo;

/// <summary>
/// Gear-shop state. The presentation receipt is held from the request until the shop
/// is cancelled or finished.
/// </summary>
public sealed partial class GearShopState
{
    /// <summary>
    /// Stocks that Request can choose from by merchant id; the constructor rejects an empty array,
    /// so Merchant starts as the first stock.
    /// </summary>
    private readonly GearMerchantCatalog[] _merchants;
    public GearEquipmentCatalog Equipment { get; }
    public ReadOnlySpan<GearMerchantCatalog> Merchants => _merchants;
    public GearMerchantCatalog Merchant { get; private set; }
    public BramezoWorld Campaign { get; private set; }
    public PresentationReceipt? Receipt { get; private set; }
    public bool IsOpen => Receipt.HasValue;
    public CharacterState Pilot { get; private set; }
    /// <summary>The top menu row (0-3); a request opens at row 2.</summary>
    public int Selection { get; private set; }

    public GearShopState(GearEquipmentCatalog equipment, params GearMerchantCatalog[] merchants)
    {
        if (merchants.Length == 0)
            throw new ArgumentException("A Gear shop requires its original merchant stock.");
        Equipment = equipment; _merchants = merchants; Merchant = merchants[0];
    }
    public bool Request(BramezoWorld world, in PresentationReceipt receipt, int merchant)
    {
        // Refuses a second request while open, a receipt that is not awaited, or a world in
        // battle, and changes no state in those cases.
        if (IsOpen || !receipt.Awaited || world.Battle != null) return false;
        int i = 0;
        while (i < _merchants.Length && _merchants[i].Merchant != merchant) i++;
        // A merchant id found in no stock refuses the request.
        if (i == _merchants.Length) return false;
        // Campaign must be set before Listed runs, because the iterator reads it; Pilot is cleared
        // so that ??= picks the first listed candidate.
        Pilot = null; Campaign = world;
        foreach (CharacterState candidate in Listed())
        {
            // Each listed candidate's gear is initialized, not only the one that becomes the
            // pilot.
            Equipment.InitializeEquipment(candidate.Gear);
            Pilot ??= candidate;
        }
        // With no eligible pilot, Campaign is undone so the shop stays closed.
        if (Pilot is null) { Campaign = null; return false; }
        Receipt = receipt; Merchant = _merchants[i];
        // The shop opens on row 2 with the option row closed, option 0 and no list.
        Selection = 2; ArcUndimmed = Options = false; Option = OptionCount = 0; List = null;
        return true;
    }

    /// <summary>Cycles the four top menu rows, or the options of the open row.</summary>
    public bool Move(int code)
    {
        if (!IsOpen) return false;
        if (Options)
        {
            // Options wrap at both ends: with OptionCount 4, code 1 at option 0 goes to 3, and
            // code 3 at option 3 goes back to 0.
            if (code == 1) { Option = Option == 0 ? OptionCount - 1 : Option - 1; return true; }
            if (code == 3) { Option = Option + 1 >= OptionCount ? 0 : Option + 1; return true; }
            // Code 5 leaves the option row and sets ArcUndimmed; any other code is ignored there.
            if (code == 5) { Options = false; ArcUndimmed = true; return true; }
            return false;
        }
        if (code == 1)
        {
            // Rows wrap over 0..3: code 1 on row 0 gives row 3, and code 3 on row 3 gives row 0.
            Selection = Selection == 0 ? 3 : Selection - 1;
            ArcUndimmed = false; return true;
        }
        if (code == 3)
        {
            Selection = Selection + 1 >= 4 ? 0 : Selection + 1;
            ArcUndimmed = false; return true;
        }
        return false;
    }

    public GearShopList List { get; private set; }
    /// <summary>Open the armour/frame/engine tune list or the weapon/accessory buy list.</summary>
    public bool OpenList()
    {
        if (!IsOpen || !Options || List != null || Campaign == null) return false;
        // Row 2 opens a buy list for any option, while row 3 opens a tune list only for options
        // 0-2, because option 3 of that row belongs to OpenFuel.
        bool repair = Selection == 3;
        if (Selection != 2)
        {
            if (!repair || Option >= 3) return false;
        }
        // Gear stats are recalculated for every roster id 0-10 whose Gear id is below 20 before
        // the list shows prices.
        for (int i = 0; i < 11; i++)
            if (Campaign.Roster.TryGet(i, out var roster) && (uint)roster.Gear.Id < 20)
                Equipment.Recalculate(roster);
        // Tune options map straight to kinds 0-2, and buy options are offset by 3, so option 0
        // gives kind 3 and option 1 gives kind 4.
        int kind = repair ? Option : 3 + Option;
        var items = new List<int>();
        foreach (var entry in Merchant.Stock) if ((int)entry.Kind == kind) items.Add(entry.Item);
        // Left starts at the current gold; buy lists lower it per chosen copy, and tune lists
        // recompute it in CursorPart.
        List = new GearShopList { Kind = kind, Tune = repair, Items = items.ToArray(), Left = Campaign.Gold };
        CursorPart();
        return true;
    }
    public bool RowBright(int index)
    {
        var open = List;
        if (open == null || Campaign == null || Pilot == null || (uint)index >= (uint)open.Items.Length) return false;
        int item = open.Items[index];
        // A tune row is checked against all of the gold, because one part replaces the fitted one;
        // a buy row is checked against what is left after the copies already chosen.
        uint cap = open.Tune ? Campaign.Gold : open.Left;
        // Rows holding item 0 are never bright, and kinds 0-2 also need Admits to accept the
        // pilot's Gear id, while kinds 3 and up skip that check.
        return item != 0 && cap >= (uint)Price((GearPartKind)open.Kind, item)
            && (open.Kind >= 3 || Admits((GearPartKind)open.Kind, item, Pilot.Gear.Id));
    }
    private void CursorPart()
    {
        var open = List;
        // Buy lists keep running totals in ListMove instead.
        if (!open.Tune) return;
        int selected = open.Scroll + open.Cursor;
        bool bright = RowBright(selected);
        uint cost = bright ? (uint)Price((GearPartKind)open.Kind, open.Items[selected]) : 0;
        uint gain = bright ? TradeIn((GearPartKind)open.Kind) : 0;
        // Gold 1000, a row price of 600 and a fitted part priced 200 (trade-in 100) give Cost 600
        // and Left 500; a dim row gives Cost 0, TradeIn 0 and Left equal to the gold.
        open.Cost = cost; open.TradeIn = gain; open.Left = Campaign.Gold - cost + gain;
    }
    public bool ListMove(int code)
    {
        var open = List;
        if (open == null || Campaign == null) return false;
        // The selected row is taken before the cursor moves and is used only by codes 0 and 2.
        int selected = open.Scroll + open.Cursor;
        switch (code)
        {
            case 1:
                // Eight rows are visible, and moving past the last one scrolls, with Scroll capped
                // at Items.Length - 8: with 10 items, Scroll 2 and Cursor 7, Scroll tries 3, falls
                // back to 2, and Cursor stays 7.
                if (++open.Cursor >= 8)
                {
                    open.Scroll++;
                    if (open.Items.Length - 8 < open.Scroll) open.Scroll--;
                    open.Cursor = 7;
                }
                break;
            case 3:
                if (--open.Cursor < 0) { open.Scroll--; if (open.Scroll < 0) open.Scroll = 0; open.Cursor = 0; }
                break;
            case 0:
                // Tune lists carry no quantities, so adding applies only to bright rows of buy
                // lists.
                if (open.Tune || !RowBright(selected)) return true;
                // With 97 held and 1 chosen, 1 + 97 + 1 = 99 lets a second copy be chosen, and the
                // next try gives 100 and is refused.
                int add = open.Items[selected];
                // Owned plus chosen copies stop at 99.
                if (open.Chosen[selected] + Stored((GearPartKind)open.Kind, add) + 1 >= 100) return true;
                // Each copy moves its price from Left to Cost.
                uint added = (uint)Price((GearPartKind)open.Kind, add); open.Cost += added; open.Left -= added; open.Chosen[selected]++;
                return true;
            case 2:
                if (open.Tune || (uint)selected >= (uint)open.Items.Length || open.Chosen[selected] == 0) return true;
                uint removed = (uint)Price((GearPartKind)open.Kind, open.Items[selected]);
                open.Cost -= removed; open.Left += removed; open.Chosen[selected]--;
                return true;
            default: return false;
        }
        // Only cursor moves reach this call, which refreshes the tune figures for the new row.
        CursorPart(); return true;
    }
    public GearShopQuestion Question { get; private set; }
    public bool ListPress(int code)
    {
        var open = List; if (open == null) return false;
        // While a question is pending, it takes all input.
        if (Question != null) return QuestionPress(code);
        if (code == 4)
        {
            // A confirm with nothing chosen, or on a dim tune row where CursorPart left Cost at 0,
            // is ignored.
            if (open.Cost == 0) return true;
            // A tune part with a higher id than the fitted one gets the one-step question 163, and
            // otherwise message 175 leads to 178. A buy list asks 143 with the total cost.
            Question = open.Tune
                ? (Upgrade() ? new() { Message = 163, Cursor = true } : new GearShopQuestion { Message = 175, Second = 178 })
                : new() { Message = 143, Cursor = true, Total = open.Cost };
            return true;
        }
        if (code == 5)
        {
            // Leaving a buy list that has chosen copies first asks 140, and a tune list or an
            // empty buy list closes at once.
            if (open.Cost != 0 && !open.Tune) { Question = new() { Message = 140, Cursor = true, Answer = GearShopAnswer.LeaveList }; return true; }
            CloseList(); return true;
        }
        return ListMove(code);
    }
    /// <summary>
    /// Only item ids are compared, so a higher id counts as an upgrade.
    /// </summary>
    private bool Upgrade() => Present((GearPartKind)List.Kind) < List.CursorItem;
    public bool QuestionPress(int code)
    {
        var question = Question;
        // On questions with a cursor, code 2 selects yes and code 0 selects no.
        if (code == 2 && question.Cursor) { question.Yes = true; return true; }
        if (code == 0 && question.Cursor) { question.Yes = false; return true; }
        if (code != 4 && code != 5) return true;
        // Only code 4 with yes selected accepts, and code 5 always declines.
        bool accepted = code == 4 && question.Yes;
        // A question without a cursor whose Second is not 255 is only a message, so either 4 or 5
        // replaces it with the follow-up question and carries over Answer and Total.
        if (question.Second != 255 && !question.Cursor)
        { Question = new() { Message = question.Second, Cursor = true, Answer = question.Answer, Total = question.Total }; return true; }
        // Question is cleared before dispatch, so FuelAnswer can raise a follow-up question.
        Question = null;
        switch (question.Answer)
        {
            // Purchase runs before CloseList, because it reads List.
            case GearShopAnswer.Purchase: if (accepted) { Purchase(); CloseList(); } break;
            case GearShopAnswer.LeaveList: if (accepted) CloseList(); break;
            case GearShopAnswer.Sell:
                if (accepted) { SaleApply(); Sale = null; }
                break;
            case GearShopAnswer.LeaveSale: if (accepted) Sale = null; break;
            // Every other answer, including the refuel, restore and none answers from OpenFuel,
            // goes to FuelAnswer.
            default: FuelAnswer(question, accepted); break;
        }
        return true;
    }

    public GearShopSale Sale { get; private set; }
    /// <summary>Open the accessory/weapon sell list from the held inventory.</summary>
    public bool OpenSale()
    {
        if (!IsOpen || !Options || Selection != 1 || Sale != null || Campaign == null) return false;
        int kind = 3 + Option;
        // Kind 3 reads inventory category 4, and kind 4 reads category 3.
        var gifts = Campaign.Inventory.Categories[kind == 3 ? 4 : 3];
        var items = new List<int>(); var held = new List<int>();
        // Only non-empty stacks are listed. Held is a working copy that drops as copies are chosen
        // for sale.
        foreach (var gift in gifts) if (gift.Item != 0 && gift.Quantity != 0) { items.Add(gift.Item); held.Add(gift.Quantity); }
        Sale = new GearShopSale
        { Kind = kind, Items = items.ToArray(), Held = held.ToArray(), Chosen = new int[items.Count], After = Campaign.Gold };
        return true;
    }
    // Items sell for half their price.
    public uint SalePrice(int kind, int item) => (uint)(Price((GearPartKind)kind, item) >>> 1);
    public bool SalePress(int code)
    {
        var stock = Sale; if (stock == null) return false;
        if (Question != null) return QuestionPress(code);
        int selected = stock.Scroll + stock.Cursor;
        switch (code)
        {
            case 1:
                if (++stock.Cursor >= 8)
                {
                    stock.Scroll++;
                    if (stock.Items.Length - 8 < stock.Scroll) stock.Scroll--;
                    stock.Cursor = 7;
                }
                break;
            case 3:
                if (--stock.Cursor < 0) { stock.Scroll--; if (stock.Scroll < 0) stock.Scroll = 0; stock.Cursor = 0; }
                break;
            case 0:
                // Index is checked because the cursor can sit past the last item; one held copy
                // moves to chosen and adds its sale price.
                if ((uint)selected < (uint)stock.Items.Length && stock.Held[selected] - 1 >= 0)
                {
                    uint value = SalePrice(stock.Kind, stock.Items[selected]);
                    stock.Total += value; stock.After += value; stock.Chosen[selected]++; stock.Held[selected]--;
                }
                break;
            case 2:
                // Reverses one chosen copy, with the same index check.
                if ((uint)selected < (uint)stock.Items.Length && stock.Chosen[selected] - 1 >= 0)
                {
                    uint value = SalePrice(stock.Kind, stock.Items[selected]);
                    stock.Total -= value; stock.After -= value; stock.Chosen[selected]--; stock.Held[selected]++;
                }
                break;
            case 4:
                // A confirm with no total is ignored.
                if (stock.Total != 0) Question = new GearShopQuestion
                { Message = 149, Cursor = true, Total = stock.Total, Answer = GearShopAnswer.Sell };
                break;
            case 5:
                // Leaving with copies chosen asks first; otherwise the sell list closes.
                if (stock.Total != 0) Question = new GearShopQuestion { Message = 146, Cursor = true, Answer = GearShopAnswer.LeaveSale };
                else Sale = null;
                break;
            default: return false;
        }
        return true;
    }
    private void SaleApply()
    {
        var stock = Sale; var world = Campaign;
        var gifts = world.Inventory.Categories[stock.Kind == 3 ? 4 : 3];
        // Gold becomes the previewed After value, capped at 9,999,999.
        world.Gold = Math.Min(stock.After, 9_999_999u);
        for (int i = 0; i < stock.Items.Length; i++)
            for (int g = 0; g < gifts.Length; g++)
                if (gifts[g].Item == stock.Items[i])
                {
                    // Each stack matching a sold item loses the chosen count, and a stack that
                    // reaches 0 is reset to an empty slot.
                    gifts[g].Quantity -= stock.Chosen[i];
                    if (gifts[g].Quantity == 0) gifts[g] = default;
                }
    }

    /// <summary>The fuel option of the tune row: offers a refuel, else an HP restore.</summary>
    public bool OpenFuel()
    {
        if (!IsOpen || !Options || Selection != 3 || Option != 3 || Pilot == null || Question != null) return false;
        var gear = Pilot.Gear;
        // Cost is 10 per whole 100 fuel missing, at least 10: MaxFuel 5000 and Fuel 2350 give 2650
        // / 100 = 26, so 260; a full tank still gives 10.
        uint cost = (uint)Math.Max(1L, (gear.MaxFuel - gear.Fuel) / 100L) * 10;
        FuelCost = cost; Refuelling = true;
        // Fuel missing offers a refuel, full fuel with HP missing offers a free restore, and
        // otherwise message 184 with no cursor only informs.
        if (gear.Fuel != gear.MaxFuel) Question = new GearShopQuestion
        { Message = 166, Cursor = true, Total = cost, Answer = GearShopAnswer.Refuel };
        else if (gear.Hp != gear.MaxHp) Question = new GearShopQuestion { Message = 181, Cursor = true, Answer = GearShopAnswer.Restore };
        else Question = new GearShopQuestion { Message = 184, Answer = GearShopAnswer.None };
        return true;
    }
    /// <summary>
    /// Set by OpenFuel and cleared at the end of FuelAnswer, except while the partial-refuel
    /// question is pending.
    /// </summary>
    public bool Refuelling { get; private set; }
    public uint FuelCost { get; private set; }
    private void FuelAnswer(GearShopQuestion question, bool yes)
    {
        var gear = Pilot.Gear; var world = Campaign;
        bool restore = false;
        if (yes && question.Answer == GearShopAnswer.Refuel)
        {
            // Gold below the cost offers a partial refuel instead, leaving Refuelling set.
            if (world.Gold < FuelCost)
            { Question = new GearShopQuestion { Message = 169, Cursor = true, Answer = GearShopAnswer.RefuelPartial }; return; }
            // A full refuel also restores HP.
            world.Gold -= FuelCost; gear.Fuel = gear.MaxFuel; restore = true;
        }
        else if (yes && question.Answer == GearShopAnswer.RefuelPartial)
        {
            // HP is restored whenever any gold remains, even under 10, which buys no fuel.
            if (world.Gold != 0) restore = true;
            // Every 10 gold buys 100 fuel up to MaxFuel: 137 gold with Fuel 2000 of 5000 gives
            // Fuel 3300 and 7 gold left.
            uint full = world.Gold / 10;
            gear.Fuel = (uint)Math.Min(gear.MaxFuel, gear.Fuel + full * 100);
            world.Gold %= 10;
        }
        else if (yes && question.Answer == GearShopAnswer.Restore) restore = true;
        if (restore) gear.Hp = gear.MaxHp;
        Refuelling = false;
    }

    private void Purchase()
    {
        var list = List; var world = Campaign;
        // Tune lists never count copies, so the highlighted row is taken as one part.
        if (list.Tune) list.Chosen[list.Scroll + list.Cursor] = 1;
        // For tune lists, Left already includes the trade-in of the replaced part.
        world.Gold = Math.Min(list.Left, 9_999_999u);
        for (int index = 0; index < list.Items.Length; index++)
        {
            int item = list.Items[index]; int quantity = list.Chosen[index];
            if (item == 0 || quantity == 0) continue;
            var kind = (GearPartKind)list.Kind;
            // Tune kinds overwrite the pilot's part id.
            if (kind == GearPartKind.Armour) Pilot.Gear.ArmourId = item;
            else if (kind == GearPartKind.Frame) Pilot.Gear.FrameId = item;
            else if (kind == GearPartKind.Engine) Pilot.Gear.EngineId = item;
            else
            {
                // Kind 4 goes to inventory category 3, and other kinds to category 4.
                var stacks = world.Inventory.Categories[list.Kind == 4 ? 3 : 4];
                bool existing = false;
                // A stack already holding the item grows, capped at 99.
                for (int s = 0; s < stacks.Length; s++) if (stacks[s].Item == item) { stacks[s].Quantity = Math.Min(99, stacks[s].Quantity + quantity); existing = true; }
                // Otherwise the item takes the first empty slot.
                if (!existing) for (int s = 0; s < stacks.Length; s++) if (stacks[s].Item == 0) { stacks[s] = new ItemStack { Item = item, Quantity = quantity }; break; }
            }
        }
    }
    public void CloseList()
    {
        // Gear stats are recalculated only when a tune list closes, whether or not a part was
        // bought.
        bool recalculate = List?.Tune == true; List = null; Question = null;
        if (recalculate && Pilot is { } restored) Equipment.Recalculate(restored);
    }
    /// <summary>
    /// Only the three tune kinds have a fitted part here, and any other kind throws.
    /// </summary>
    public int Present(GearPartKind kind) => kind switch
    {
        GearPartKind.Armour => Pilot.Gear.ArmourId,
        GearPartKind.Frame => Pilot.Gear.FrameId,
        GearPartKind.Engine => Pilot.Gear.EngineId,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
    /// <summary>
    /// Queries use the encoded form category &lt;&lt; 8 | item, where 1024 is category 4 and 768 is
    /// category 3, matching the categories used by OpenSale and Purchase.
    /// </summary>
    public int Stored(GearPartKind kind, int item) => kind switch
    {
        GearPartKind.Accessory => Campaign.Inventory.Quantity(1024 | item),
        GearPartKind.Weapon => Campaign.Inventory.Quantity(768 | item),
        _ => 0
    };
    /// <summary>Whether the pilot's gear carries the item; weapon ids below 50 are guns.</summary>
    public bool Wears(GearPartKind kind, int item, CharacterState pilot)
    {
        var gear = pilot.Gear;
        return kind switch
        {
            GearPartKind.Armour => gear.ArmourId == item,
            GearPartKind.Frame => gear.FrameId == item,
            GearPartKind.Engine => gear.EngineId == item,
            GearPartKind.Accessory => Array.IndexOf(gear.Accessories, item) >= 0,
            _ => item < 50 ? gear.WeaponId == item || gear.SecondGunId == item
                : gear.PrimaryWeaponId == item || gear.SecondaryWeaponId == item || gear.TertiaryWeaponId == item
        };
    }
    public bool ArcUndimmed { get; private set; }
    public bool Options { get; private set; }
    public int Option { get; private set; }
    public int OptionCount { get; private set; }
    public bool OpenOptions(int count)
    {
        if (!IsOpen || Options || Selection == 0 || count <= 0) return false;
        // Row 0 has no options, row 3 opens on option 3 (the fuel option), and other rows open on
        // option 0.
        OptionCount = count; Option = Selection == 3 ? 3 : 0;
        Options = true; return true;
    }
    public IEnumerable<CharacterState> Listed()
    {
        // The iterator is lazy, so it reads Campaign when enumeration begins, not when Listed is
        // called.
        var world = Campaign; if (world == null) yield break;
        // Only roster ids 0-10 whose bit is set in the mask count, and they must also be
        // selectable and have a Gear id below 20.
        for (int id = 0; id < 11; id++)
            if ((1919 & 1 << id) != 0
                && world.Roster.TryGet(id, out var state) && PartyOrganizationState.Selectable(world, state) && (uint)state.Gear.Id < 20)
                yield return state;
    }
    public bool SelectPilot(int id)
    {
        // Unlike Listed, no roster mask applies here.
        if (Campaign == null || !Campaign.Roster.TryGet(id, out var pilot)
            || !PartyOrganizationState.Selectable(Campaign, pilot) || (uint)pilot.Gear.Id >= 20) return false;
        Pilot = pilot; Equipment.InitializeEquipment(pilot.Gear); return true;
    }
    public bool Cancel(in PresentationReceipt receipt)
    {
        // The receipt must equal the held one, so a closed shop ignores Cancel.
        if (Receipt != receipt) return false;
        Receipt = null; Campaign = null; Pilot = null; List = null; Sale = null; Question = null; return true;
    }
    /// <summary>
    /// Finishing performs the same teardown as cancelling.
    /// </summary>
    public bool Finish(in PresentationReceipt receipt) => Cancel(in receipt);
    /// <summary>A part's price from its equipment table.</summary>
    public int Price(GearPartKind kind, int item) => kind switch
    {
        GearPartKind.Armour => Equipment.Armour[item].Price,
        GearPartKind.Frame => Equipment.Frames[item].Price,
        GearPartKind.Engine => Equipment.Engines[item].Price,
        GearPartKind.Accessory => Equipment.Accessories[item].Price,
        GearPartKind.Weapon => Equipment.Weapons[item].Price,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Whether a Gear can take the part: its table record carries one bit per Gear id, in Flags,
    /// or for weapons in Compatibility (their Flags are the weapon's own flag bytes).
    /// </summary>
    public bool Admits(GearPartKind kind, int item, int gear)
    {
        // For Gear id 5, the part fits only if bit 5 of the mask is set.
        uint mask = kind switch
        {
            GearPartKind.Armour => Equipment.Armour[item].Flags,
            GearPartKind.Frame => Equipment.Frames[item].Flags,
            GearPartKind.Engine => Equipment.Engines[item].Flags,
            GearPartKind.Accessory => Equipment.Accessories[item].Flags,
            GearPartKind.Weapon => Equipment.Weapons[item].Compatibility,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // Ids outside 0..31 have no bit, so no part fits them.
        return (uint)gear < 32 && (mask >> gear & 1) != 0;
    }

    /// <summary>
    /// How the pilot's shown attack and defence (GearMenuRules.Display) would move with the part
    /// fitted, each as a size and whether it falls. A weapon below 50 replaces the gun, a higher one
    /// the primary weapon; an accessory takes the first empty slot, else the first slot.
    /// </summary>
    public (int Attack, bool AttackFalls, int Defence, bool DefenceFalls) Changes(GearPartKind kind, int item, CharacterState pilot)
    {
        GearState gear = pilot.Gear;
        int attack = 0, defence = 0;
        if (kind == GearPartKind.Weapon)
        {
            // A new weapon is compared with the gun for ids below 50, and with the primary weapon
            // otherwise.
            int fitted = item < 50 ? gear.WeaponId : gear.PrimaryWeaponId;
            attack = Equipment.Weapons[item].PowerTrait - Equipment.Weapons[fitted].PowerTrait;
            // Gears 5 and 13 show 60% of the primary's trait and ignore the gun's.
            if (gear.Id is 5 or 13) attack = item < 50 ? 0 : attack * 6 / 10;
        }
        else if (kind == GearPartKind.Accessory)
        {
            // Accessories [7, 0, 3] give slot 1; with no empty slot, IndexOf returns -1 and Max
            // picks slot 0.
            int slot = Math.Max(0, Array.IndexOf(gear.Accessories, 0));
            GearAccessory added = Equipment.Accessories[item], removed = Equipment.Accessories[gear.Accessories[slot]];
            // An empty slot holds id 0, so its table record 0 serves as the removed accessory.
            defence = added.Defence - removed.Defence;
            // Effects 9 and 10 add to Attribute56, which multiplies the engine output in the attack.
            attack = gear.EngineOutput * (Boost(added) - Boost(removed));
        }
        // Signs are split into sizes and falls flags, so an attack change of -40 returns 40 and
        // true.
        return (Math.Abs(attack), attack < 0, Math.Abs(defence), defence < 0);

        // Only the low byte of EffectValue counts.
        static int Boost(GearAccessory part) => part.Effect is 9 or 10 ? (byte)part.EffectValue : 0;
    }

    /// <summary>
    /// Trade-in is half the fitted part's price, rounded down, so 201 gives 100.
    /// </summary>
    public uint TradeIn(GearPartKind kind) => (uint)(Price(kind, Present(kind)) >> 1);
}
