/*
 * Turns a world-map cutscene's set-up routine into changes on a WorldMapCutscene, and maps the
 * init/update routine pairs it registers to task objects. SetUp gets the routine's stored words,
 * task registrations and call bursts from Routine. Before each call it applies the stores that
 * come earlier, then handles the call. Each recognised call sets flags or file numbers on the map,
 * and later calls check them, so calls in an unexpected order throw NotSupportedException. The
 * trailing stores are then applied and the tasks registered. ExpectDigest checks program code by
 * digest, and the small helpers start emitters or build turned rotation matrices for landmark
 * instances.
 */
using Bramezo.Battling;

namespace Bramezo;

/// <summary>The world-map cutscene routines: the tasks a cutscene registers, and the
/// shared set-up routine that stores its words and makes its calls.</summary>
public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// EmitterRelease below is defined as this same address, so the two names always compare equal.
    /// </summary>
    public const uint ParticleClear = 0x80089514;

    /// <summary>
    /// EmitTurned passes this as the argument after the coordinates, where EmitAt passes its own
    /// third value, and follows it with the three angles.
    /// </summary>
    private const int ScratchAngles = 0x1F8000A8;

    public const uint RegisterRoutine = 0x80097718;
    public const uint MusicBankLoad = 0x80037FD8;
    public const uint MusicPlay = 0x80039A80;
    public const uint RecordFilesLoad = 0x80072090;
    public const uint SoundSetLoad = 0x800721E4;
    public const uint SoundSetRegister = 0x80038428;
    public const uint SequenceCopy = 0x8003F968;
    /// <summary>
    /// The address is above int.MaxValue, so unchecked wraps it to a negative int; that lets it
    /// match the int? arguments a burst reports in start.X.
    /// </summary>
    private const int SequenceCopyBuffer = unchecked((int)0x80062648);

    public const uint PlaceRoutine = 0x80084580;

    public const uint WindowStart = 0x80097BC0;

    private const int YawValue = unchecked((int)0x80000000);

    public const uint SoundStart = 0x80039E60;
    public const uint SoundVolume = 0x8003A2E4;
    public const uint SoundFade = 0x8003A3B8;
    public const uint EmitterStart = 0x80089160;

    /// <summary>
    /// SetUp compares call arguments and stored values with these markers to recognise the record's
    /// sound set, music bank and music handles. The unchecked casts keep their bit patterns as
    /// negative ints.
    /// </summary>
    private const int SoundSetValue = unchecked((int)0x80000001);
    private const int MusicBankFileValue = unchecked((int)0x80000002);
    private const int MusicBankHandleValue = unchecked((int)0x80000003);
    private const int MusicHandleValue = unchecked((int)0x80000004);
    private const int MusicFileValue = unchecked((int)0x80000005);

    public const uint Track = 0x8009A3F0;
    public const uint EmitterStop = 0x800894C8;
    public const uint SoundStartFixed = 0x80039E18;
    public const uint FlightTrack = 0x8009A490;
    public const uint Track1 = 0x8009A4F8;
    public const uint Track2 = 0x8009A568;
    public const uint ScriptUpdate = 0x80076B34;
    public const uint EmitterRelease = ParticleClear;
    public const uint MusicVolume = 0x8003A89C;
    public const uint MusicOpen = 0x80039850;
    public const uint MusicFade = 0x8003A89C;

    /// <summary>
    /// Results are cached by the program and the first range's address only, so ranges must not be
    /// empty or ranges[0] throws. The lock makes the check-and-add one step. A pair is added only
    /// after every range matches, so a failed check throws InvalidDataException with the actual
    /// digest and is run again on the next call.
    /// </summary>
    private static void ExpectDigest(WorldMapProgram program, string what, params (long Address, long End, string Sha256)[] ranges)
    {
        lock (Verified)
        {
            if (Verified.Contains((program, ranges[0].Address)))
                return;

            foreach (var (Address, End, Sha256) in ranges)
            {
                if (program.Digest(Address, End) != Sha256)
                    throw new InvalidDataException(
                        $"Unverified {what}: {Address:x8}..{End:x8} has digest {program.Digest(Address, End)}, expected {Sha256}.");
            }

            Verified.Add((program, ranges[0].Address));
        }
    }

    /// <summary>
    /// The coordinates are cut to short before the call, and the second argument is always 1.
    /// </summary>
    private static void EmitAt(WorldMapCutscene map, int group, int x, int y, int z, int third)
        => map.Call(EmitterStart, group, 1, (short)x, (short)y, (short)z, third);

    private static void EmitTurned(WorldMapCutscene map, int group, int x, int y, int z, (short Yaw, short Pitch, short Roll) turn)
        => map.Call(EmitterStart, group, 1, (short)x, (short)y, (short)z, ScratchAngles, turn.Yaw, turn.Pitch, turn.Roll);

    /// <summary>
    /// The pitch is masked to 0..0xFFF, the same angle range Spin wraps RotationZ into; yaw and
    /// roll are always 0.
    /// </summary>
    private static (short Yaw, short Pitch, short Roll) TiltTurn(WorldMapCutscene map)
    {
        unchecked
        {
            short yaw = 0;
            short pitch = (short)(map.Program.Yggdrasil.Arctangent.Atan2(2138, 3494) & 0xFFF);
            short roll = 0;
            return (yaw, pitch, roll);
        }
    }

    // A record whose messages are the common print: routine, whole message id.
    private static void Messages(WorldMapCutscene map, params (int Id, int Number)[] messages)
    {
        // Messages are sent in the order given; an empty list sends nothing.
        foreach (var (id, number) in messages)
            map.Message(id, number);
    }


    /// <summary>
    /// Each call builds a new matrix, so a caller that changes its copy does not affect later
    /// callers.
    /// </summary>
    private static Bramezo.Battling.BattlingMatrix Tilt() => new()
    {
        M00 = 0xDA6,
        M01 = 0x000,
        M02 = 0x85A,
        M10 = 0x000,
        M11 = -0x1000,
        M12 = 0x000,
        M20 = -0x85A,
        M21 = 0x000,
        M22 = 0xDA6,
    };

    /// <summary>
    /// Each call advances the instance's Z angle by one step and rebuilds its matrix from all three
    /// angles. It combines that rotation with turn, then scales the result by sx, sy and sz, so the
    /// scale applies to the combined matrix rather than to the rotation alone. Turned is set so the
    /// instance's stored Rotation is marked as set here.
    /// </summary>
    private static void Spin(WorldMapLandmarkInstance instance, in BattlingMatrix turn, int sx, int sy, int sz)
    {
        // The mask wraps the angle: 0xF80 + 0x100 = 0x1080, which masks to 0x080.
        instance.RotationZ = (short)((instance.RotationZ + 0x100) & 0xFFF);
        BattlingMatrix rotation = default;
        BattlingMath.RotMatrixYXZ(instance.RotationX, instance.RotationY, instance.RotationZ, ref rotation);
        BattlingMatrix composed = default;
        BattlingMath.MulMatrix0(in turn, in rotation, ref composed);
        BattlingMath.ScaleMatrix(ref composed, sx, sy, sz);
        instance.Rotation = composed;
        instance.Turned = true;
    }

    // The tasks a cutscene registers, by its init and update routine pair.
    public static IWorldMapTask Task(uint init, uint update)
    {
        // The first matching pair wins. Every case except one needs an exact init and update;
        // unknown pairs throw NotSupportedException. Some pairs return different fields of one
        // class, such as Draw.Map, Draw.Flight and Draw.Scripted, so the pair, not the class,
        // picks the task.
        switch (init, update)
        {
            case (0x800923a8, 0x800925a0): return WorldMapCutsceneRoutines.Fader.Instance;
            case (0x8007756c, 0x800776e0): return WorldMapCutsceneRoutines.View.Instance;
            case (0x80087710, 0x80087734): return WorldMapCutsceneRoutines.Turn.Instance;
            case (0x80071a50, 0x80071a58): return WorldMapCutsceneRoutines.Draw.Map;
            case (0x80078948, 0x80078950): return WorldMapCutsceneRoutines.Draw.Flight;
            case (0x80077dc8, 0x80077e68): return WorldMapCutsceneRoutines.Path.Instance;
            case (0x8007828c, 0x800783e8): return WorldMapCutsceneRoutines.Flight.Instance;
            case (0x80078e2c, 0x80078ea4): return WorldMapCutsceneRoutines.ShakingCamera.Instance;
            case (0x800795e4, 0x80079778): return WorldMapCutsceneRoutines.Descent.Instance;
            case (0x8007a144, 0x8007a1b4): return WorldMapCutsceneRoutines.Wake.Instance;
            case (0x8007a410, 0x8007a430): return WorldMapCutsceneRoutines.Trail.Instance;
            case (0x8007a568, 0x8007a570): return WorldMapCutsceneRoutines.Splash.Instance;
            case (0x800794d8, 0x80079538): return WorldMapCutsceneRoutines.Waves.Instance;
            case (0x8007de14, 0x8007de98): return WorldMapCutsceneRoutines.ScriptDirector.Instance;
            case (0x8007e450, 0x8007e4e4): return WorldMapCutsceneRoutines.ApproachCamera.Instance;
            case (0x8007eca4, 0x8007ee34): return WorldMapCutsceneRoutines.Lander.Instance;
            case (0x8007f8ac, 0x8007f968): return WorldMapCutsceneRoutines.Beam.Instance;
            case (0x8007fc8c, 0x8007fd30): return WorldMapCutsceneRoutines.Glow.Instance;
            case (0x80081174, 0x800811c0): return WorldMapCutsceneRoutines.SequenceDirector.Instance;
            case (0x800813e8, 0x80081470): return WorldMapCutsceneRoutines.StormCamera.Instance;
            case (0x800817a0, 0x80081868): return WorldMapCutsceneRoutines.ColourRamp.Instance;
            case (0x800819c8, 0x80081b24): return WorldMapCutsceneRoutines.TowerRamp.Instance;
            case (0x80081c3c, 0x80081d80): return WorldMapCutsceneRoutines.Rain.Instance;
            case (0x80081fb4, 0x80081fd8): return WorldMapCutsceneRoutines.RainControl.Instance;
            case (0x8007c36c, 0x8007c3b8): return WorldMapCutsceneRoutines.Director.Instance;
            case (0x8007c724, 0x8007c7d8): return WorldMapCutsceneRoutines.FollowingCamera.Instance;
            case (0x8007cc6c, 0x8007cd20): return WorldMapCutsceneRoutines.LeadShip.Instance;
            case (0x8007ce84, 0x8007cf18): return WorldMapCutsceneRoutines.WaveShip.Escort;
            case (0x8007d078, 0x8007d110): return WorldMapCutsceneRoutines.WaveShip.Sinking1;
            case (0x8007d228, 0x8007d2b8): return WorldMapCutsceneRoutines.WaveShip.Sinking2;
            case (0x8007d414, 0x8007d4a4): return WorldMapCutsceneRoutines.WaveShip.Sinking3;
            case (0x8007d600, 0x8007d690): return WorldMapCutsceneRoutines.WaveShip.Steady;
            case (0x8007d774, 0x8007d7fc): return WorldMapCutsceneRoutines.RisingShip.Instance;
            case (0x8007a9b4, 0x8007a9f8): return WorldMapCutsceneRoutines.QuakeDirector.Instance;
            case (0x8007ad34, 0x8007add4): return WorldMapCutsceneRoutines.QuakeCamera.Instance;
            case (0x8007b200, 0x8007b394): return WorldMapCutsceneRoutines.Rings.First;
            case (0x8007b604, 0x8007b798): return WorldMapCutsceneRoutines.Rings.Second;
            case (0x8007ba08, 0x8007ba10): return WorldMapCutsceneRoutines.Stream.Instance;
            case (0x8007bb60, 0x8007bbec): return WorldMapCutsceneRoutines.TrackFlight.Instance;
            case (0x80076a14, 0x80076a1c): return WorldMapCutsceneRoutines.Draw.Scripted;
            // Any init whose update is ScriptUpdate gets its own Script built from init, so this
            // case matches on the update alone. Exact pairs with other updates, above or below it,
            // are not affected.
            case (_, ScriptUpdate):        return WorldMapCutsceneRoutines.Script.Of(init);
            case (0x8008032c, 0x80080370): return WorldMapCutsceneRoutines.Sequencer.Instance;
            case (0x80080578, 0x80080600): return WorldMapCutsceneRoutines.RisingCamera.Instance;
            case (0x80080900, 0x80080944): return WorldMapCutsceneRoutines.Burst.Instance;
            case (0x80080a28, 0x80080ac4): return WorldMapCutsceneRoutines.Halo.Instance;
            case (0x800827ec, 0x800828dc): return WorldMapCutsceneRoutines.TourCamera.Instance;
            case (0x80083214, 0x80083264): return WorldMapCutsceneRoutines.Lights.Instance;
            case (0x800834d0, 0x800834d8): return WorldMapCutsceneRoutines.WindowRestart.Instance;
            case (0x8008390c, 0x80083a00): return WorldMapCutsceneRoutines.ColumnCamera.Instance;
            case (0x80083fe4, 0x80084068): return WorldMapCutsceneRoutines.Column.Instance;
            default:
                throw new NotSupportedException($"World-map task {init:x8}/{update:x8} (registered by a cutscene set-up, 80097718) is not converted.");
        }
    }

    // A cutscene's set-up routine: the words it stores, the calls it makes and the
    // tasks it registers.
    public static void SetUp(WorldMapCutscene map)
    {
        // The routine looked at is map.Routines.Item2. next counts the stores already applied and
        // is shared by the local functions below.
        var (stores, registrations, bursts) = Routine(map.Program, map.Routines.Item2, map.Arrival);
        var next = 0;

        // Applies stores from next up to count - 1. A count at or below next does nothing, so no
        // store is ever applied twice.
        void Through(int count)
        {
            while (next < count)
            {
                Store(stores[next].Address, stores[next].Value);
                ++next;
            }
        }

        // Known() is called only on the branches that need the value. A computed (null) value
        // throws InvalidDataException there, while the ignored range further down accepts it.
        void Store(uint address, int? value)
        {
            int Known()
            {
                return value ?? throw new InvalidDataException(
                    $"World-map cutscene set-up {map.Routines.Item2:x8} stores an unknown value at {address:x8}.");
            }

            switch (address)
            {
                case >= 0x8009c5ac and <= 0x8009c5b4 when (address & 0b11) is 0:
                    // Only the three word-aligned addresses reach here; for example 0x8009c5b4
                    // gives (0x8009c5b4 - 0x8009c5ac) / 4 = 2. Unaligned addresses in the range
                    // fall to the default case and throw.
                    map.Focus[(int)((address - 0x8009c5ac) / 4)] = Known();
                    break;
                case 0x8009cca4:
                    map.FadeBlend = Known();
                    break;
                case 0x8009d3cc:
                    map.FadeStep = Known();
                    break;
                case 0x8009d804:
                    map.Leaving = Known();
                    break;
                case 0x8009d144:
                    map.DrawForm = Known();
                    break;
                case 0x8009cd40:
                    map.Hook = Known();
                    break;
                // Words stored anywhere in this range are dropped whether or not their value is
                // known.
                case >= 0x8009be4c and <= 0x8009be68:
                    break;
                // A null value fails the when clause and falls to the default case, which throws.
                case 0x8006258c when value == MusicBankHandleValue:
                    break; // the bank's channel: nothing reads it
                // This store is the only place MusicOpened is set, and MusicPlay needs it; the
                // store must come before that call.
                case 0x80062528 when value == MusicHandleValue:
                    map.MusicOpened = true;
                    break;
                default:
                    throw new NotSupportedException(
                        $"World-map cutscene set-up {map.Routines.Item2:x8} stores {(value is { } known ? known.ToString("x") : "a computed value")} at {address:x8}, which the shared set-up does not convert.");
            }
        }

        // Only the sequence copy sets this, and MusicOpen requires it, so the copy must come
        // before the open.
        var widescreenness = false;

        // Through(start.Count) applies every store made before this call, so the map's fields
        // match what the routine had stored when it made the call.
        foreach (var start in bursts)
        {
            Through(start.Count);

            switch (start.Routine)
            {
                case WindowStart:
                {
                    // Only the focus address is accepted as the window's source; the Focus words
                    // stored before this call have already been applied by Through.
                    if (start.X != unchecked((int)0x8009c5ac))
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} starts the terrain window from {start.X?.ToString("x8") ?? "a computed place"}, not the focus 8009c5ac.");

                    StartWindow(map);

                    break;
                }
                case RecordFilesLoad:
                    // Before fixing the file numbers below, the program words at these addresses
                    // are checked against the listed values.
                    Expect(map.Program, "record files load",
                        (0x80072094, 0x8C84CC98),
                        (0x800720DC, 0xAC22C88C),
                        (0x800720D4, 0x8C84D3D0),
                        (0x80072110, 0xAC22C884),
                        (0x80072108, 0x8C84D3C8),
                        (0x80072144, 0xAC22259C),
                        (0x80071C7C, 0x24420006),
                        (0x80071C84, 0xAC22D3C8));
                    // MusicBankLoad and SequenceCopy both require MusicFilesLoaded, so this load
                    // must come before them.
                    map.SoundSetFile = 6;
                    map.MusicFilesLoaded = true;
                    break;
                case MusicBankLoad:
                    // Three things are needed: the bank-file marker in X, a known bank in Y, and a
                    // record files load that has already run.
                    if (start.X is not MusicBankFileValue || start.Y is not { } bank || !map.MusicFilesLoaded)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} loads a sound bank that is not the record's music bank.");

                    Expect(map.Program, "music bank file",
                        (0x80071C5C, 0x24420004),
                        (0x80071C64, 0xAC22CC98),
                        (0x800720DC, 0xAC22C88C));

                    map.MusicBankFile = 4;
                    map.SetUpCalls.Add(new(MusicBankLoad, bank));
                    break;
                case MusicPlay:
                {
                    if (start.Y is not { } score || start.Z is not { } track || !map.MusicOpened)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} plays music it did not open.");

                    Expect(map.Program, "music file",
                        (0x80071C4C, 0x24630005),
                        (0x80071C54, 0xAC23D3D0),
                        (0x80072110, 0xAC22C884));

                    map.MusicFile = 5;
                    // The volume is taken from the same Y argument that is recorded as the score.
                    map.MusicVolume = score;
                    map.SetUpCalls.Add(new(MusicPlay, score, track));
                    break;
                }
                case PlaceRoutine:
                    map.PlaceInstances();
                    break;
                case SoundSetLoad:
                    Expect(map.Program, "sound set load",
                        (0x800721E8, 0x8C84D3C8),
                        (0x80071C7C, 0x24420006),
                        (0x80071C84, 0xAC22D3C8),
                        (0x8007221C, 0xAC25259C));
                    map.SoundSetFile = 6;
                    map.SetUpCalls.Add(new(SoundSetLoad));
                    break;
                case SoundSetRegister:
                    // Only the two loads here set SoundSetFile, to 6; a negative value is
                    // rejected, as is any argument other than the sound-set marker.
                    if (start.X != SoundSetValue || map.SoundSetFile < 0)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} registers a sound set that is not the record's.");

                    map.SetUpCalls.Add(new(SoundSetRegister));
                    break;
                case SequenceCopy:
                    if (start.X is not SequenceCopyBuffer || start.Y is not MusicFileValue || !map.MusicFilesLoaded)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} copies {(start.Y is { } buffer ? buffer.ToString("x8") : "a computed buffer")} to {(start.X is { } place ? place.ToString("x8") : "a computed place")}, not the record's music.");

                    // The copy is only checked and flagged here; it does not add anything to
                    // SetUpCalls.
                    widescreenness = true;
                    break;
                case MusicOpen:
                    // The buffer argument must be the one the earlier sequence copy used.
                    if (start.X is not SequenceCopyBuffer || !widescreenness)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} opens music that is not the record's b+5.");
                    break;
                case EmitterStart:
                    // Only the emitter argument may vary; Y and Z must be known zeros. The call is
                    // both recorded in SetUpCalls and run at once through Emitters.
                    if (start.X is not { } emitter || start.Y is not 0 || start.Z is not 0)
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} starts an emitter with computed arguments.");

                    map.SetUpCalls.Add(new(EmitterStart, emitter, 0, 0, 0, 0, 0));
                    Emitters(map, EmitterStart, emitter, 0, 0, 0, 0, 0);

                    break;
                case 0x80088F64:
                    // The effects are loaded from the package and then initialised, in that order;
                    // the previous Effects value is replaced.
                    map.Effects = WorldMapEffects.Load(map.Package);
                    map.Effects.Initialise();
                    break;
                case 0x800863E0:
                    map.CloudsRequested = true;
                    break;
                case 0x80073E30:
                    map.MinimapBuilt = true;
                    break;
                default:
                    // Calls to routines in SoundRoutines throw NotSupportedException; any other
                    // unlisted routine is skipped without any change to the map.
                    if (SoundRoutines.Contains(start.Routine))
                        throw new NotSupportedException(
                            $"World-map cutscene set-up {map.Routines.Item2:x8} calls the sound routine {start.Routine:x8}, which the shared set-up does not convert.");
                    break;
            }
        }

        // Stores made after the last call are applied here, before any task is registered.
        Through(stores.Count);

        // The tasks this record registers, in the order the set-up reaches its calls.
        foreach (var (init, update) in registrations)
            map.Register(init, update);
    }
}
