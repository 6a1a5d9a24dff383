using System.Runtime.CompilerServices;
using Bramezo.Field;

namespace Bramezo.Battling;

/// <summary>Battle sounds in four reservation slots. Each slot holds a kind, a tag made of the
/// sound number and its owner, an age, the sound handle, its channel mask and a point or anchor
/// for positional sounds. A request takes the first inactive slot, or for a new kind 0 sound
/// the first slot holding kind 0, else the oldest slot.</summary>
public sealed class BattlingSound
{
    /// <summary>
    /// The high 16 bits of every sound number built here; number 5 becomes 0x60005.
    /// </summary>
    public const int SetIdentifier = 6;
    public const int Slots = 4;

    /// <summary>One of the four reservation slots.</summary>
    public struct Slot
    {
        public byte Kind;
        public byte Active;
        public byte Channel;
        public byte Tag;
        public byte Started;
        public ushort Age;
        public int Sound;
        public int Mask;
        public BattlingVector Point;
        public Func<BattlingVector>? Anchor;
    }

    public readonly Slot[] Table = new Slot[4];
    private readonly IBattlingSoundOutput _output;
    private readonly BattlingProgram _program;

    public BattlingSound(BattlingProgram program, IBattlingSoundOutput output)
    {
        _program = program ?? throw new ArgumentNullException(nameof(program));
        _output = output ?? throw new ArgumentNullException(nameof(output));
    }

    /// <summary>Stops all sounds and gives each slot its channel and channel mask.</summary>
    public void Reset()
    {
        _output.StopAllSounds();
        // Slot masks run 0x300, 0xC00, 0x3000, 0xC000 and channels 0, 2, 4, 6, so no two slots
        // share mask bits or a channel.
        int mask = 0x300;
        for (int i = 0; i < 4; i++)
        {
            Table[i].Mask = mask;
            mask <<= 2;
            Table[i].Active = 0;
            Table[i].Age = 0;
            Table[i].Channel = (byte)(2 * i);
        }
    }

    /// <summary>
    /// Ages saturate at 0xFFFF instead of wrapping to 0, which would look like a fresh request.
    /// </summary>
    private void Age()
    {
        for (int i = 0; i < 4; i++)
            if (Table[i].Age != 0xFFFF) Table[i].Age++;
    }

    public void Request(int sound, int kind, BattlingVector? point, Func<BattlingVector>? anchor, int tag)
    {
        // When every slot is active with age 0, slot 3 is reused. Ties in age keep the earlier
        // slot because the comparison is strict.
        int free = 3, oldest = 0;
        for (int i = 0; i < 4; i++)
        {
            ref var slot = ref Table[i];
            // A kind 0 request replaces the first kind 0 slot even while it still plays.
            if (slot.Active == 0 || (kind == 0 && slot.Kind == 0)) { free = i; break; }
            if (oldest < slot.Age) { oldest = slot.Age; free = i; }
        }
        // Aging runs before the new slot is written, so only the other slots grow older and the
        // new one keeps age 0.
        Age();
        ref var dest = ref Table[free];
        dest.Kind = (byte)kind;
        dest.Sound = sound;
        dest.Active = 1;
        dest.Tag = (byte)tag;
        dest.Anchor = anchor;
        // With neither a point nor an anchor, the slot keeps the point left by its previous sound.
        if (point is { } position) dest.Point = position;
        else if (anchor is not null) dest.Point = anchor();
        dest.Age = 0;
        dest.Started = (byte)(kind == 0 ? 1 : 0);
        // Unpositioned sounds start at once at volume 0x7F and pan 0x40. Positional ones wait for
        // Update to see them not yet started.
        if (kind == 0) _output.PlayOnChannel(sound, dest.Channel, 0x7F, 0x40);
    }

    /// <summary>Plays an unpositioned effect cue tagged with the low byte of the frame count;
    /// number 0 does nothing.</summary>
    public void Effect(int number, int vsync)
    {
        // Only the low byte of the frame count is kept as the tag.
        if (number != 0) Request(SetIdentifier << 16 | number, 0, null, null, vsync & 255);
    }

    /// <summary>
    /// Moves flag bit 27 to bit 7, so a tag keeps the number in bits 0 to 6 and the owner in bit 7.
    /// Number 0x85 from such a fighter gives tag 0x85.
    /// </summary>
    private static int Owner(BattlingFighter fighter) =>
        unchecked((int)(uint)fighter.Flags) >>> 20 & 0x80;

    /// <summary>Requests a cue with its point and anchor; kind 0 is unpositioned, 1 keeps its
    /// point, 2 follows its anchor.</summary>
    public void Cue(BattlingFighter fighter, int number, int kind, BattlingVector? point,
        Func<BattlingVector>? anchor)
    {
        if (number != 0) Request(SetIdentifier << 16 | number, kind, point, anchor, number & 127 | Owner(fighter));
    }

    /// <summary>
    /// Gear ids other than these four share the last table.
    /// </summary>
    private uint Table16(BattlingFighter fighter) => fighter.Gear.Id switch
    {
        9 => 0x80091FA0,
        27 => 0x80091F80,
        29 => 0x80091F60,
        36 => 0x80091F70,
        _ => 0x80091F90,
    };

    private (int First, int Second)? Pair(BattlingFighter fighter, int gearEvent)
    {
        int index = _program.Bytes(Table16(fighter) + (uint)gearEvent, 1)[0];
        // Index 0xFF marks an event with no sounds. Other indexes pick a two-byte entry at index *
        // 2.
        if (index == 0xFF) return null;
        var entry = _program.Bytes(0x80091EE0u + (uint)index * 2, 2);
        return (entry[0], entry[1]);
    }

    /// <summary>Plays both sounds of a gear event; event 0 is not handled here.</summary>
    public void GearSound(BattlingFighter fighter, int gearEvent, int kind, BattlingVector? point,
        Func<BattlingVector>? anchor)
    {
        // Event 0 needs a random draw that this class does not make, so callers resolve it before
        // calling.
        if (gearEvent == 0) throw new InvalidOperationException(
            "Gear sound event 0 draws its event from the generator (8008ec00); the simulation must make that draw.");
        if (Pair(fighter, gearEvent) is not (int first, int second)) return;
        // A zero number in the pair is skipped, so an entry may carry one sound or none.
        foreach (int number in stackalloc[] { first, second })
            if (number != 0) Request(SetIdentifier << 16 | number, kind, point, anchor, number & 127 | Owner(fighter));
    }

    public void StopGearSound(BattlingFighter fighter, int gearEvent)
    {
        if (Pair(fighter, gearEvent) is not (int first, int second)) return;
        foreach (int number in stackalloc[] { first, second })
            if (number != 0) StopTag(number & 127 | Owner(fighter));
    }

    /// <summary>Stops every active slot whose tag matches and frees it.</summary>
    public void StopTag(int tag)
    {
        for (int i = 0; i < 4; i++)
            if (Table[i].Active != 0 && Table[i].Tag == (byte)tag)
            {
                _output.StopChannel(Table[i].Channel);
                Table[i].Active = 0;
            }
    }

    /// <summary>Frees the slots whose sound no longer holds any of their channels, then ages
    /// the slots.</summary>
    public void Refresh()
    {
        for (int i = 0; i < 4; i++)
            if ((_output.SoundChannels(Table[i].Sound) & Table[i].Mask) == 0) Table[i].Active = 0;
        Age();
    }

    /// <summary>Pans and sets the volume of the positional slots from their projection through
    /// the listener; a slot requested this frame starts playing.</summary>
    public void Update(in BattlingListener listener)
    {
        for (int i = 0; i < 4; i++)
        {
            ref var slot = ref Table[i];
            if (slot.Active == 0 || slot.Kind == 0) continue;
            // Kind 1 keeps its stored point. Any other positional kind follows its anchor while it
            // has one.
            var point = slot.Kind == 1 || slot.Anchor is null ? slot.Point : slot.Anchor();
            var projected = listener.Project(point);
            // X is clamped to the 320-wide screen, giving pans from 0 to 127. X 160 pans to 63.
            int x = Math.Clamp(projected.X, 0, 320);
            // Z 0 gives 127 and z 6144 gives 63. From about z 8420 on, the floor 0x28 holds, and
            // negative z is clamped to 127.
            int volume = Math.Clamp((12288 - projected.Z) * 0x7F / 12288, 0x28, 0x7F);
            int pan = x * 0x7F / 320;
            // A slot not yet started was requested since the last update. It is started here;
            // started slots are only retuned.
            if (slot.Started != 0)
            {
                _output.PanChannel(slot.Channel, pan);
                _output.SetChannelVolume(slot.Channel, volume);
            }
            else
            {
                _output.PlayOnChannel(slot.Sound, slot.Channel, volume, pan);
                slot.Started = 1;
            }
        }
        Age();
    }
}
