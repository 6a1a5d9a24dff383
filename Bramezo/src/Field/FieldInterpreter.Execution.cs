using System.Buffers.Binary;

namespace Bramezo.Field;

/// <summary>
/// The field-script opcode interpreter.
///
/// Each frame every active actor runs its highest-priority slot for a short quantum. An
/// opcode that cannot finish sets `Yielded`, and at the end of a slot that ends the quantum.
/// </summary>
public sealed partial class FieldInterpreter
{
    /// <summary>
    /// 0x100 codes for the single-byte page and 0x100 more for the page that follows fe.
    /// </summary>
    private readonly Action<FieldInterpreter>?[] _handlers = new Action<FieldInterpreter>?[0x200];

    public short TurnRate = 128;
    /// <summary>
    /// The party trail the followers replay: a ring of recorded leader steps and each
    /// follower's place in it.
    /// </summary>
    public readonly FieldPartyTrail Trail = new();

    public int FacingSnapFrames = 4;

    public int StagedLoad = 255;

    public readonly int[] GearActors = [255, 255, 255];

    /// <summary>The rig slots whose animations start with the field.</summary>
    public readonly FieldRigSlots Rigs = new();

    public readonly FieldSoundSources SoundSources = new();

    /// <summary>The model block an object is drawn with, or null for none.</summary>
    public Func<int, Disc.FieldModelBlock?> ObjectModel { get; set; }
        = _ => null;

    /// <summary>
    /// Builds a session over a script. <paramref name="objectFlags"/> gives each actor's
    /// object flags; without it every actor gets 0xF00.
    /// </summary>
    public FieldInterpreter(FieldScript script, FieldVariableBank variables, IFieldHost host,
        IReadOnlyList<ushort>? objectFlags = null)
    {
        Script = script;
        Variables = variables;
        Host = host;
        Entities = new FieldScriptEntity[script.ActorCount];
        for (int i = 0; i < Entities.Length; i++)
        {
            Entities[i] = new FieldScriptEntity
            {
                ObjectFlags = objectFlags == null ? (ushort)0xF00
                              : i < objectFlags.Count ? objectFlags[i] : (ushort)0,
            };
        }
        RegisterLogic();
        RegisterSound();
        RegisterActors();
        RegisterCamera();
        RegisterControl();
        RegisterDialogue();
        RegisterEncounters();
        RegisterJump();
        RegisterWalkTo();
        RegisterWalkTo3D();
        RegisterBattle();
        RegisterMovies();
        RegisterRigs();
        RegisterPictures();
        RegisterExits();
        RegisterParticles();
        RegisterMenus();
        RegisterParty();
        RegisterTriggers();
        RegisterCameraOrbit();
        RegisterCampaign();
        RegisterDrawing();
        RegisterWords();
        RegisterRecords();
        RegisterValues();
        RegisterGearBoarding();
    }

    /// <summary>A field session built from a decoded field archive.</summary>
    public static FieldInterpreter ForArchive(Bramezo.Disc.FieldArchive archive,
                                              FieldVariableBank variables,
                                              IFieldHost host)
    {
        ushort[] flags = new ushort[archive.ObjectsCount];
        for (int i = 0; i < flags.Length; i++)
        {
            // Bit 0x40 adds 0x20. Followers never moves an object with 0x20, and bit 0x40 also
            // zeroes the rotation below.
            flags[i] = (ushort)((archive.Object(i).Flags & 0x40) != 0
                ? archive.Object(i).Flags | 0x20 : archive.Object(i).Flags);
        }
        var interpreter = new FieldInterpreter(new FieldScript(archive.Script), variables, host,
            flags);
        for (int i = 0; i < flags.Length; i++)
        {
            Bramezo.Disc.FieldArchive.FieldObject entry = archive.Object(i);
            FieldActor actor = host.Actor(i);
            actor.RotationX = (ushort)entry.RotationX;
            actor.RotationY = (ushort)entry.RotationY;
            actor.RotationZ = (ushort)entry.RotationZ;
            if ((entry.Flags & 0x40) != 0)
            {
                actor.RotationX = actor.RotationY = actor.RotationZ = 0;
            }
        }
        // A sprite object has no model; the rest decode the field's models on first use.
        Bramezo.Disc.FieldModel[]? models = null;
        interpreter.ObjectModel = actor =>
        {
            // The unsigned cast also turns negative indices away.
            if ((uint)actor >= (uint)flags.Length)
            {
                return null;
            }
            Bramezo.Disc.FieldArchive.FieldObject placement = archive.Object(actor);
            if (placement.Sprite)
            {
                return null;
            }
            // Decoded on the first request that needs a model and kept for all later calls.
            models ??= Bramezo.Disc.FieldModelDecoder.DecodeSet(archive.Models);
            if (placement.Model >= models.Length)
            {
                throw new InvalidOperationException(
                    $"object {actor} names model {placement.Model} of the field's {models.Length}");
            }
            // A model with no blocks draws nothing.
            return models[placement.Model].Blocks.Length == 0
                ? null : models[placement.Model].Blocks[0];
        };
        interpreter.CreateEntities(flags.Length);
        return interpreter;
    }

    /// <summary>Creates the scene entity of each object the script has an actor for.</summary>
    public void CreateEntities(int objects)
    {
        for (int actor = 0; actor < Math.Min(objects, Entities.Length); actor++)
        {
            CreateEntity(actor);
        }
    }

    public FieldScript Script { get; }
    public FieldVariableBank Variables { get; }
    public IFieldHost Host { get; }
    public FieldScriptEntity[] Entities { get; }

    /// <summary>The actor every handler acts on.</summary>
    public int Actor { get; private set; }
    public FieldScriptEntity Entity => Entities[Actor];

    /// <summary>Draws an actor's sprite and counts the drawing.</summary>
    private void DrawSprite(int actor, in FieldSpriteSetup setup)
    {
        Host.ActorSprite(actor, setup);
        DrawingsMade++;
    }
    private void DrawPartySprite(int actor, int character, int slot, int clutBank = 1)
    {
        Host.PartyMemberSprite(actor, character, slot, clutBank);
        DrawingsMade++;
    }
    private void DrawAbsent(int actor)
    {
        Host.AbsentPartyMember(actor);
        DrawingsMade++;
    }

    /// <summary>Opcodes run so far.</summary>
    public long Executed { get; private set; }

    public ReadOnlySpan<byte> Code => Script.Code.Span;

    /// <summary>Binds a handler; opcodes have exactly one. Registering twice is a logic error.</summary>
    public void Register(int code, Action<FieldInterpreter> handler)
    {
        if ((uint)code >= 0x200)
        {
            throw new ArgumentOutOfRangeException(nameof(code));
        }
        if (_handlers[code] != null)
        {
            throw new InvalidOperationException($"Opcode {Name(code)} already has a handler.");
        }
        _handlers[code] = handler;
    }

    /// <summary>Whether <paramref name="code"/> has a handler bound.</summary>
    public bool IsImplemented(int code) => (uint)code < 0x200 && _handlers[code] != null;

    /// <summary>The handlers bound right now, for commands that enumerate what exists.</summary>
    public static Func<int, bool> ImplementedSet()
    {
        // A blank 0x84-byte script is enough, because the constructor binds every handler
        // regardless of the code.
        var probe = new FieldInterpreter(
            new FieldScript(new byte[0x84]),
            new FieldVariableBank(new ScriptVariables(0, 0x400), new ScriptVariables(0x400, 0x400)),
            new UnboundFieldHost([]));
        return probe.IsImplemented;
    }

    /// <summary>The opcode as written: two hex digits, or fe and two for the extended page.</summary>
    private static string Name(int code)
        => code < 0x100 ? $"{code:x2}" : $"fe{code & 0xFF:x2}";

    /// <summary>Runs one opcode from the current actor; an opcode with no handler throws with the bytes it stopped on.</summary>
    public void Step()
    {
        ReadOnlySpan<byte> code = Code;
        int pc = Entity.Pc;
        OpcodeInfo info = FieldOpcodes.At(code, pc);
        Action<FieldInterpreter>?[] handlers = _handlers;
        var handler = handlers[info.Code];
        if (handler == null)
        {
            // The attribution: the script, the slot and the bytes the interpreter stopped on.
            int length = info.Flow == OpcodeFlow.Unknown ? 0 : info.Length;
            string dump = FieldOpcodes.Bytes(code, pc, length > 0 ? length : 12);
            throw new FieldScriptException(
                $"opcode not implemented (actor {Actor}, slot {Entity.CurrentSlot}, "
                + $"retail handler {info.Handler:x8})",
                pc, info.Code, dump);
        }
        handler(this);
        // Counted after the handler returns, so an opcode that throws is not counted.
        Executed++;
    }

    /// <summary>
    /// Runs opcodes from the current slot until the quantum ends.
    ///
    /// Returns once `budget` opcodes have run, when the scripts are suspended, and after
    /// an opcode that sets `Yielded` once the slot has ended.
    /// </summary>
    public void Run(int budget)
    {
        // Cleared once per run. An opcode that yields stays yielded for the rest of the run.
        Yielded = false;
        Budget = budget;
        if (budget <= 0)
        {
            return;
        }
        // A run that reaches the limit without a yield is counted and ended.
        int run = 0;
        do
        {
            // Checked before each step. Hitting the limit records the actor and pc and returns
            // without throwing.
            if (run >= RunawayLimit)
            {
                Runaways++;
                LastRunaway = (Actor, Entity.Pc);
                return;
            }
            Step();
            // Start runs with SlotEnded false, which lifts the budget. Yielded stays set once an
            // opcode sets it, and the run stops only when a slot end sets SlotEnded as well.
            if (!SlotEnded)
            {
                // Outside a slot, the run is not bounded by the quantum.
                Budget = Unlimited;
            }
            if (Suspended)
            {
                return;
            }
            if (Yielded && SlotEnded)
            {
                return;
            }
            run++;
        }
        while (run < Budget);
    }

    /// <summary>Selects the actor every opcode acts on.</summary>
    public void Select(int actor)
    {
        if ((uint)actor >= (uint)Entities.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(actor),
                $"Actor {actor} of {Entities.Length}.");
        }
        Actor = actor;
    }

    /// <summary>
    /// Sets every actor's entry cursor, then runs each actor's program once in index
    /// order; an actor that drew nothing gets a blank sprite. Then starts the rig
    /// animations.
    /// </summary>
    public void Start()
    {
        // Every actor's entry cursor, before any program runs.
        for (int actor = 0; actor < Entities.Length; actor++)
        {
            Select(actor);
            // Entry 2 is the talk entry. The mark set below makes TalkContact never start a talk
            // on this actor.
            int sleeping = Script.Entry(actor, 2);
            Entity.Pc = (ushort)sleeping;
            // An actor whose entry 2 starts on a zero opcode is marked.
            if (sleeping < Code.Length && Code[sleeping] == 0x00)
            {
                Entity.Flags4 |= 0x400_0000;
            }
            // The cursor ends on entry 0. Entry 2 was only loaded here for the check above.
            Entity.Pc = (ushort)Script.Entry(actor, 0);
        }
        // Each actor's program runs once; one that drew nothing gets a blank sprite.
        for (int actor = 0; actor < Entities.Length; actor++)
        {
            Select(actor);
            // Reset per actor, so the count covers only this actor's program.
            DrawingsMade = 0;
            SlotEnded = false;
            Run(Unlimited);
            if (DrawingsMade == 0)
            {
                var draw = new FieldSpriteSetup(0, 0, 0, 0, 128, 0);
                DrawSprite(actor, draw);
                Host.Actor(actor).Drawing = draw;
                Host.Actor(actor).DrawnAsMember = false;
                Entity.Flags4 |= 0x800;
            }
        }
        // Set only after every program has run. Suspended is false until then, so no entry run is
        // cut short by the field's state.
        Started = true;
        // Each rig starts its animation once at field entry.
        for (int slot = 0; slot < Rigs.Count; slot++)
        {
            Host.StartRigAnimation(slot, Rigs.Animation[slot]);
        }
    }

    /// <summary>Set once <see cref="Start"/> has run; until then nothing suspends the scripts.</summary>
    public bool Started { get; set; }

    /// <summary>
    /// Whether the scripts stop for now: once started, while the field is not prepared,
    /// not ready, or its exit is cleared.
    /// </summary>
    public bool Suspended => Started
        && (Host.Control.Prepared == 0 || Host.Control.Ready == 0 || Host.Control.Exit == 0);

    /// <summary>
    /// One frame of scripts: each active actor runs its highest-priority slot for a
    /// quantum of eight opcodes. A suspension ends the frame, and a party member sits it
    /// out while the party is suspended.
    /// </summary>
    public void Frame()
    {
        Yielded = false;
        Host.PlayerControlTicked = false;
        // The dialogue count is per frame.
        DialoguesOpened = 0;
        // Only the first actor runs while the host asks for it.
        int actors = Host.FirstActorOnly ? Math.Min(1, Entities.Length) : Entities.Length;
        for (int actor = 0; actor < actors; actor++)
        {
            FieldScriptEntity entity = Entities[actor];
            if ((entity.ObjectFlags & 0x0F00) == 0 || (entity.Flags4 & 0x0010_0000) != 0)
            {
                continue;
            }
            // Checked per actor, so an opcode that suspends the field ends the frame before the
            // next actor.
            if (Suspended)
            {
                return;
            }
            // Cleared before the party check, so a member sitting out this frame loses it too.
            // Followers skips any actor without this bit.
            entity.Flags0 &= ~0x0100_0000u;
            Select(actor);
            if (Host.PartyActorsSuspended)
            {
                bool member = false;
                for (int place = 0; place < 3; place++)
                {
                    int party = Host.PartyActor(place);
                    // 255 marks an empty party place.
                    if (party != 255 && party == actor)
                    {
                        member = true;
                        break;
                    }
                }
                if (member)
                {
                    continue;
                }
            }
            // Priority 15 never runs.
            int highest = 15;
            for (int scan = 0; scan < 8; scan++)
            {
                int priority = entity.Slots[scan].Priority;
                if (highest >= priority)
                {
                    highest = priority;
                    entity.CurrentSlot = (byte)scan;
                }
            }
            if (highest == 15)
            {
                // No live slot: slot 0 restarts at entry 1.
                FieldScriptSlot slot = entity.Slots[0];
                slot.Pc = (ushort)Script.Entry(actor, 1);
                entity.CurrentSlot = 0;
                // Bits 16 to 21 are replaced with 0x1C, and the slot restarts at entry 1.
                slot.Flags = (slot.Flags & ~0x003F0000u) | 0x001C0000u;
            }
            // The slot's pc is worked on in the entity and written back after the quantum.
            entity.Pc = entity.Current.Pc;
            SlotEnded = true;
            // An entity with bit 1 never runs here, and TalkContact passes over it.
            if ((entity.Flags0 & 1u) == 0)
            {
                Run(8);
            }
            entity.Current.Pc = entity.Pc;
        }
    }

    public int U8(int offset) => Code[Entity.Pc + offset];
    public int U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(Code[(Entity.Pc + offset)..]);
    public int S16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(Code[(Entity.Pc + offset)..]);

    /// <summary>Reads a script variable, signed or unsigned as the script declares it.</summary>
    public int Get(int variable) => Variables.Read(variable, Script.IsUnsigned(variable));

    /// <summary>
    /// Writes a script variable. <see cref="StoreWatch"/> sees every write, and a write
    /// past the variable area is offered to the host first.
    /// </summary>
    public void Set(int variable, int value)
    {
        StoreWatch?.Invoke(Actor, Entity.Pc, variable, value);
        // Variables below 0x800 always go to the bank. The host may claim a higher one by
        // returning true; the unsigned cast sends negatives to the host as well.
        if ((uint)variable >= 0x800
            && Host.WriteOutsideVariables(variable, value))
            return;
        Variables.Write(variable, value);
    }

    /// <summary>
    /// A word operand: with bit 0x8000 set it is an immediate, otherwise it names a
    /// variable.
    /// </summary>
    public int ImmediateOrVariable(int offset)
    {
        int word = U16(offset);
        // 0x8005 gives 5; 0x0005 gives the value of variable 5. An immediate is at most 0x7FFF.
        return (word & 0x8000) == 0 ? Get(word) : word & 0x7FFF;
    }

    /// <summary>An operand that is an immediate where <paramref name="flags"/> has <paramref name="mask"/> set, otherwise a variable.</summary>
    public int Operand(int offset, int flags, int mask)
        => (flags & mask) == 0 ? Get(U16(offset)) : S16(offset);

    /// <summary>Reads an actor operand, resolving the party-member markers.</summary>
    public int ActorOperand(int offset)
    {
        int value = U8(offset);
        return value switch
        {
            255 => Host.PartyActor(0),
            254 => Host.PartyActor(1),
            253 => Host.PartyActor(2),
            251 => Actor,
            _ => value,
        };
    }

    /// <summary>
    /// An actor operand that falls back on the party leader when it names no actor, 255.
    /// </summary>
    public int ActorOperandOrLeader(int offset)
    {
        int actor = ActorOperand(offset);
        // A literal 255 already resolves to the leader; this fallback matters when 254 or 253
        // resolve to 255.
        return actor == 255 ? Host.PartyActor(0) : actor;
    }

    /// <summary>Advances to the next opcode.</summary>
    public void Advance(int length) => Entity.Pc = (ushort)(Entity.Pc + length);

    /// <summary>Jumps within the current slot.</summary>
    public void JumpTo(int pc) => Entity.Pc = (ushort)pc;

    /// <summary>
    /// Ends the current slot: marks it ended, frees its script and yields.
    /// </summary>
    public void EndSlot()
    {
        FieldScriptSlot current = Entity.Current;
        current.Flags |= 0x003C_0000u;
        current.Script = 0xFF;
        SlotEnded = true;
        // Ending a slot ends the quantum.
        Yielded = true;
    }

    public FieldScriptException Error(string message)
        => new(message + $" (actor {Actor})", Entity.Pc, FieldOpcodes.At(Code, Entity.Pc).Code,
            FieldOpcodes.Bytes(Code, Entity.Pc, 8));

    public int Runaways { get; private set; }
    /// <summary>The actor and program counter of the most recent runaway; zero before the first.</summary>
    public (int Actor, int Pc) LastRunaway { get; private set; }
    /// <summary>Call stack overruns counted so far.</summary>
    public long CallStackOverflows { get; private set; }
    /// <summary>Actor index and PC of the last overrun; both zero before the first.</summary>
    public (int Actor, int Pc) LastCallStackOverflow { get; private set; }

    /// <summary>
    /// Moves each party follower along the trail the leader left, or stands it idle
    /// while the followers are told to stand.
    /// </summary>
    public void Followers()
    {
        int leader = Host.ControlledActor;
        for (int actor = 0; actor < Entities.Length; actor++)
        {
            FieldScriptEntity entity = Entities[actor];
            if ((entity.Flags0 & 0x0100_0000u) == 0 || actor == leader || (entity.ObjectFlags & 0x20) != 0)
            {
                continue;
            }
            FieldActor body = Host.Actor(actor);
            if (Trail.FollowersStand != 0)
            {
                if ((short)body.Animation != (short)body.IdleAnimation)
                {
                    Animate(actor, (short)body.IdleAnimation);
                }
                continue;
            }
            int member = PartySlotOf((short)body.Character);
            if (member < 0)
            {
                continue;
            }
            FieldPartyTrail.Record record = Trail.Records[Trail.Index[member]];
            Fixed3 velocity = ModelVelocity(actor, (short)record.Direction);
            body.ObjectC = velocity.X;
            body.Object14 = velocity.Z;
            Host.FaceDirection(actor, (short)record.Direction);
            if (Trail.KeepUp == 1)
            {
                // The trail is a ring of 32 records. A leader index of 31 puts the follower at 0.
                Trail.Index[member] = Trail.Index[0] + 1 & 31;
            }
            else
            {
                if ((record.Flags0 & 0x800u) == 0)
                {
                    entity.Flags4 &= ~0x1000u;
                    if ((body.Material & 0x420000) == 0)
                    {
                        if (Trail.Recorded == -1)
                        {
                            // Standing on its ground, the follower waits.
                            if (body.Ground == (short)(Host.ActorPosition(actor).Y >> 16))
                            {
                                if ((short)body.Animation == 6)
                                {
                                    entity.Flags4 |= 0x1000u;
                                    continue;
                                }
                                if ((short)body.Animation != (short)body.IdleAnimation)
                                {
                                    Animate(actor, (short)body.IdleAnimation);
                                }
                                continue;
                            }
                        }
                        else if ((Trail.Index[0] + (member == 1 ? 10 : 20) & 31) != Trail.Index[member])
                        {
                            continue;
                        }
                    }
                }
                // A follower that reaches the leader's index stands idle.
                if (Trail.Index[member] == Trail.Index[0])
                {
                    entity.Flags0 &= ~0x800u;
                    Animate(actor, (short)body.IdleAnimation);
                    continue;
                }
            }
            if ((record.Flags0 & 0x800u) != 0)
            {
                entity.Flags0 |= 0x800u;
            }
            else
            {
                entity.Flags0 &= ~0x800u;
            }
            // Read again because the keep-up branch may have moved this member's index.
            record = Trail.Records[Trail.Index[member]];
            if ((short)record.Animation != (short)body.Animation)
            {
                Animate(actor, (short)record.Animation);
            }
            Host.SetActorLayer(actor, record.Layer);
            body.ObjectC = record.VelocityX;
            body.Lift = record.Lift;
            body.Object14 = record.VelocityZ;
            Array.Copy(record.Triangles, body.Triangles, 4);
            Host.SetSurfaceNormal(actor, (record.NormalX, record.NormalY, record.NormalZ));
            // Records hold whole units. Shifting by 16 gives the 16.16 positions that the reads of
            // Y >> 16 elsewhere undo.
            Host.MoveActorTo(actor, new Fixed3(record.X << 16, record.Y << 16, record.Z << 16));
            body.Ground = (short)record.Ground;
            body.Located = Host.ActorPosition(actor);
            body.Direction = record.Direction;
            body.Direction106 = record.Direction;
            Host.ActorChanged(actor, ActorChange.Direction);
            // Steps one record back, wrapping 0 to 31.
            Trail.Index[member] = Trail.Index[member] - 1 & 31;
        }
    }

    private void Animate(int index, int animation)
    {
        // Negative animations play as 0.
        Host.Actor(index).Animation = (ushort)(animation < 0 ? 0 : animation);
        PlayAnimation(index);
    }

    /// <summary>
    /// Finds what the actor at <paramref name="index"/> talks to or touches. With the talk
    /// button held, the first actor it faces within reach starts its talk entry (2);
    /// an actor close enough starts its touch entry (3).
    /// </summary>
    public void TalkContact(int index)
    {
        // Keeps the top three bits of a 12-bit angle: eight octants of 512.
        static int Octant(int angle) => angle & 0xE00;
        FieldActor self = Host.Actor(index);
        Fixed3 position = Host.ActorPosition(index);
        int y = (short)(position.Y >> 16);
        // Vertical overlap: each actor's base must lie within the other's height.
        int top = y - self.Height;
        // Reaches add the target's radius and are compared squared. Radii of 16 each give a talk
        // range below 48 + 16 = 64, a squared distance under 4096.
        int touchReach = self.Radius + 8;
        int talkReach = self.Radius + 32;
        int heading = self.Direction106 & 0xFFF;
        int x = (short)(position.X >> 16);
        int z = (short)(position.Z >> 16);
        // Only the first actor talked to in one call gets its talk entry.
        bool talked = false;
        int priority = 7;
        bool talkPressed = (Host.PressedButtons & 0x20) != 0;
        // True when (heading - angle) wrapped to 12 bits is below 700 or at least 3397, that is,
        // within about 700 units of the target direction either way. A difference of 100 passes;
        // 2000 gives 1300, below 2697, and fails.
        bool Facing(int angle) => (uint)((heading - (angle & 0xFFF) & 0xFFF) - 700) >= 2697u;
        for (int other = 0; other < Entities.Length; other++)
        {
            FieldScriptEntity entity = Entities[other];
            void Mark(int bits)
            {
                entity.Flags12C = entity.Flags12C & ~0xE00u | (uint)bits;
            }
            // Skips entities that never run and the actor this one rides on.
            if ((entity.Flags0 & 1u) != 0 || self.Carrier == other)
            {
                continue;
            }
            FieldActor target = Host.Actor(other);
            Fixed3 at = Host.ActorPosition(other);
            int entry = 255;
            int targetY = (short)(at.Y >> 16);
            int dx = (short)(at.X >> 16) - x + target.ForwardX;
            int dz = (short)(at.Z >> 16) - z + target.ForwardZ;
            // With bit 0x100 set, contact needs no distance. With only 0x80, the latch resets.
            if ((entity.Flags4 & 0x180u) != 0)
            {
                if ((entity.Flags4 & 0x100u) != 0)
                {
                    if (talkPressed && !talked && (entity.Flags4 & 0x400_0000u) == 0)
                    {
                        if ((entity.Flags0 & 0x22_0000u) == 0)
                        {
                            talked = true;
                            entry = 2;
                            // Talk gets priority 3 and touch 4. Frame picks the lowest number, so
                            // a started talk slot outranks a touch slot.
                            priority = 3;
                            Mark(Octant(-Host.Ratan2(dz, dx)));
                        }
                    }
                    else if ((entity.Flags0 & 0xA2_0000u) == 0)
                    {
                        entry = 3;
                        priority = 4;
                        Mark((-(Host.Ratan2(dz, dx) >> 9) & 7) << 9);
                        if (ContactLatch == 0 && (entity.Flags0 & 0x800_0000u) != 0)
                        {
                            ContactLatch = 1;
                            self.Lift = 0;
                        }
                    }
                }
                else
                {
                    ContactLatch = 0;
                }
            }
            // These actors use a box test with a margin of 16 instead of the radii.
            if ((entity.Flags0 & 0x2000u) != 0)
            {
                if (targetY >= top && y >= targetY - target.Height && other != index
                    && InsideBox(x, z, other, 16))
                {
                    if (talkPressed && !talked && (entity.Flags4 & 0x400_0000u) == 0)
                    {
                        if ((entity.Flags0 & 0x22_0000u) == 0)
                        {
                            int angle = -Host.Ratan2(dz, dx);
                            // Facing is required only where the target sets 0x4_0000.
                            if ((entity.Flags4 & 0x4_0000u) == 0 || Facing(angle))
                            {
                                talked = true;
                                entry = 2;
                                priority = 3;
                                Mark((angle >> 9 & 7) << 9);
                            }
                        }
                    }
                    else if ((entity.Flags0 & 0xA2_0000u) == 0)
                    {
                        entry = 3;
                        priority = 4;
                        Mark((-(Host.Ratan2(dz, dx) >> 9) & 7) << 9);
                    }
                }
            }
            else
            {
                int distance = Square(dx) + Square(dz);
                if (distance < Square(talkReach + target.Radius) && targetY >= top
                    && y >= targetY - target.Height && other != index)
                {
                    bool talking = false;
                    bool blocked = false;
                    // A talk press that fails on the flags or on facing sets blocked, which also
                    // stops the touch entry for this actor in this call.
                    if (talkPressed && !talked && (entity.Flags4 & 0x400_0000u) == 0)
                    {
                        if ((entity.Flags0 & 0x22_0000u) != 0)
                        {
                            blocked = true;
                        }
                        else
                        {
                            int angle = -Host.Ratan2(dz, dx);
                            if (!Facing(angle))
                            {
                                blocked = true;
                            }
                            else
                            {
                                talked = true;
                                talking = true;
                                entry = 2;
                                priority = 3;
                                Mark((angle >> 9 & 7) << 9);
                            }
                        }
                    }
                    if (!blocked && !talking && (entity.Flags0 & 0xA2_0000u) == 0
                        && distance < Square(touchReach + target.Radius))
                    {
                        entry = 3;
                        priority = 4;
                        Mark((-(Host.Ratan2(dz, dx) >> 9) & 7) << 9);
                    }
                }
            }
            // An entry already held is not started twice. With no free, unreserved slot, nothing
            // starts.
            if (entry != 255 && !Holds(entity, entry))
            {
                for (int slot = 0; slot < 8; slot++)
                {
                    FieldScriptSlot free = entity.Slots[slot];
                    if (free.IsFree && !free.Reserved)
                    {
                        free.Pc = (ushort)Script.Entry(other, entry);
                        free.Script = (byte)entry;
                        free.Priority = priority;
                        target.Direction106 |= 0x8000;
                        target.Direction = target.Direction106;
                        Host.ActorChanged(other, ActorChange.Direction);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The Control mode door, the player hold, the save screen, the screen margins, the
    /// distance lights and the field changes.
    ///
    ///   <c>335</c> enables menus, <c>336</c> disables them, <c>337</c>/<c>338</c> show or
    ///   hide the compass, <c>339</c> leaves Control mode and <c>340</c> enters it.
    ///   <c>20</c>/<c>21</c> clear or set the player's hold. <c>86</c> opens the save
    ///   screen. <c>398</c> sets the screen margins and <c>392</c>/<c>393</c> the distance
    ///   lights.
    /// </summary>
    private void RegisterControl()
    {
        // Extended-page opcodes begin with fe and their own byte, so their operands start at
        // offset 2 and the shortest advances 2.
        Register(0x14F, vm => { vm.Host.MenuDisabled = false; vm.Advance(2); });
        Register(0x150, vm => { vm.Host.MenuDisabled = true; vm.Advance(2); });
        Register(0x151, vm => { vm.Host.CompassHidden = false; vm.Advance(2); });
        Register(0x152, vm => { vm.Host.CompassHidden = true; vm.Advance(2); });
        Register(0x153, vm =>
        {
            vm.Host.Control.PlayerHold = 0;
            vm.Host.MenuDisabled = false;
            vm.Host.CompassHidden = false;
            vm.Host.Camera.FollowFlags &= 0x3FFF;
            vm.Advance(2);
        });
        Register(0x154, vm => vm.LockControl());

        Register(0x14, vm => { vm.Host.Control.PlayerHold = 0; vm.Advance(1); });
        // Yields without advancing until the field runs and is ready, so the same opcode retries
        // next frame.
        Register(0x15, vm =>
        {
            FieldControl control = vm.Host.Control;
            if (control.Running == 0 || control.Ready == 0)
            {
                vm.Yielded = true;
                return;
            }
            control.PlayerHold = -1;
            vm.Advance(1);
        });
        Register(0x56, vm =>
        {
            // Op_SaveOption.
            FieldControl control = vm.Host.Control;
            if (control.Running == 0 || control.Ready == 0 || vm.Host.FieldBusy)
            {
                vm.Yielded = true;
                return;
            }
            SaveRecordResume record = vm.Host.Menus.Resume;
            vm.RecordFrame();
            control.PlayerHold = -1;
            // Clearing Ready suspends the scripts once started. Run returns after this opcode and
            // Frame stops before the next actor.
            control.Ready = 0;
            // Mode bits 0x80, 0x40, 0x20 and 0x10 make the words at 1, 3, 5 and 7 immediates. The
            // opcode byte, four words and this mode byte make the 10 bytes advanced.
            byte mode = (byte)vm.U8(9);
            // The four fields take the same mask, so an operand with its bits set keeps them.
            record.Field = vm.Operand(1, mode, 0x80) & Unlimited;
            record.Position = vm.Operand(3, mode, 0x40) & Unlimited;
            int heading = vm.Operand(5, mode, 0x20);
            // Where every bit of the Unlimited mask is set, the camera heading stands in. The
            // result is turned half a circle (2048 of 4096) and wrapped to 12 bits, so 3000
            // becomes 952.
            record.Camera = (((heading & Unlimited) == Unlimited ? vm.Host.Camera.Heading : heading)
                             & Unlimited & 0xFFF) + 2048 & 0xFFF;
            record.Entry = vm.Operand(7, mode, 0x10) & Unlimited;
            control.RecordFrozen = true;
            vm.Yielded = true;
            vm.Advance(10);
        });

        Register(0x18E, vm =>
        {
            vm.Host.Control.ScreenMarginX = vm.ImmediateOrVariable(2);
            vm.Host.Control.ScreenMarginY = vm.ImmediateOrVariable(4);
            vm.Advance(6);
        });

        Register(0x188, vm =>
        {
            FieldLighting light = vm.Host.Lighting;
            int mode = vm.U8(18);
            int row = vm.Operand(2, mode, 0x80);
            if ((uint)row >= 3)
            {
                // Only rows 0 to 2 exist; anything else stops the script.
                throw vm.Error($"fe 88: distance light row {row} (retail writes past the three rows)");
            }
            // Each entry is the mode mask for one operand, not a divisor. Near values use 0x40,
            // 0x20 and 0x10, far values 8, 4 and 2, and the range 1; the row uses 0x80.
            int[] divisors = [64, 32, 16, 8, 4, 2];
            for (int i = 0; i < 3; i++)
            {
                // Three values per row: row 2 fills entries 6, 7 and 8.
                light.DistanceNear[row * 3 + i] = (short)vm.Operand(4 + 2 * i, mode, divisors[i]);
            }
            for (int i = 0; i < 3; i++)
            {
                light.DistanceFar[row * 3 + i] = (short)vm.Operand(10 + 2 * i, mode, divisors[3 + i]);
            }
            light.DistanceRange[row] = vm.Operand(16, mode, 1);
            vm.Advance(19);
        });
        Register(0x189, vm =>
        {
            FieldLighting light = vm.Host.Lighting;
            int mode = vm.U8(10);
            int row = vm.Operand(2, mode, 0x80);
            if ((uint)row >= 3)
            {
                throw vm.Error($"fe 89: distance light row {row} (retail writes past the three rows)");
            }
            light.DistanceAnchor[row * 3 + 0] = (short)vm.Operand(4, mode, 0x40);
            // Stored out of order: the operand at 6 goes to entry 2 and the one at 8 to entry 1.
            light.DistanceAnchor[row * 3 + 2] = (short)vm.Operand(6, mode, 0x20);
            light.DistanceAnchor[row * 3 + 1] = (short)vm.Operand(8, mode, 0x10);
            int actor = vm.ActorOperand(11);
            // No actor is stored as -1.
            light.DistanceActor[row] = (short)(actor == 255 ? -1 : actor);
            // The fe page bytes, four words, the mode at 10 and the actor byte at 11.
            vm.Advance(12);
        });
        Register(0x174, vm => vm.Advance(4));
        // Halts without advancing, so the opcode repeats every quantum. 0x5A advances once.
        Register(0x5B, vm => vm.Halt());
        Register(0x5A, vm => { vm.Halt(); vm.Advance(1); });
        Register(0x98, vm => vm.ChangeField());
        Register(0x12, vm =>
        {
            FieldControl control = vm.Host.Control;
            if (control.Running == 0 || control.Ready == 0 || vm.Host.FieldBusy)
            {
                vm.Yielded = true;
                return;
            }
            vm.ChangeField();
            control.TransitionMode = vm.ImmediateOrVariable(0);
            control.TransitionTicks = vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });

        Register(0x13D, vm => vm.LightMatrix(0, 3));
        Register(0x13E, vm => vm.LightMatrix(16, 1));
        Register(0x10C, vm =>
        {
            short[] stage = vm.Host.Lighting.Words21a0;
            // Stored in the order 0, 2, 1, 3, 5, 4.
            stage[0] = (short)vm.U16(2);
            stage[2] = (short)vm.U16(4);
            stage[1] = (short)vm.U16(6);
            stage[3] = (short)vm.U16(8);
            stage[5] = (short)vm.U16(10);
            stage[4] = (short)vm.U16(12);
            vm.Advance(14);
        });
        Register(0x13F, vm =>
        {
            FieldLighting light = vm.Host.Lighting;
            // Values are cut to their low byte.
            light.AmbientRed = (byte)vm.ImmediateOrVariable(2);
            light.AmbientGreen = (byte)vm.ImmediateOrVariable(4);
            light.AmbientBlue = (byte)vm.ImmediateOrVariable(6);
            vm.Host.LightingChanged(false);
            vm.Advance(8);
        });
        Register(0xE5, vm =>
        {
            FieldLighting light = vm.Host.Lighting;
            light.CueRed = (byte)vm.ImmediateOrVariable(1);
            light.CueGreen = (byte)vm.ImmediateOrVariable(3);
            light.CueBlue = (byte)vm.ImmediateOrVariable(5);
            light.FogRed = (byte)vm.ImmediateOrVariable(7);
            light.FogGreen = (byte)vm.ImmediateOrVariable(9);
            light.FogBlue = (byte)vm.ImmediateOrVariable(11);
            light.FogNear = (short)vm.ImmediateOrVariable(13);
            light.FogFar = (short)vm.ImmediateOrVariable(15);
            light.Fog = 1;
            vm.Host.LightingChanged(true);
            // The opcode byte and eight words.
            vm.Advance(17);
        });
        Register(0x125, vm => { vm.Host.Camera.TrackHeight = vm.U8(2); vm.Advance(3); });
    }

    /// <summary>Op_FieldChange. Everything it takes is an operand; none of it is hard-coded.</summary>
    private void ChangeField()
    {
        FieldControl control = Host.Control;
        if (control.Running == 0 || control.Ready == 0 || Host.FieldBusy || Host.Movie.Request != 0)
        {
            Yielded = true;
            return;
        }
        control.PlayerHold = -1;
        if (control.Exit != 0)
        {
            RequestFieldChange(ImmediateOrVariable(1), ImmediateOrVariable(3));
        }
        Yielded = true;
        // The opcode byte and two words, advanced even when no change was requested.
        Advance(5);
    }

    /// <summary>
    /// Records the transit, stores the entry and the new field, and asks the host to
    /// change to it.
    /// </summary>
    private void RequestFieldChange(int field, int entry)
    {
        // Must come first: the bookkeeping stores Control.Field before it is overwritten below.
        FieldChangeBookkeeping();
        // Clearing Exit makes Suspended true, which ends the frame. It also stops ChangeField from
        // requesting again, since it requests only while Exit is nonzero.
        Host.Control.Exit = 0;
        Set(2, entry);
        Host.Control.Field = field;
        Host.FieldChangeRequested();
    }

    /// <summary>
    /// Stores the current field, the controlled actor's octant and the camera's octant
    /// before a transit, and counts the transit.
    /// </summary>
    public void FieldChangeBookkeeping()
    {
        Set(4, Host.Control.Field & 0x3fff);
        Set(6,
            ((short)Host.Actor(Host.ControlledActor).Direction106 + 0x100 >> 9) + 2 & 7);
        Set(8, CameraOctant());
        // A 16-bit transit count; the cast wraps it past 32767.
        Set(18,
            (short)(Get(18) + 1));
    }

    /// <summary>Op_FieldHalt.</summary>
    private void Halt()
    {
        FieldActor actor = Host.Actor(Actor);
        Yielded = true;
        actor.Velocity = default;
        actor.Motion40 = default;
        ushort direction = (ushort)(actor.Direction | 0x8000);
        actor.Direction106 = direction;
        actor.Direction = direction;
        actor.ObjectC = 0;
        actor.Object14 = 0;
        Host.ActorChanged(Actor, ActorChange.Direction);
        Host.StopMotion(Actor);
    }

    /// <summary>
    /// Holds the player and enters Control mode; yields until the field is running and
    /// ready.
    /// </summary>
    private void LockControl()
    {
        FieldControl control = Host.Control;
        control.PlayerHold = -1;
        Host.MenuDisabled = true;
        Host.CompassHidden = true;
        Host.Camera.FollowFlags |= 0xC000;
        // The hold, menus, compass and camera bits are applied on every attempt. Only the advance
        // waits for the field to be running and ready.
        if (control.Running != 0 && control.Ready != 0)
        {
            Advance(2);
            return;
        }
        Yielded = true;
    }

    /// <summary>Op_LightMatrix: one axis of one of three tables, stepped by <paramref name="rowStep"/>.</summary>
    private void LightMatrix(int first, int rowStep)
    {
        int mode = U8(10);
        int row = Operand(2, mode, 0x80);
        int a = Operand(4, mode, 0x40);
        int b = Operand(6, mode, 0x20);
        int c = Operand(8, mode, 0x10);
        short[] matrices = Host.Lighting.Matrices;
        // A row step of 3 writes three neighbouring entries; a step of 1 writes a column with
        // stride 3. Row 1 of 0x13D fills 3, 4 and 5. Row 1 of 0x13E fills 17, 20 and 23.
        int step = rowStep == 3 ? 1 : 3;
        int at = first + row * rowStep;
        // Checks the last index written, so a row whose third entry falls off the table is refused
        // before any write.
        if (row < 0 || at + 2 * step >= matrices.Length)
        {
            throw Error($"Light matrix row {row} lands outside 800b221c..800b225b");
        }
        matrices[at] = (short)a;
        matrices[at + step] = (short)b;
        matrices[at + 2 * step] = (short)c;
        // The fe page bytes, four words and the mode byte at 10.
        Advance(11);
    }
}
