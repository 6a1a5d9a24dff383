/*
 * Holds one field object's state as a 180-byte model block plus many plain fields beside it; the
 * typed properties further down read and write fixed little-endian offsets inside the block. The
 * constructor seeds two of those properties, so their defaults live in the block rather than in
 * fields. SwapDrawnObject exchanges whole blocks between two actors, so every block-backed
 * property then reports the other actor's former values while the plain fields stay put.
 */
using System;
using System.Buffers.Binary;

namespace Bramezo.Field;

// One field object: its 180-byte model block and the engine words kept beside it.
public sealed class FieldActor {
    public const int ModelSize = 180;
    /// <summary>
    /// SwapDrawnObject replaces this array, so hold the actor rather than a cached reference to
    /// Model; every offset used below ends within the 180 bytes, the furthest being the word at 172
    /// that ends at 176.
    /// </summary>
    public byte[] Model { get; private set; } = new byte[ModelSize];
    public ushort Direction;
    public ushort Direction106, Direction108;
    public short ForwardX, ForwardZ;
    public ushort RotationX, RotationY, RotationZ;
    public ushort Animation, IdleAnimation;
    public Fixed3 Step, Velocity;
    public Fixed3 Motion40;
    public short Frames;
    public FieldSpriteSetup Drawing;
    public ushort Tilt;
    public bool DrawnAsMember;
    public ushort Width, Height, Depth, Radius;
    public int Material;
    public byte Counter3;
    public int Fall;
    public System.ValueTuple<int, int, int>? Drawn;
    public ushort Direction11C;
    public short JumpFrames;
    public byte Counter;
    public short Elevation;
    public Fixed3 Previous;
    public short StuckFrames;
    public short ScaleX = 4096, ScaleZ = 4096, ScaleY = 4096;
    public byte Linked = 0xff;
    public short TurnRate11E = 512;
    public ushort AnimationSpeed = 256;
    public ushort Character = 0xff;
    public ushort WalkAnimation = 0xff;
    public short[] Zone = new short[8];
    public readonly byte[] Colours = [128, 128, 128, 128, 128, 128];
    public readonly int[] PartWords = new int[32];
    public byte Carrier = 0xff;
    public readonly short[] Triangles = new short[4];
    public short File = -1;
    public short WalkHeight;
    public int SpriteDrawMode;
    public short SpriteLift;
    public ushort RigRecord = 0xffff;
    public Fixed3? Located;
    public (ushort Animation, ushort Flags, ushort Frame, short LazyStart)? CarrierRecord;

    /// <summary>
    /// These go through the properties, so the defaults are written into the model block: 256 into
    /// the packed rate bits and 65536 into the word at 28.
    /// </summary>
    public FieldActor() {
        ModelRate = 256;
        Gravity = 65536;
    }

    /// <summary>
    /// Each helper takes a byte offset into Model; AsSpan throws if the offset lies past the array.
    /// </summary>
    int ModelS32(int at) => BinaryPrimitives.ReadInt32LittleEndian(Model.AsSpan(at));
    ushort ModelU16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(Model.AsSpan(at));
    void SetModel32(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(Model.AsSpan(at), value);
    /// <summary>
    /// Only the low 16 bits are stored, so 70000 is written as 4464.
    /// </summary>
    void SetModel16(int at, int value) => BinaryPrimitives.WriteUInt16LittleEndian(Model.AsSpan(at), (ushort)value);

    /// <summary>
    /// The rate is a 12-bit field in bits 7 to 18 of the word at 172, and the setter keeps the
    /// word's other bits; 256 is stored as 0x8000, and 5000 is first masked to 904.
    /// </summary>
    public int ModelRate { get => (ModelS32(172) >>> 7) & 0xfff; set => SetModel32(172, (ModelS32(172) & ~0x7ff80) | ((value & 0xfff) << 7)); }
    /// <summary>
    /// The stored halfword is reinterpreted as signed, so 0xFFFF reads back as -1.
    /// </summary>
    public short ModelHeading { get => (short)ModelU16(50); set => SetModel16(50, value); }
    public ushort Model2C { get => ModelU16(44); set => SetModel16(44, value); } // 44
    public ushort Model82 { get => ModelU16(130); set => SetModel16(130, value); } // 130
    public int ModelSpeed { get => ModelS32(24); set => SetModel32(24, value); }    // 24
    public int Lift { get => ModelS32(16); set => SetModel32(16, value); }          // 16
    /// <summary>
    /// Three consecutive words at 0, 4 and 8 form the position, and the setter writes each word
    /// separately.
    /// </summary>
    public Fixed3 ModelPosition {
        get => new(ModelS32(0), ModelS32(4), ModelS32(8));
        set { SetModel32(0, value.X); SetModel32(4, value.Y); SetModel32(8, value.Z); }
    }
    public int Gravity {
        get => ModelS32(28);
        set => SetModel32(28, value);
    }
    public int ObjectC { get => ModelS32(12); set => SetModel32(12, value); }
    public int Object14 { get => ModelS32(20); set => SetModel32(20, value); }
    /// <summary>
    /// ObjectSpeed is the same word at 24 as ModelSpeed, so writing either one changes both.
    /// </summary>
    public int ObjectSpeed { get => ModelSpeed; set => ModelSpeed = value; }
    public short Ground { get => (short)ModelU16(132); set => SetModel16(132, value); }
    /// <summary>
    /// Only the model arrays move between the two actors; direction, animation and every other
    /// plain field stay with their own actor.
    /// </summary>
    public void SwapDrawnObject(FieldActor other) {
        (other.Model, Model) = (Model, other.Model);
    }
}
