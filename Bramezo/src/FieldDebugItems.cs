/*
 * Seeds developer state: Fill writes ten of each item into fixed inventory bank ranges, and Learn
 * overwrites the learned masks, AP per turn and button flags of roster ids 0 through 10 and marks
 * each available.
 */
using System.Runtime.CompilerServices;
using Bramezo;

namespace Bramezo;

/// <summary>Developer field state using original item ids and inventory banks.</summary>
public static class FieldDebugItems
{
    /// <summary>Ten copies of each item in a range of ids for five inventory banks.</summary>
    public static void Fill(InventoryState inventory)
    {
        (int Bank, int First, int Item)[] records =
        [
            (1, 1, 71), (2, 1, 149), (0, 3, 75), (3, 1, 71), (4, 1, 104)
        ];
        foreach (var (bank, first, item) in records)
        {
            var slots = inventory.Categories[bank];
            // The last slot written is first + item - 1, so bank 0 with first 3 and 75 items needs
            // at least 78 slots; the check runs before any write to that bank.
            if (first + item > slots.Length)
                throw new InvalidOperationException($"Inventory bank {bank} is shorter than the debug fill.");
            // Item ids run from 1 up to item while slots start at first, so bank 0 slots 0 to 2
            // keep their contents.
            for (var count = 1; count <= item; count++)
                slots[first + count - 1] = new() { Item = count, Quantity = 10 };
        }
    }

    /// <summary>The original eleven-character menu, deathblows, AP, and starting button commands.</summary>
    public static void Learn(BramezoWorld world)
    {
        (int Menu0, int Menu1, int Battle0, int Battle1, int Ap, int Button)[] records =
        [
            (0xFFF8, 0xFF00, 0xFFF0, 0xFE00, 0x7, 0xE000), (0xFFE0, 0xFFF0, 0xFFF0, 0xFFF0, 0x7, 0xC000),
            (0xFFE0, 0xFFE0, 0xFFF0, 0xFF00, 0x7, 0x8000), (0xFFE0, 0xFFC0, 0xFFF0, 0xFF00, 0x7, 0xF000),
            (0xFFC0, 0xFFC0, 0xFFF0, 0xFFC0, 0x7, 0xE000), (0xFFC0, 0xF000, 0xFFF0, 0xF000, 0x7, 0x8000),
            (0xFFC0, 0xFF00, 0xFFF0, 0xFF00, 0x7, 0x8000), (0x0000, 0xFF00, 0x0000, 0xFF00, 0x7, 0x0000),
            (0x0000, 0xF800, 0xFFF0, 0x0000, 0x7, 0xE000), (0xFFE0, 0xFFE0, 0xFFF0, 0xFFE0, 0x7, 0x8000),
            (0xFFC0, 0xFF00, 0xFFF0, 0xFF00, 0x7, 0x8000)
        ];
        for (var id = 0; id < records.Length; id++)
        {
            var character = world.Roster.Get(id);
            var record = records[id];
            // AbilityRules.Row reads Abilities0 as the deathblow learned mask and
            // AbilityRules.Flag reads Abilities1 as the field ether mask, each with index 0 on bit
            // 15, so 0xFF00 marks ether cells 0 through 7 learned.
            character.Abilities0 = record.Menu0;
            character.Abilities1 = record.Menu1;
            character.Abilities2 = record.Battle0;
            character.Abilities3 = record.Battle1;
            character.ApPerTurn = record.Ap;
            character.GearCommandFlags = record.Button;
            character.Available = true;
        }
        world.GuestRecruited = false;
    }
}
