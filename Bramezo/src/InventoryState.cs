/*
 * Holds item stacks per category, each reached either by an encoded id (category shifted left
 * eight bits, ORed with an 8-bit item id) or by its physical slot. Quantity, SetQuantity and Add
 * search a category for an item's stack, while Slot and SetSlot read and write one position, and
 * SetSlot refuses to place an item that another slot of the category already holds. WriteSave and
 * ReadSave round-trip the arrays as nested JSON with null for empty slots. ReadSave replaces
 * Categories only after every category passes its checks.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Bramezo;

/// <summary>
/// Persistent inventory: ordered categories of item stacks, saved as JSON arrays.
/// </summary>
public sealed class InventoryState
{
    public ItemStack[][] Categories { get; set; } = [];
    public int Quantity(int encoded)
    {
        // Encoded 1024 | 12 gives category 4, item 12; item 0 or an unknown category gives 0.
        int c = encoded >> 8, item = encoded & 0xFF;
        if ((uint)c >= Categories.Length || item == 0) return 0;
        // The first matching stack's quantity is returned.
        foreach (var stack in Categories[c]) if (stack.Item == item) return stack.Quantity;
        return 0;
    }
    /// <summary>Sets the quantity of a held item; an item not held may only be set to zero.</summary>
    public void SetQuantity(int encoded, long quantity)
    {
        int category = encoded >> 8, item = encoded & 0xFF;
        // Quantities outside 0..99 are rejected under the encoded parameter name as well.
        if ((uint)category >= Categories.Length || item == 0 || quantity is < 0 or > 99)
            throw new ArgumentOutOfRangeException(nameof(encoded));
        var slots = Categories[category];
        // Setting 0 keeps the item in its slot with an empty count.
        for (int i = 0; i < slots.Length; i++)
            if (slots[i].Item == item) { slots[i].Quantity = (int)quantity; return; }
        // For an item not held, zero is a no-op, and any other quantity throws.
        if (quantity != 0) throw new InvalidOperationException("An item quantity requires its existing ordered inventory slot.");
    }
    /// <summary>The encoded item in one physical slot, or -1 when the slot is empty.</summary>
    public int Slot(int category, int index)
    {
        int item = Categories[category][index].Item;
        // Category 3 with item 7 gives 3 << 8 | 7 = 775.
        return item == 0 ? -1 : category << 8 | item;
    }

    /// <summary>
    /// Direct write of one physical slot. <c>-1</c> empties the slot; every other value
    /// must encode the same category, use the eight-bit id range and repeat no item
    /// already held in the receiving category. Slots are never compacted.
    /// </summary>
    public void SetSlot(int category, int index, int encoded)
    {
        var slots = Categories[category];
        ref var slot = ref slots[index];
        if (encoded == -1)
        {
            // -1 empties only a slot whose quantity is already 0.
            if (slot.Quantity != 0) throw new InvalidOperationException("Cannot discard an occupied item stack.");
            slot = default;
            return;
        }

        int item = encoded & 0xFF;
        if (encoded < 0 || encoded >> 8 != category || item == 0)
            throw new ArgumentOutOfRangeException(nameof(encoded));
        // Writing the item already in the slot keeps its quantity.
        if (slot.Item == item) return;
        // A slot with an item but quantity 0 may be overwritten.
        if (slot.Item != 0 && slot.Quantity != 0)
            throw new InvalidOperationException("Cannot replace an occupied item stack.");
        for (int s = 0; s < slots.Length; s++)
            if (s != index && slots[s].Item == item)
                throw new InvalidOperationException("An item already owns another ordered slot.");
        // A newly placed stack starts at quantity 0.
        slot = new ItemStack { Item = item };
    }

    /// <summary>
    /// Adds to the existing stack or the first empty slot. False means the stack is
    /// already at 99 or the category has no empty slot.
    /// </summary>
    public bool Add(int category, int item, int amount)
    {
        if ((uint)category >= Categories.Length || item <= 0 || amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(category));
        var slots = Categories[category];
        // The first empty slot is remembered, but the scan continues, because the item's stack may
        // sit later.
        int empty = -1;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i].Item == 0) { if (empty < 0) empty = i; continue; }
            if (slots[i].Item == item)
            {
                // A full stack refuses the add, while a partial one is topped up.
                if (slots[i].Quantity >= 99) return false;
                // The sum is formed in long, so a large amount cannot overflow: 95 + 10 gives 99.
                slots[i].Quantity = (int)Math.Min(99L, slots[i].Quantity + (long)amount);
                return true;
            }
        }
        if (empty < 0) return false;
        // A new stack takes the amount, capped at 99.
        slots[empty] = new ItemStack { Item = item, Quantity = Math.Min(99, amount) };
        return true;
    }

    public void WriteSave(Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        foreach (var category in Categories)
        {
            writer.WriteStartArray();
            foreach (var slot in category)
            {
                // An empty slot is written as null, and any other slot as [item, quantity],
                // including quantity 0.
                if (slot.Item == 0) writer.WriteNullValue();
                else
                {
                    writer.WriteStartArray();
                    writer.WriteNumberValue(slot.Item);
                    writer.WriteNumberValue(slot.Quantity);
                    writer.WriteEndArray();
                }
            }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
    public void ReadSave(JsonElement source)
    {
        // Saves must have exactly these five categories, each with exactly its slot count.
        ReadOnlySpan<int> capacity = [150, 100, 200, 100, 150];
        if (source.GetArrayLength() != capacity.Length)
            throw new ArgumentException("The saved inventory has the wrong source category count.");
        var categories = new ItemStack[capacity.Length][];
        // Seen is reset per category, so an item may recur across categories but not within one.
        Span<bool> seen = stackalloc bool[256];
        for (int category = 0; category < categories.Length; category++)
        {
            var slots = source[category];
            if (slots.GetArrayLength() != capacity[category])
                throw new ArgumentException("The saved inventory has the wrong ordered slot capacity.");
            var decoded = new ItemStack[slots.GetArrayLength()];
            seen.Clear();
            int slot = 0;
            foreach (var saved in slots.EnumerateArray())
            {
                if (saved.ValueKind != JsonValueKind.Null)
                {
                    if (saved.GetArrayLength() != 2) throw new ArgumentException("The saved item stack has an invalid shape.");
                    int item = saved[0].GetInt32(), quantity = saved[1].GetInt32();
                    // Item ids 1..255 fit the 256-entry seen table; a stack that is not a
                    // two-number array or holds an out-of-range value throws.
                    if (item is < 1 or > 255 || quantity is < 0 or > 99 || seen[item])
                        throw new ArgumentException("The saved inventory contains an invalid or repeated stack.");
                    seen[item] = true;
                    decoded[slot] = new ItemStack { Item = item, Quantity = quantity };
                }
                // The slot index advances past nulls too, so saved positions are kept.
                slot++;
            }
            categories[category] = decoded;
        }
        // Categories is assigned only at the end, so any throw leaves the previous inventory
        // untouched.
        Categories = categories;
    }
}
