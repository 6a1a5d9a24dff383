using Bramezo.Battle;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Field;

/// <summary>The field's Gear rig slots -- the 801f8670 array that 801e5d44 fills
/// from a map's rig table (field disasm 2A06E-2A16C). A field map's rigs
/// are the 3D models core 0's stage program animates.
///
/// A Gear always runs on a battle core; the single field core is core 0, which is
/// single-threaded, so the VM runs inline.</summary>
public sealed class FieldGearRigs
{
    readonly FieldGearHost _host;
    readonly Battle.GearVm _vm;
    readonly Dictionary<int, (int Actor, Battle.GearController Controller)> _slots = new();

    /// <summary>How far each skeleton root axis moved back during a slot's last
    /// tick: the root position before the tick minus the one after it.</summary>
    readonly Dictionary<int, (int X, int Y, int Z)> _rootMotion = new();

    public FieldGearRigs(BattlingArctangent arctangent, Action<int, int, int, int, int, int> moveImage)
    {
        // The lookup reads _slots on each call, so the host sees slots bound or removed later.
        _host = new FieldGearHost(slot => _slots.TryGetValue(slot, out var bound) ? bound.Controller : null, moveImage);
        _vm = new Battle.GearVm(_host) { Arctangent = arctangent, ConditionValue = Battle.GearVm.Distance };
    }

    /// <summary>The field mecha's effect ribbons (scratch pad 26d0,
    /// field copy 801e5f74).</summary>
    public Battle.GearRibbon[] Ribbons => _host.Ribbons;

    /// <summary>Instructions the Gear VM has executed. Exposed for diagnostics
    /// that want to know whether a core's gears are progressing or sitting on a
    /// sync.</summary>
    public long Instructions => _vm.Executed;

    public bool Has(int slot) => _slots.ContainsKey(slot);

    /// <summary>Every filled slot with its owning actor and controller, for the
    /// presentation to lay the rig's meshes out.</summary>
    public IEnumerable<(int Slot, int Actor, Battle.GearController Controller)> Slots
    {
        get
        {
            foreach (var (slot, (actor, controller)) in _slots) yield return (slot, actor, controller);
        }
    }

    /// <summary>Fill a slot: 801f8670[slot] = 801e5d44(map, actor, slot).</summary>
    public Battle.GearController Bind(int actor, int slot, int resource, GearRigData rig)
    {
        var controller = new Battle.GearController
        {
            Skeleton = Battle.GearSkeleton.FromRig(rig),
            Name = $"field rig slot {slot} (actor {actor}, rig {resource} with {rig.Programs.Length} animations)",
            Slot = slot,
        };
        controller.Programs = rig.Program;
        controller.Configure(rig.Configuration, 4096);
        controller.Initialize();
        // The "played a model action" byte at 0x34 starts set.
        controller.Set8(52, 1);
        // A field rig is one model: its skeleton's vector layout is 0 (its
        // offsets are bytes from the record, not a pack shift).
        controller.Skeleton.Set8(0, 6, 1);
        // The rig file's motion scale, kept per slot: every sync re-applies it
        // multiplied by the actor's own scale.
        _scales[slot] = controller.MotionScale;
        // Binding an occupied slot replaces its controller, actor and base scale.
        _slots[slot] = (actor, controller);
        return controller;
    }

    readonly Dictionary<int, int> _scales = new();

    /// <summary>A rig file supplies its own play table and attach offset
    /// (two leading LBAs; field disasm 2A186-2A244).</summary>
    public Battle.GearController Bind(int actor, int slot, int resource, Func<int, byte[]> readFile)
        => Bind(actor, slot, resource,
            GearRigSource.Load(resource, readFile(1723 + resource * 2), readFile(1722 + resource * 2)));

    /// <summary>A word of a slot's rig controller; offsets 296, 300 and 304 read
    /// the root motion of the slot's last tick.</summary>
    public int Word(int slot, int offset)
    {
        if (!_slots.TryGetValue(slot, out var bound))
        {
            throw new InvalidOperationException($"Gear slot {slot} has no controller (801e8670[{slot}] is empty) for its word +0x{offset:x}.");
        }

        var root = _rootMotion.GetValueOrDefault(slot);
        // Before a slot's first tick there is no recorded motion, so 296, 300 and 304 read 0.
        return offset switch
        {
            < 269 => bound.Controller.S32(offset),
            296 => root.X,
            300 => root.Y,
            304 => root.Z,
            _ => throw new InvalidOperationException($"Gear slot {slot}: controller word +0x{offset:x} is not modelled."),
        };
    }

    public void Remove(int slot)
    {
        _slots.Remove(slot);
    }

    /// <summary>Pause: 801e3238((s32*)(801f8670[i]+0x34), 0) clears the
    /// structure's played flag.</summary>
    public void Pause(int slot)
    {
        // Pausing an empty slot does nothing, and so does starting one.
        if (_slots.TryGetValue(slot, out var bound))
        {
            bound.Controller.Set8(52, 0);
        }
    }

    /// <summary>Start the rig's animation: the dirty byte at 0x35 := 0 and the
    /// animation handed to the Gear VM.</summary>
    public void Start(int slot, int animation)
    {
        if (!_slots.TryGetValue(slot, out var bound))
        {
            return;
        }
        bound.Controller.Set8(53, 0);                 // dirty
        _vm.Start(bound.Controller, animation);
    }

    /// <summary>Writes the matrix of record `record` of slot `slot` into
    /// `frame`; false, leaving `frame` untouched, when the slot is empty.
    /// See <see cref="RecordFrameIfWritten"/>.</summary>
    public bool TryWriteRecordFrame(int slot, int record, ref GteMatrix frame)
    {
        var written = RecordFrameIfWritten(slot, record);
        // Null only means the slot is empty. A bad record on a filled slot still throws from
        // RecordFrame.
        if (!written.HasValue)
        {
            return false;
        }

        frame = written.Value;
        return true;
    }

    /// <summary>Null when `slot` is empty, so the caller leaves its old matrix
    /// in place.</summary>
    public GteMatrix? RecordFrameIfWritten(int slot, int record)
        => _slots.ContainsKey(slot) ? RecordFrame(slot, record) : null;

    /// <summary>The matrix of record `record` of a slot's skeleton: the
    /// object's own at record 0, composed with the record's for any other.</summary>
    public GteMatrix RecordFrame(int slot, int record)
    {
        if (!_slots.TryGetValue(slot, out var bound))
        {
            throw new GearProgramException($"801e72cc: rig slot {slot} is empty (801f8670[{slot}]); retail leaves the caller's matrix unwritten.");
        }

        var skeleton = bound.Controller.Skeleton;
        // The unsigned compare also rejects negative records.
        if ((uint)record >= (uint)skeleton.Count)
        {
            throw new GearProgramException($"801e72cc: rig slot {slot} has {skeleton.Count} skeleton records; record {record} asked.");
        }

        BattlingMatrix matrix = skeleton.Matrix(0, 12);
        if (record != 0)
        {
            BattlingMatrix bone = skeleton.Matrix(record, 44);
            BattlingMath.Compose(in matrix, in bone, out matrix);
        }

        return new GteMatrix(
            matrix.M00, matrix.M01, matrix.M02,
            matrix.M10, matrix.M11, matrix.M12,
            matrix.M20, matrix.M21, matrix.M22,
            matrix.Tx, matrix.Ty, matrix.Tz);
    }

    /// <summary>The slots' rig programs tick once every frame: each bound rig is
    /// first synced with its actor, takes the actor's world origin, and then
    /// runs a single tick.</summary>
    public void Frame(FieldInterpreter vm, IFieldHost host, Action<int, int, GearController>? posed = null)
    {
        foreach (var (slot, (actor, controller)) in _slots)
        {
            // The order matters: sync flags and facing first, then place the rig at the actor,
            // then tick. That way the tick sees this frame's state.
            Sync(vm, host, actor, controller);
            // The actor's world origin lands in the controller's position fields.
            if (host.TryActorPosition(actor, out var origin))
            {
                // The shift keeps the top halfword of each origin axis. Y goes to 0x60, which
                // LandingGround and FollowGround read back, so a field rig's ground is its actor's
                // height.
                controller.Set16(0x60, (short)(origin.Y >> 16));
                controller.Skeleton.Set32(0, 0x5c, (short)(origin.X >> 16));
                controller.Skeleton.Set32(0, 0x64, (short)(origin.Z >> 16));
            }

            Update(slot, controller, 1);
            // Binding a new slot from inside posed adds to _slots mid-enumeration, which
            // Dictionary rejects with an exception.
            posed?.Invoke(slot, actor, controller);
        }
    }

    /// <summary>Map 801e3eb4 (dd78): the field runs its slots' gears once per
    /// `ticks`, the ticks since the last pass. Typically 1; two after a hard frame.</summary>
    public void Frame(int ticks)
    {
        // This pass ticks without syncing or repositioning, and advances every slot by the same
        // tick count.
        foreach (var (slot, (_, controller)) in _slots)
        {
            Update(slot, controller, ticks);
        }
    }

    void Update(int slot, GearController controller, int ticks)
    {
        // The skeleton root's position before and after the tick; their
        // difference is the slot's root motion.
        int Root(int axis) => controller.Skeleton.S32(0, 0x5c + 4 * axis);
        var ox = Root(0);
        var oy = Root(1);
        var oz = Root(2);
        _vm.Frame(controller, ticks, 0);
        // Before minus after, so a root that moved from X 1000 to X 940 during the tick reports
        // +60. Offsets 296, 300 and 304 of Word return these values.
        _rootMotion[slot] = (ox - Root(0), oy - Root(1), oz - Root(2));
    }

    /// <summary>One frame's actor/control sync before the rig's own VM runs the frame.</summary>
    void Sync(FieldInterpreter? vm, IFieldHost host, int actor, GearController controller)
    {
        // With no interpreter, or an actor outside the entity table, the rig runs unsynced.
        if (vm == null || (uint)actor >= (uint)vm.Entities.Length)
        {
            return;
        }

        var entity = vm.Entities[actor];
        var field = host.Actor(actor);
        // Rigs are synced only while ObjectFlags bit 0x40 and Flags4 bit 0x2000 are both set.
        // Otherwise the rig keeps its last flags, facing and scale but still ticks.
        if ((entity.ObjectFlags & 0x40) == 0 || (entity.Flags4 & 0x2000u) == 0)
        {
            return;
        }

        var flags102 = controller.U16(0x4a);
        // Bit 0 of the halfword at 0x4a is set when any of these three actor conditions holds, and
        // cleared when none does.
        var stay = (entity.Flags0 & 0x10000u) != 0 || (field.Material & 0x200002) != 0 || (entity.Flags4 & 0x800u) != 0;
        controller.Set16(0x4a, stay ? flags102 | 1 : flags102 & ~1);
        // 801dc80c (dd78): !(entity+0 & 0x20).
        controller.Set8(52, (entity.ObjectFlags & 0x20) == 0 ? 1 : 0);
        // Flags4 bit 0x20000 decides who owns facing. When it is clear, the actor turns the rig.
        // When it is set, the rig's facing is copied back to both actor direction fields.
        if ((entity.Flags4 & 0x20000u) == 0)
        {
            // Facing is stored 0xc00 ahead of the actor's direction, so direction 0x100 is written
            // as 0xd00.
            controller.Skeleton.Set16(0, 0x56, field.Direction108 + 0xc00);
        }
        else
        {
            // The ushort cast wraps the subtraction, so a stored 0x400 reads back as 0xf800.
            var writtenDirection = (ushort)(controller.Skeleton.U16(0, 0x56) - 0xc00);
            field.Direction108 = writtenDirection;
            field.Direction106 = writtenDirection;
        }

        // Motion scale == obj+0x30 (ScaleX) * rig file's motion scale >> 12.
        controller.MotionScale = (short)(field.ScaleX * _scales.GetValueOrDefault(controller.Slot) >> 12);
        // Each synced frame clears Flags4 bit 0x200.
        entity.Flags4 &= ~0x200u;
    }

    sealed class FieldGearHost : IGearHost
    {
        public readonly Battle.GearRibbon[] Ribbons;
        readonly Func<int, Battle.GearController?> slots;
        readonly Action<int, int, int, int, int, int> move;

        public FieldGearHost(Func<int, Battle.GearController?> slots, Action<int, int, int, int, int, int> move)
        {
            this.slots = slots;
            this.move = move;
            Ribbons = [new Battle.GearRibbon(), new Battle.GearRibbon()];
        }

        public void MoveImage(int x, int y, int width, int height, int toX, int toY) => move(x, y, width, height, toX, toY);

        public (int Plane, int Ground) Ground(int x, int y, int z, int hint)
            => throw new GearProgramException("A field Gear's ground follow / goal height needs the mecha module's ground lookup, not yet traced.");

        // The landing ground is the controller's own Y position.
        public int LandingGround(GearController controller, int x, int z) => controller.S16(0x60);

        // The followed ground is the controller's own Y position.
        public int FollowGround(GearController controller, int x, int y, int z) => controller.S16(0x60);

        public int Random() => throw new GearProgramException("A field Gear's random branch (35) needs the field's kernel random, not yet wired.");
        public bool HasScreenSlots => false;
        public void HitCue() { }

        // The field's entity records carry no emitter, so starting one is a
        // silent no-op.
        public void StartEmitter(GearController controller, int index, int mode, byte[] data, int offset) { }

        public void TimelineEvent(GearController controller, int type, byte[] data, int offset)
        {
            switch (type)
            {
                case 1: case 5: return;                                  // cue / cue-2: nothing here

                case 2:                                                  // ribbon on/off
                    var ribbon = data[offset + 3];
                    // Switching off a ribbon past the two throws, while switching one on past them
                    // is ignored.
                    if (data[offset + 4] == 0)                          // off: restart the segment trail
                    {
                        if (ribbon >= Ribbons.Length)
                        {
                            throw new GearProgramException($"Field rig {controller.Name}: ribbon {ribbon} switched off past the field's two (801e5f74 writes outside them).");
                        }

                        Ribbons[ribbon].Width = 0;
                        break;
                    }

                    if (ribbon >= Ribbons.Length)
                    {
                        break;
                    }

                    var ring = Ribbons[ribbon];
                    // A nonzero byte 5 leaves the ribbon unowned (-1). Otherwise the emitting slot
                    // owns it.
                    ring.Owner = data[offset + 5] != 0 ? -1 : controller.Slot;
                    ring.Bone = data[offset + 6];
                    for (var i = 0; i < 3; i++)
                    {
                        // A byte of 0x80 becomes 0x800.
                        ring.Colour[i] = data[offset + 7 + i] << 4;     // 0-255 -> 0-4095
                        // Each offset axis is a signed little-endian halfword.
                        ring.Offset[i] = (short)(data[offset + 10 + i * 2] | data[offset + 11 + i * 2] << 8);
                    }

                    // Width is an unsigned little-endian halfword. Switching off sets it to 0.
                    ring.Width = data[offset + 16] | data[offset + 17] << 8;
                    break;

                case 8:                                                  // reaction toggle
                    {
                        // A reaction on a bound mecha slot of the mask needs a kind
                        // the field copy never writes, so it is refused.
                        var screen = controller.U16(0x10a);
                        for (var index = 0; index < 8; index++)
                        {
                            // The record is refused only when a mask bit names one of slots 0-7
                            // that is bound and byte 5 is nonzero. Any other record 8 passes with
                            // no effect.
                            if ((screen >> index & 1) != 0 && slots(index) != null && data[offset + 5] > 0) // flag 8, nonzero
                            {
                                throw new GearProgramException($"Field rig {controller.Name}: timeline record 8 at 0x{offset:x} starts a reaction on mecha slot {index} (mask {screen:x}), whose kind 801e6014 reads from 801e5d44's never-written stack halfword 0x50($sp).");
                            }
                        }

                        break;
                    }

                default:
                    throw new GearProgramException($"Field rig {controller.Name}: timeline record type {type} at 0x{offset:x} (field copy 801e5d44 table 801dc208) is not modelled yet.");
            }
        }
    }
}
