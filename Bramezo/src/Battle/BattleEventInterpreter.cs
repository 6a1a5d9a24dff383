/*
 * Runs the actors of a battle event program cooperatively. The constructor creates at least
 * sixteen actor records, and Start gives each scripted actor routine 0 in slot 0. BeginCall opens
 * a call, and the owner then calls Frame once per frame. Frame ticks wait counters, runs the actor
 * at the current cursor through Slice and Step, and advances the cursor unless a handler is
 * holding. Step selects the actor's active slot, checks the opcode, runs the handler and adds its
 * returned length to that slot's counter. SpriteFinished and GearActionFinished are called from
 * outside to release handlers that are waiting on the host.
 */
using System;
using Bramezo.Combat;

namespace Bramezo.Battle;

/// <summary>
/// Runs the battle event script: each owner frame executes up to four instructions of one
/// actor slice, taken in order, until the return counter ends the call.
/// </summary>
public sealed partial class BattleEventInterpreter
{
    public const int SliceInstructions = 4;
    /// <summary>
    /// Bounds the sprite arrays and Order, and the bit numbers accepted by Mask and Bit.
    /// </summary>
    public const int Participants = 16;

    public byte MusicVolume;

    /// <summary>
    /// Zero means no end is pending. RETPUT sets 2, and Frame ends the call when a pass brings it
    /// down to 1.
    /// </summary>
    public byte ReturnCounter;

    /// <summary>
    /// Decode fills entries from index 0, and no handler decodes more than five.
    /// </summary>
    public readonly short[] Operands = new short[ 8 ];

    /// <summary>
    /// Maps a cursor position to an actor. Start fills it with 0 to 15, so actors run in index
    /// order.
    /// </summary>
    public readonly byte[] Order = new byte[ Participants ];

    /// <summary>Per-sprite activity flags, cleared when the host reports a sprite finished.</summary>
    public readonly bool[] Busy = new bool[ Participants ];

    /// <summary>Per-sprite flags marking an action that has already been launched.</summary>
    public readonly bool[] Started = new bool[ Participants ];

    /// <summary>The dialogue style set at construction and used where a dialogue operand is zero.</summary>
    public static readonly FieldDialogueStyle DialogueDefaults = new()
    {
        X = 32_767,
        Y = 32_767,
        Width = 16,
        Height = 8,
        Flags = 0x01F0
    };

    private static readonly Func<BattleEventInterpreter, int>?[] Handlers = Build();

    public BattleEventInterpreter( BattleEventProgram program, BattleCinematicState state,
        IBattleEventHost host, Func<int, int>? party = null )
    {
        Program = program;
        State = state;
        Host = host;
        // The default party function returns 0xFF for every slot. With it, Participant maps low
        // codes to slot 0 and Portrait stores 0xFF.
        PartyCharacter = party ?? ( _ => 0xFF );
        // At least sixteen records exist, so actor indexes 13 to 15 named by operand-plus-13
        // encodings are present even in smaller programs.
        Actors = new BattleEventActor[ Math.Max( program.ActorCount, Participants ) ];

        for( int index = 0; index < Actors.Length; index++ )
        {
            Actors[ index ] = new BattleEventActor();
        }

        Start();
        // Dialogue is set after Start, so every new interpreter begins with the default style.
        State.Dialogue = DialogueDefaults;
    }

    public BattleEventProgram Program { get; }

    public BattleCinematicState State { get; }

    public IBattleEventHost Host { get; }

    public Func<int, int> PartyCharacter { get; }

    public BattleEventActor[] Actors { get; }

    /// <summary>
    /// Mirrors the flag set by the SKIPEND opcode.
    /// </summary>
    public bool EndResultOne => State.SkipEndAnimations;

    public bool Calling { get; private set; }

    /// <summary>
    /// Position in Order of the actor that Frame runs next.
    /// </summary>
    public int Cursor { get; private set; }

    public long Executed { get; private set; }

    /// <summary>
    /// Set by a handler that keeps its actor on the current instruction for this owner frame;
    /// cleared before each step.
    /// </summary>
    public bool Holding { get; internal set; }

    /// <summary>The slice currently decoding.</summary>
    public int Actor { get; private set; }

    /// <summary>The selected slot's program counter.</summary>
    public int Pc { get; private set; }

    public ReadOnlySpan<byte> Code => Program.Code.Span;

    private BattleEventActor Self => Actors[ Actor ];

    /// <summary>
    /// Every slot of every record starts empty, with all 0xFF values. Only actors below ActorCount
    /// get routine 0 at its entry point in slot 0, with priority 0 and no pending request. The
    /// other records stay empty and are never run by Frame.
    /// </summary>
    private void Start()
    {
        for( int slice = 0; slice < Actors.Length; slice++ )
        {
            BattleEventActor state = Actors[ slice ];

            Array.Fill( state.Pc, (ushort)0xFFFF );
            Array.Fill( state.Priority, (byte)0xFF );
            Array.Fill( state.Routine, (byte)0xFF );

            // Order has only sixteen entries.
            if( slice < 16 )
            {
                Order[ slice ] = (byte)slice;
            }

            if( slice >= Program.ActorCount )
            {
                continue;
            }

            state.Priority[ 0 ] = 0;
            state.Pc[ 0 ] = (ushort)Program.Entry( slice, 0 );
            state.Routine[ 0 ] = 0;
            state.Current = 0;
            state.Requested = 0xFF;
            state.Portrait = 0xFF;
        }
    }

    /// <summary>Starts a call at cursor zero unless the state has halted.</summary>
    public bool BeginCall()
    {
        if( State.Halted )
        {
            return false;
        }

        Calling = true;
        Cursor = 0;
        // Combat stays inactive for the whole call, and Frame sets it back when the return counter
        // ends the call.
        State.CombatActive = false;
        return true;
    }

    /// <summary>
    /// One owner frame. A false return means no active call remains.
    /// </summary>
    public bool Frame()
    {
        if( !Calling )
        {
            return false;
        }

        // Tick runs before the slice, so a wait armed this frame first counts down on the next
        // frame.
        if( !ClockCountsWaits )
        {
            Tick();
        }

        if( Cursor < Program.ActorCount )
        {
            Slice( Order[ Cursor ] );
        }

        // A holding actor keeps the cursor, so it runs again next frame and nothing after it runs
        // in the meantime.
        if( Holding )
        {
            return true;
        }

        Cursor++;

        if( Cursor < Program.ActorCount )
        {
            return true;
        }

        // A full pass has run. The return counter is checked only here, so a RETPUT takes effect
        // at the end of the pass in which it ran.
        Cursor = 0;

        if( ReturnCounter != 0 && --ReturnCounter == 1 )
        {
            Calling = false;
            State.CombatActive = true;
        }

        return Calling;
    }

    /// <summary>
    /// When set, Frame leaves the wait countdown to another caller of Tick.
    /// </summary>
    public bool ClockCountsWaits { get; set; }

    /// <summary>
    /// Decrements the counter of each waiting actor and clamps it at zero. Actors that are not
    /// waiting are not touched.
    /// </summary>
    public void Tick()
    {
        foreach( BattleEventActor state in Actors )
        {
            if( !state.Waiting )
            {
                continue;
            }

            if( --state.WaitTicks < 0 )
            {
                state.WaitTicks = 0;
            }
        }
    }

    /// <summary>
    /// Stops early when Step returns opcode 0, which is ScriptKill, or when a handler sets Holding.
    /// </summary>
    public void Slice( int actor )
    {
        for( int instruction = SliceInstructions; instruction > 0; instruction-- )
        {
            if( Step( actor ) == 0 || Holding )
            {
                return;
            }
        }
    }

    public int Step( int actor )
    {
        Actor = actor;
        BattleEventActor state = Self;
        // Select fixes the active slot and sets Pc before any operand is read. Handlers read
        // relative to this Pc even after they change the slot's own counter.
        Pc = Select( state );

        int opcode = Byte( 0 ) ;
        var def = BattleEventOpcodes.Find(opcode);
        if (def == null)
            throw Error($"opcode {opcode:x2} is past the 0x4c-entry table (default 801e9314)");

        BattleEventOpcode declared = def;
        Func<BattleEventInterpreter, int>? handler = Handlers[ opcode ];

        if( handler is null )
        {
            throw Error( $"opcode not implemented (actor {actor}, retail thunk {declared.Thunk:x8} -> {declared.Function:x8})" );
        }

        // Cleared before each handler, so Holding reflects only the instruction that just ran.
        Holding = false;
        int move = handler( this );
        // The returned length is added to the counter of the slot that is current after the
        // handler. After ScriptKill this is slot 0, which it set directly and which gains nothing.
        state.Pc[ state.Current ] = (ushort)( state.Pc[ state.Current ] + move );
        Executed++;
        return opcode;
    }

    /// <summary>Picks the highest slot whose priority is set, keeping the current slot when none is.</summary>
    private static int Select( BattleEventActor state )
    {
        int selected = state.Current;

        for( int slot = 0; slot < 8; slot++ )
        {
            if( state.Priority[ slot ] != 0xFF )
            {
                selected = slot;
            }
        }

        state.Current = (byte)selected;
        state.CurrentRoutine = state.Routine[ selected ];
        return state.Pc[ selected ];
    }

    public void SpriteFinished( int participant )
    {
        // Participants outside 0 to 15 are ignored.
        if( (uint)participant < Participants )
        {
            Busy[ participant ] = false;
        }
    }

    public void GearActionFinished( int gear )
    {
        // Only an action in the Acting phase moves to Finished. Reports in any other phase are
        // ignored.
        if( (uint)gear < Actors.Length && Actors[ gear ].GearPhase == BattleGearPhase.Acting )
        {
            Actors[ gear ].GearPhase = BattleGearPhase.Finished;
        }
    }

    public int Byte( int offset )
    {
        // The offset is relative to the current instruction, and any read past the code throws.
        int address = Pc + offset;

        if( (uint)address >= (uint)Code.Length )
        {
            throw Error( "instruction runs past the end of the event code" );
        }

        return Code[ address ];
    }

    /// <summary>
    /// Little-endian, so bytes 0x34 then 0x12 give 0x1234.
    /// </summary>
    public int Word( int offset ) => Byte( offset ) | ( Byte( offset + 1 ) << 8 );

    public ref short Variable( int raw )
    {
        // The raw value is a byte offset, and its low bit is dropped, so 0x0011 and 0x0010 both
        // name variable 8.
        int index = ( raw & 0xFFFE ) >> 1;

        if( index >= State.Variables.Length )
        {
            throw Error( $"variable {index} is outside the 512-word bank" );
        }

        return ref State.Variables[ index ];
    }

    public void Decode( int count, int flags, bool mode )
    {
        for( int index = 0; index < count; index++ )
        {
            int raw = Word( 1 + index * 2 );
            // In mode true, bit 15 marks a literal and the low 15 bits are its value, so 0x8005 is
            // 5 and 0x0010 reads variable 8. Otherwise flag bit 7 − index marks a literal taken as
            // the full word, so flags 0x40 makes only operand 1 literal.
            bool literal = mode ? ( raw & 0x8000 ) != 0 : ( flags << index & 0x80 ) != 0;
            Operands[ index ] = literal ? (short)( mode ? raw & 0x7FFF : raw ) : Variable( raw );
        }
    }

    public void Decode( int count ) => Decode( count, 0, true );

    public int Operand( int index ) => Operands[ index ];

    public int OperandU16( int index ) => (ushort)Operands[ index ];

    /// <summary>
    /// Low eight bits of the raw operand. A negative short still yields 0 to 255.
    /// </summary>
    public int OperandU8( int index ) => Operands[ index ] & 0xFF;

    /// <summary>
    /// Codes from sixteen up map to code - 13; lower codes name a party character, found
    /// among the three stored slots, else slot zero.
    /// </summary>
    public int Participant( int code )
    {
        // Codes from sixteen up map to code − 13, so 16 gives 3 and 18 gives 5.
        code &= 0xFF;

        if( code >= Participants )
        {
            return ( code - 13 ) & 0xFF;
        }

        for( int storedSlot = 0; storedSlot < 3; storedSlot++ )
        {
            int stored = PartyCharacter( storedSlot );

            if( stored != 0xFF && stored == code )
            {
                return storedSlot;
            }
        }

        return 0;
    }

    public static bool Compare( int left, int right, int mode )
    {
        // Both sides are compared as signed 16-bit values, so 0xFFFF is −1 and less than 0.
        short x = (short)left;
        short y = (short)right;

        // Modes 6 and 8 test the AND and OR of the two values for any set bit. Modes 9 and 10 test
        // bit y of x. Modes 11 to 15 are always false.
        return ( mode & 15 ) switch
        {
            0 => x == y,
            1 => x != y,
            2 => x > y,
            3 => x < y,
            4 => x >= y,
            5 => x <= y,
            6 => ( x & y & 0xFFFF ) != 0,
            7 => x != y,
            8 => ( ( x | y ) & 0xFFFF ) != 0,
            9 => Bit( x, y ),
            10 => !Bit( x, y ),
            _ => false
        };
    }

    /// <summary>
    /// Bit numbers are taken from the low byte and must be below 16. Anything higher tests false.
    /// </summary>
    private static bool Bit( int value, int bit )
        => ( bit & 0xFF ) < Participants && ( value & 0xFFFF & ( 1 << ( bit & 0xFF ) ) ) != 0;

    public BattleEventException Error( string message )
    {
        // Appends the actor and captures Pc, the opcode byte at Pc or −1 when Pc is past the end,
        // and the result of BattleEventOpcodes.Bytes for eight bytes from Pc.
        return new BattleEventException( message + $" (actor {Actor})",
            Pc, Pc < Code.Length ? Code[ Pc ] : -1, BattleEventOpcodes.Bytes( Code, Pc, 8 ) );
    }

    public static bool IsImplemented( int code )
        => (uint)code < (uint)Handlers.Length && Handlers[ code ] is not null;
}
