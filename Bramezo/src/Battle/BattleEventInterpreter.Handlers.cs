/*
 * Builds a static table that maps each opcode byte to its handler, and supplies the handlers. Each
 * handler reads its operands relative to the current Pc through Byte, Word or Decode, then acts on
 * the cinematic state, the host or the actor records. It returns how many bytes the instruction
 * takes, and Step adds that to the running slot's program counter. A return of zero leaves the
 * counter alone, either because the handler wrote the counter itself or because the same
 * instruction must run again on a later step. Multi-step handlers keep their progress in the
 * Started and Busy flags, the actor wait fields or the gear phase. SpriteFinished, Tick and
 * GearActionFinished advance that progress.
 */
using System;
using System.Numerics;
using Bramezo.Combat;

namespace Bramezo.Battle;

public sealed partial class BattleEventInterpreter
{
    /// <summary>
    /// The encounter's combatant records, needed by the status-flag opcode. Null when the
    /// caller supplies none.
    /// </summary>
    public Bramezo.Combat.BattleState? Battle { get; init; }

    /// <summary>
    /// Runs once, from the static Handlers initializer. The table has 76 entries, so every code
    /// passed to On must be at most 0x4B or the indexing throws. On refuses a second handler for
    /// the same code, so a repeated registration fails when the type is first initialized instead
    /// of quietly replacing the earlier handler.
    /// </summary>
    private static Func<BattleEventInterpreter, int>?[] Build()
    {
        var table = new Func<BattleEventInterpreter, int>?[ 76 ];
        void On( int code, Func<BattleEventInterpreter, int> handler )
        {
            if( table[ code ] is not null )
            {
                throw new InvalidOperationException( $"Battle event opcode {code:x2} already has a handler." );
            }

            table[ code ] = handler;
        }

        On( 0x00, ScriptKill );
        On( 0x01, Go );
        On( 0x02, If );
        On( 0x03, Call );
        On( 0x05, OqCall );
        On( 0x06, Set );
        On( 0x0D, Inc );
        On( 0x0E, Dec );
        On( 0x18, Dialogue );
        On( 0x1A, OqDialogue );
        On( 0x1B, Portrait );
        On( 0x1C, CameraFixed );
        On( 0x1D, CameraScene );
        On( 0x1E, FadeIn );
        On( 0x1F, FadeOut );
        On( 0x28, FadeTo );
        On( 0x29, SceneShake );
        On( 0x2F, MusicFade );
        On( 0x31, PlaySound );
        On( 0x41, MixVolume );
        On( 0x48, VoiceLine );
        On( 0x40, ReleaseBattle );
        // The lambdas below are one-byte instructions with no operands, so each returns 1.
        On( 0x20 /* THEND */, ev => { ev.State.Halt(); return 1; } );
        On( 0x21 /* SKIPEND */, ev => { ev.State.SkipEndAnimations = true; return 1; } );
        // Frame decrements the counter when a pass over all actors wraps. The value 2 therefore
        // drops to 1 at the end of the current pass, and that ends the call.
        On( 0x22 /* RETPUT */, ev => { ev.ReturnCounter = 2; return 1; } );
        On( 0x37 /* TEND */, ev => { ev.State.RequestEnd(); return 1; } );
        On( 0x25 /* UCKO */, ev => { ev.State.ScriptedDefeat = true; return 1; } );
        On( 0x24 /* BTCHEIN */, Chain );
        On( 0x26, SofiaReturn );
        On( 0x27 /* move */, MediaMovie );
        On( 0x49 /* FLDPART */, FieldReturn );
        On( 0x39 /* CD on */, CdOn );
        // P_OFF passes true and P_ON passes false to PartyStatus.
        On( 0x42 /* P_OFF */, ev => { ev.Host.PartyStatus( true ); return 1; } );
        On( 0x43 /* P_ON */, ev => { ev.Host.PartyStatus( false ); return 1; } );
        On( 0x44 /* OP68 */, ev => { ev.Host.ClearSpriteHighlights(); return 1; } );
        On( 0x4A, ev => { ev.Host.BattleRoutine9c0e0(); return 1; } );
        On( 0x4B /* movingon */, SetStatus36 );
        On( 0x23 /* gearon/gearoff */, GearToggle );
        On( 0x38 /* actrgear */, GearAnimation );
        On( 0x35, ChoreographyBind );
        On( 0x2A, ChoreographyPlay );
        On( 0x36, ChoreographyStop );
        On( 0x2B /* TWAIT */, TWAIT );
        On( 0x3A /* sprite setup OAC */, SpriteSetup );
        On( 0x3B /* PARTmoup */, SpriteAnimationRestart );
        On( 0x3C /* PARTrret */, SpritePlaybackReset );
        On( 0x3E /* pcc */, PartyMove );
        On( 0x3F /* pcreturn */, PartyReturn );
        On( 0x45 /* OP69 operands 0,1,2,3 */, Attack );
        On( 0x46 /* OP70 operands 0,1,2 */, Cast );
        return table;
    }

    /// <summary>
    /// Takes the low byte of slot and returns a single bit for 0 through 15, or zero otherwise.
    /// Callers pass an operand plus 13, so operand 2 gives 15 and 0x8000, operand 3 gives 16 and 0,
    /// and operand 243 wraps to 0 and gives 1.
    /// </summary>
    private static int Mask( int slot ) => ( slot & 0xFF ) < Participants ? 1 << ( slot & 0xFF ) : 0;

    private BattleEventActor TargetActor( int index )
    {
        // The unsigned comparison also rejects negative indexes.
        if( (uint)index >= (uint)Actors.Length )
        {
            throw Error( $"actor state {index} is outside the event's actor states" );
        }

        return Actors[ index ];
    }

    /// <summary>
    /// Byte 1 names the target actor. In byte 2, the low five bits are the routine and the top
    /// three bits are the priority. For example, 0xA3 gives routine 3 and priority 5. Only slots 1
    /// through 7 are searched for a free entry (priority 0xFF), and slot 0 is never taken. When all
    /// seven are taken the result is 0, so the calling instruction repeats. Otherwise the result is
    /// the three-byte length.
    /// </summary>
    private int Request()
    {
        int target = Byte( 1 );
        int raw = Byte( 2 );
        int routine = raw & 0x1F;
        BattleEventActor requested = TargetActor( target );
        int slot = 1;

        for( ; slot < 8; slot++ )
        {
            if( requested.Priority[ slot ] == 0xFF )
            {
                break;
            }
        }

        if( slot == 8 )
        {
            return 0;
        }

        Self.Requested = (byte)routine;
        // raw >> 5 is at most 7, so the slot can never look free again. Select only tests for
        // 0xFF, so the value marks the slot as taken and the highest taken slot runs.
        requested.Priority[ slot ] = (byte)( raw >> 5 );
        // The new slot starts at the program's entry point for the target actor's routine.
        requested.Pc[ slot ] = (ushort)Program.Entry( target, routine );
        requested.Routine[ slot ] = (byte)routine;
        return 3;
    }

    /// <summary>
    /// Shared by ReleaseBattle and ChoreographyStop, which both return 3 because it decodes one
    /// operand. The actor is the operand plus 13 in the low byte, so 0 names actor 13 and 243 names
    /// actor 0. An unbound actor is left alone.
    /// </summary>
    private void RemoveChoreography()
    {
        Decode( 1 );
        BattleEventActor state = TargetActor( OperandU8( 0 ) + 13 & 0xFF );

        if( !state.ChoreographyBound )
        {
            return;
        }

        Host.RemoveChoreography( state.ChoreographyHandle, state.ChoreographyResource );
        state.ChoreographyBound = false;
    }

    /// <summary>OP05: issues the request, then waits until the target no longer holds the requested routine.</summary>
    private static int OqCall( BattleEventInterpreter ev )
    {
        // Works in two phases across steps. While Self.Requested differs from the routine, it
        // issues the request and returns 0. If Request found no free slot, Requested is unchanged
        // and the next step tries again.
        int target = ev.Byte( 1 );
        int routine = ev.Byte( 2 ) & 0x1F;
        BattleEventActor self = ev.Self;

        if( self.Requested != routine )
        {
            ev.Request();
            return 0;
        }

        // Once the request is recorded, the instruction keeps returning 0 for as long as the
        // target holds the routine in any slot or is running it.
        BattleEventActor state = ev.TargetActor( target );

        for( int slot = 0; slot < 8; slot++ )
        {
            if( state.Routine[ slot ] == self.Requested )
            {
                return 0;
            }
        }

        if( self.Requested == state.CurrentRoutine )
        {
            return 0;
        }

        // Clearing Requested lets a later OqCall for the same routine issue a fresh request
        // instead of going straight to waiting.
        self.Requested = 0xFF;
        return 3;
    }

    /// <summary>
    /// The layout is opcode, destination word, source word and a flags byte, six bytes in all. Flag
    /// bit 7 selects a literal for operand 0 and bit 6 for operand 1. The destination is taken from
    /// the raw Word(1) rather than from operand 0.
    /// </summary>
    private static int Set( BattleEventInterpreter ev )
    {
        ev.Decode( 2, ev.Byte( 5 ), false );
        ev.Variable( ev.Word( 1 ) ) = (short)ev.Operand( 1 );
        return 6;
    }

    private static int Inc( BattleEventInterpreter ev )
    {
        // Word(1) is a byte offset into the variable bank, so 0x0010 names variable 8.
        ref short variable = ref ev.Variable( ev.Word( 1 ) );
        variable++;
        return 3;
    }

    private static int Dec( BattleEventInterpreter ev )
    {
        ref short variable = ref ev.Variable( ev.Word( 1 ) );
        variable--;
        return 3;
    }

    private static int Portrait( BattleEventInterpreter ev )
    {
        int code = ev.Byte( 1 );
        // Codes 243 and above select a stored party slot, so 244 stores PartyCharacter(1). With
        // the default party function that stores 0xFF.
        ev.Self.Portrait = code >= 243 ? (byte)ev.PartyCharacter( code - 243 ) : (byte)code;
        return 2;
    }

    private static int CameraFixed( BattleEventInterpreter ev )
    {
        ev.State.CameraMode = 2;
        return 1;
    }

    private static int CameraScene( BattleEventInterpreter ev )
    {
        ev.State.CameraMode = 1;
        return 1;
    }

    private static int FadeIn( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        // The same host call as FadeTo, with the second argument fixed at 2 and all three of the
        // last arguments at 255 here and at 0 in FadeOut. Operand 0 is taken unsigned.
        ev.Host.Fader( ev.OperandU16( 0 ), 2, 255, 255, 255 );
        return 3;
    }

    private static int FadeOut( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        ev.Host.Fader( ev.OperandU16( 0 ), 2, 0, 0, 0 );
        return 3;
    }

    private static int FadeTo( BattleEventInterpreter ev )
    {
        // Reads raw bytes with no variable lookup, and byte 5 is passed first. The instruction
        // takes six bytes.
        ev.Host.Fader( ev.Byte( 5 ), ev.Byte( 1 ), ev.Byte( 2 ), ev.Byte( 3 ), ev.Byte( 4 ) );
        return 6;
    }

    private static int SceneShake( BattleEventInterpreter ev )
    {
        // Four operands take eight bytes after the opcode, hence 9. The other Decode handlers
        // follow the same rule of one plus twice the operand count.
        ev.Decode( 4 );
        ev.Host.SceneShake( ev.Operand( 0 ), ev.Operand( 1 ), ev.Operand( 2 ), ev.OperandU16( 3 ) );
        return 9;
    }

    private static int MusicFade( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        // Only the low byte of operand 0 is kept in MusicVolume, while the host receives the full
        // 16-bit value.
        ev.MusicVolume = (byte)ev.OperandU8( 0 );
        ev.Host.MusicFade( ev.OperandU16( 0 ), ev.OperandU16( 1 ) );
        return 5;
    }

    private static int PlaySound( BattleEventInterpreter ev )
    {
        ev.Decode( 4 );
        // Operand 3 becomes the flag passed first, and operand 0 is read unsigned.
        ev.Host.Sound( ev.Operand( 3 ) != 0, ev.OperandU16( 0 ), ev.Operand( 1 ), ev.Operand( 2 ) );
        return 9;
    }

    /// <summary>OP41: positional sound volume.</summary>
    private static int MixVolume( BattleEventInterpreter ev )
    {
        ev.Decode( 3 );
        ev.Host.SoundVolume( ev.Operand( 2 ) != 0, ev.OperandU16( 0 ), ev.OperandU16( 1 ) );
        return 7;
    }

    private static int VoiceLine( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        ev.Host.Voice( ev.OperandU16( 0 ), ev.OperandU16( 1 ) );
        return 5;
    }

    private static int ReleaseBattle( BattleEventInterpreter ev )
    {
        // The return of 3 counts the single operand that RemoveChoreography decoded.
        ev.RemoveChoreography();
        ev.Host.ResetCamera();
        return 3;
    }

    private static int Chain( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        // Adding 1 in the low byte makes operand 0xFF become 0, which clears the chain. Any other
        // value queues its own low byte, so operand 4 gives formation 5 and Queue(4, …).
        int formation = ev.OperandU8( 0 ) + 1 & 0xFF;

        try
        {
            // SelectedEntry is assigned before Queue runs, so a throw from Queue leaves the new
            // entry mode in place.
            ev.State.SelectedEntry = BattleEntryRegisters.Mode( ev.OperandU8( 1 ) );
            ev.State.Chain = formation != 0 ? ChainedBattle.Queue( formation - 1, ev.OperandU8( 1 ) ) : null;
        }
        catch( ArgumentException exception )
        {
            // The ArgumentException is rewrapped through Error so that the message carries the
            // actor and the code position.
            throw ev.Error( "chained formation or entry mode outside the owner's domain: " + exception.Message );
        }

        return 5;
    }

    private static int SofiaReturn( BattleEventInterpreter ev )
    {
        ev.Decode( 4 );
        int mode = ev.OperandU16( 0 );
        int stateFlags = ev.OperandU16( 1 );
        int x = ev.OperandU16( 2 );
        int y = ev.OperandU16( 3 );
        // Bit 0x4000 of the mode attaches a world-map arrival built from the state flags and y.
        // Otherwise no arrival is attached. The same four values also go to the host.
        ev.State.ReturnDestination = new FieldDestination( mode, x, y, 0,
            ( mode & 0x4000 ) != 0 ? new WorldMapArrival( stateFlags, y ) : null );
        ev.Host.ReturnDestination( mode, stateFlags, x, y );
        return 9;
    }

    /// <summary>
    /// OP27: hands the movie request to the host, with the high bit set on the first operand.
    /// </summary>
    private static int MediaMovie( BattleEventInterpreter ev )
    {
        ev.Decode( 4 );
        ev.Host.Movie( ev.OperandU8( 0 ) | 0x80, ev.OperandU8( 1 ), ev.OperandU8( 2 ), ev.OperandU16( 3 ) );
        return 9;
    }

    /// <summary>
    /// OP49 stores the low byte of its operand as the mode for returning to the field.
    /// </summary>
    private static int FieldReturn( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        // Three bytes: the opcode plus one operand word.
        ev.State.FieldReturn = (BattleReturnMode)unchecked( (byte)ev.OperandU8( 0 ) );
        return 3;
    }

    private static int CdOn( BattleEventInterpreter ev )
    {
        bool ready;

        try
        {
            // An InvalidOperationException from the host is rethrown through Error so that it
            // carries the code position.
            ready = ev.Host.Mount();
        }
        catch( InvalidOperationException exception )
        {
            throw ev.Error( exception.Message );
        }

        if( ready )
        {
            return 1;
        }

        // Holding stops the slice, and Frame returns without moving the cursor. The same actor
        // therefore repeats this instruction next frame, and the other actors do not run until
        // Mount succeeds.
        ev.Holding = true;
        return 0;
    }

    private static int ScriptKill( BattleEventInterpreter ev )
    {
        BattleEventActor state = ev.Self;
        int current = state.Current;
        // The current slot is emptied, and slot 0 is restarted at routine 1 with priority 7.
        state.Routine[ current ] = 0xFF;
        state.Priority[ current ] = 0xFF;
        state.Pc[ current ] = 0xFFFF;
        state.Routine[ 0 ] = 1;
        state.Current = 0;
        state.Priority[ 0 ] = 7;
        state.Requested = 0xFF;
        state.Pc[ 0 ] = (ushort)ev.Program.Entry( ev.Actor, 1 );
        // The counter was written directly, so 0 is returned. Because opcode 0 is also what Step
        // returns, Slice stops this actor for the frame.
        return 0;
    }

    private static int Go( BattleEventInterpreter ev )
    {
        // An absolute jump within the code. Returning 0 keeps Step from adding to the new counter.
        ev.Self.Pc[ ev.Self.Current ] = (ushort)ev.Word( 1 );
        return 0;
    }

    private static int If( BattleEventInterpreter ev )
    {
        // Byte 5 serves twice. Its bits 7 and 6 select literal operands, and its low four bits
        // choose the comparison. For example, 0x82 makes operand 0 a literal and operand 1 a
        // variable, and tests greater-than.
        ev.Decode( 2, ev.Byte( 5 ), false );

        if( Compare( ev.Operand( 0 ), ev.Operand( 1 ), ev.Byte( 5 ) ) )
        {
            // When the comparison holds, execution falls through past opcode, two words, flags
            // byte and jump word, eight bytes in all. Otherwise it jumps to Word(6).
            return 8;
        }

        ev.Self.Pc[ ev.Self.Current ] = (ushort)ev.Word( 6 );
        return 0;
    }

    private static int Call( BattleEventInterpreter ev )
    {
        // A plain call leaves the actor's waiting record as it was.
        var requested = ev.Self.Requested;
        int move = ev.Request();
        ev.Self.Requested = requested;
        // A Request that found no free slot returns 0, so the call is retried on a later step.
        return move;
    }

    private static int Dialogue( BattleEventInterpreter ev )
    {
        // The layout is opcode, text word and one style byte. A false answer from the host keeps
        // the counter, so the dialogue request repeats until it is accepted.
        return ev.Host.Dialogue( ev.Actor, ev.Word( 1 ), ev.Self.Portrait, ev.Byte( 3 ) ) ? 4 : 0;
    }

    private static int OqDialogue( BattleEventInterpreter ev )
    {
        ev.Decode( 5 );
        // Each of the first four operands falls back to the default when its raw value is zero.
        // Flags are always taken from operand 4. Five words plus the opcode make 11 bytes.
        FieldDialogueStyle defaults = DialogueDefaults;
        ev.State.Dialogue = new FieldDialogueStyle
        {
            X = ev.Operands[ 0 ] == 0 ? defaults.X : ev.OperandU16( 0 ),
            Y = ev.Operands[ 1 ] == 0 ? defaults.Y : ev.OperandU16( 1 ),
            Width = ev.Operands[ 2 ] == 0 ? defaults.Width : ev.OperandU16( 2 ),
            Height = ev.Operands[ 3 ] == 0 ? defaults.Height : ev.OperandU16( 3 ),
            Flags = unchecked( (uint)ev.OperandU16( 4 ) )
        };
        return 11;
    }

    private static int SetStatus36( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        // Participant maps codes of sixteen and above to code − 13, which can reach 242. The check
        // below therefore limits the slot to 0 through 10 and requires a filled combatant.
        int target = ev.Participant( ev.Operand( 0 ) );
        Bramezo.Combat.BattleState battle = ev.Battle
            ?? throw ev.Error( "OP4B needs the encounter's entity records" );

        if( target >= 11 || !battle[ target ].Filled )
        {
            throw ev.Error( $"OP4B names slot {target}, which holds no combatant" );
        }

        // Only bit 0 of Status36 is set, and the other bits are kept.
        battle[ target ].Character.Status36 |= 1;
        return 3;
    }

    /// <summary>
    /// OP23: starts the gear action on the first pass and waits; once the host reports it
    /// finished, retires it and moves on.
    /// </summary>
    private static int GearToggle( BattleEventInterpreter ev )
    {
        ev.Decode( 3 );
        // Operand 0 minus 243, kept to 16 bits, picks the actor, so 243 names actor 0 and 244
        // names actor 1. Values below 243 wrap to large indexes that TargetActor checks.
        int gear = ev.OperandU16( 0 ) - 243 & 0xFFFF;
        BattleEventActor state = ev.TargetActor( gear );

        switch( state.GearPhase )
        {
            case BattleGearPhase.Pending:
                // The phase moves from Pending to Acting here. GearActionFinished moves it to
                // Finished, and the next step retires the action, goes back to Pending and skips
                // the seven bytes.
                state.GearPhase = BattleGearPhase.Acting;
                ev.Host.GearAction( gear, Mask( ev.OperandU8( 1 ) + 13 ), ev.OperandU16( 2 ) );
                return 0;

            case BattleGearPhase.Finished:
                ev.Host.GearActionRetire();
                state.GearPhase = BattleGearPhase.Pending;
                return 7;

            default:
                // Acting waits for the host to report the action finished.
                return 0;
        }
    }

    /// <summary>OP38: immediate gear animation; no per-frame poll.</summary>
    private static int GearAnimation( BattleEventInterpreter ev )
    {
        ev.Decode( 3 );
        // Uses the same actor and mask encoding as GearToggle but keeps no phase, so it advances
        // at once.
        ev.Host.GearAnimation(
            ev.OperandU16( 0 ) - 243 & 0xFFFF, Mask( ev.OperandU8( 1 ) + 13 ), ev.OperandU16( 2 ) );
        return 7;
    }

    private static int ChoreographyBind( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        // The operand plus 13 in the low byte is both the record index and the actor number given
        // to the host.
        int actor = ev.OperandU8( 0 ) + 13 & 0xFF;
        BattleEventActor state = ev.TargetActor( actor );

        // An actor that is already bound keeps its existing resource and handle, and the
        // instruction still advances.
        if( state.ChoreographyBound )
        {
            return 5;
        }

        ( state.ChoreographyResource, state.ChoreographyHandle )
            = ev.Host.BindChoreography( actor, ev.OperandU16( 1 ) );
        state.ChoreographyBound = true;
        return 5;
    }

    private static int ChoreographyPlay( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        BattleEventActor state = ev.TargetActor( ev.OperandU8( 0 ) + 13 & 0xFF );

        // Playback on an unbound actor does nothing, but the operands are still skipped.
        if( state.ChoreographyBound )
        {
            ev.Host.Choreography( state.ChoreographyHandle, ev.OperandU16( 1 ) );
        }

        return 5;
    }

    private static int ChoreographyStop( BattleEventInterpreter ev )
    {
        ev.RemoveChoreography();
        return 3;
    }

    /// <summary>OP2B: waits twice the operand in ticks on the actor's own counter.</summary>
    private static int TWAIT( BattleEventInterpreter ev )
    {
        BattleEventActor state = ev.Self;

        // The first step arms the counter. Operand 5 gives 10, which Tick counts down once per
        // frame unless ClockCountsWaits is set, and operand 0 finishes on the same step.
        if( !state.Waiting )
        {
            ev.Decode( 1 );
            state.Waiting = true;
            state.WaitTicks = (short)( ev.Operand( 0 ) * 2 );
        }

        if( state.WaitTicks != 0 )
        {
            // Unlike CdOn this does not set Holding. The slice repeats the instruction up to four
            // times and then lets the other actors run.
            return 0;
        }

        state.Waiting = false;
        return 3;
    }

    /// <summary>OP3A: sets a participant's sprite animation.</summary>
    private static int SpriteSetup( BattleEventInterpreter ev )
    {
        ev.Decode( 2 );
        ev.Host.SpriteAnimation( ev.Participant( ev.Operand( 0 ) ), ev.Operand( 1 ) );
        return 5;
    }

    private static int SpriteAnimationRestart( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        ev.Host.SpriteAnimationRestart( ev.Participant( ev.Operand( 0 ) ) );
        return 3;
    }

    private static int SpritePlaybackReset( BattleEventInterpreter ev )
    {
        ev.Decode( 1 );
        ev.Host.SpritePlaybackReset( ev.Participant( ev.Operand( 0 ) ) );
        return 3;
    }

    private static int PartyMove( BattleEventInterpreter ev ) => ev.Travel( true );

    private static int PartyReturn( BattleEventInterpreter ev ) => ev.Travel( false );

    /// <summary>
    /// Maps a participant code to a sprite index, which must lie below sixteen.
    /// </summary>
    private int Sprite( int code )
    {
        // Participant can return values up to 242, so this check keeps the index inside the
        // sixteen-entry Busy and Started arrays.
        int sprite = Participant( code );

        if( sprite >= Participants )
        {
            throw Error( $"participant {sprite} is past the sixteen sprite wait bytes" );
        }

        return sprite;
    }

    private int Travel( bool turn )
    {
        Decode( 4 );
        int sprite = Sprite( Operand( 0 ) );

        // The first step launches the move and marks the sprite started and busy. Later steps wait
        // until SpriteFinished clears Busy, and then the flags are reset and the nine bytes are
        // skipped. The turn flag is true for pcc and false for pcreturn.
        if( !Started[ sprite ] )
        {
            Busy[ sprite ] = true;
            Started[ sprite ] = true;
            Host.SpriteTravel( sprite, Operand( 1 ), Operand( 2 ), Operand( 3 ), turn );
            return 0;
        }

        if( Busy[ sprite ] )
        {
            return 0;
        }

        Started[ sprite ] = false;
        return 9;
    }

    private static int Attack( BattleEventInterpreter ev )
    {
        ev.Decode( 4 );
        int target = ev.Sprite( ev.Operand( 0 ) );
        int participant = ev.Participant( ev.Operand( 1 ) );
        // This runs on every step of the instruction, including the steps that are only waiting
        // for the sprite, before the Started check.
        ev.Host.PrepareScriptedDamage( participant, ev.OperandU8( 3 ) );

        // Uses the same Started and Busy handshake as Travel, with SpriteFinished ending the wait.
        if( !ev.Started[ target ] )
        {
            ev.Busy[ target ] = true;
            ev.Started[ target ] = true;
            ev.Host.SpriteAttack( target, participant, ev.Operand( 2 ) );
            return 0;
        }

        if( ev.Busy[ target ] )
        {
            return 0;
        }

        ev.Started[ target ] = false;
        return 9;
    }

    private static int Cast( BattleEventInterpreter ev )
    {
        ev.Decode( 3 );
        int caster = ev.Participant( ev.Operand( 0 ) );
        int target = ev.Participant( ev.Operand( 1 ) );
        // Finishes in one step, with no wait on the sprite.
        ev.Host.AbilityCast( caster, target, ev.OperandU16( 2 ) );
        return 7;
    }
}
