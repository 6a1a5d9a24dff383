/*
 * Moves two sea objects on the world map, each acting for the program routines whose addresses it
 * carries. Every entry point first has Expect check listed program words, and hang resumes also
 * compare a digest, so a mismatched program throws before any state changes. Position, heading and
 * speed live in fixed word and half offsets of the task Slot, in fixed point with 12 fractional
 * bits. Init must run before Update, and Update writes the position back to WorldMapTravelState so
 * a later Init can resume from it. Both objects register a collision cylinder on every update.
 */
using System.Numerics;
using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// Ship that follows an eight-point looping route, steering smoothly and trailing its heading
/// through a 32-entry delay ring, and that slows down near the Yggdrasil position.
/// </summary>
public sealed class WorldMapThames : WorldMapSeaObjectTask
{
    public const uint InitRoutine = 0x80087c6c;
    public const uint UpdateRoutine = 0x80087fd0;
    public const uint HangRoutine = 0x80087f60;
    /// <summary>
    /// Table of half-words indexed by map.Configuration, two bytes per entry, giving the body
    /// instance index for this configuration.
    /// </summary>
    private const long Instances = 0x8009b674;
    private const long RouteX = 0x8009af80;
    private const long RouteZ = 0x8009af90;
    private const int WakeAngles = 0x1F8000A8;

    private readonly WorldMapPackage _map;
    private readonly WorldMapProgram _program;

    public WorldMapThames(WorldMapPackage map, int slot)
        : base(map, slot, InitRoutine, UpdateRoutine)
    {
        _map = map;
        _program = map.Program;
        // The table value is read as unsigned, so entries above 0x7fff stay positive.
        Instance = (ushort)_program.Half(Instances + map.Configuration * 2);
    }

    public int Instance { get; }
    /// <summary>
    /// Ring of 32 (x, z) heading pairs. The write index sits at Slot word 84 and the read index at
    /// word 88, one ahead. Each update therefore moves along the heading stored 31 updates earlier.
    /// </summary>
    public readonly short[] Headings = new short[64];
    /// <summary>
    /// Cutscene calls produced by the latest Update or hang resume; cleared at the start of each.
    /// </summary>
    public readonly List<WorldMapCutsceneCall> Calls = new();

    public void ClearHeadings() => Array.Clear(Headings);

    public override IEnumerable<int> Owned
    {
        // Yields five indices: the four hung children Instance-4 to Instance-1, then the body
        // Instance itself.
        get { for (var i = Instance - 4; i <= Instance; i++) yield return i; }
    }

    public override short Init(WorldMapSeaObjectFrame frame)
    {
        Init(frame.Instances, frame.Travel, frame.Progress); return 1;
    }

    public override short Update(WorldMapSeaObjectFrame frame)
    {
        Update(frame.Instances, frame.Travel, frame.Progress, frame.Cylinders);
        return 1;
    }

    private void Expect() => _program.Expect("Thames task", Words);

    private int RouteXAt(int index) => (ushort)_program.Half(RouteX + index * 2);
    private int RouteZAt(int index) => (ushort)_program.Half(RouteZ + index * 2);

    /// <summary>
    /// Advances the route index at Slot word 80 once the ship is within 8 (as DistanceXZ measures)
    /// of the current point. The mask makes index 7 wrap to 0. It then returns the normalized X and
    /// Z of the wrapped whole-unit vector from the ship to the point.
    /// </summary>
    private (int X, int Z) Toward()
    {
        var index = Slot.Word(80);
        if (Math.Abs(WorldMapSeaObjects.DistanceXZ(
                Slot.Word(40), Slot.Word(48),
                RouteXAt(index) << 12, RouteZAt(index) << 12)) < 8)
            Slot.Word(80, (index + 1) & 7);
        index = Slot.Word(80);
        // Route tables hold whole units while Slot words 40 and 48 hold fixed point, so the
        // position is shifted down by 12 before subtracting.
        int x = RouteXAt(index) - (Slot.Word(40) >> 12);
        int z = RouteZAt(index) - (Slot.Word(48) >> 12);
        WorldMapSeaObjects.WrapUnits(_map, ref x, ref z);
        BattlingMath.Normalize(x, 0, z, out var direction);
        return ((int)direction.X, (int)direction.Z);
    }

    private void Hang(WorldMapLandmarkInstance[] instances)
    {
        // Parents each of the four instances below Instance to the body, so they follow its
        // transform.
        for (int o = Instance - 4; o < Instance; o++)
            instances[o].Parent = Instance;
    }

    public override short Resume(uint routine, WorldMapSeaObjectFrame frame)
    {
        if (routine != HangRoutine) return base.Resume(routine, frame);
        Expect();
        Calls.Clear();
        // The digest covers the span from the hang routine to the update routine; any other value
        // throws, and the hierarchy is not touched.
        if (_program.Digest(HangRoutine, UpdateRoutine) !=
            "a4946e9dc05eefe6")
            throw new InvalidDataException("Unverified Thames hang routine 80087f60: digest " +
                                           _program.Digest(HangRoutine, UpdateRoutine) + ".");
        Hang(frame.Instances);
        return 1;
    }

    public void Init(WorldMapLandmarkInstance[] instances,
                     WorldMapTravelState travel, int progress)
    {
        Expect();
        Hang(instances);
        // Half 74 is the speed. 0x4000 is both its starting value and the cap Update enforces,
        // giving a step of 0x4000 >> 12 = 4 units per update.
        Slot.Half(74, 0x4000);
        Slot.Phase = 0;
        var body = instances[Instance];
        // Until the low 16 bits of progress reach 0xcd, the ship sits at a fixed spot with the
        // base rotation and never reads the route.
        if ((progress & 0xffff) < 0xcd)
        {
            Slot.Word(40, 0x00d8_0000);
            Slot.Word(48, 0x0728_0000);
            body.Rotation = _program.BaseMatrixValue();
            body.Turned = true;
            Slot.Word(44, _map.GroundHeight(Slot.Word(40), Slot.Word(48)));
            return;
        }
        // The first placement starts at route point 0 and sets the flag. Later ones restore the
        // route index and whole-unit position that Update saved, so the fractional part restarts
        // at zero.
        if (travel.ThamesPlaced == 0)
        {
            travel.ThamesPlaced = 1;
            Slot.Word(80, 0);
            Slot.Word(40, RouteXAt(0) << 12);
            Slot.Word(48, RouteZAt(0) << 12);
        }
        else
        {
            Slot.Word(80, travel.ThamesRoute);
            Slot.Word(40, travel.ThamesX << 12);
            Slot.Word(48, travel.ThamesZ << 12);
        }
        Slot.Word(44, _map.GroundHeight(Slot.Word(40), Slot.Word(48)));
        var (hx, hz) = Toward();
        // Fills all 32 ring entries with the first heading, so the delayed reads during the first
        // 31 updates still move toward the route.
        for (var i = 0; i < 32; i++)
        {
            Headings[i * 2] = (short)hx;
            Headings[i * 2 + 1] = (short)hz;
        }
        // The read index starts one past the write index at 0. Both advance together, so the read
        // slot is always the oldest entry.
        Slot.Word(88, 1);
        Slot.Word(84, 0);
        Slot.Word(56, Headings[2]);
        Slot.Word(60, 0);
        // Word 88 is 1 here, so this reads the z of entry 1, the same value as Headings[3].
        Slot.Word(64, Headings[Slot.Word(88) * 2 + 1]);
    }

    public void Update(WorldMapLandmarkInstance[] instances, WorldMapTravelState travel,
                       int progress, WorldMapCylinders cylinders)
    {
        Expect();
        Calls.Clear();
        var body = instances[Instance];
        void Stand()
        {
            body.X = Slot.Word(40) >> 12;
            body.Y = Slot.Word(44) >> 12;
            body.Z = Slot.Word(48) >> 12;
            body.Moved = true;
        }

        // Before the progress threshold the ship only follows the ground height at its fixed spot.
        // The travel save and cylinder registration below still run in both branches.
        if ((progress & 0xffff) < 0xcd)
        {
            Slot.Word(44, _map.GroundHeight(Slot.Word(40), Slot.Word(48)));
            Stand();
        }
        else
        {
            var (hx, hz) = Toward();
            // Blends 63 parts old to 1 part new: (old*63 + new)*64 >> 12 equals (old*63 + new)/64.
            // With old 4096 and new 0 this gives 4032.
            Slot.Word(56, (Slot.Word(56) * 63 + hx) * 64 >> 12);
            Slot.Word(64, (Slot.Word(64) * 63 + hz) * 64 >> 12);
            // Renormalizes the blend, including the Y component at word 60, so the stored heading
            // keeps unit length.
            BattlingMath.Normalize(Slot.Word(56), Slot.Word(60), Slot.Word(64),
                                   out var direction);
            Slot.Word(56, (int)direction.X);
            Slot.Word(60, (int)direction.Y);
            Slot.Word(64, (int)direction.Z);
            var heading = Slot.Word(84);
            Headings[heading * 2] = (short)Slot.Word(56);
            Headings[heading * 2 + 1] = (short)Slot.Word(64);
            // Masking with 31 keeps both ring indices inside the 32 pairs of Headings.
            Slot.Word(84, (heading + 1) & 31);
            body.Rotation = WorldMapSeaObjects.Frame(
                Slot.Word(56), Slot.Word(60), -Slot.Word(64));
            body.Turned = true;
            // The step is the speed's whole part. 0x4000 gives 4, and any speed below 4096 gives
            // 0, so the ship stops moving.
            int step = Slot.Half(74) >> 12;
            int row = Slot.Word(88);
            // The stored heading is multiplied by the step, so one update moves by up to 4 heading
            // vectors in fixed point.
            Slot.Word(40, Slot.Word(40) + Headings[row * 2] * step);
            Slot.Word(48, Slot.Word(48) + Headings[row * 2 + 1] * step);
            Slot.Word(88, (row + 1) & 31);
            int x = Slot.Word(40), z = Slot.Word(48);
            WorldMapSeaObjects.Wrap(_map, ref x, ref z);
            Slot.Word(40, x);
            Slot.Word(48, z);
            Slot.Word(44, _map.GroundHeight(x, z));
            Stand();
            // Whole-unit offset to the Yggdrasil position, wrapped like the route vector. The Y
            // value is taken as signed 16-bit.
            int wx = travel.YggdrasilX - (x >> 12);
            int wy = (short)travel.YggdrasilY;
            int wz = travel.YggdrasilZ - (z >> 12);
            WorldMapSeaObjects.WrapUnits(_map, ref wx, ref wz);
            int range = BattlingMath.SquareRoot0(wx * wx + wz * wz);
            int speed = Slot.Half(74);
            // Within 256 units and with Y at least -191, the ship stops at once. Within 768 it
            // loses 256 per update, floored at 0. Otherwise it gains 512 per update, capped at
            // 0x4000, so a full stop-to-top ramp takes 32 updates.
            if (range < 256 && wy >= -191) speed = 0;
            else if (range < 768 && wy >= -191) { speed = (short)(speed - 256); if (speed < 0) speed = 0; }
            else { speed = (short)(speed + 512); if (speed > 0x4000) speed = 0x4000; }
            Slot.Half(74, (short)speed);
            // Above 4096 a call is queued with the body position and the angles taken from the
            // transposed rotation. Otherwise a single-argument call is queued. ScratchAngles then
            // keeps the body position.
            if ((short)speed > 4096)
            {
                BattlingMath.Transpose(in body.Rotation, out var matrix);
                if (!_program.AnglesOf(in matrix, out var pitch, out var yaw, out var roll))
                    throw new InvalidOperationException("80097070 over the Thames's frame keeps the scratch angles of an earlier call (row 2 x and z both 0).");
                Calls.Add(new WorldMapCutsceneCall(0x80089160, new[] { 19, 1,
                    (short)body.X, (short)body.Y, (short)body.Z, WakeAngles, pitch, yaw, roll }));
                ScratchAngles = ((short)body.X, (short)body.Y, (short)body.Z);
            }
            else Calls.Add(new WorldMapCutsceneCall(0x800894c8, new[] { 19 }));
        }
        // Saves whole-unit position and route index for the next Init; fractional bits are
        // dropped.
        travel.ThamesX = (ushort)(Slot.Word(40) >> 12);
        travel.ThamesZ = (ushort)(Slot.Word(48) >> 12);
        travel.ThamesRoute = (ushort)Slot.Word(80);
        // Registers the cylinder at the ship position with Y raised by 192*1024, using the extents
        // 128 and 176.
        cylinders.Register(SlotIndex, Slot.Word(40), Slot.Word(44) + 192 * 1024,
                           Slot.Word(48), 128, 176);
    }

    /// <summary>
    /// Address and expected-word pairs that Expect checks on every Init, Update and hang resume.
    /// Editing an entry changes which programs are accepted.
    /// </summary>
    private static readonly (long Address, uint Expected)[] Words =
    {
        (0x80087c98, 0x9431b674), (0x80088020, 0x9423b674), (0x80087cec, 0x2c6300cd),
        (0x8008804c, 0x2c6300cd), (0x80087cc0, 0x24024000), (0x80087cf8, 0x3c0200d8),
        (0x80087d00, 0x3c020728), (0x80087d58, 0x0c024e5e), (0x80087de8, 0x0c024e5e),
        (0x80088060, 0x0c024e5e), (0x80088330, 0x0c024e5e), (0x80087d6c, 0x9442ee7e),
        (0x80087d80, 0xa422ee7e), (0x80087d8c, 0x9442af80), (0x80087da8, 0x9425af90),
        (0x800880b0, 0x9422af80), (0x800880d4, 0x9422af90), (0x80087e38, 0x0c025055),
        (0x800880e8, 0x0c025055), (0x80087e5c, 0x28420008), (0x8008810c, 0x28420008),
        (0x80087e74, 0x30420007), (0x80088124, 0x30420007), (0x80087ec4, 0x0c024d4d),
        (0x8008817c, 0x0c024d4d), (0x800883ac, 0x0c024d4d), (0x80087ed0, 0x0c01235f),
        (0x80088188, 0x0c01235f), (0x800881d8, 0x0c01235f), (0x800881a0, 0x00061980),
        (0x800881ac, 0x00021180), (0x800881b4, 0x00021303), (0x80088200, 0xa423cd68),
        (0x80088218, 0xa423cd6c), (0x80088228, 0x3042001f), (0x80088310, 0x3042001f),
        (0x80088258, 0x0c021ee1), (0x800882c4, 0x00021703), (0x800882f8, 0x00021703),
        (0x80088320, 0x0c024cd5), (0x80088388, 0x8442ee62), (0x80088398, 0x9442ee64),
        (0x800883d8, 0x0c012313), (0x800883e4, 0x28620100), (0x800883ec, 0x28620300),
        (0x800883fc, 0x2842ff41), (0x80088418, 0x2842ff41), (0x8008842c, 0x2442ff00),
        (0x80088450, 0x24420200), (0x80088460, 0x28424001), (0x80088468, 0x24024000),
        (0x80088478, 0x28421001), (0x800884bc, 0x24040013), (0x800884c4, 0x0c022458),
        (0x800884d4, 0x0c022532), (0x800884d8, 0x24040013), (0x800884ec, 0xa422ee78),
        (0x80088500, 0xa422ee7a), (0x80088510, 0xa422ee7c), (0x80088518, 0x3c030003),
        (0x80088524, 0x24060080), (0x80088534, 0x240700b0), (0x80088538, 0x0c022ff5),
        (0x80087ee8, 0xa422cd68), (0x80087ef8, 0xa422cd6c), (0x80087f00, 0x28620100),
        (0x80087f0c, 0xae020058), (0x80087f8c, 0x0c02122d), (0x80087f98, 0x0c02122d),
        (0x80087fa4, 0x0c02122d), (0x80087fb0, 0x0c02122d), (0x80087fb4, 0x2485ffff),
        (0x80087c9c, 0x0c021fd8), (0x80087d1c, 0xacc20020), (0x80087d0c, 0x24a5a180),
        (0x80087f80, 0x9430b674), (0x80087fb8, 0x24020001),
    };
}

/// <summary>
/// Object drifting in a straight line, with two independently spinning groups of copies and a stop
/// near the Yggdrasil position.
/// </summary>
public sealed class WorldMapDrift : WorldMapSeaObjectTask
{
    public const uint InitRoutine = 0x80088570;
    public const uint UpdateRoutine = 0x80088720;
    public const uint HangRoutine = 0x8008868c;
    private const long Instances = 0x8009b688;
    /// <summary>
    /// List of four-byte entries of two half-words, parent offset then child offset, both relative
    /// to Instance. The list ends at a parent half of -1.
    /// </summary>
    private const long Hangs = 0x8009afa0;

    private readonly WorldMapPackage _map;
    private readonly WorldMapProgram _program;

    public WorldMapDrift(WorldMapPackage map, int slot)
        : base(map, slot, InitRoutine, UpdateRoutine)
    {
        _map = map;
        _program = map.Program;
        Instance = (ushort)_program.Half(Instances + map.Configuration * 2);
    }

    public int Instance { get; }

    public override IEnumerable<int> Owned
    {
        // Yields 14 indices from Instance up to Instance+13. Instance+12 is the moving body.
        get { for (var i = Instance; i < Instance + 14; i++) yield return i; }
    }

    public override short Init(WorldMapSeaObjectFrame frame)
    {
        Init(frame.Instances, frame.Travel); return 1;
    }

    public override short Update(WorldMapSeaObjectFrame frame)
    {
        Update(frame.Instances, frame.Travel, frame.Cylinders); return 1;
    }

    private void Expect() => _program.Expect("drifting object task", Words);

    /// <summary>
    /// Splits each coordinate into its low 16 bits and its whole-unit part so Init can rebuild the
    /// fixed-point value.
    /// </summary>
    private void Keep(WorldMapTravelState travel)
    {
        int full = Slot.Word(40), depth = Slot.Word(48);
        travel.DriftLowX = (ushort)full;
        travel.DriftX = (ushort)(full >> 12);
        travel.DriftLowZ = (ushort)depth;
        travel.DriftZ = (ushort)(depth >> 12);
    }

    private void Hang(WorldMapLandmarkInstance[] instances)
    {
        for (long link = Hangs; _program.Half(link) != -1; link += 4)
            instances[Instance + _program.Half(link + 2)].Parent =
                Instance + _program.Half(link);
    }

    public override short Resume(uint routine, WorldMapSeaObjectFrame frame)
    {
        if (routine != HangRoutine) return base.Resume(routine, frame);
        Expect();
        // The digest over the hang-to-update span must match exactly, or the resume throws before
        // any parent is set.
        if (_program.Digest(HangRoutine, UpdateRoutine) !=
            "a03fc9e3923057af")
            throw new InvalidDataException("Unverified drifting object hang routine 8008868c: digest " +
                                           _program.Digest(HangRoutine, UpdateRoutine) + ".");
        Hang(frame.Instances);
        return 1;
    }

    public void Init(WorldMapLandmarkInstance[] instances, WorldMapTravelState travel)
    {
        Expect();
        Hang(instances);
        // Words 84 and 92 are the per-update angle steps, 4 and 12, for the angles at words 80 and
        // 88.
        Slot.Word(84, 4);
        Slot.Phase = 0;
        Slot.Word(80, 0);
        Slot.Word(88, 0);
        Slot.Word(92, 12);
        Slot.Word(44, -0x280000);
        if (travel.DriftPlaced == 0)
        {
            travel.DriftPlaced = 1;
            Slot.Word(40, 0);
            Slot.Word(48, 0x0480_0000);
        }
        else
        {
            // Rebuilds the fixed-point position from the saved parts by shifting the signed whole
            // part up 12 and adding the stored low bits.
            Slot.Word(40, ((short)travel.DriftX << 12) + travel.DriftLowX);
            Slot.Word(48, ((short)travel.DriftZ << 12) + travel.DriftLowZ);
        }
        // Equal X and Z velocity components with zero Y, so the object drifts along a fixed
        // diagonal.
        Slot.Word(64, 2896);
        Slot.Word(56, 2896);
        Slot.Word(60, 0);
        Slot.Half(74, 1);
        Keep(travel);
    }

    public void Update(WorldMapLandmarkInstance[] instances, WorldMapTravelState travel,
                       WorldMapCylinders cylinders)
    {
        Expect();
        // Both angles wrap into 0 to 4095 by the mask. Angle 80 reaches 4092 after 1023 steps of
        // 4.
        Slot.Word(80, (Slot.Word(80) + Slot.Word(84)) & 0xfff);
        Slot.Word(88, (Slot.Word(88) + Slot.Word(92)) & 0xfff);
        ScratchAngles = (0, (short)Slot.Word(80), 0);
        var matrices = new BattlingMatrix[2];
        BattlingMath.RotMatrixYXZ(0, (short)Slot.Word(80), 0, ref matrices[0]);
        BattlingMath.RotMatrixYXZ(0, (short)Slot.Word(88), 0, ref matrices[1]);
        // Each copy is applied only if the low half of the program word equals 32 + index*84. For
        // index 5 that is 452. Index 5 takes the slow rotation and indices 0 to 3 take the fast
        // one.
        foreach (var (address, index, which) in Copies)
        {
            if ((_program.Code(address) & 0xffff) != 32 + index * 84u)
                throw new InvalidDataException(
                    $"Unverified drifting object copy: {address:x8} holds {_program.Code(address):x8}.");
            var copy = instances[Instance + index];
            copy.Rotation = matrices[which];
            copy.Turned = true;
        }
        int x = Slot.Word(40), z = Slot.Word(48);
        int toward = travel.YggdrasilX - (x >> 12);
        int height = (short)travel.YggdrasilY;
        int away = travel.YggdrasilZ - (z >> 12);
        WorldMapSeaObjects.WrapUnits(_map, ref toward, ref away);
        int range = BattlingMath.SquareRoot0(toward * toward + away * away);
        // Speed is 1 unless the object is within 768 units and the Yggdrasil Y is below -576, in
        // which case it is 0 and the drift halts.
        Slot.Half(74, range < 768 && height < -576 ? 0 : 1);
        int speed = Slot.Half(74);
        // With speed 1 the object moves by the full velocity each update, and with 0 it holds
        // still.
        x += Slot.Word(56) * speed;
        z += Slot.Word(64) * speed;
        WorldMapSeaObjects.Wrap(_map, ref x, ref z);
        Slot.Word(40, x);
        Slot.Word(48, z);
        // Only the body at Instance+12 gets a position. The copies receive rotations only.
        var body = instances[Instance + 12];
        body.X = x >> 12; body.Y = Slot.Word(44) >> 12; body.Z = z >> 12;
        body.Moved = true;
        // Registers the cylinder at the body position with extents 384 and 192, then saves the
        // position for the next Init.
        cylinders.Register(SlotIndex, x, Slot.Word(44), z, 384, 192);
        Keep(travel);
    }

    /// <summary>
    /// Triples of program address, copy offset from Instance, and which matrix to apply (0 for
    /// angle 80, 1 for angle 88).
    /// </summary>
    private static readonly (uint Address, int Index, int Which)[] Copies =
    {
        (0x80088824, 5, 0), (0x8008887c, 3, 1), (0x800888c0, 2, 1), (0x80088900, 1, 1),
        (0x80088940, 0, 1),
    };

    /// <summary>
    /// Address and expected-word pairs that Expect checks before every Init, Update and hang resume
    /// of the drifting object.
    /// </summary>
    private static readonly (long Address, uint Expected)[] Words =
    {
        (0x80088594, 0x2463ee88), (0x800885a0, 0xaca20054), (0x800885b4, 0xaca2005c),
        (0x800885cc, 0x3c02ffd8), (0x800885d4, 0x3c020480), (0x800885e4, 0x8442ee82),
        (0x800885ec, 0x9484ee80), (0x80088608, 0x8442ee86), (0x80088610, 0x9463ee84),
        (0x80088624, 0x24020b50), (0x80088640, 0xa423ee80), (0x80088654, 0xa422ee82),
        (0x80088660, 0xa422ee84), (0x80088674, 0xa423ee86), (0x8008869c, 0x8c42c610),
        (0x800886c4, 0x9432b688), (0x800886ec, 0x0c02122d), (0x80088778, 0x9432b688),
        (0x80088784, 0x30630fff), (0x80088790, 0x30420fff), (0x800887d4, 0x0c012a4b),
        (0x800887e8, 0x0c012a4b), (0x80088978, 0x9463ee60), (0x80088990, 0x8442ee62),
        (0x800889a0, 0x9442ee64), (0x800889b4, 0x0c024d4d), (0x800889e0, 0x0c012313),
        (0x800889e8, 0x28420300), (0x80088a00, 0x2842fdc0), (0x80088a10, 0xa620004a),
        (0x80088a14, 0xa622004a), (0x80088a5c, 0x0c024cd5), (0x80088ac0, 0xac4303f8),
        (0x80088ad0, 0x24060180), (0x80088ad4, 0x0c022ff5), (0x80088ad8, 0x240700c0),
        (0x80088ae4, 0xa422ee80), (0x80088af8, 0xa422ee82), (0x80088b04, 0xa422ee84),
        (0x80088b18, 0xa423ee86),
    };
}
