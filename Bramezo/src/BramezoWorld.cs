/*
 * Holds one campaign's state: the party roster, the Gear records, script variables, gold, the
 * clocks, the shared random generator and at most one active encounter. BeginBattle and EndBattle
 * bracket the encounter, and record overwrites, field party changes and saves refuse to run while
 * one is open. Gear records sit in a fixed 20-entry table with a parallel loaded flag, and each
 * character either shares a table record or holds a private one. A field guest takes a virtual
 * party slot tracked by position, not by a roster entry, so the slot lookups shift the other
 * members around it.
 */
using CalnoDex.Party;
using Bramezo.Combat;
using Bramezo.Field;

namespace Bramezo;

public sealed class BramezoWorld
{
    /// <summary>
    /// Bit 0x2000 is set when record 9 is overwritten and bit 0x1000 when record 10 is; it is saved
    /// as record_overwrites.
    /// </summary>
    public ushort RecordOverwrites;

    public bool AdvancedDeathblows;

    /// <summary>
    /// Passed by ref to StepGameClock, so each StepClock call can advance it.
    /// </summary>
    public int ClockTicks;

    public int ResultByte;

    public int BattleCounter;

    /// <summary>
    /// Cleared to 0 by BeginBattle at the start of every encounter.
    /// </summary>
    public int AbilityTargetMask;

    /// <summary>
    /// State of the generator that NextSeed advances; it is saved, so a reload resumes the same
    /// sequence.
    /// </summary>
    public uint RandomSeed;

    public Bramezo.Combat.BattleEntryCapture EntryCapture;

    public FieldGeometryRegisters GeometryRegisters;

    /// <summary>
    /// Called with each new seed before NextSeed returns it.
    /// </summary>
    public System.Action<uint> RandomDrawn;

    public int GearBodyByte;

    public uint Gold;

    public const int FirstAmmunition = 50;

    /// <summary>
    /// PlayClock divides this by 60 to get seconds.
    /// </summary>
    public uint PlayTime;

    /// <summary>
    /// FieldGuest is the identity reported for the guest's slot. EmptyPartySlot is the identity of
    /// an empty slot and also the byte mask in RandomRange.
    /// </summary>
    public const int FieldGuest = 11;
    public const int EmptyPartySlot = 255;
    /// <summary>
    /// In the campaign byte layout, character records start at offset 620 and are 164 bytes each;
    /// byte 160 of a record is its Gear id.
    /// </summary>
    public const int CharacterRecords = 620;
    public const int CharacterRecordSize = 164;

    /// <summary>
    /// Holds at most 3 active members, keyed by character Id.
    /// </summary>
    public Roster<int, CharacterState> Roster { get; } = new(3, character => character.Id);

    public ScriptVariables Variables { get; } = new(0, 0x400);

    public int ClockMode = 255;
    public RotatingPictureSlots PictureSlots { get; } = new();
    /// <summary>
    /// One bit per character id. BattlePartyMember skips any member whose bit is clear, and all 16
    /// low bits start set.
    /// </summary>
    public uint PartyFrameMask = ushort.MaxValue;
    public InventoryState Inventory { get; } = new();
    /// <summary>
    /// 0x60 counters, each starting at 100; AmmunitionByte reads them by offset.
    /// </summary>
    public int[] AmmunitionCounters { get; } = NewAmmunitionCounters();
    public ushort[] EnemySharedWords { get; } = new ushort[256];
    public GearState[] Gears { get; } = NewGears();
    /// <summary>
    /// Parallel to Gears. A set flag means the table entry is live: it was assigned, touched
    /// through GearRecord or restored from a save.
    /// </summary>
    private readonly bool[] _gearLoaded = new bool[20];
    public NameTable Names { get; } = new();
    /// <summary>
    /// -1 means no guest; otherwise it is the number of active members ahead of the guest, clamped
    /// by GuestSlot.
    /// </summary>
    private int _guestAhead = -1;
    public bool GuestRecruited;
    public SaveRecordResume Resume { get; } = new();

    public int? ScratchPlaceY;
    public WorldMapTravelState WorldMap { get; } = new();

    /// <summary>
    /// Fallback bytes for CampaignByte when an offset maps to no typed field.
    /// </summary>
    public byte[] RecordCarried;

    /// <summary>
    /// Copies every field of the source record into the destination record; the two must differ and
    /// no encounter may be active.
    /// </summary>
    public void OverwriteCharacter(int source, int destination)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"A character record cannot be overwritten during an encounter.");
        if (source == destination) throw new System.ArgumentException($"A character record cannot overwrite itself.");
        Roster.Get(destination).OverwriteFrom(Roster.Get(source));
        if (destination == 9) RecordOverwrites |= 0x2000;
        else if (destination == 10) RecordOverwrites |= 0x1000;
    }

    /// <summary>
    /// Equal indices return without copying. GearRecord marks both records loaded, but no
    /// initializer runs on them.
    /// </summary>
    public void OverwriteGear(int source, int destination)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"A Gear record cannot be overwritten during an encounter.");
        if ((uint)source >= (uint)Gears.Length || (uint)destination >= (uint)Gears.Length)
            throw new System.ArgumentOutOfRangeException(nameof(source), $"fe e1 names Gear records {source} and {destination} of {Gears.Length}.");
        if (source == destination) return;
        var from = GearRecord(source);
        var to = GearRecord(destination);
        // The record's own id is its identity, not content - the destination keeps its own.
        CharacterState.CopyFields(from, to, typeof(GearState), field => field.Name is "Id" or "<Id>k__BackingField");
    }

    /// <summary>
    /// ClockMode, ClockTicks and script variable 0x0a feed the field clock step; the step's word
    /// comes back through the out parameter.
    /// </summary>
    public bool StepClock(out int word) => FieldInterpreter.StepGameClock(ClockMode, ref ClockTicks, Variables.Read(0x0a, false), out word);

    /// <summary>
    /// Example: PlayTime 7384 gives 123 seconds, returned as (0, 2, 3). The total is capped at 100
    /// hours, so larger values read 100:00:00.
    /// </summary>
    public (int Hours, int Minutes, int Seconds) PlayClock()
    {
        var playSeconds = (uint)System.Math.Min(PlayTime / 60, 100 * 3600);
        return ((int)(playSeconds / 3600), (int)((playSeconds / 60) % 60), (int)(playSeconds % 60));
    }

    private static int[] NewAmmunitionCounters()
    {
        var counters = new int[0x60];
        System.Array.Fill(counters, 100);
        return counters;
    }

    public BattleState? Battle { get; private set; }

    /// <summary>
    /// Throws if an encounter is already open; the new BattleState is built from this world.
    /// </summary>
    public BattleState BeginBattle(bool fieldParty = true)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"An encounter is already active.");
        AbilityTargetMask = 0;
        return Battle = new(this, fieldParty);
    }

    /// <summary>
    /// The slot counts only members that are Available and have their frame bit set, so gaps close
    /// up. If party slot 0 fails the test, slot 0 returns the member in party slot 1. The guest's
    /// slot yields null from PartyRecord and is never counted.
    /// </summary>
    public CharacterState? BattlePartyMember(int slot)
    {
        if ((uint)slot >= 3) throw new System.ArgumentOutOfRangeException(nameof(slot));
        var count = 0;
        for (var index = 0; index < 3; index ++)
        {
            var member = PartyRecord(index);
            if (member is { Available: true } && (PartyFrameMask & 1 << member.Id) != 0)
            {
                if (count ++ == slot) return member;
            }
        }
        return null;
    }

    /// <summary>
    /// Every filled battle entry below index FieldGuest lets its character drop encounter-only
    /// state before the encounter is cleared.
    /// </summary>
    public void EndBattle()
    {
        if (Battle is null) throw new System.InvalidOperationException($"No encounter is active.");
        for (var index = 0; index < FieldGuest; index ++)
        {
            if (Battle[index].Filled) Battle[index].Character.EndEncounter();
        }
        Battle = null;
    }

    /// <summary>The shared generator: seed = seed × 1103515245 + 12345 mod 2^32.</summary>
    public uint NextSeed()
    {
        // uint arithmetic wraps, which gives the mod 2^32.
        RandomSeed = RandomSeed * 1103515245 + 12345;
        RandomDrawn?.Invoke(RandomSeed);
        return RandomSeed;
    }

    /// <summary>
    /// Takes bits 16 to 30 of the new seed, a value from 0 to 32767.
    /// </summary>
    public int NextRandom() => (int)(NextSeed() >> 16 & 0x7fff);

    /// <summary>
    /// Both bounds are masked to a byte. A low of 255 returns 255, a high of 0 returns 0, and equal
    /// bounds return that value without drawing. Example: low 3 and high 7 give span 4, then draw %
    /// 5 plus 3, a value from 3 to 7. When the span is 255 or more, a whole byte draw is returned.
    /// </summary>
    public int RandomRange(int low, int high)
    {
        low &= EmptyPartySlot;
        high &= EmptyPartySlot;
        if (low == EmptyPartySlot) return EmptyPartySlot;
        if (high == 0) return 0;
        if (high == low) return low;
        var span = high - low;
        if (span < EmptyPartySlot)
        {
            var draw = NextRandom() & EmptyPartySlot;
            return (low + (span + 1 == 0 ? draw : draw % (span + 1))) & EmptyPartySlot;
        }
        return NextRandom() & EmptyPartySlot;
    }

    /// <summary>
    /// Offsets 8888 through 8983 map to AmmunitionCounters and return the low byte; 8886 reads as
    /// 0; any other offset throws.
    /// </summary>
    public int AmmunitionByte(int offset)
    {
        var item = offset - 8888;
        if ((uint)item < (uint)AmmunitionCounters.Length) return AmmunitionCounters[item] & 0xff;
        if (offset == 8886) return 0;
        throw new System.NotSupportedException($"The command table would read save+0x{offset:x}, which is no loaded-ammunition counter.");
    }

    /// <summary>
    /// Each record's Id starts equal to its index, which IsGearRecord relies on.
    /// </summary>
    private static GearState[] NewGears()
    {
        var gears = new GearState[20];
        for (var index = 0; index < gears.Length; index ++) gears[index] = new GearState { Id = index };
        return gears;
    }

    /// <summary>
    /// A negative id unassigns. A member that shares a table record gets a fresh private GearState,
    /// so the shared record stays untouched; a private record is just marked -1. A member with a
    /// private record who asks for an unloaded id has that object adopted as the table record.
    /// Otherwise the member binds to the existing table entry.
    /// </summary>
    public void AssignGear(CharacterState member, int id)
    {
        if (id < 0)
        {
            if (IsGearRecord(member.Gear)) member.BindGear(new GearState());
            else member.Gear.Id = -1;
            return;
        }
        if (id >= Gears.Length) throw new System.ArgumentOutOfRangeException(nameof(id), $"Gear record {id} does not exist (20 records).");
        if (!IsGearRecord(member.Gear) && !_gearLoaded[id])
        {
            member.Gear.Id = id;
            Gears[id] = member.Gear;
        }
        else member.BindGear(Gears[id]);
        _gearLoaded[id] = true;
    }

    /// <summary>
    /// The fresh callback runs only on the first touch of an unloaded record, so it can initialize
    /// that record once.
    /// </summary>
    public GearState GearRecord(int id, System.Action<GearState>? fresh = null)
    {
        if (!_gearLoaded[id])
        {
            fresh?.Invoke(Gears[id]);
            _gearLoaded[id] = true;
        }
        return Gears[id];
    }

    /// <summary>
    /// Rejects an id out of range or already loaded, so a save can't list a spare twice or list one
    /// that is already assigned.
    /// </summary>
    public void RestoreGearRecord(GearState gear)
    {
        if ((uint)gear.Id >= (uint)Gears.Length || _gearLoaded[gear.Id])
            throw new System.ArgumentException($"A save has an invalid spare Gear record.");
        Gears[gear.Id] = gear;
        _gearLoaded[gear.Id] = true;
    }

    public bool GearRecordLoaded(int id) => _gearLoaded[id];

    /// <summary>
    /// True only when this exact object is the table entry, not just a matching Id.
    /// </summary>
    private bool IsGearRecord(GearState gear) => (uint)gear.Id < (uint)Gears.Length && ReferenceEquals(Gears[gear.Id], gear);

    /// <summary>
    /// Checks active and inactive members, comparing by reference against the table entry.
    /// </summary>
    public bool GearHeld(int id)
    {
        foreach (var member in Roster.Active)
            if (member.Gear.Id == id && ReferenceEquals(member.Gear, Gears[id])) return true;
        foreach (var member in Roster.Inactive)
            if (member.Gear.Id == id && ReferenceEquals(member.Gear, Gears[id])) return true;
        return false;
    }

    /// <summary>
    /// Only loaded records that no character holds are written as spare_gears; held records are
    /// skipped here.
    /// </summary>
    private void WriteMenuState(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteNumber("play_time", PlayTime);
        writer.WriteStartArray("spare_gears");
        for (var index = 0; index < Gears.Length; index ++)
        {
            if (_gearLoaded[index] && !GearHeld(index)) Gears[index].WriteSave(writer);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// A missing key leaves the current value as it is; each spare goes through RestoreGearRecord
    /// and its checks.
    /// </summary>
    private void ReadMenuState(System.Text.Json.JsonElement source)
    {
        if (source.TryGetProperty("play_time", out var playTime)) PlayTime = playTime.GetUInt32();
        if (!source.TryGetProperty("spare_gears", out var spareGears)) return;
        foreach (var entry in spareGears.EnumerateArray())
        {
            var gear = new GearState();
            gear.ReadSave(entry);
            RestoreGearRecord(gear);
        }
    }

    /// <summary>
    /// The guest adds one to the count while _guestAhead is set.
    /// </summary>
    public int PartyCount => Roster.Active.Count + (_guestAhead >= 0 ? 1 : 0);

    /// <summary>
    /// Example: with Active [A, B] and the guest at slot 1, slot 0 is A, slot 1 is 11 and slot 2 is
    /// B. A slot past the members gives 255.
    /// </summary>
    public int PartyIdentity(int slot)
    {
        if ((uint)slot >= 3) throw new System.ArgumentOutOfRangeException(nameof(slot));
        var guest = GuestSlot;
        if (slot == guest) return FieldGuest;
        var member = guest >= 0 && slot > guest ? slot - 1 : slot;
        return member < Roster.Active.Count ? Roster.Active[member].Id : EmptyPartySlot;
    }

    /// <summary>
    /// Same slot mapping as PartyIdentity, but the guest slot and empty slots return null.
    /// </summary>
    public CharacterState? PartyRecord(int slot)
    {
        if ((uint)slot >= 3) throw new System.ArgumentOutOfRangeException(nameof(slot));
        var guest = GuestSlot;
        if (slot == guest) return null;
        var member = guest >= 0 && slot > guest ? slot - 1 : slot;
        return member < Roster.Active.Count ? Roster.Active[member] : null;
    }

    /// <summary>
    /// Asking for 255 always returns -1, even when a slot is empty.
    /// </summary>
    public int PartySlot(int identity)
    {
        for (var slot = 0; slot < 3; slot ++)
            if (PartyIdentity(slot) == identity) return identity == EmptyPartySlot ? -1 : slot;
        return -1;
    }

    /// <summary>
    /// A guest joins after the current active members and an existing guest is refused with false,
    /// as is an already-active member; a full party throws. A newly activated member has Mounted
    /// cleared.
    /// </summary>
    public bool JoinParty(int identity)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"Field party changes require a retired encounter.");
        if (identity == FieldGuest)
        {
            if (_guestAhead >= 0) return false;
            if (PartyCount >= Roster.Capacity) throw new System.InvalidOperationException($"The party has no free slot.");
            _guestAhead = Roster.Active.Count;
            return true;
        }
        foreach (var member in Roster.Active) if (member.Id == identity) return false;
        if (PartyCount >= Roster.Capacity) throw new System.InvalidOperationException($"The party has no free slot.");
        var added = Roster.Activate(identity);
        if (added) Roster.Get(identity).Mounted = false;
        return added;
    }

    /// <summary>
    /// Keeps the guest beside the same members. Example: with Active [A, B] and the guest at 1,
    /// removing A moves the guest to 0, and removing B leaves it at 1, which GuestSlot clamps to
    /// the new count.
    /// </summary>
    public bool LeaveParty(int identity)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"Field party changes require a retired encounter.");
        if (identity == EmptyPartySlot) return false;
        if (identity == FieldGuest)
        {
            var held = _guestAhead >= 0;
            _guestAhead = -1;
            return held;
        }
        var member = -1;
        for (var index = 0; index < Roster.Active.Count; index ++)
        {
            if (Roster.Active[index].Id == identity)
            {
                member = index;
                break;
            }
        }
        if (member < 0) return false;
        var guest = GuestSlot;
        Roster.Deactivate(identity);
        if (guest >= 0) _guestAhead = member < guest ? guest - 1 : guest;
        return true;
    }

    /// <summary>
    /// -1 means no guest. Otherwise the slot may not pass the active count, and the roster needs a
    /// free place for the guest.
    /// </summary>
    public void RestoreGuest(bool recruited, int slot)
    {
        if (slot < -1 || slot > Roster.Active.Count || (slot >= 0 && Roster.Active.Count >= Roster.Capacity))
            throw new System.ArgumentException($"The saved field guest has no party slot.");
        GuestRecruited = recruited;
        _guestAhead = slot;
    }

    /// <summary>
    /// Clamped so that removing members never leaves the guest past the end of the party.
    /// </summary>
    public int GuestSlot => _guestAhead < 0 ? -1 : System.Math.Min(_guestAhead, Roster.Active.Count);

    /// <summary>
    /// Example: offset 620 + 2 × 164 + 160 = 1108 returns record 2's Gear id, or 255 if it has
    /// none. Gear records start at 620 + 11 × 164 = 2424. The first 160 bytes of a loaded Gear
    /// record are typed fields, so a raw read there throws. Any other offset needs RecordCarried.
    /// </summary>
    public byte CampaignByte(int offset)
    {
        if ((uint)offset >= 0x2358) throw new System.ArgumentOutOfRangeException(nameof(offset), offset, "The campaign record is 0x2358 bytes.");
        var gearBase = CharacterRecords + 11 * CharacterRecordSize;
        var gearSize = CharacterRecordSize;
        if (offset >= CharacterRecords && offset < gearBase && (offset - CharacterRecords) % CharacterRecordSize == 160
            && Roster.TryGet((offset - CharacterRecords) / CharacterRecordSize, out var member))
            return member.Gear.Id >= 0 ? (byte)member.Gear.Id : (byte)EmptyPartySlot;
        if (offset >= gearBase && offset < gearBase + Gears.Length * gearSize && GearRecordLoaded((offset - gearBase) / gearSize) && (offset - gearBase) % gearSize < 160)
            throw new System.InvalidOperationException($"Campaign byte {offset:x} lies in the typed fields of Gear record {(offset - gearBase) / gearSize}.");
        var carried = RecordCarried;
        if (carried is null)
            throw new System.InvalidOperationException($"The campaign holds no byte at record offset {offset:x} (memory {0x8006d634L + offset:x8}): no typed field and no carried record.");
        return carried[offset];
    }

    /// <summary>
    /// Active ids are written before the character list, and the guest slot goes through GuestSlot,
    /// so the saved slot is the clamped one.
    /// </summary>
    public void WriteSave(System.Text.Json.Utf8JsonWriter writer)
    {
        if (Battle is not null) throw new System.InvalidOperationException($"A campaign save requires a retired encounter.");
        writer.WriteStartObject();
        writer.WriteNumber("gold", Gold);
        writer.WriteNumber("random_seed", RandomSeed);
        writer.WriteNumber("party_frame_mask", PartyFrameMask);
        writer.WriteStartArray("variables");
        foreach (var value in Variables.Words) writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteStartArray("geometry");
        writer.WriteNumberValue(GeometryRegisters.At21A0);
        writer.WriteNumberValue(GeometryRegisters.At21A4);
        writer.WriteNumberValue(GeometryRegisters.At21A2);
        writer.WriteNumberValue(GeometryRegisters.At21A6);
        writer.WriteNumberValue(GeometryRegisters.At21AA);
        writer.WriteNumberValue(GeometryRegisters.At21A8);
        writer.WriteEndArray();
        writer.WritePropertyName("world_map");
        WorldMap.WriteSave(writer);
        writer.WriteNumber("record_overwrites", RecordOverwrites);
        writer.WriteBoolean("advanced_deathblows", AdvancedDeathblows);
        WriteMenuState(writer);
        writer.WritePropertyName("resume");
        Resume.WriteSave(writer);
        writer.WriteStartArray("ammunition_counters");
        foreach (var counter in AmmunitionCounters) writer.WriteNumberValue(counter);
        writer.WriteEndArray();
        writer.WriteStartArray("active");
        foreach (var member in Roster.Active) writer.WriteNumberValue(member.Id);
        writer.WriteEndArray();
        writer.WriteStartObject("guest");
        writer.WriteBoolean("recruited", GuestRecruited);
        writer.WriteNumber("slot", GuestSlot);
        writer.WriteEndObject();
        writer.WriteStartArray("characters");
        foreach (var member in Roster.Active) member.WriteSave(writer);
        foreach (var member in Roster.Inactive) member.WriteSave(writer);
        writer.WriteEndArray();
        writer.WritePropertyName("names");
        Names.WriteSave(writer);
        writer.WritePropertyName("inventory");
        Inventory.WriteSave(writer);
        writer.WriteEndObject();
    }
}

public readonly record struct FieldGeometryRegisters(
    short At21A0,
    short At21A2,
    short At21A4,
    short At21A6,
    short At21A8,
    short At21AA)
{
    /// <summary>
    /// Requires an array of exactly six numbers, each read as a short.
    /// </summary>
    public static FieldGeometryRegisters Load(System.Text.Json.JsonElement source)
    {
        if (source.ValueKind != System.Text.Json.JsonValueKind.Array || source.GetArrayLength() != 6)
            throw new System.ArgumentException($"The source geometry register write requires six halfwords.");
        // The JSON order is At21A0, At21A4, At21A2, At21A6, At21AA, At21A8, not field order. This
        // must match the order in BramezoWorld.WriteSave.
        return new(
            source[0].GetInt16(),
            source[2].GetInt16(),
            source[1].GetInt16(),
            source[3].GetInt16(),
            source[5].GetInt16(),
            source[4].GetInt16());
    }
}

/// <summary>
/// Outside an encounter the value is stored directly. Inside one, changes are kept as added and
/// removed bits against the persistent value. Example: persistent 0011 and Set(0110, true) give
/// added 0100 and removed 0001, so Current is (0011 | 0100) &amp; ~0001 = 0110.
/// </summary>
internal struct StatusValue
{
    private int _persistent;
    private int _added;
    private int _removed;

    public readonly int Current(bool inEncounter) => inEncounter ? (_persistent | _added) & ~_removed : _persistent;
    public void Set(int value, bool inEncounter)
    {
        if (inEncounter)
        {
            _added = value & ~_persistent;
            _removed = _persistent & ~value;
        }
        else _persistent = value;
    }

    /// <summary>
    /// Drops the encounter deltas, so Current returns to the persistent value in both modes.
    /// </summary>
    public void Retire() => _added = _removed = 0;
}
