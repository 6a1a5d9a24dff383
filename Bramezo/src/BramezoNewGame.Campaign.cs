using System.Text.Json;

namespace Bramezo;

public static partial class BramezoNewGame
{
    /// <summary>
    /// Builds a campaign from a kernel state or save record through <see cref="World"/>: the eleven
    /// characters with their fields and Gears, the available set and the guest's recruitment, the
    /// party in slot order, the party frame mask, gold, the ammunition counters and the inventory
    /// banks slot by slot. The variables, names, world-map state and resume point are left to the
    /// caller.
    /// </summary>
    public static BramezoWorld Campaign(ReadOnlySpan<byte> state)
    {
        using JsonDocument document = JsonDocument.Parse(World(state).ToJsonString());
        JsonElement root = document.RootElement;
        var world = new BramezoWorld();

        JsonElement stats = root.GetProperty("character_stats");
        JsonElement assigned = root.GetProperty("assigned_gears");
        for (int c = 0; c < Characters; c++)
        {
            string key = c.ToString();
            // The gear_ fields land on the character's own Gear, which AssignGear then adopts as
            // the record of that id; -1 leaves the character without a Gear.
            CharacterState member = CharacterState.ReadDisc(c, stats.GetProperty(key));
            world.Roster.AddInactive(member);
            world.AssignGear(member, assigned.GetProperty(key).GetInt32());
        }

        foreach (JsonElement identity in root.GetProperty("available_party").EnumerateArray())
        {
            int id = identity.GetInt32();
            if (id == BramezoWorld.FieldGuest) world.GuestRecruited = true;
            else world.Roster.Get(id).Available = true;
        }
        // The slots are joined in order, so the guest keeps its place among the members.
        foreach (JsonElement identity in root.GetProperty("party").EnumerateArray())
            world.JoinParty(identity.GetInt32());

        world.PartyFrameMask = root.GetProperty("party_frame_mask").GetUInt32();
        world.Gold = root.GetProperty("gold").GetUInt32();
        int counter = 0;
        foreach (JsonElement count in root.GetProperty("ammunition_counters").EnumerateArray())
            world.AmmunitionCounters[counter++] = count.GetInt32();

        // Each bank keeps its slot positions: an empty slot stays empty, and a held item takes the
        // count World clamped to 99.
        JsonElement inventory = root.GetProperty("inventory");
        JsonElement banks = root.GetProperty("inventory_slots");
        var categories = new ItemStack[InventoryBanks.Length][];
        foreach ((int unit, _, _, int slots) in InventoryBanks)
        {
            var category = new ItemStack[slots];
            int slot = 0;
            foreach (JsonElement encoded in banks.GetProperty(unit.ToString()).EnumerateArray())
            {
                int item = encoded.GetInt32();
                if (item >= 0)
                    category[slot] = new ItemStack
                    {
                        Item = item & 0xff,
                        Quantity = inventory.GetProperty(item.ToString()).GetInt32(),
                    };
                slot++;
            }
            categories[unit] = category;
        }
        world.Inventory.Categories = categories;
        return world;
    }
}
