/*
 * Exercises the app end to end from synthetic inputs: installing two raw disc images, launch and
 * start checks, the boot, title menu and new game built from a kernel state, saving and continuing
 * through the File screen, field-script opcodes, camera and encounters, dialogue windows, the text
 * codec with its translation overlay, and the font export. The helpers at the end build raw images
 * in a per-instance temporary folder, in-memory discs and host interfaces backed by a recording
 * DispatchProxy. Several tests set private fields by reflection so that an app is in the state
 * Start would leave it in. Dispose removes the folder, and xUnit builds a new instance for each
 * test, so no test sees another's files.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bramezo.Disc;
using Bramezo.Field;
using Bramezo.Menu;
using Bramezo.Ui;
using CalnoDex.Display;
using CalnoDex.Host;
using CalnoDex.Install;

namespace Bramezo.Tests;

public sealed class StartAndFieldTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, so images, installs and card files never collide between
    /// tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("start-field-").FullName;
    /// <summary>
    /// Root is only a path: nothing creates it until an install succeeds, which the refusal tests
    /// rely on when they assert it does not exist.
    /// </summary>
    private string Root => Path.Combine(_dir, "install");

    /// <summary>
    /// The recursive delete removes the images, the installed discs and any card file written under
    /// the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // ---------- install and start ----------

    // Job 1
    [Fact]
    public void BothImagesInstallInEitherOrderAndVerify()
    {
        // The cue sheet names disc 1's image only by file name, and that image sits beside it in
        // the same folder. It is passed second, after disc 2's BIN, so one call covers both
        // reverse order and cue input.
        var cue = Path.Combine(_dir, "one.cue");
        File.WriteAllText(cue, $"FILE \"{Path.GetFileName(Bin(1))}\" BINARY\n  TRACK 01 MODE2/2352\n");
        var progress = new List<string>();

        // An empty string is the success result. Every progress line is collected so that the
        // messages for both discs can be checked below.
        Assert.Equal("", new BramezoApp().InstallFromDiscs(Root, [Bin(2), cue], null!, progress.Add));

        Assert.Contains(progress, line => line.StartsWith("Copying Disc 1"));
        Assert.Contains(progress, line => line.StartsWith("Verifying Disc 2"));
        // Disc 2's install folder must hold its descriptor, its executable and the table entries:
        // entry 0 is written as .bin and the stream entry 1 as .str.
        foreach (var name in new[] { "disc.json", "executable.bin", "files/00000.bin", "files/00001.str" })
            Assert.True(File.Exists(Path.Combine(Root, "disc2", name)), name);
        // Reopening with hash verification proves that what was written matches what the install
        // recorded.
        using var discs = BramezoDiscSet.Open(Root, BramezoDiscVerification.Hashes);
        Assert.Equal(2, discs.Disc(2).DiscNumber);
        // Entry 0 is the 100-byte file that Bin places at sector 41, holding bytes 1 to 100.
        Assert.Equal(Enumerable.Range(1, 100).Select(i => (byte)i), discs.File(1, 0));
        // A stream keeps its raw sectors: two sectors of 2352 bytes each make 4704 bytes.
        Assert.Equal(2 * 2352, discs.RawStream(1, 1).Length);
    }

    // Job 1: the pair is refused before anything is written
    [Fact]
    public void InstallRefusesUnsuitablePairs()
    {
        // Each call uses a fresh app and discards progress, so only the returned refusal text
        // matters.
        string Install(params string[] paths) => new BramezoApp().InstallFromDiscs(Root, paths, null!, _ => { });
        var cooked = Path.Combine(_dir, "cooked.bin");
        // The file is 64 sectors of 2048 bytes, so its size is no whole number of raw sectors. It
        // must be refused as not being a raw BIN.
        File.WriteAllBytes(cooked, new byte[64 * 2048]);
        var mode1 = Path.Combine(_dir, "mode1.cue");
        // A cue whose only track is MODE1/2048 has to be refused for its track mode.
        File.WriteAllText(mode1, "FILE \"d1.bin\" BINARY\n  TRACK 01 MODE1/2048\n");

        Assert.StartsWith("Choose both", Install(Bin(1)));
        Assert.Contains("Both chosen images are Disc 1", Install(Bin(1), Bin(1)));
        // Region comes from the text at offset 76 of the executable, which Bin sets differently
        // for the japan variant.
        Assert.Contains("same region", Install(Bin(1), Bin(2, japan: true)));
        Assert.Contains("raw 2352-byte BIN", Install(cooked, Bin(2)));
        Assert.Contains("MODE2/2352 track is required", Install(mode1, Bin(2)));
        // None of the five refusals may create the install root.
        Assert.False(Directory.Exists(Root));
    }

    // Job 2
    [Fact]
    public void LaunchCheckNamesWhatIsMissingOrWrong()
    {
        var app = new BramezoApp();
        // Before any install, the check fails and names the descriptor file it could not find.
        Assert.False(app.IsInstalled(Root, "", out var failure));
        Assert.Contains("disc.json", failure);

        Install();
        Assert.True(app.IsInstalled(Root, "", out failure));
        Assert.Equal("", failure);

        // Swapping the two folders puts disc 2's data where disc 1 belongs. The check has to
        // notice which disc it found, not just that a descriptor exists.
        string one = Path.Combine(Root, "disc1"), two = Path.Combine(Root, "disc2"), aside = Path.Combine(Root, "aside");
        Directory.Move(one, aside);
        Directory.Move(two, one);
        Assert.False(app.IsInstalled(Root, "", out failure));
        Assert.Contains("not Disc 1", failure);
        // The original layout is restored before the size test, so that only one thing is wrong at
        // a time.
        Directory.Move(one, two);
        Directory.Move(aside, one);

        // Entry 0 is expected to hold 100 bytes. Rewriting it with 99 has to fail, and the message
        // has to report the size it found.
        File.WriteAllBytes(Path.Combine(two, "files", "00000.bin"), new byte[99]);
        Assert.False(app.IsInstalled(Root, "", out failure));
        Assert.Contains("has 99 bytes", failure);
    }

    // Job 3
    [Fact]
    public void SingleImageInstallIsAlwaysRefused()
    {
        // One image alone is refused before anything is written, whichever disc it is.
        Assert.Contains("requires both Disc 1 and Disc 2", new BramezoApp().InstallFromDisc(Root, Bin(1), null!, _ => { }));
        Assert.False(Directory.Exists(Root));
    }

    // Job 4
    [Fact]
    public void DiscRootArgumentAndDiscImageReachStart()
    {
        Install();
        var elsewhere = Path.Combine(_dir, "elsewhere");
        var app = new BramezoApp();

        // The root passed here is elsewhere, but --disc-root in the host arguments points at the
        // real install, and Bin(2) is given as the disc image.
        app.Start(Host(out _, "--disc=x", "--disc-root=" + Root), elsewhere, Bin(2));

        // Root wins over the parameter, and the image argument makes disc 2 the active disc.
        Assert.Equal(Root, app.Discs!.Root);
        Assert.Equal(2, app.ActiveDisc.DiscNumber);
        // Elsewhere holds no install, which confirms the discs above came from the argument.
        Assert.False(app.IsInstalled(elsewhere, Bin(2), out _));
    }

    // Job 6: the boot stops at the sound-driver check, which refuses a non-retail executable
    [Fact]
    public void BootRefusesAnExecutableWithoutTheVerifiedSoundDriver()
    {
        // Bin's executable is zero beyond its header, so it can never pass the sound-driver check.
        Install();
        var app = new BramezoApp();

        app.Start(Host(out var calls), Root, "");

        Assert.Equal(Root, app.Discs!.Root);
        // The fatal dialog mentions verification, and no audio sandbox is created, so the boot
        // stops before audio.
        Assert.Contains(calls, call => call.StartsWith("ShowFatalDialog") && call.Contains("verified"));
        Assert.DoesNotContain(calls, call => call.StartsWith("CreatePs1AudioSandbox"));
        // Recorder runs the dialog's callback as soon as it is shown, and that callback ends with
        // Quit 1 as the last host call.
        Assert.Equal("Quit 1", calls[^1]);
        Assert.True(IsDisposed(app));
    }

    // A start that fails reports through the host and leaves the app disposed
    [Fact]
    public void StartOnAnEmptyRootReportsAFatalErrorAndDisposes()
    {
        var app = new BramezoApp();

        app.Start(Host(out var calls), Root, "");

        // Property reads such as get_CommandLineArgs are dropped, leaving exactly the three
        // reporting calls in their order.
        var reported = calls.Where(call => !call.StartsWith("get_")).ToList();
        Assert.Equal(["LogError", "ShowFatalDialog", "Quit"], reported.Select(call => call.Split(' ')[0]));
        Assert.Contains("disc.json", reported[1]);
        Assert.Equal("Quit 1", reported[2]);
        // A failed start leaves no disc set behind, and the app is marked disposed.
        Assert.Null(app.Discs);
        Assert.True(IsDisposed(app));
    }

    // ---------- boot, title and new game ----------

    // Job 7
    [Fact]
    public void BootMoviePlaysWhenItsDirectoryHoldsItAndTheTitleFieldComesFromTheKernel()
    {
        // Disc builds a movie directory row counting 17 movies.
        var disc = Disc(1, movies: 17);

        var boot = new BramezoBootProgram(disc);

        Assert.True(boot.Plays);
        // With 17 movies the boot movie is file 18 and plays. With 16 it does not play. Disc 2
        // with 8 movies uses file 9.
        Assert.Equal(18, boot.MovieFile);
        Assert.False(new BramezoBootProgram(Disc(1, movies: 16)).Plays);
        Assert.Equal(9, new BramezoBootProgram(Disc(2, movies: 8)).MovieFile);
        // The kernel state stores 0x8004 at 0x231A and 2 at 0x2320, which read back as field 4 and
        // entry 2.
        Assert.Equal(4, BramezoNewGame.InitialField(disc));
        Assert.Equal(2, BramezoNewGame.InitialEntry(disc));
    }

    // Job 8
    [Fact]
    public void TitleMenuRaisesTheEventOfTheAcceptedPosition()
    {
        // The overlay is a recording proxy, so drawing calls go nowhere.
        var menu = new PortableTitleMenu(Fake<IScreenOverlay>(out _));
        var raised = new List<string>();
        menu.NewGameRequested += () => raised.Add("new");
        menu.ContinueRequested += () => raised.Add("continue");
        menu.SettingsRequested += () => raised.Add("settings");
        // A hidden menu does not consume input and reports false.
        Assert.False(menu.HandleInputAction("ui_accept"));

        menu.Show();
        // Accepting at positions 0, 1 and 2 raises new game, continue and settings in turn. The
        // fourth accept, at position 3, raises none of them. The final down then up leaves the
        // selection at 3, and every action is reported handled.
        foreach (var action in new[] { "ui_accept", "ui_down", "ui_accept", "ui_down", "ui_accept", "ui_down", "ui_accept", "ui_down", "ui_up" })
            Assert.True(menu.HandleInputAction(action));

        Assert.Equal(["new", "continue", "settings"], raised);
        Assert.Equal(3, menu.Selection);
        // Left is not a menu action, even while the menu is shown.
        Assert.False(menu.HandleInputAction("ui_left"));
        // Showing with position 9 leaves the selection at 3.
        menu.Show(9);
        Assert.Equal(3, menu.Selection);
        // Once hidden again, the menu stops consuming accept.
        menu.Hide();
        Assert.False(menu.HandleInputAction("ui_accept"));
        // The drawn menu needs the retail menu overlay, recognised by its exact size.
        Assert.Throws<InvalidDataException>(() => new MenuProgram(new byte[26011], new byte[2048], []));
    }

    // Job 9
    [Fact]
    public void NewGameBuildsTheCampaignFromTheKernelState()
    {
        // The world is built from KernelState, served as file 1 of directory 16.
        var world = BramezoNewGame.Create(Disc(1));

        // The three party identities are the bytes 0, 11 and 255 written at 0x1D34 to 0x1D36.
        Assert.Equal(new[] { 0, 11, 255 }, Enumerable.Range(0, 3).Select(world.PartyIdentity));
        Assert.True(world.GuestRecruited);
        Assert.True(world.Roster.Get(2).Available);
        Assert.False(world.Roster.Get(1).Available);
        // Gold is the 32-bit value 1234 at 0x1924.
        Assert.Equal(1234u, world.Gold);
        // The state holds 120 of item 0x107, yet the inventory reports 99, so counts come back
        // capped.
        Assert.Equal(99, world.Inventory.Quantity(0x107));
        // The carried record keeps the state's full 0x2358-byte length.
        Assert.Equal(0x2358, world.RecordCarried.Length);
    }

    // Job 9: kernel states the new game cannot start from
    [Fact]
    public void NewGameRefusesAShortStateOrAnUnknownParty()
    {
        // A 0x2000-byte state is shorter than the 0x2358 bytes the world reads, so creation is
        // refused.
        Assert.Throws<InvalidDataException>(() => BramezoNewGame.Create(Disc(1, state: new byte[0x2000])));
        var state = KernelState();
        // Identity 11 was accepted above. An identity of 12 in the third seat is refused.
        state[0x1D36] = 12;
        Assert.Throws<InvalidDataException>(() => BramezoNewGame.World(state));
        // With all three seats set to 255, the refusal says the party is empty.
        state[0x1D34] = state[0x1D35] = state[0x1D36] = 255;
        Assert.Contains("empty", Assert.Throws<InvalidDataException>(() => BramezoNewGame.World(state)).Message);
    }

    // The File screen saves the campaign to a card file that Continue resumes, and deletes it
    [Fact]
    public void FileScreenSavesWhatContinueResumesAndDeletesIt()
    {
        // The icon is a 0xC0-byte block with two of its leading bytes set, packed into the bundle
        // below.
        var icon = new byte[0xC0];
        (icon[0], icon[4]) = (0x10, 8);
        var disc = Disc(1, files: new()
        {
            [4] = Packed(Font().Data),                        // directory 1: the font, then the system
            [5] = Packed([28, .. new byte[115]]),             // texts (28 empty parts)
            [19] = [1, 0, 0, 0, 8, 0, 0, 0, .. Packed(icon)], // directory 16: the bundle, its icon first,
            [20] = [1, 0, 0, 0, 0, 0, 0, 0],                  // then the menu tables
        });
        // The app holds the host and both discs as Start would leave them, with its user data
        // folder set to this test's folder.
        var app = App(out var calls, disc, Disc(2));
        var world = BramezoNewGame.Create(disc);
        (world.Gold, world.Resume.Field, world.Resume.Entry, world.PartyFrameMask) = (555, 7, 3, 1);
        // The world goes straight into the private field, skipping a real new game.
        typeof(BramezoApp).GetField("_world", Private)!.SetValue(app, world);
        var menu = new PortableMainMenu(Fake<IScreenOverlay>(out _), app);
        // An uninitialised catalog skips building it from disc data while the menu is driven.
        typeof(PortableMainMenu).GetProperty("Catalog")!.SetValue(menu, RuntimeHelpers.GetUninitializedObject(typeof(MainMenuCatalog)));
        void Press(params string[] actions)
        {
            foreach (var action in actions)
            {
                menu.HandleInputAction(action);
                menu.PhysicsProcess(8 / 60.0); // a message takes input after 8 frames
            }
        }
        // The card file is expected in the host's user data folder, which App set to this test's
        // folder.
        var card = Path.Combine(_dir, "BASLUS-006640");

        // Present is the entry a field's save request uses, and it reports that the menu opened.
        Assert.True(menu.Present(world, 1, () => { })); // a field's save request: File, then Save
        Press("ui_accept", "ui_accept", "ui_accept", "ui_right", "ui_accept"); // the first block, yes
        Assert.True(File.Exists(card));

        // Continue begins behind the menu catalogues' retail checks, and stops at the field stage,
        // which needs a whole field.
        var catalogs = (ConditionalWeakTable<BramezoDisc, DiscMenuCatalogs>)typeof(DiscMenuCatalogs)
            .GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The cache is keyed by this disc instance. Registering an uninitialised catalogs object
        // for it lets Continue look the catalogs up without building them.
        catalogs.Add(disc, (DiscMenuCatalogs)RuntimeHelpers.GetUninitializedObject(typeof(DiscMenuCatalogs)));
        // Invoking through reflection wraps the stage's failure in TargetInvocationException.
        Assert.Throws<TargetInvocationException>(() => typeof(BramezoApp).GetMethod("ContinueSavedGame", Private)!.Invoke(app, null));
        // Continue replaces the injected world with a new object loaded from the card, carrying
        // the saved gold, field and entry.
        Assert.NotSame(world, app.World);
        Assert.Equal((555u, 7, 3), (app.World!.Gold, app.World.Resume.Field, app.World.Resume.Entry));
        // The recorded host call shows the field stage for field 7 was mounted before the failure.
        Assert.Contains("CreateStageMount Field_7 False", calls);

        Press("ui_accept", "ui_up", "ui_up", "ui_accept", "ui_accept", "ui_right", "ui_accept"); // Delete it
        Assert.False(File.Exists(card));
    }

    // A field that only disc 2 holds moves play onto disc 2
    [Fact]
    public void EnteringAFieldOnlyDiscTwoHoldsSwitchesToDiscTwo()
    {
        // Disc 1's entry 188 (182 + 3 × 2, the entry this test ties to field 3) holds only the
        // short text shown, so disc 1 does not hold field 3.
        var app = App(out var calls, Disc(1, files: new() { [182 + 3 * 2] = "CDMAKE Dummy"u8.ToArray() }), Disc(2));
        Assert.Equal(1, app.ActiveDisc.DiscNumber);

        // The field stage needs a whole field, which the test does not make.
        Assert.ThrowsAny<Exception>(() => app.EnterField(3, 1));

        Assert.Equal(2, app.ActiveDisc.DiscNumber);
        Assert.Contains("CreateStageMount Field_3 False", calls);
    }

    // ---------- field ----------

    // Job 12
    [Fact]
    public void ChangeFieldRecordsTheDestinationAndTheEntry()
    {
        // The opcode 0xFE 0xCF takes word operands 0x8005 and 0x8003. The field currently held is
        // 0x8009.
        var (vm, host) = Script(0xFE, 0xCF, 0x05, 0x80, 0x03, 0x80, 0x00);
        host.Control.Field = 0x8009;

        vm.Step();

        // The destination becomes field 5. Variable 2 receives entry 3, variable 4 keeps the field
        // left (9), and variable 18 is set to 1. A menu request is raised and left pending.
        Assert.Equal(5, host.Control.Field);
        Assert.Equal(3, vm.Get(2));
        Assert.Equal(9, vm.Get(4));
        Assert.Equal(1, vm.Get(18));
        Assert.Equal((1, 1), (host.Menus.Request, host.Menus.Pending));
        // The two opcode bytes and two 2-byte operands take six bytes, so the program counter
        // lands on the trailing byte.
        Assert.Equal(6, vm.Entity.Pc);
    }

    [Fact]
    public void CameraReleaseAtSpeedZeroStepsOverItsThreeBytesOnly()
    {
        // 0x99 takes one byte. 0x9A and its speed word 0x8000 take three more, so two steps end at
        // 4, and speed 0 leaves the camera mode 0.
        var (vm, host) = Script(0x99, 0x9A, 0x00, 0x80, 0x00);

        vm.Step();
        vm.Step();

        Assert.Equal(0, host.Camera.Mode);
        Assert.Equal(4, vm.Entity.Pc);
    }

    [Fact]
    public void WaitedRequestReservesOnlyTheSlotItFills()
    {
        // Slot 0 runs the requester; the request for script 1 fills slot 1 and waits until done.
        var (vm, _) = Script(0x09, 0x00, 0x21);
        var slots = vm.Entity.Slots;
        // Slot 0 is given priority 0 so it runs the requester.
        slots[0].Priority = 0;

        vm.Step();
        Assert.Equal(1, vm.Entity.WaitedSlot);
        Assert.True(slots[1].Reserved);
        // Freeing slot 1 by hand stands for the requested script finishing, which ends the wait.
        slots[1].Priority = FieldScriptSlot.Free;
        vm.Step();
        vm.Step();

        // After the wait the request's three bytes are passed, and no slot stays reserved.
        Assert.Equal(3, vm.Entity.Pc);
        Assert.DoesNotContain(slots, slot => slot.Reserved);
    }

    [Fact]
    public void CameraTurnsOnPastAnAvoidedSector()
    {
        // A pad turn clockwise into sector 5, which is avoided: the camera moves on to sector 6.
        var camera = new FieldCamera { RotationAvoid = 0x02 };
        // One turn input, then 15 frames with no input, lets the turn run to completion: 16 frames
        // in all.
        camera.Rotate(0x8);
        for (int frame = 1; frame < 16; frame++)
            camera.Rotate(0);

        // HeadingFixed carries 16 fractional bits, so shifting it right by 16 has to agree with
        // Heading.
        Assert.Equal(0xC00, camera.Heading);
        Assert.Equal(0xC00, camera.HeadingFixed >> 16);
    }

    // Job 13
    [Fact]
    public void GearButtonMarksTheSeatsThatChangeForm()
    {
        // Script is used only for the interpreter and host. Its single end byte never runs.
        var (vm, host) = Script(0x00);
        (host.Characters[0], host.Characters[1], host.Characters[2]) = (0, 1, 2);
        (host.Gears[0], host.Gears[1], host.Gears[2]) = (3, 4, 0xFF);
        int body = 0;
        bool Press(int buttons, int material = 0) =>
            host.Menus.GearButton(ref body, host.Control, false, buttons, true, true, 0x400, material);

        // A press with material 0x08 does not register. The same button held on the next frame
        // still does not count, until a frame with no buttons comes between.
        Assert.False(Press(0x100, material: 0x08));
        Assert.False(Press(0x100));
        Assert.False(Press(0));
        // The new press after the release registers and sets body to 1.
        Assert.True(Press(0x100));
        Assert.Equal(1, body);
        vm.GearToggle();
        // The toggle marks the two seats with gears and leaves the 0xFF seat unmarked.
        Assert.Equal(new[] { 1, 1, 0 }, host.Menus.SeatsAtOpen);
        // After Raise(4), neither a release nor a fresh press registers.
        host.Menus.Raise(4);
        Assert.False(Press(0));
        Assert.False(Press(0x100));
    }

    // Job 14
    [Fact]
    public void MovieOpcodeWaitsForTheFieldThenRequestsTheMovie()
    {
        // 0xFE 0x60 takes four word operands: file 0x8007, 0x8000, last frame 0x8064 (100) and
        // 0x8000, ten bytes in all. It is followed by 0xFE 0xCC.
        var (vm, host) = Script(0xFE, 0x60, 0x07, 0x80, 0x00, 0x80, 0x64, 0x80, 0x00, 0x80, 0xFE, 0xCC, 0x00);
        // While the field is not running, the step leaves the program counter at 0 and requests
        // nothing.
        host.FieldRunning = false;
        vm.Step();
        Assert.Equal(0, vm.Entity.Pc);
        Assert.Equal(0, host.Movie.Request);

        host.FieldRunning = true;
        vm.Step();
        Assert.Equal(7, host.Movie.File);
        Assert.Equal(100, host.Movie.LastFrame);
        Assert.Equal(1, host.Movie.State);
        Assert.Equal(1, host.Movie.Request);
        // The step after the request lands on 0xFE 0xCC at 10, which holds there while the movie
        // state is 1.
        vm.Step();
        Assert.Equal(10, vm.Entity.Pc);
        // Once the movie state returns to 0, the wait passes its two bytes and the counter reaches
        // 12.
        host.Movie.State = 0;
        vm.Step();
        Assert.Equal(12, vm.Entity.Pc);
    }

    // Job 15
    [Fact]
    public void EncounterMeetsTheWeightedFormationOnAnArmedStep()
    {
        // The section is just long enough for the weight table. Only formation 3 gets a nonzero
        // weight (5), so it is the only one that can be chosen.
        var section = new byte[FieldEncounters.WeightsOffset + FieldEncounters.Formations];
        section[FieldEncounters.WeightsOffset + 3] = 5;
        var encounters = FieldEncounters.ForSection(section);
        encounters.Music[3] = 40;
        // Arm is given generators that always return 0, so the outcome of every step is fixed.
        encounters.Arm(3, 1, () => 0);

        // The first armed step meets formation 3, and the battle music comes from Music[3].
        Assert.True(encounters.Step(() => 0));
        Assert.Equal(3, encounters.Formation);
        Assert.Equal(40, encounters.BattleMusic);
        // Steps 2 to 4 meet nothing, and step 5 meets again.
        for (int step = 2; step <= 4; step++)
            Assert.False(encounters.Step(() => 0));
        Assert.True(encounters.Step(() => 0));

        // A 16-byte section is shorter than the weight table, so no step meets anything and
        // Formation stays -1.
        var none = FieldEncounters.ForSection(new byte[16]);
        none.Arm(3, 1, () => 0);
        Assert.False(none.Step(() => 0));
        Assert.Equal(-1, none.Formation);
    }

    // Job 16
    [Fact]
    public void HeadlessScriptRunsItsEntryProgramOnce()
    {
        var (vm, host) = Script(
            0x35, 0x10, 0x00, 0x07, 0x00, 0x40,             // 00: variable 0x10 = 7
            0x02, 0x10, 0x00, 0x07, 0x00, 0x40, 0x14, 0x00, // 06: if variable 0x10 == 7, else go to 0x14
            0x05, 0x15, 0x00,                               // 0e: call 0x15
            0x3C, 0x10, 0x00,                               // 11: variable 0x10 += 1
            0x00,                                           // 14: end
            0x74, 0x05, 0x80,                               // 15: sound 5
            0x0D);                                          // 18: return

        // Start runs the program from offset 0 until its end byte. Variable 0x10 is set to 7, the
        // comparison holds, the call plays sound 5 and returns, and the increment leaves 8.
        vm.Start();

        Assert.Equal(8, vm.Get(0x10));
        // The sound call is recorded once with its operands, and the start creates one sprite.
        Assert.Equal(["sound-or-stop 5 3"], host.RecordedSound.Calls);
        Assert.Single(host.Sprites);
        Assert.True(vm.Started);
    }

    // Job 16: malformed scripts and runaway calls
    [Fact]
    public void MalformedScriptsAndDeepCallsAreStopped()
    {
        // 0x83 bytes is one byte short of the 0x84-byte header.
        Assert.Throws<InvalidDataException>(() => new FieldScript(new byte[0x83]));
        var twoActors = new byte[0x84 + 64];
        twoActors[0x80] = 2;
        // The count says two actors, but the file has room for only one actor's 64-byte entry
        // table.
        Assert.Throws<InvalidDataException>(() => new FieldScript(twoActors));
        // 0xFE 0xF0 is an opcode the interpreter does not run, so the step throws.
        Assert.Throws<FieldScriptException>(() => Script(0xFE, 0xF0).Vm.Step());

        // 0x05 calls offset 0, which is itself, so every step pushes another frame.
        var (vm, _) = Script(0x05, 0x00, 0x00);
        for (int call = 0; call < 5; call++)
            vm.Step();
        // The first four calls push and reach depth 4. The fifth is refused and counted once, and
        // the counter stays at 0.
        Assert.Equal(1, vm.CallStackOverflows);
        Assert.Equal(4, vm.Entity.Depth);
        Assert.Equal(0, vm.Entity.Pc);
    }

    // ---------- dialogue ----------

    // Job 17
    [Fact]
    public void DialogueWindowTypesItsTextThenStoresTheChoiceOnItsOwner()
    {
        // The text is "Hi ", then control 0x0F 0x0B with the byte for "x" as its operand, then
        // control 0x0F 0x05 with operand 0x80, then the terminator.
        byte[] text = [.. Text("Hi "), 0x0F, 0x0B, Text("x")[0], 0x0F, 0x05, 0x80, 0x00];
        // The resolvers map party 0 to slot 2 and slot 2 to "Fei". Any other party gives 0xFF and
        // any other slot gives "?", so "Fei" appearing proves operand 0x80 was resolved through
        // party 0.
        var source = new FieldTextSource(Font(), new byte[8], slot => BramezoText.Encode(slot == 2 ? "Fei" : "?"),
            party => party == 0 ? 2 : 0xFF, new byte[256]);
        var windows = new FieldDialogueWindows();
        var packets = new FieldWindowPackets([], [], [], [], [(0, 0), (0, 0), (0, 0), (0, 0)], default);
        var choices = new List<(int Owner, byte Choice)>();
        void Frame(int pressed = 0, int repeated = 0) =>
            windows.Frame(pressed, repeated, source, (owner, choice) => choices.Add((owner, choice)), 8);

        var window = windows.Open(new FieldDialogueRequest(16, 40, 0, windows.Allocate(), 20, 2, 5, 5, 2, 0, 0),
            new FieldScriptEntity(), 0, () => (0, 0), 8, new int[4], Block(text), packets);
        // Typing runs one frame at a time, capped at 30 frames, until the text reports that it has
        // stopped.
        for (int frame = 0; frame < 30 && window.Text.Stopped == 0; frame++)
            Frame();

        // The mark control takes its operand with it: nothing of it is printed.
        Assert.Equal("Hi Fei", window.Text.Shown().TrimEnd());
        Assert.Equal(Text("x")[0], window.Text.Mark);
        (window.Choice, window.ChoiceFirst, window.ChoiceCount) = (0, 1, 3);
        // A repeated input of 0x1000 moves the highlight to 3.
        Frame(repeated: 0x1000);
        Assert.Equal(3, window.Text.Highlight);
        // Pressing 32 confirms, and the callback receives owner 5 with choice 3.
        Frame(pressed: 32);
        Assert.Equal([(5, (byte)3)], choices);
        // Two more frames close the window, leaving none open.
        Frame();
        Frame();
        Assert.False(windows.AnyOpen());
    }

    [Fact]
    public void TimedWaitsTakeTheirWholeTimeAndTheRateOverrideIsReadPastTheHeader()
    {
        var source = new FieldTextSource(Font(), new byte[8], _ => BramezoText.Encode("?"), _ => 0xFF, new byte[256]);
        var window = new FieldTextWindow();
        window.Initialise(0, 0, 0, 20, 1);
        // The text is "A", control 0x0F 0x00 with operand 6, then "B" and the terminator.
        window.Enqueue(new TextCursor([.. Text("A"), 0x0F, 0x00, 6, .. Text("B"), 0x00], 0));
        int frames = 0;
        for (; frames < 30 && window.Shown().TrimEnd() != "AB"; frames++)
            window.Frame(source);
        // One frame for A, six for the wait and two more reach "AB", so the loop stops after nine
        // frames.
        Assert.Equal(9, frames); // A, the wait of six frames, then B

        var executable = new byte[0x800 + 0x25168];
        // The load address 0x80010000 sits at 0x18, so address 0x80035164 maps to file offset
        // 0x800 + 0x25164, past the 0x800-byte header.
        BinaryPrimitives.WriteUInt32LittleEndian(executable.AsSpan(0x18), 0x8001_0000);
        BinaryPrimitives.WriteUInt32LittleEndian(executable.AsSpan(0x800 + 0x25164), 0x3402_0003); // the rate 3 at 80035164
        Assert.Equal((byte)3, FieldTextWindow.ReadSpeedOverride(executable));
    }

    // Job 18
    [Fact]
    public void MessageBlockDecodesToTextTokensAndJson()
    {
        // Message 0 has a page break, a pause with operand 60 and an auto-close with operand 58.
        // Message 1 has a name reference with operand 3 and a number with operand 1.
        var block = Block(
            [.. Text("Hi"), 0x02, .. Text("Yo"), 0x0F, 0x00, 60, 0x0F, 0x02, 58, 0x00],
            [.. Text("A"), 0x0F, 0x05, 3, 0x0F, 0x0C, 1, 0x00]);

        // The resolver names id 3 "Fei" and leaves every other id unnamed.
        var messages = BramezoText.Messages(block, id => id == 3 ? "Fei" : null);

        // A page break decodes as a blank line in the plain text.
        Assert.Equal("Hi\n\nYo", messages[0].Text);
        Assert.Equal([TextTokenKind.Page, TextTokenKind.Pause, TextTokenKind.AutoClose], messages[0].Tokens.Select(t => t.Kind));
        // The pause operand 60 gives 30 ticks, the auto-close gives 30 ticks, and the width 10
        // comes from Block's window size.
        Assert.Equal((30, 30, 10), (messages[0].Tokens[1].Ticks, messages[0].AutoCloseTicks, messages[0].Width!.Value));
        Assert.Equal("AFei", messages[1].Text);
        // Operand 1 becomes register 1 of a signed number token, which contributes no plain text.
        Assert.Equal((TextTokenKind.Number, 1, true), (messages[1].Tokens[0].Kind, messages[1].Tokens[0].Value, messages[1].Tokens[0].Signed));
        Assert.Equal("Hi\n\nYo", BramezoText.PlainMessage(block, 0));
        // PlainMessage returns message 0, while PlainMessages refuses this block.
        Assert.Throws<NotSupportedException>(() => BramezoText.PlainMessages(block));
        // Window cells come from the per-message size bytes Block writes, 10 by 1.
        Assert.Equal((10, 1), BramezoText.WindowCells(block, 1));
        var json = BramezoTextJson.Serialize(messages);
        Assert.Contains("{\"type\":\"page\",\"offset\":4}", json);
        Assert.Contains("\"auto_close_ticks\":30,\"dimensions\":{\"width\":10,\"height\":1}", json);
        Assert.Contains("\"register\":1,\"digits\":\"0123456789\",\"minus\":\"-\"", json);

        var plain = "Go, 42!\U000F0123";
        // U+F0123 encodes as 0xFF followed by 0x23, and Encode adds the 0x00 terminator.
        Assert.Equal(new byte[] { 0xFF, 0x23, 0x00 }, BramezoText.Encode("\U000F0123"));
        // Plain text with punctuation, digits and that character survives an encode and decode
        // unchanged.
        Assert.Equal(plain, BramezoText.Decode(BramezoText.Encode(plain), 0).Text);
    }

    // Job 18: bytes and text the codec refuses
    [Fact]
    public void CodecRefusesWhatItCannotRepresent()
    {
        // The header says the last index is 5, but only one offset follows, so counting is
        // refused.
        Assert.Throws<InvalidDataException>(() => BramezoText.Count([5, 0, 0, 0, 8, 0]));
        // "~" has no encoding and is refused.
        Assert.Throws<InvalidDataException>(() => BramezoText.Encode("~"));
        Assert.Throws<InvalidDataException>(() => BramezoText.Decode([0x0F, 0x09, 4, 0x00], 0));
        Assert.Throws<InvalidDataException>(() => BramezoText.Decode([0x0F, 0x0D, 10, 0x00], 0));
        // A 0x0F control with no operand byte before the end is refused.
        Assert.Throws<InvalidDataException>(() => BramezoText.Decode([0x0F, 0x00], 0));
    }

    // Job 19
    [Fact]
    public void TranslationIsAppendedOnlyOverTheTextItWasMadeFor()
    {
        var block = Block(BramezoText.Encode("Hi"));
        var font = Font();
        // The document is schema 1 with one replacement for message 0. It is keyed by the
        // lowercase hex SHA-256 of the encoded source text and carries its new text in base64.
        ContentReplacements Document(string source, byte[] data) => new(Encoding.UTF8.GetBytes(
            $"{{\"schema\":1,\"replacements\":{{\"0\":{{\"source_sha256\":\"{Convert.ToHexStringLower(SHA256.HashData(BramezoText.Encode(source)))}\",\"data\":\"{Convert.ToBase64String(data)}\"}}}}}}"));

        // The source hash matches "Hi", so message 0 is replaced.
        var replaced = BramezoText.Replace(block, Document("Hi", BramezoText.Encode("Hello")), font);

        Assert.Equal("Hello", BramezoText.PlainMessage(replaced, 0));
        // Window cells are recomputed from the font for the new text, giving 16 by 1.
        Assert.Equal((16, 1), BramezoText.WindowCells(replaced, 0));
        // The new text is appended: message 0's offset now equals the old block length, where the
        // copy begins.
        Assert.Equal(block.Length, BinaryPrimitives.ReadUInt16LittleEndian(replaced.AsSpan(4)));
        // The input block is left unchanged.
        Assert.Equal("Hi", BramezoText.PlainMessage(block, 0));
        // When the hash is for "Ho", nothing applies and the very same array is returned.
        Assert.Same(block, BramezoText.Replace(block, Document("Ho", BramezoText.Encode("Hello")), font));
        // Replacement data holding control 0x05 is refused instead of being written into the
        // block.
        Assert.Throws<InvalidDataException>(() => BramezoText.Replace(block, Document("Hi", [0x05, 0x00]), font));
    }

    // Job 20
    [Fact]
    public void FontExportsAnAtlasAndAGlyphMap()
    {
        var font = Font();
        // Glyphs take 22 bytes after the 14-byte header, and code 0x20 is index 16 counting from
        // 16.
        int glyph = 14 + (0x20 - 16) * 22; // 'A', the 17th glyph
        // Each row is two bytes, so the high bit of byte 0 is row 0 column 0, and the high bit of
        // byte 3 is row 1 column 8.
        font.Data[glyph] = 0x80;           // row 0, column 0
        font.Data[glyph + 3] = 0x80;       // row 1, column 8

        var atlas = font.Atlas();

        // The atlas places 16 cells of 16 pixels per row, 12 pixels tall. Index 16 starts the
        // second row at (0, 12), and 81 glyphs need six rows, making 72 pixels.
        Assert.Equal((256, 72), (atlas.Width, atlas.Height));
        byte Alpha(int x, int y) => atlas.Pixels[(y * atlas.Width + x) * 4 + 3];
        // Row 0 column 0 lands at (0, 12) and row 1 column 8 at (8, 13), while (1, 12) stays
        // clear.
        Assert.Equal(new byte[] { 255, 255, 0 }, new[] { Alpha(0, 12), Alpha(8, 13), Alpha(1, 12) });
        Assert.True(font.Glyph(0x20)[1, 8]);
        using var map = JsonDocument.Parse(font.DefinitionJson());
        var a = map.RootElement.GetProperty("glyphs").GetProperty("65");
        // Code 0x20 is listed under 65 with rectangle x 0, y 12, width 16, height 11, and an
        // advance of 8.
        Assert.Equal([0, 12, 16, 11], a.GetProperty("rect").EnumerateArray().Select(v => v.GetInt32()));
        Assert.Equal(8, a.GetProperty("advance").GetInt32());
        // 0x61 is past the font's last code, 0x60.
        Assert.Throws<ArgumentOutOfRangeException>(() => font.Glyph(0x61));
        // Twenty bytes cannot hold the 14-byte header plus the glyphs it declares.
        Assert.Throws<InvalidDataException>(() => new BramezoFont(font.Data[..20]));
    }

    // ---------- helpers ----------

    /// <summary>Records every call made through a host interface and answers with defaults.</summary>
    public class Recorder : DispatchProxy
    {
        public readonly List<string> Calls = [];
        public string[] Arguments = [];
        public string UserDataRoot = "";

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Each call is logged as its name followed by its arguments' ToString values,
            // separated by spaces. Null arguments join as empty.
            Calls.Add(string.Join(' ', new[] { method!.Name }.Concat((args ?? []).Select(a => a?.ToString()))));
            // The dialog's fourth argument is run at once as the close callback, so whatever
            // follows closing the dialog happens inside the call.
            if (method.Name == "ShowFatalDialog") ((Action)args![3]!)();
            if (method.Name == "get_CommandLineArgs") return Arguments;
            if (method.Name == "get_UserDataRoot") return UserDataRoot;
            // Value-returning members get the type's default instance, and reference returns get
            // null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    private static T Fake<T>(out Recorder recorder)
    {
        // DispatchProxy.Create returns an object that both implements T and is a Recorder. The
        // cast through object exposes the recorder.
        var fake = DispatchProxy.Create<T, Recorder>();
        recorder = (Recorder)(object)fake!;
        return fake;
    }

    private static IGameHost Host(out List<string> calls, params string[] arguments)
    {
        // The recorder's argument list is what get_CommandLineArgs returns, and calls shares its
        // log.
        var host = Fake<IGameHost>(out var recorder);
        recorder.Arguments = arguments;
        calls = recorder.Calls;
        return host;
    }

    /// <summary>
    /// The private _disposed flag is read because nothing public reports disposal.
    /// </summary>
    private static bool IsDisposed(BramezoApp app) =>
        (bool)typeof(BramezoApp).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>An app as Start leaves it before the sound-driver check: the host, whose user data
    /// folder is the test's, and the two discs.</summary>
    private BramezoApp App(out List<string> calls, params BramezoDisc[] discs)
    {
        var app = new BramezoApp();
        var host = Host(out calls);
        ((Recorder)(object)host).UserDataRoot = _dir;
        typeof(BramezoApp).GetField("_host", Private)!.SetValue(app, host);
        // The disc set's non-public constructor is invoked with the root, the given discs and 0L.
        typeof(BramezoApp).GetField("_discs", Private)!.SetValue(app, Activator.CreateInstance(typeof(BramezoDiscSet), Private, null, [Root, discs, 0L], null));
        return app;
    }

    /// <summary>Bytes as the disc packs them, each one a literal.</summary>
    private static byte[] Packed(byte[] data) => [.. BitConverter.GetBytes(data.Length), .. data.Chunk(8).SelectMany(chunk => chunk.Prepend((byte)0))];

    /// <summary>
    /// Builds DS0 plus the disc number, an underscore and the app title in upper case, the same
    /// identifier that Bin writes at sector 23.
    /// </summary>
    private static string Identifier(int disc) => $"DS0{disc}_" + BramezoApp.AppDescriptor.Title.ToUpperInvariant();

    /// <summary>
    /// Installs both discs in order and fails the test unless the result is the empty success
    /// string.
    /// </summary>
    private void Install() =>
        Assert.Equal("", new BramezoApp().InstallFromDiscs(Root, [Bin(1), Bin(2)], null!, _ => { }));

    private string Bin(int disc, bool japan = false) => Bin(_dir, disc, japan);

    /// <summary>
    /// A raw disc image in the folder: the identifier at sector 23, a file table (entry 0 a
    /// 100-byte file, entry 1 a two-sector stream) and a boot volume whose executable is large
    /// enough to reach the sound-driver check.
    /// </summary>
    internal static string Bin(string dir, int disc, bool japan = false)
    {
        // The executable is 0x3E800 bytes (125 sectors of 2048) starting at sector 44, so the
        // image holds 169 raw sectors.
        const int Raw = 2352, ExecutableSize = 0x3E800, ExecutableSector = 44;
        var image = new byte[(ExecutableSector + ExecutableSize / 2048) * Raw];
        // Every raw sector gets the CD-ROM sync bytes and mode byte 2 in its header.
        for (int sector = 0; sector < image.Length / Raw; sector++)
        {
            image.AsSpan(sector * Raw + 1, 10).Fill(0xFF);
            image[sector * Raw + 15] = 2;
        }
        // Writes data 2048 bytes per sector, starting 24 bytes into each raw sector after the
        // header and subheader.
        void Put(int sector, ReadOnlySpan<byte> data)
        {
            for (int at = 0; at < data.Length; at += 2048, sector++)
                data[at..Math.Min(data.Length, at + 2048)].CopyTo(image.AsSpan(sector * Raw + 24));
        }
        byte[] Record(string name, int lba, int size)
        {
            // An ISO 9660 directory record is 33 bytes plus the name, padded to even. A
            // 12-character name needs 46 bytes, a 10-character name 44.
            var record = new byte[(34 + name.Length) & ~1];
            record[0] = (byte)record.Length;
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(2), lba);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(10), size);
            record[32] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(record, 33);
            return record;
        }

        // This is the primary volume descriptor at sector 16. Block size 2048 is at 128, and the
        // root directory record gives LBA 17 at 158 and size 2048 at 166.
        var volume = new byte[2048];
        "\u0001CD001\u0001"u8.CopyTo(volume);
        BinaryPrimitives.WriteUInt16LittleEndian(volume.AsSpan(128), 2048);
        BinaryPrimitives.WriteInt32LittleEndian(volume.AsSpan(158), 17);
        BinaryPrimitives.WriteInt32LittleEndian(volume.AsSpan(166), 2048);
        Put(16, volume);
        // SYSTEM.CNF points the boot at MAIN.EXE, and both are listed in the root directory at
        // sector 17.
        var config = "BOOT = cdrom:\\MAIN.EXE;1\r\n"u8.ToArray();
        Put(17, [.. Record("SYSTEM.CNF;1", 18, config.Length), .. Record("MAIN.EXE;1", ExecutableSector, ExecutableSize)]);
        Put(18, config);
        Put(23, Encoding.ASCII.GetBytes(Identifier(disc) + "\0"));
        // These are the file table's two entries, whose data is written at sector 41 and at
        // sectors 42 and 43.
        Put(24, [41, 0, 0, 100, 0, 0, 0, 42, 0, 0, 0x40, 0x12, 0, 0, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0]);
        Put(41, Enumerable.Range(1, 100).Select(i => (byte)i).ToArray());
        foreach (int sector in new[] { 42, 43 })
            image[sector * Raw + 18] = image[sector * Raw + 22] = 0x40;
        var executable = new byte[ExecutableSize];
        "PS-X EXE"u8.CopyTo(executable);
        // Apart from the header, the load address, the size after the 2048-byte header and the
        // region text, the executable is zeros.
        BinaryPrimitives.WriteUInt32LittleEndian(executable.AsSpan(0x18), 0x8001_0000);
        BinaryPrimitives.WriteInt32LittleEndian(executable.AsSpan(28), ExecutableSize - 2048);
        Encoding.ASCII.GetBytes(japan ? "for Japan area" : "for North America area").CopyTo(executable, 76);
        Put(ExecutableSector, executable);

        // Disc 1's image is d1.bin and its japan variant d1j.bin, so variants can coexist in one
        // folder.
        var path = Path.Combine(dir, $"d{disc}{(japan ? "j" : "")}.bin");
        File.WriteAllBytes(path, image);
        return path;
    }

    /// <summary>A kernel state: party 0 and the guest, gold 1234, 120 of item 7 in bank 1, title field 4 entry 2.</summary>
    private static byte[] KernelState()
    {
        var state = new byte[0x2358];
        (state[0x1D34], state[0x1D35], state[0x1D36]) = (0, 11, 255);
        // The word 0x0805 is written at 0x1D30. Then a 0xFF byte is set in each of eleven
        // 0xA4-byte records starting at 0x26C.
        BinaryPrimitives.WriteUInt16LittleEndian(state.AsSpan(0x1D30), 0x0805);
        for (int character = 0; character < 11; character++)
            state[0x26C + character * 0xA4 + 0xA0] = 0xFF;
        BinaryPrimitives.WriteUInt32LittleEndian(state.AsSpan(0x1924), 1234);
        (state[0x1D9C], state[0x1D38]) = (7, 120);
        // The title field and entry come from these words: 0x8004 reads back as field 4, and 2 as
        // entry 2.
        BinaryPrimitives.WriteUInt16LittleEndian(state.AsSpan(0x231A), 0x8004);
        BinaryPrimitives.WriteUInt16LittleEndian(state.AsSpan(0x2320), 2);
        return state;
    }

    /// <summary>An opened disc whose kernel directory (16) holds the state as file 1 and whose
    /// movie directory (25) is headed by a directory row counting the given movies; other files by their entry.</summary>
    private static BramezoDisc Disc(int number, int movies = 0, byte[]? state = null, Dictionary<int, byte[]>? files = null) =>
        new(new MemoryDisc(Identifier(number), movies, state ?? KernelState(), files ?? []));

    private sealed class MemoryDisc(string identifier, int movies, byte[] state, Dictionary<int, byte[]> files) : IBramezoDiscSource
    {
        public string Identifier => identifier;
        /// <summary>
        /// Entry 9 is the row just before directory 25's first entry (10), with the negated movie
        /// count as its size. Entry 21 is directory 16's file 1 (20 + 1), sized to the state.
        /// </summary>
        public IReadOnlyList<(int Offset, int Size)> Entries { get; } =
            [.. Enumerable.Range(0, 32).Select(i => i == 9 ? (1, -movies) : i == 21 ? (1, state.Length) : (0, 0))];
        public IReadOnlyList<short> Directories { get; } =
            [.. Enumerable.Range(0, 61).Select(d => (short)(d == 25 ? 10 : d == 16 ? 20 : 0))];
        public bool IsStream(int index) => false;
        /// <summary>
        /// Entry 21 serves the state, and any other index serves the provided files or an empty
        /// array.
        /// </summary>
        public byte[] File(int index) => index == 21 ? state : files.GetValueOrDefault(index, []);
        public byte[] RawStream(int index) => throw new InvalidDataException("No streams here.");
        /// <summary>
        /// The executable is 2048 zero bytes, so nothing in it is recognised.
        /// </summary>
        public byte[] Executable() => new byte[2048];
        public void Dispose() { }
    }

    private static (FieldInterpreter Vm, UnboundFieldHost Host) Script(params byte[] code)
    {
        // One actor whose 32 entry points all start at the first code byte.
        var file = new byte[0x84 + 64 + code.Length];
        // The byte at 0x80 is the actor count, and the 64-byte entry table after the header stays
        // zero.
        file[0x80] = 1;
        code.CopyTo(file, 0x84 + 64);
        var host = new UnboundFieldHost();
        var vm = new FieldInterpreter(new FieldScript(file),
            new FieldVariableBank(new ScriptVariables(0, 0x400), new ScriptVariables(0x400, 0x400)), host);
        // Actor 0 is selected, so Step and Start run from the first code byte.
        vm.Select(0);
        return (vm, host);
    }

    /// <summary>A dialogue font of codes 16..0x60, every glyph blank and 8 pixels wide.</summary>
    private static BramezoFont Font()
    {
        // The 14-byte header is followed by 81 glyphs (codes 16 to 0x60) of 22 bytes each. All
        // glyph bytes are zero.
        var data = new byte[14 + (0x60 - 16 + 1) * 22];
        ushort[] header = [0x60, 14, 0xFE, 0, 0x60, 0, 16];
        for (int word = 0; word < header.Length; word++)
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(word * 2), header[word]);
        return new BramezoFont(data);
    }

    /// <summary>
    /// The encoded terminator is dropped so that pieces can be joined with control bytes in
    /// between.
    /// </summary>
    private static byte[] Text(string text) => BramezoText.Encode(text)[..^1];

    /// <summary>A message block: the last index, the offsets, a 10x1 window size per message, the texts.</summary>
    private static byte[] Block(params byte[][] messages)
    {
        // The header holds a four-byte last index, then two bytes of offset per message, then two
        // size bytes per message. Two messages make 12 bytes, so the first text starts at 12.
        int at = 4 + messages.Length * 4;
        var block = new byte[at + messages.Sum(message => message.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(block, messages.Length - 1);
        for (int index = 0; index < messages.Length; index++)
        {
            // Offsets are absolute from the block's start, so each one is the running position
            // after the previous texts.
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(4 + index * 2), (ushort)at);
            (block[4 + messages.Length * 2 + index * 2], block[5 + messages.Length * 2 + index * 2]) = (10, 1);
            messages[index].CopyTo(block, at);
            at += messages[index].Length;
        }
        return block;
    }
}
