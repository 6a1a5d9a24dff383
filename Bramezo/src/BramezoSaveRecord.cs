/*
 * Converts a campaign world to and from the fixed-size save record. Read builds the world through
 * BramezoNewGame.Campaign, then loads names, variables, flags, mount bytes, world-map and resume
 * words, and keeps a copy of the record as RecordCarried. Write needs that carried image: it
 * copies it and overwrites only the parts the world owns, so bytes it does not touch come back
 * unchanged. Character and gear fields pass through the nested Fields schema, which turns a field
 * name into a getter. When Read is given a gear catalog, it also recalculates the gears against a
 * second record image.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CalnoDex.Flow;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo;

/// <summary>The campaign checkpoint: a 0x2358-byte record holding the variables, the character
/// progression, the inventory, the world-map travel state and the resume point.</summary>
public static class BramezoSaveRecord
{
    /// <summary>The record's length in bytes.</summary>
    public const int Size = 0x2358;
    /// <summary>
    /// 0x400 bytes read and written as 512 16-bit words, at even byte offsets from 0 to 0x3fe.
    /// </summary>
    public const int Variables = 0x1930;
    public const int VariableBytes = 0x400;
    /// <summary>
    /// Bits 0x3000 hold RecordOverwrites and bit 0x4000 holds AdvancedDeathblows; Write keeps the
    /// word's other bits from the carried image.
    /// </summary>
    public const int Flags22b6 = 0x22b6;
    /// <summary>
    /// First of five resume words: field, camera, position, entry and music, at 0x231a to 0x2322.
    /// </summary>
    public const int Resume = 0x231a;
    /// <summary>One byte per party slot: the mount flag of the character the slot holds, or the vacant
    /// slot's gear.</summary>
    public const int MountedBytes = 0x22b1;
    /// <summary>
    /// Formats the integer with the invariant culture so the text parses as a JSON number, then
    /// loads it through the same schema that Fields binds.
    /// </summary>
    internal static void LoadField(CharacterState holder, string name, long value)
    {
        using var document = System.Text.Json.JsonDocument.Parse(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Fields.Character.LoadValue(holder, name, document.RootElement);
    }

    /// <summary>
    /// 'B' writes one byte, 'H' a little-endian 16-bit word, and 'i' or 'I' a 32-bit word; the
    /// casts truncate, so 0x12345 under 'H' writes 0x2345.
    /// </summary>
    static void Put(Span<byte> record, int at, char encoding, long value)
    {
        switch (encoding)
        {
            case 'B':
                record[at] = (byte)value;
                break;
            case 'H':
                BinaryPrimitives.WriteUInt16LittleEndian(record[at..], (ushort)value);
                break;

            case 'i':
            case 'I':
                BinaryPrimitives.WriteUInt32LittleEndian(record[at..], (uint)value);

                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(encoding));
        }
    }

    static ushort U16(ReadOnlySpan<byte> record, int at) => BramezoBinary.U16(record, at);

    static void W16(Span<byte> record, int at, int value) => BramezoBinary.Set16(record, at, value);

    /// <summary>
    /// Gear blocks are 0xa4 bytes each from 0x0978, so gear 2 starts at 0x0ac0; each GearFields
    /// value is read from holder.
    /// </summary>
    static void WriteGear(Span<byte> record, CharacterState holder, int id)
    {
        int at = 0x0978 + id * 0xa4;
        foreach ((string name, int offset, char encoding) in BramezoNewGame.GearFields)
            Put(record, at + offset, encoding, Fields.Character.Read(name).Invoke(holder));
    }

    /// <summary>Assembles the record over the carried one: the names, the characters and gears, the party,
    /// gold, the variables, the inventory, the world-map state and the resume point. Bytes not written
    /// keep the carried image.</summary>
    public static byte[] Write(BramezoWorld world)
    {
        // Both checks run before any copying, so a failed save allocates nothing.
        if (world.Battle is not null)
            throw new InvalidOperationException("A campaign save requires a retired encounter.");
        if (world.RecordCarried is not { } frame)
            throw new InvalidOperationException("The campaign has no save record to write over (New Game's image).");
        var record = frame[..Size].ToArray();

        // Thirty-one 20-byte name slots start at offset 0; a slot without an entered name keeps
        // its carried bytes.
        for (int i = 0; i < 31; i++)
            if (world.Names.Entered(i) is string name)
                EncodeName(name, record.AsSpan(i * 20, 20));

        // Only the character bits are rebuilt: available keeps bits 12 and up (bit 11 is the
        // guest), lock_ keeps bits 11 and up.
        int available = U16(record, 0x1d30) & ~0xfff;
        int lock_ = U16(record, 0x2318) & ~0x7ff;
        for (int id = 0; id < 11; id++)
        {
            var member = world.Roster.Get(id);
            // Eleven 0xa4-byte character blocks from 0x026c end at 0x0978, where the gear blocks
            // begin; each character also has a 0x20-byte block at 0x16c0.
            int at = 0x026c + id * 0xa4, charGear = 0x16c0 + id * 0x20;
            foreach ((string name, int offset, char encoding) in BramezoNewGame.CharacterFields)
                Put(record, at + offset, encoding, Fields.Character.Read(name).Invoke(member));
            // A negative gear id is stored as 0xff.
            record[at + 0xa0] = member.Gear.Id < 0 ? (byte)0xff : (byte)member.Gear.Id;
            for (int s = 0; s < 4; s++)
                W16(record, charGear + s * 2, (int)Fields.Character.Read($"abilities_{s}").Invoke(member));
            record[charGear + 0x17] = (byte)Fields.Character.Read("ap_per_turn").Invoke(member);
            W16(record, charGear + 0x1a, (int)Fields.Character.Read("gear_command_flags").Invoke(member));
            if (member.Available) available |= 1 << id;
            if (member.PartyLocked) lock_ |= 1 << id;
            // A piloted gear is written from its pilot, and only when its id indexes world.Gears.
            if (member.Gear.Id >= 0 && member.Gear.Id < world.Gears.Length) WriteGear(record, member, member.Gear.Id);
        }

        // A gear that is loaded but held by no one is written from a placeholder holder bound to
        // it; any other gear keeps its carried bytes.
        for (int id = 0; id < world.Gears.Length; id++)
            if (world.GearRecordLoaded(id) && !world.GearHeld(id))
            {
                var holder = new CharacterState(-1);
                holder.BindGear(world.Gears[id]);
                WriteGear(record, holder, id);
            }

        if (world.GuestRecruited) available |= 1 << 11;
        W16(record, 0x1d30, available);
        W16(record, 0x2318, lock_);
        W16(record, 0x1d32, (int)world.PartyFrameMask);
        // Three party slots at 0x1d34: 11 marks the guest, 0xff an empty slot. Active members fill
        // the other slots in order, so guestSlot 1 with actives 3 and 5 gives 3, 11, 5, and any
        // actives beyond the free slots are left out.
        Span<byte> band = [0xff, 0xff, 0xff];
        int guestSlot = world.GuestSlot, member2 = 0;
        for (int slot = 0; slot < 3; slot++)
            if (slot == guestSlot)
                band[slot] = 11;
            else if (member2 < world.Roster.Active.Count)
                band[slot] = (byte)world.Roster.Active[member2++].Id;
        band.CopyTo(record.AsSpan(0x1d34));

        // A character slot stores its mount flag, and a guest or empty slot stores VacantInGear;
        // any other value stores 0, which Read treats the same way.
        for (int slot = 0; slot < 3; slot++)
            record[MountedBytes + slot] = band[slot] is < 11 and var id
                ? world.Roster.Get(id).Mounted ? (byte)1 : (byte)0
                : band[slot] is 11 or 0xff ? (byte)world.WorldMap.VacantInGear[slot] : (byte)0;

        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(0x1924), world.Gold);

        for (int variable = 0; variable < VariableBytes; variable += 2)
            W16(record, Variables + variable, world.Variables.Read(variable, false));
        // Each bank has its own item and quantity byte arrays in the record; a bank whose size
        // differs from the record's capacity stops the save.
        foreach ((int bank, int item0, int quantity0, int capacity) in BramezoNewGame.InventoryBanks)
        {
            var category = world.Inventory.Categories[bank];
            if (category.Length != capacity)
                throw new InvalidOperationException($"Inventory bank {bank} holds {category.Length} slots, the record {capacity}.");
            // An occupied slot is written, truncated to bytes. An emptied slot is zeroed only if
            // the record held a real item (not 0 or 0xff) with a positive quantity, so 0xff
            // markers stay.
            for (int slot = 0; slot < capacity; slot++)
                if (category[slot].Item != 0 && category[slot].Quantity > 0)
                {
                    record[item0 + slot] = (byte)category[slot].Item;
                    record[quantity0 + slot] = (byte)category[slot].Quantity;
                }
                else if (record[item0 + slot] is not 0 and not 0xff && record[quantity0 + slot] > 0)
                {
                    record[item0 + slot] = 0;
                    record[quantity0 + slot] = 0;
                }
        }

        // Ninety-six one-byte counters fill 0x22b8 to 0x2317, just before the lock word at 0x2318.
        for (int id = 0; id < 96; id++)
            record[0x22b8 + id] = (byte)world.AmmunitionCounters[id];

        // The & binds tighter than |, so with carried 0x7123, overwrites 0x1000 and deathblows
        // set, the result is 0x0123 | 0x1000 | 0x4000 = 0x5123.
        W16(record, Flags22b6, (U16(record, Flags22b6) & ~0x7000) | world.RecordOverwrites & 0x3000 |
                                (world.AdvancedDeathblows ? 0x4000 : 0));

        // World-map words go to the same offsets that Read takes them from: Saved from 0x1820,
        // Yggdrasil at 0x182c to 0x1834, resume at 0x1836, GearCopy from 0x183c, and routing at
        // 0x1842 to 0x1856.
        WorldMapTravelState map = world.WorldMap;
        for (int i = 0; i < map.Saved.Length; i++)
            W16(record, 0x1820 + i * 2, map.Saved[i]);
        W16(record, 0x1836, map.Resume);
        for (int i = 0; i < map.GearCopy.Length; i++)
            W16(record, 0x183c + i * 2, map.GearCopy[i]);
        ReadOnlySpan<ushort> carried = [map.YggdrasilX, map.YggdrasilY, map.YggdrasilZ, map.YggdrasilHeading, map.Flags];
        for (int i = 0; i < carried.Length; i++)
            W16(record, 0x182c + i * 2, carried[i]);
        ReadOnlySpan<ushort> routing =
            [map.Minimap, map.ThamesX, map.ThamesZ, map.ThamesRoute, map.ThamesPlaced, map.DriftLowX, map.DriftX,
             map.DriftLowZ, map.DriftZ, map.DriftPlaced, map.DriftScriptMark];
        for (int i = 0; i < routing.Length; i++)
            W16(record, 0x1842 + i * 2, routing[i]);

        // A negative Field or Entry leaves the carried word; the other three are always written.
        Field.SaveRecordResume resume = world.Resume;
        if (resume.Field >= 0)
            W16(record, Resume, resume.Field);
        W16(record, 0x231c, resume.Camera);
        W16(record, 0x231e, resume.Position);
        if (resume.Entry >= 0)
            W16(record, 0x2320, resume.Entry);
        W16(record, 0x2322, resume.Music);
        return record;
    }

    /// <summary>Loads a campaign checkpoint. A name that differs from the installed one is entered; with a
    /// gear catalog, the gears are recalculated as after a card load.</summary>
    public static BramezoWorld Read(ReadOnlySpan<byte> record, string[] installed, GearEquipmentCatalog? gears = null,
                                 ReadOnlySpan<byte> restoredOver = default)
    {
        // A longer span is accepted, and only its first Size bytes are used.
        if (record.Length < Size)
            throw new ArgumentException("A save record is 0x2358 bytes.", nameof(record));
        BramezoWorld world = BramezoNewGame.Campaign(record);
        // This copy is the image a later Write overwrites.
        world.RecordCarried = record[..Size].ToArray();
        for (int i = 0; i < 31; i++)
        {
            string name;
            // A slot that fails to decode is skipped, and an empty name or the installed one is
            // not entered, so Names holds only the differences; installed needs at least 31
            // entries.
            try { name = BramezoNames.Name(record.Slice(i * 20, 20)); }
            catch (InvalidDataException) { continue; }
            if (name.Length > 0 && name != installed[i])
                world.Names.Enter(i, name);
        }

        for (int variable = 0; variable < VariableBytes; variable += 2)
            world.Variables.Write(variable, U16(record, Variables + variable));

        int flags = U16(record, Flags22b6);
        world.RecordOverwrites = (ushort)(flags & 0x3000);
        world.AdvancedDeathblows = (flags & 0x4000) != 0;
        // Mount flags are restored only for slots holding a character (id below 11).
        for (int slot = 0; slot < 3; slot++)
        {
            byte occupant = record[0x1d34 + slot];
            if (occupant < 11)
                world.Roster.Get(occupant).Mounted = record[MountedBytes + slot] != 0;
        }
        // Guest and empty slots give their mount byte to VacantInGear, and other slots give 0,
        // mirroring Write.
        for (int slot = 0; slot < 3; slot++)
            world.WorldMap.VacantInGear[slot] = (ushort)(record[0x1d34 + slot] is 11 or 0xff ? record[MountedBytes + slot] : 0);
        WorldMapTravelState map = world.WorldMap;
        for (int i = 0; i < map.Saved.Length; i++)
            map.Saved[i] = U16(record, 0x1820 + i * 2);
        map.Resume = U16(record, 0x1836);
        for (int i = 0; i < map.GearCopy.Length; i++)
            map.GearCopy[i] = U16(record, 0x183c + i * 2);
        (map.YggdrasilX, map.YggdrasilY, map.YggdrasilZ, map.YggdrasilHeading, map.Flags) =
            (U16(record, 0x182c), U16(record, 0x182e), U16(record, 0x1830), U16(record, 0x1832), U16(record, 0x1834));
        (map.Minimap, map.ThamesX, map.ThamesZ, map.ThamesRoute, map.ThamesPlaced) =
            (U16(record, 0x1842), U16(record, 0x1844), U16(record, 0x1846), U16(record, 0x1848), U16(record, 0x184a));
        (map.DriftLowX, map.DriftX, map.DriftLowZ, map.DriftZ, map.DriftPlaced, map.DriftScriptMark) =
            (U16(record, 0x184c), U16(record, 0x184e), U16(record, 0x1850), U16(record, 0x1852), U16(record, 0x1854),
             U16(record, 0x1856));

        Field.SaveRecordResume resume = world.Resume;
        resume.Field = U16(record, Resume);
        resume.Camera = U16(record, 0x231c);
        resume.Position = U16(record, 0x231e);
        resume.Entry = U16(record, 0x2320);
        resume.Music = U16(record, 0x2322);
        // Sixteen words at 0x2324 to 0x2342 are loaded; Write never writes them, so they go back
        // out through the carried image.
        for (int i = 0; i < 16; i++)
            world.EnemySharedWords[i] = U16(record, 0x2324 + i * 2);

        if (gears is not null)
            CardLoadGears(world, gears, restoredOver);

        return world;
    }

    /// <summary>Recalculates each of the 20 gears as after a card load, on the character that pilots it,
    /// from the engine-state byte of the record the load restored over.</summary>
    static void CardLoadGears(BramezoWorld world, GearEquipmentCatalog gears, ReadOnlySpan<byte> restoredOver)
    {
        // A catalog without a full restored-over image is rejected before any gear is touched.
        if (restoredOver.Length < Size)
            throw new ArgumentException("A card load names the record it restored over (801cb294).", nameof(restoredOver));
        for (int gear = 0; gear < 20; gear++)
        {
            // Byte 0x75 of each gear block in the restored-over image is the engine-state value
            // passed to the recalculation.
            int present = restoredOver[0x0978 + gear * 0xa4 + 0x75];
            int holder = GearEquipmentCatalog.PilotMap[gear];
            // A PilotMap entry of 11 or more gets a fresh placeholder character instead of a
            // roster member.
            var character = holder < 11 ? world.Roster.Get(holder) : new CharacterState(-1);
            gears.RecalculateCardLoad(world, gear, character, present);
        }
    }

    /// <summary>Packs family names into the record's 20-byte slots as font codes: A-Z at 32, a-z at 61,
    /// the digits at 16, the hyphen at 26, '[' ']' '=' at 58..60, space at 0xC3, and the private-use
    /// characters U+E000..U+E0FF as their raw codes.</summary>
    public static void EncodeName(string name, Span<byte> slot)
    {
        // Each character takes two bytes, the second left zero by Clear, so at most 10 characters
        // fit; "Ab" becomes 32, 0, 62, 0 with the rest zero.
        if (name.Length * 2 > slot.Length)
            throw new ArgumentException($"The name '{name}' does not fit a 20-byte slot.");
        slot.Clear();
        for (int i = 0; i < name.Length; i++)
        {
            char character = name[i];
            int at = i * 2;
            slot[at] = character switch
            {
                >= 'a' and <= 'z' => (byte)(61 + (character - 'a')),
                >= 'A' and <= 'Z' => (byte)(32 + (character - 'A')),
                '[' => 58,
                ']' => 59,
                '=' => 60,
                >= '0' and <= '9' => (byte)(16 + (character - '0')),
                '-' => 26,
                ' ' => 0xc3,
                >= '\uE000' and <= '\uE0FF' => (byte)(character - 0xE000),
                _ => throw new ArgumentException($"The name glyph '{character}' has no font code.")
            };
        }
    }

    /// <summary>The character and gear field schema, read and loaded by field name.</summary>
    sealed class Fields : FlowStateSchema<CharacterState, int>
    {
        /// <summary>
        /// Every character and gear field, plus the ability, AP and command-flag names, is set to 0
        /// in a JSON object and bound with an identity selector so each name can later be resolved.
        /// </summary>
        Fields() : base(null)
        {
            var nodes = new System.Text.Json.Nodes.JsonObject();
            foreach ((string name, _, _) in BramezoNewGame.CharacterFields)
                nodes[name] = 0;
            foreach ((string name, _, _) in BramezoNewGame.GearFields)
                nodes[name] = 0;
            nodes["ap_per_turn"] = 0; nodes["gear_command_flags"] = 0;
            nodes["abilities_0"] = 0; nodes["abilities_1"] = 0;
            nodes["abilities_2"] = 0; nodes["abilities_3"] = 0;
            using var document = System.Text.Json.JsonDocument.Parse(nodes.ToJsonString());
            CharacterState.BindDiscFields(this, "", document.RootElement, member => member);
        }

        /// <summary>
        /// A single shared schema serves every Read and LoadField call.
        /// </summary>
        public static readonly Fields Character = new();

        /// <summary>
        /// The name becomes a one-element JSON path, and the integer getter for that path is
        /// returned.
        /// </summary>
        public Func<CharacterState, long> Read(string name)
        {
            using var path = System.Text.Json.JsonDocument.Parse($"[\"{name}\"]");
            return IntegerPath(path.RootElement, false)!;
        }
    }
}
