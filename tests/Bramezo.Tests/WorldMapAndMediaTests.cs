/*
 * Unit tests for the world-map program loader, travel and steering rules, cutscene math, STR movie
 * decoding, the sound-driver check, replacement music, memory-card packing, save-record round
 * trips and content packs. Most tests build tiny inputs in memory, such as a fake disc of whole
 * files, a synthetic executable, one movie sector or a bit string packed as MDEC halfwords, and
 * then check exact results. The fake disc records every file read, so a test can show which
 * entries a loader touched. Content-pack tests write zips into a fresh temporary folder, install
 * them with one format table and picture check, and delete the folder at the end.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Bramezo.Disc;
using Bramezo.Media;
using Bramezo.Sound;
using CalnoDex.Audio;
using CalnoDex.Install;

namespace Bramezo.Tests;

/// <summary>
/// Each fact builds its own disc, rules or scratch folder. The static Png and Ogg arrays are only
/// read or copied.
/// </summary>
public class WorldMapAndMediaTests
{
    /// <summary>A disc of whole files, remembering which files were read.</summary>
    private sealed class Disc(byte[] executable, short[] directories, params byte[][] files) : IBramezoDiscSource
    {
        /// <summary>
        /// Indices passed to File, in call order. RawStream does not record, so this list shows
        /// only whole-file reads.
        /// </summary>
        public readonly List<int> Read = [];
        public string Identifier => "";
        /// <summary>
        /// File i sits at offset (i + 1) * 0x800, with its array length as size. For example, three
        /// files give offsets 0x800, 0x1000 and 0x1800.
        /// </summary>
        public IReadOnlyList<(int Offset, int Size)> Entries => files.Select((file, i) => ((i + 1) * 0x800, file.Length)).ToList();
        public IReadOnlyList<short> Directories => directories;
        public bool IsStream(int index) => false;
        public byte[] File(int index) { Read.Add(index); return files[index]; }
        public byte[] RawStream(int index) => files[index];
        public byte[] Executable() => executable;
        public void Dispose() { }
    }

    /// <summary>An executable image loaded at 0x80010000 whose kernel module table names file id 2.</summary>
    private static byte[] Executable(bool japanese = false)
    {
        // 0x40000 bytes leaves room for the word written at 0x800 + 0x3EAA0 = 0x3F2A0, which ends
        // at 0x3F2A4.
        var executable = new byte[0x40000];
        // The sound test sets byte 26 to 2, which turns this little-endian word into 0x80020000.
        BinaryPrimitives.WriteUInt32LittleEndian(executable.AsSpan(24), 0x80010000);
        // The value 2 matches the index at which the world-map test places its module.
        BinaryPrimitives.WriteUInt32LittleEndian(executable.AsSpan(0x800 + 0x3EAA0), 2);
        // The world-map test expects the refusal for such an image to mention Japanese.
        if (japanese) "for Japan area"u8.CopyTo(executable.AsSpan(76));
        return executable;
    }

    // Job 39
    [Fact]
    public void WorldMapProgramIsRefusedWithoutItsIdentityWords()
    {
        // Directory 1 starts at entry 2; its one module is packed to a long run of zero bytes.
        var module = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(module, 0x30000);
        // The two one-byte files fill entries 0 and 1, so the module lands at index 2, the id the
        // executable names.
        var source = new Disc(Executable(), [0, 2], [1], [1], module);

        var refused = Assert.Throws<InvalidDataException>(() => WorldMapProgram.Load(new BramezoDisc(source)));
        Assert.Equal("No kernel module of this disc holds the world-map program.", refused.Message);
        // Only file 2 was read, so the loader went straight to the named module.
        Assert.Equal([2], source.Read);
        // The same module inside a Japanese image gives a different refusal message.
        Assert.Contains("Japanese", Assert.Throws<InvalidDataException>(() =>
            WorldMapProgram.Load(new BramezoDisc(new Disc(Executable(true), [0, 2], [1], [1], module)))).Message);
    }

    /// <summary>
    /// Every tunable is zero except two direction offsets and the trail length, so the steering and
    /// trail tests see only those values.
    /// </summary>
    private static WorldMapControlRules Controls(int trail) => new()
    {
        Directions = [null, 0, 0x400, null, null, null, null, null, null, null, null, null],
        ShipTurn = 0, DisembarkDistance = 0, DisembarkStep = 0, DisembarkMover = 0, Descent = 0, DrivingLift = 0,
        ArrivalLift = 0, ShipTerrain = 0, SeaSpray = 0, GearSpeed = 0, GearWalkOut = 0, Arrive = 0, Arctangent = null!,
        FollowerSpacing = [], WalkerSpacing = [], WalkerSpeed = 0, MemberWalkOut = 0, LeaderSpeed = 0, Trail = trail,
        ParkedLift = 0, ShipRadius = 0, ShipHeight = 0, GearRadius = 0, GearHeight = 0, CylinderMoves = [], BoardLift = 0,
        Rise = 0,
    };

    [Fact]
    public void FootArrivalSteeringAndConfirmFollowTheirRules()
    {
        // Resume is 1 and a saved position of (3, 4, 0x200) is set, so Resolve takes the saved
        // place.
        var travel = new WorldMapTravelState { Resume = 1 };
        (travel.Saved[0], travel.Saved[1], travel.Saved[2]) = (3, 4, 0x200);
        // The resume, battle-return and saved-position arrivals place the party without the package.
        Assert.Equal(new WorldMapArrivalPlace(3 << 12, null, 4 << 12, 0x200, WorldMapArrivalSource.SavedPlace),
            WorldMapArrivalRoutine.Resolve(travel, null!, 0, 0x10123, false, 1));
        // Resolve clears Resume after using it, so a resume arrival happens once.
        Assert.Equal(0, travel.Resume);
        // With the battle flag true, the source becomes BattleReturn even with Resume already
        // cleared.
        Assert.Equal(WorldMapArrivalSource.BattleReturn, WorldMapArrivalRoutine.Resolve(travel, null!, 0, 0, true, 1).Source);
        (travel.Flags, travel.YggdrasilX) = (0x2002, 0xFFFF);
        // 0xFFFF read as a signed 16-bit value is -1, and shifted left by 12 it gives -4096.
        Assert.Equal(-4096, WorldMapArrivalRoutine.Resolve(travel, null!, 0, 0, false, 1).X);
        // The test expects these flags to turn the saved-position arrival off.
        Assert.False(travel.ArrivesAtSavedPosition);

        var rules = Controls(8);
        int heading = 0x123;
        // The returned velocity of 4096 on x is one whole unit in the same 12-bit fixed point as
        // the positions.
        Assert.True(rules.Steer(0x3000, 0, ref heading, out int vx, out int vz));
        Assert.Equal((0x400, 4096, 0), (heading, vx, vz));
        // With no direction pressed, Steer returns false and leaves the heading as it was.
        Assert.False(rules.Steer(0, 0x800, ref heading, out _, out _));
        Assert.Equal(0x400, heading);
        // A heading of 0x800 from camera 0x10800 equals that angle modulo 0x1000.
        Assert.True(rules.Steer(0x2000, 0x10800, ref heading, out _, out _)); // offset 0 faces the camera
        Assert.Equal(0x800, heading);

        // Confirm takes a shown exit, boards a hit cylinder first, and a contact exit needs no button.
        Assert.Equal(3, WorldMapLeader.Input(0x20, 5, 0, false, true));
        Assert.Equal(1, WorldMapLeader.Input(0x20, 5, 0, false, false));
        Assert.Equal(1, WorldMapLeader.Input(0, 5, 0, true, false));
        // Without a button press or a contact, no action is taken.
        Assert.Equal(0, WorldMapLeader.Input(0, 5, 0, false, false));
        // Exit -1 means no exit, so neither the button nor the contact yields an action.
        Assert.Equal(0, WorldMapLeader.Input(0x20, -1, 0, true, false));
    }

    // Job 40
    [Fact]
    public void VehicleTravelModesAndThePartyTrail()
    {
        var travel = new WorldMapTravelState();
        // With default flags, the mode is 1 on foot and 2 when the argument is true.
        Assert.Equal((1, 2), (travel.TravelMode(false), travel.TravelMode(true)));
        // The low bits of 0x4000-series flags select a vehicle mode, and the third and fourth
        // values share mode 7.
        Assert.Equal([4, 5, 7, 7], new ushort[] { 0x4001, 0x4002, 0x4003, 0x4004 }.Select(flags =>
        {
            travel.Flags = flags;
            return travel.TravelMode(false);
        }));
        travel.Flags = 0x4000;
        // 0x4000 with no vehicle bits is refused, not mapped to a mode.
        Assert.Throws<InvalidOperationException>(() => travel.TravelMode(false));
        Assert.Equal(0, travel.EntryTravelMode(true));

        // The third seed value 0x10005 reads back as 5, so it is masked to its low bits.
        var trail = new WorldMapPartyTrail(Controls(8), 1, 2, 0x10005);
        // Every slot starts at the seed, so any lookback returns it before the trail moves.
        Assert.Equal((1, 2, 5), trail.Behind(3));
        // Eight advances to x = 1..8 fill the eight-slot ring once, and the cursor wraps back to
        // 0.
        for (int step = 1; step <= 8; step++) trail.Advance(step, 0, 0);
        Assert.Equal(0, trail.Cursor);
        // Behind(0) is the newest entry and Behind(1) the one before it.
        Assert.Equal((8, 0, 0), trail.Behind(0));
        Assert.Equal((7, 0, 0), trail.Behind(1));
        // The test accepts a trail length of 8 and expects 12 to be refused.
        Assert.Throws<InvalidOperationException>(() => new WorldMapPartyTrail(Controls(12), 0, 0, 0));
    }

    [Fact]
    public void AFullRingOfCylindersIsTestedWhole()
    {
        // A map of 16 by 16 chunks; its program holds just that record.
        var program = (WorldMapProgram)RuntimeHelpers.GetUninitializedObject(typeof(WorldMapProgram));
        typeof(WorldMapProgram).GetField("<MapRecords>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(program, new (int, int, int, int)[] { (0, 16, 16, 0) });
        var map = (WorldMapPackage)RuntimeHelpers.GetUninitializedObject(typeof(WorldMapPackage));
        typeof(WorldMapPackage).GetProperty("Program")!.SetValue(map, program);
        // 32 cylinders 256 units apart fill every ring slot; the mover stands on the last one.
        var cylinders = new WorldMapCylinders();
        // Owners 1..32 stand at x = owner << 20, so owner 32 is at 32 << 20.
        for (int owner = 1; owner <= 32; owner++)
            cylinders.Register(owner, owner << 20, 0, 0, 4, 4);
        cylinders.Test(map, 32 << 20, 0, 0, 4, 4);
        // A Hit of 2 with owner 32 shows the test reaches the final slot of a full ring.
        Assert.Equal((2, 32), (cylinders.Hit, cylinders.Owner));
    }

    [Fact]
    public void ScriptedYggdrasilTurnEndsOnItsAim()
    {
        // The only waypoint lies a quarter turn away; a limit of 300 takes 0, 300, 600, 900, then the rest.
        var rules = new WorldMapYggdrasilRules
        {
            Speeds = [2], Arrive = 1, Turn = 300, Octant = [],
            Arctangent = Battling.BattlingArctangent.FromExecutable(BattlingMathTests.Executable()),
            Departures = new() { [3] = new WorldMapDeparture([(100, 0)], 10, 0, 0) },
        };
        // Departure 3 is the one defined above, with its single waypoint at (100, 0).
        var ship = new WorldMapYggdrasil(rules, 3, 0, 0, 0, 0);
        for (int frame = 0; frame < 5; frame++)
            ship.Advance();

        // 1024 is a quarter of the 4096-unit circle. The fifth frame lands on the aim exactly
        // instead of stepping on to 1200.
        Assert.Equal(1024, ship.Aim);
        Assert.Equal(1024, ship.Heading);
    }

    // Job 41
    [Fact]
    public void CutsceneSplineAndApproachSteps()
    {
        (int, int, int) p0 = (0, 0, 0), p1 = (4, 8, 0), p2 = (8, 0, 16);
        var start = WorldMapCutsceneRoutines.Spline(0, p0, p1, p2);
        // The parameter runs from 0 to 0x1000, so 0x800 is the midpoint.
        var middle = WorldMapCutsceneRoutines.Spline(0x800, p0, p1, p2);
        var end = WorldMapCutsceneRoutines.Spline(0x1000, p0, p1, p2);
        // Weights are 16-bit fractions: the curve runs from midway p0-p1 to midway p1-p2.
        Assert.Equal((2 << 16, 4 << 16, 0), (start.X, start.Y, start.Z));
        // At t = 1/2 the weights are 1/8, 3/4 and 1/8. For x that gives 0 + 3 + 1 = 4, for y 6,
        // and for z 2.
        Assert.Equal((4 << 16, 6 << 16, 2 << 16), (middle.X, middle.Y, middle.Z));
        Assert.Equal((6 << 16, 4 << 16, 8 << 16), (end.X, end.Y, end.Z));

        // Approach moves by the step but never past the target, so 10 toward 13 stops at 13.
        Assert.Equal(15, WorldMapCutsceneRoutines.Approach(10, 20, 5));
        Assert.Equal(13, WorldMapCutsceneRoutines.Approach(10, 13, 5));
        // A negative step moves downward, so 0 toward -20 gives -5.
        Assert.Equal(-5, WorldMapCutsceneRoutines.Approach(0, -20, -5));
    }

    /// <summary>Bits written most significant first, then each halfword's bytes swapped as the MDEC reads them.</summary>
    private static byte[] Halfwords(string bits)
    {
        // Bits are rounded up to whole halfwords, with four spare zero bytes after them. For
        // example, 20 bits give 4 + 4 = 8 bytes.
        var bytes = new byte[(bits.Length + 15) / 16 * 2 + 4];
        for (int i = 0; i < bits.Length; i++)
            if (bits[i] == '1') bytes[(i >> 3) ^ 1] |= (byte)(0x80 >> (i & 7));
        return bytes;
    }

    // Job 42
    [Fact]
    public void OneSectorMovieShowsItsFrameThenFinishes()
    {
        // One 16x16 macroblock: luma DC +128 then three unchanged luma blocks, chroma DC +128 each; every block ends at once.
        const string luma = "1111110" + "10000000" + "10", chroma = "11111110" + "10000000" + "10", same = "100" + "10";
        byte[] payload = Halfwords(luma + same + same + same + chroma + chroma);
        // Eight header bytes precede the bitstream, which begins at offset 8.
        var frame = new byte[8 + payload.Length];
        frame[0] = 4;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), 0x3800);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), 3);
        payload.CopyTo(frame, 8);

        var sector = new byte[StrStream.RawSector];
        sector[18] = 0x02; // video
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(24), 0x80010160);
        BinaryPrimitives.WriteUInt16LittleEndian(sector.AsSpan(30), 1);
        // The frame length, and the 16 by 16 size at offsets 40 and 42, match what the
        // FramePresented handler checks.
        BinaryPrimitives.WriteInt32LittleEndian(sector.AsSpan(36), frame.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(sector.AsSpan(40), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(sector.AsSpan(42), 16);
        // The frame sits at ChunkOffset, and offset 32 is left zero as frame number 0.
        frame.CopyTo(sector, StrStream.ChunkOffset);

        using var player = new PortableMoviePlayer();
        byte[]? shown = null;
        bool finished = false;
        // The RGB data is kept only for a 16 by 16 frame, so a wrong size leaves shown null and
        // fails the next assert.
        player.FramePresented += (width, height, rgb) => shown = width == 16 && height == 16 ? rgb.ToArray() : null;
        player.Finished += () => finished = true;
        // The first frame is presented during Play, before any Process call.
        player.Play(sector);

        Assert.NotNull(shown);
        // Every DC of +128 decodes to a flat 128 in each RGB channel.
        Assert.All(shown, channel => Assert.Equal(128, channel));
        Assert.Equal(0, player.CurrentFrame);
        // With no second frame, 0.1 seconds of playback ends the movie and raises Finished.
        player.Process(0.1);
        Assert.True(finished);
        Assert.False(player.Playing);
        // A 100-byte buffer is refused as a movie.
        Assert.Throws<InvalidDataException>(() => player.Play(new byte[100]));

        var next = sector.ToArray();
        next[32] = 1; // frame 1
        // Two sectors hold frames 0 and 1, and LastFrame 0 stops reading after frame 0.
        var cut = new StrStream([.. sector, .. next]) { LastFrame = 0 };
        Assert.Equal(0, cut.Next([]).Number);
        Assert.Null(cut.Next([])); // frames after the last are not read

        // An 8x8 frame takes only the part of the macroblock that lies inside its planes.
        var planes = new byte[8 * 8 * 3 / 2];
        Mdec.Decode(frame, 8, 8, planes.AsSpan(0, 64), planes.AsSpan(64, 16), planes.AsSpan(80, 16));
        Assert.All(planes, sample => Assert.Equal(128, sample));
    }

    // Job 43
    [Fact]
    public void SoundRefusesAnExecutableWithoutTheVerifiedDriver()
    {
        var refused = Assert.Throws<BramezoSoundDriverException>(() =>
            BramezoSound.Open(new BramezoDisc(new Disc(Executable(), [0]))));
        Assert.Contains("verified", refused.Message);
        var moved = Executable();
        // Changing the load address gives a different refusal, containing "not the".
        moved[26] = 2; // loaded at 0x80020000
        Assert.Contains("not the", Assert.Throws<BramezoSoundDriverException>(() =>
            BramezoSound.Open(new BramezoDisc(new Disc(moved, [0])))).Message);
    }

    /// <summary>
    /// Records each host call as a string, formatting volumes to one decimal, and always reports
    /// nothing as playing.
    /// </summary>
    private sealed class AudioLog : IAudioHost
    {
        public readonly List<string> Calls = [];
        public void PlayWav(string id, byte[] wavBytes, float volumeDb = 0) => Calls.Add("wav");
        public void PlayOgg(string id, string path, float volumeDb = 0) => Calls.Add($"ogg {id} {path} {volumeDb:0.0}");
        public void PlayPcm(string id, byte[] pcm16Stereo, int sampleRate, float volumeDb = 0f) => Calls.Add("pcm");
        public void PlayPcm(string id, byte[] pcm16, int sampleRate, bool stereo, float volumeDb = 0f) => Calls.Add("pcm");
        public bool IsPlaying(string id) => false;
        public void SetPaused(string id, bool paused) => Calls.Add($"paused {paused}");
        public void Stop(string id) => Calls.Add($"stop {id}");
        public void SetVolumeDb(string id, float volumeDb) => Calls.Add($"db {volumeDb:0.0}");
        public void StopAll() => Calls.Add("stop all");
    }

    // Job 44
    [Fact]
    public void ReplacedMusicHoldsResumesAndFadesBackIn()
    {
        var audio = new AudioLog();
        // Only track 7 resolves to a file, and every other id has none.
        var music = new PortableMusicReplacement(audio, id => id == 7 ? "/packs/seven.ogg" : null);
        Assert.False(music.Has(8));
        // Starting a track without a replacement throws.
        Assert.Throws<InvalidOperationException>(() => music.Start(8, 1));

        // A gain of 0.5 is logged as -6.0 dB, since 20 log10 0.5 is about -6.02.
        music.Start(7, 0.5f);
        music.Hold();
        music.Fade(0.2f, 0); // ignored while held
        music.Resume(1);
        // Resume(1) fades up over one second. After 0.5 s the gain is 0.5, logged as -6.0 dB, and
        // after 1.0 s it logs 0.0 dB.
        music.Process(0.5);
        music.Process(0.5);
        // The third step logs nothing, so no volume call follows the end of the fade.
        music.Process(0.5); // the fade is over
        music.Stop();
        Assert.Equal(["ogg bramezo_bgm_active /packs/seven.ogg -6.0", "paused True", "db -80.0", "paused False",
            "db -6.0", "db 0.0", "stop bramezo_bgm_active"], audio.Calls);

        // A track started over a held one is itself held, not stopped, by the next Hold.
        audio.Calls.Clear();
        music.Start(7, 1);
        music.Hold();
        // Starting over a held track first stops the held one, then plays the new one.
        music.Start(7, 1);
        music.Hold();
        Assert.Equal(["ogg bramezo_bgm_active /packs/seven.ogg 0.0", "paused True", "stop bramezo_bgm_active",
            "ogg bramezo_bgm_active /packs/seven.ogg 0.0", "paused True"], audio.Calls);
    }

    // Job 45
    [Fact]
    public void CardFileCarriesTheRecordAndItsByteSum()
    {
        var record = new byte[BramezoMemoryCard.RecordSize];
        // Seed 45 makes the random record the same on every run.
        new Random(45).NextBytes(record);
        var icon = new byte[0xC0];
        icon[0] = 0x10;
        icon[4] = 8;
        // This palette byte reappears at file offset 96.
        icon[20] = 0x5A; // first palette byte
        // A byte of 128 or more leads a two-byte character, so the 10 after it is no line break.
        byte[] location = BramezoMemoryCard.Location([.. "Home\n"u8, 0x82, 10, .. "Field\nCity"u8], 2);
        // Line index 2 selects "City", padded with zeros to 30 bytes.
        Assert.Equal([.. "City"u8, .. new byte[26]], location);

        // Slot 11 appears in the file one higher, as 12.
        byte[] file = BramezoMemoryCard.Pack(record, 0x12345, 11, [2, 0xFF, 0], location, icon);
        Assert.Equal("SC"u8.ToArray(), file[..2]);
        Assert.Equal((0x50, 0x51), (file[31], file[33])); // slot 12 in full-width digits
        Assert.Equal((byte)'C', file[0x24]);
        Assert.Equal(0x5A, file[96]);

        var read = new byte[BramezoMemoryCard.RecordSize];
        // Unpack returns the number passed to Pack.
        Assert.Equal(0x12345u, BramezoMemoryCard.Unpack(file, read));
        // Only the bytes before 0x978 and from 0x1648 on are compared whole. The span between them
        // is 0xCD0 bytes, twenty records of 0xA4.
        Assert.Equal(record[..0x978], read[..0x978]);
        Assert.Equal(record[0x1648..], read[0x1648..]);
        // Inside character 5's 0xA4 record, only the listed ranges are checked.
        int gear = 0x978 + 5 * 0xA4;
        foreach (var (at, length) in new[] { (0, 40), (0x5C, 8), (0x38, 2), (0x74, 2), (0x99, 1) })
            Assert.Equal(record.AsSpan(gear + at, length).ToArray(), read.AsSpan(gear + at, length).ToArray());

        // Changing one data byte past 0x100 breaks the stored sum.
        file[0x100 + 40]++;
        Array.Clear(read);
        Assert.Throws<InvalidDataException>(() => BramezoMemoryCard.Unpack(file, read));
        Assert.All(read, b => Assert.Equal(0, b)); // a bad sum copies nothing
    }

    // Job 46
    [Fact]
    public void CampaignRecordReadsBackWhatItWrote()
    {
        var record = new byte[BramezoSaveRecord.Size];
        // Eleven records of 0xA4 start at 0x26C, and each has byte 0xA0 set.
        for (int character = 0; character < 11; character++) record[0x26C + character * 0xA4 + 0xA0] = 0xFF; // no gear
        (record[0x1D34], record[0x1D35], record[0x1D36]) = (0, 0xFF, 0xFF);
        // The first 20 bytes hold the encoded name.
        BramezoSaveRecord.EncodeName("Ab", record.AsSpan(0, 20));
        var installed = Enumerable.Repeat("", 31).ToArray();

        var world = BramezoSaveRecord.Read(record, installed);
        Assert.Equal("Ab", world.Names.Entered(0));
        world.Gold = 77;
        world.Variables.Write(4, 0x1234);
        (world.WorldMap.Flags, world.WorldMap.ThamesRoute) = (0x4002, 9);
        (world.Resume.Field, world.Resume.Entry) = (12, 3);

        // Writing and reading again must return every field set above.
        var again = BramezoSaveRecord.Read(BramezoSaveRecord.Write(world), installed);
        Assert.Equal((77u, 0x1234, 0x4002, 9), (again.Gold, again.Variables.Read(4, false), (int)again.WorldMap.Flags, (int)again.WorldMap.ThamesRoute));
        Assert.Equal((12, 3, 0), (again.Resume.Field, again.Resume.Entry, again.PartyIdentity(0)));
        // A BramezoWorld not built from a record cannot be written.
        Assert.Throws<InvalidOperationException>(() => BramezoSaveRecord.Write(new BramezoWorld()));
    }

    /// <summary>
    /// The PNG signature plus one byte gives a length of 9, which passes the picture check of more
    /// than 8 bytes.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1];
    private static readonly byte[] Ogg = "OggS......vorbis"u8.ToArray();

    /// <summary>
    /// Only these three asset keys have a format, and any other key maps to null.
    /// </summary>
    private static ContentFormat? Formats(string key) => key switch
    {
        "title" => ContentFormat.Picture,
        "bgm" => ContentFormat.Audio,
        "text" => ContentFormat.Replacements,
        _ => null,
    };

    private static string Zip(string folder, string id, JsonObject assets, params (string Path, byte[] Data)[] files)
    {
        // The GUID keeps zips unique when a test reuses an id.
        var zip = Path.Combine(folder, $"{id}-{Guid.NewGuid():N}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        var manifest = new JsonObject { ["schema"] = 1, ["id"] = id, ["name"] = id.ToUpperInvariant(), ["assets"] = assets };
        // pack.json is written after the asset files.
        foreach (var (path, data) in files.Append(("pack.json", Encoding.UTF8.GetBytes(manifest.ToJsonString()))))
        {
            using var stream = archive.CreateEntry(path).Open();
            stream.Write(data);
        }
        return zip;
    }

    private static string Install(string folder, string zip) =>
        ContentPackInstaller.Install(zip, Path.Combine(folder, "packs"), Formats, png => png.Length > 8);

    private static string Scratch() => Directory.CreateTempSubdirectory("tC-packs-").FullName;

    // Job 50
    [Fact]
    public void PackInstallsWholeUnderItsIdWithDigestsFilledIn()
    {
        var folder = Scratch();
        var assets = new JsonObject
        {
            ["title"] = new JsonObject { ["file"] = "pics/Title.PNG" },
            ["bgm"] = new JsonObject { ["file"] = "bgm.ogg", ["loop_start"] = 2.5 },
        };
        var installed = Install(folder, Zip(folder, "hd", assets, ("pics/Title.PNG", Png), ("bgm.ogg", Ogg)));

        // The pack installs under packs, in a folder named by its id.
        Assert.Equal(Path.Combine(folder, "packs", "hd"), installed);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(installed, "pics", "Title.PNG")));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(installed, "pack.json")))!;
        // The installer fills in a lowercase SHA-256 hex digest for each asset.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Png)), (string?)manifest["assets"]!["title"]!["sha256"]);
        Assert.Equal(["hd"], Directory.GetDirectories(Path.Combine(folder, "packs")).Select(Path.GetFileName));

        // Builds and installs a pack with one asset, then returns the refusal message.
        string Refused(string id, JsonObject record, string key = "title", byte[]? data = null) =>
            Assert.Throws<InvalidDataException>(() => Install(folder,
                Zip(folder, id, new JsonObject { [key] = record }, ((string)record["file"]!, data ?? Png)))).Message;
        Assert.Contains("Unsafe", Refused("a", new JsonObject { ["file"] = "../a.png" }));
        // A digest of 64 zeros does not match the data, so the checksum is refused.
        Assert.Contains("checksum", Refused("b", new JsonObject { ["file"] = "b.png", ["sha256"] = new string('0', 64) }));
        // Ogg bytes under the picture key fail the format check.
        Assert.Contains("format", Refused("c", new JsonObject { ["file"] = "c.png" }, data: Ogg));
        // "logo" has no format, so the pack is refused.
        Assert.Contains("does not let", Refused("d", new JsonObject { ["file"] = "d.png" }, key: "logo"));
        Assert.Contains("loop", Refused("e", new JsonObject { ["file"] = "e.ogg", ["loop_start"] = -1 }, "bgm", Ogg));
        // A second pack with the id "hd" is refused, since that id is installed.
        Assert.Contains("already installed", Refused("hd", new JsonObject { ["file"] = "t.png" }));
        // After all the refusals, only "hd" exists, so no partial folder is left.
        Assert.Equal(["hd"], Directory.GetDirectories(Path.Combine(folder, "packs")).Select(Path.GetFileName));
        Directory.Delete(folder, true);
    }

    // Job 51
    [Fact]
    public void LaterEnabledPackWinsAndATamperedPackIsReported()
    {
        var folder = Scratch();
        byte[] other = [.. Png, 2];
        foreach (var (id, data) in new[] { ("a", Png), ("b", other), ("c", Png) })
            Install(folder, Zip(folder, id, new JsonObject { ["title"] = new JsonObject { ["file"] = "t.png" } }, ("t.png", data)));
        // Overwriting c's file after installation makes its stored digest stale.
        File.WriteAllBytes(Path.Combine(folder, "packs", "c", "t.png"), other);
        var root = Path.Combine(folder, "packs");

        var set = new ContentPackSet(root, Formats, png => true, ["b", "a", "b", "c", "z"]);
        // The duplicate "b" appears once, "c" is dropped for its error, and the missing "z" is
        // skipped.
        Assert.Equal(["b", "a"], set.Enabled);
        // The later enabled pack "a" wins over "b" for the title.
        Assert.Equal(Path.Combine(root, "a", "t.png"), set.Replacement("title")!.Path);
        Assert.Null(set.Replacement("bgm"));
        Assert.StartsWith("c: Content-pack checksum mismatch", Assert.Single(set.Errors));
        // The fingerprint is 16 lowercase hex digits, changes with the enabled order, and is empty
        // when no pack is enabled.
        Assert.Matches("^[0-9a-f]{16}$", set.Fingerprint);
        Assert.NotEqual(set.Fingerprint, new ContentPackSet(root, Formats, png => true, ["a", "b"]).Fingerprint);
        Assert.Equal("", new ContentPackSet(root, Formats, png => true, []).Fingerprint);
        Directory.Delete(folder, true);
    }

    // Job 52
    [Fact]
    public void ReplacementAppliesOnlyToTheBytesItWasMadeFrom()
    {
        byte[] original = "line three"u8.ToArray();
        // Builds a replacement document whose entry is keyed by index and bound to the digest of
        // its source bytes.
        string Document(string hash, string index = "3") => new JsonObject
        {
            ["schema"] = 1, ["language"] = "fr",
            ["replacements"] = new JsonObject
            {
                [index] = new JsonObject { ["source_sha256"] = hash, ["data"] = Convert.ToBase64String("ligne trois"u8) },
            },
        }.ToJsonString();
        string hash = Convert.ToHexStringLower(SHA256.HashData(original));
        var replacements = new ContentReplacements(Encoding.UTF8.GetBytes(Document(hash)));

        Assert.Equal("ligne trois"u8.ToArray(), replacements.For(3, original));
        // Different source bytes at the same index get no replacement.
        Assert.Null(replacements.For(3, "line 3"u8));
        Assert.Null(replacements.For(4, original));
        Assert.Equal([3], replacements.Indices);
        Assert.Equal("fr", replacements.Language);

        // An uppercase digest, a negative index, a document without language and entries, and
        // malformed JSON are each refused.
        foreach (var bad in new[] { Document(hash.ToUpperInvariant()), Document(hash, "-3"), """{"schema":1,"replacements":{}}""", "{" })
            Assert.Throws<InvalidDataException>(() => new ContentReplacements(Encoding.UTF8.GetBytes(bad)));
    }
}
