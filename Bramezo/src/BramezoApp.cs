/*
 * Connects a game host to the two disc images of the game. It checks and installs the images, then
 * opens them together with sound, movie and menu objects. Play then moves between a boot or story
 * movie, a field stage, a world-map stage and the two battle stages. Each stage is built with
 * callbacks into this class, so its transitions come back here, where the previous stage is
 * disposed or paused and the next one is built. The campaign record in _world and the active disc
 * number are the state kept across those transitions. Start must run first; after it, Process and
 * PhysicsProcess drive audio, movies and the current stage each frame, and HandleInputAction
 * routes single button actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.Install;
using CalnoDex.Media;
using Bramezo.Combat;
using Bramezo.Disc;
using Bramezo.Media;
using Bramezo.Sound;
using Bramezo.Stages;
using Bramezo.Ui;

namespace Bramezo;

/// The Xenogears binding to shared .NET presentation hosts.
public sealed class BramezoApp : IGameApp, IMenuSaveSlots, IDisposable
{
    /// <summary>
    /// A fixed description handed to hosts before any instance runs. The long action list holds
    /// every input name that PollPadWord reads. The final list labels the two disc images that
    /// InstallFromDiscs expects, in that order.
    /// </summary>
    public static readonly GameAppDescriptor AppDescriptor = new(
        "Xenogears",
        "Bramezo",
        "xenogears",
        "This game runs only from your own copy of Xenogears (US SLUS-00664 / SLUS-00669 or Japan SLPS-01160 / SLPS-01161).\n"
            + "Choose both disc images. Their files are copied and SHA-256 verified on this computer. Nothing from the discs is included with this game.",
        "*.bin,*.cue,*.img ; PlayStation disc images",
        "Choose your Xenogears disc image",
        30,
        "Fullscreen uses the display's native resolution. The title and movies keep their 4:3.",
        ["ui_up","ui_down","ui_left","ui_right","ui_accept","ui_cancel","field_jump","battle_medium",
         "field_camera_left","field_camera_right","field_l2","field_r2","field_select","field_start"],
        ["Up","Down","Left","Right","Confirm","Cancel","Jump","Menu / Medium"],
        "NativePs1AudioSandbox",
        320, 224, 2,
        ["Disc 1", "Disc 2"]);

    /// <summary>
    /// Assigned at the start of Start. The stage, menu, save-slot and input members all read it, so
    /// none of them may run before Start.
    /// </summary>
    private IGameHost _host = null!;
    private BramezoDiscSet? _discs;
    private BramezoSound? _sound;
    private PortableSoundPlayer? _soundPlayer;
    private PortableMoviePlayer? _moviePlayer;
    private IScreenOverlay? _fieldWindowOverlay;
    private IScreenOverlay? _menuOverlay;
    private PortableTitleMenu? _titleMenu;
    private PortableMainMenu? _mainMenu;
    private PortableShopMenu? _shopMenu;
    private PortableGearShopMenu? _gearShopMenu;
    private PortablePartyMenu? _partyMenu;
    private PortableNameEntryMenu? _nameEntryMenu;
    /// <summary>
    /// The campaign record that every stage and menu works on. A new game, a continued save and the
    /// title field each replace it, and the Enter methods create it on demand if it is still null.
    /// </summary>
    private BramezoWorld? _world;
    /// <summary>
    /// Field and world map are the base stages. A battle or battling stage sits on top of a paused
    /// field or world map. PhysicsProcess gives the frame to the first non-null stage in the order
    /// battle, battling, world map, field.
    /// </summary>
    private PortableFieldStage? _fieldStage;
    private PortableBattleStage? _battleStage;
    private PortableWorldMapStage? _worldMapStage;
    private PortableBattlingStage? _battlingStage;
    /// <summary>
    /// A one-shot action for the end of the current movie. OnBootMovieFinished clears it, and uses
    /// the title field when it is null.
    /// </summary>
    private Action? _onMovieFinished;
    /// <summary>
    /// Holds 1 or 2. EnterField flips it with 3 - n when a field lives on the other disc, and saves
    /// write it into the card file.
    /// </summary>
    private int _discNumber = 1;
    /// <summary>
    /// Numbers the menu presentation receipts; each OpenMainMenu call that gets as far as building
    /// a receipt advances it by one.
    /// </summary>
    private long _menuReceipt = 1;
    private bool _disposed;

    public GameAppDescriptor Descriptor => AppDescriptor;
    public BramezoDiscSet? Discs => _discs;
    /// <summary>
    /// Throws until Start has opened the discs. It follows _discNumber, so after a field change it
    /// can point at the other disc.
    /// </summary>
    public BramezoDisc ActiveDisc => (_discs ?? throw new InvalidOperationException("Discs are not open.")).Disc(_discNumber);
    public BramezoWorld? World => _world;
    public PortableFieldStage? FieldStage => _fieldStage;
    public PortableBattleStage? BattleStage => _battleStage;
    public PortableWorldMapStage? WorldMapStage => _worldMapStage;
    public PortableBattlingStage? BattlingStage => _battlingStage;
    public PortableTitleMenu? TitleMenu => _titleMenu;
    public PortableMainMenu? MainMenu => _mainMenu;
    public PortableShopMenu? ShopMenu => _shopMenu;
    public PortableGearShopMenu? GearShopMenu => _gearShopMenu;
    public PortablePartyMenu? PartyMenu => _partyMenu;
    public PortableNameEntryMenu? NameEntryMenu => _nameEntryMenu;

    /// <summary>
    /// Counts the game as installed when the disc set opens with size checks only, and disposes the
    /// set at once. The four listed exception types become the failure message; any other exception
    /// reaches the host. Only installRoot is consulted, because no command-line arguments are
    /// passed to ResolveDiscRoot.
    /// </summary>
    public bool IsInstalled(string installRoot, string cliDiscPath, out string failure)
    {
        string path = ResolveDiscRoot(installRoot);
        try
        {
            using BramezoDiscSet _ = BramezoDiscSet.Open(path, BramezoDiscVerification.Sizes, 64L << 20, null);
            failure = "";
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            failure = error.Message;
            return false;
        }
    }

    /// <summary>
    /// A single image is always refused with this message, because both discs are needed.
    /// </summary>
    public string InstallFromDisc(string installRoot, string discPath, IInstallHost host, Action<string> progress)
        => "Xenogears requires both Disc 1 and Disc 2 images.";
    public string InstallFromDiscs(string installRoot, IReadOnlyList<string> discPaths, IInstallHost host, Action<string> progress)
    {
        // Fewer than two paths, or a blank first or second path, fails before any file is touched.
        // Any path after the second is ignored.
        if (discPaths.Count < 2 || string.IsNullOrWhiteSpace(discPaths[0]) || string.IsNullOrWhiteSpace(discPaths[1]))
            return "Choose both Xenogears Disc 1 and Disc 2 images.";
        try
        {
            // Progress is shown in whole MiB by shifting 20 bits. Example: Done = 734003200 and
            // Total = 1468006400 in the verify phase of disc 2 read "Verifying Disc 2... 700 /
            // 1400 MiB". A Total of zero shows the reading message instead.
            BramezoDiscSet.Install(discPaths[0], discPaths[1], installRoot, p => progress(
                p.Total == 0
                    ? "Reading your discs..."
                    : $"{(p.Phase == "verify" ? "Verifying" : "Copying")} Disc {p.Disc}... {p.Done >> 20} / {p.Total >> 20} MiB"));
            // An empty string signals success to the caller; any other text is the failure
            // message.
            return "";
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Builds everything in order of need: disc number, disc set, sound, the sound and movie
    /// players, overlays and menus, and then either the boot movie or the title field. Later steps
    /// read ActiveDisc, so the disc number must be settled before anything else is built. Any
    /// exception tears down what was built and shows a fatal dialog that quits with code 1.
    /// </summary>
    public void Start(IGameHost host, string installRoot, string cliDiscPath)
    {
        _host = host;
        try
        {
            if (!string.IsNullOrEmpty(cliDiscPath))
            {
                // A disc image named on the command line picks which of the installed discs runs.
                using BramezoDisc chosen = BramezoDisc.OpenImage(cliDiscPath);
                // Only the disc number is taken from this image. The image is closed again, and
                // the installed set is what gets opened.
                _discNumber = chosen.DiscNumber;
            }
            // A --disc-root= argument on the host's command line overrides installRoot.
            _discs = BramezoDiscSet.Open(ResolveDiscRoot(installRoot, host.CommandLineArgs), BramezoDiscVerification.Sizes, 64L << 20);
            // A static setting shared across the whole process. It is assigned before the sound is
            // opened from the active disc.
            BramezoSoundDriver.DefaultSandboxFactory = host.CreatePs1AudioSandbox;
            _sound = BramezoSound.Open(ActiveDisc);
            _soundPlayer = new PortableSoundPlayer { Sound = _sound };
            _soundPlayer.Start(host.Audio);
            _moviePlayer = new PortableMoviePlayer(host.Audio) { CdVolume = _sound };
            // Decoded frames go straight to the host. When any movie finishes, OnBootMovieFinished
            // picks what runs next from _onMovieFinished.
            _moviePlayer.FramePresented += (width, height, rgb) => host.ShowMovieFrame(new MoviePicture(width, height, rgb));
            _moviePlayer.Finished += OnBootMovieFinished;

            // All menus draw on one shared overlay. Field windows get a separate overlay, which is
            // passed to each field stage.
            _menuOverlay = host.CreateScreenOverlay("Menus", 30);
            _fieldWindowOverlay = host.CreateScreenOverlay("FieldWindows", 20);
            _titleMenu = new PortableTitleMenu(_menuOverlay);
            _titleMenu.Prepare(ActiveDisc);
            _titleMenu.NewGameRequested += StartNewGame;
            _titleMenu.ContinueRequested += ContinueSavedGame;
            _titleMenu.SettingsRequested += host.OpenSettings;
            // The main menu receives this app, which supplies the IMenuSaveSlots members below.
            _mainMenu = new PortableMainMenu(_menuOverlay, this);
            _mainMenu.Prepare(DiscMenuCatalogs.For(ActiveDisc).MainMenu, ActiveDisc);
            // These menus get a lambda instead of the disc itself. They therefore read whichever
            // disc is active when they are used, including after EnterField switches discs.
            _shopMenu = new PortableShopMenu(_menuOverlay, () => ActiveDisc, host.LogError);
            _gearShopMenu = new PortableGearShopMenu(_menuOverlay, () => ActiveDisc);
            _partyMenu = new PortablePartyMenu(_menuOverlay, () => ActiveDisc);
            _nameEntryMenu = new PortableNameEntryMenu(_menuOverlay);

            // With no boot movie on the disc, the title field starts at once. Otherwise the movie
            // plays, and because _onMovieFinished is still null, its end leads to the title field.
            BramezoBootProgram boot = new(ActiveDisc);
            if (!boot.Plays)
            {
                EnterTitleField();
                return;
            }
            host.SetStageLayout(false, false, false, true, false, false);
            _moviePlayer.Play(ActiveDisc.Movie(boot.MovieFile), BramezoMovieSubtitles.TryLoad(ActiveDisc, boot.MovieFile));
        }
        catch (Exception error)
        {
            // The host already counts the game as started, so nothing half-built may stay behind.
            Dispose();
            host.LogError(error.ToString());
            host.ShowFatalDialog("Bramezo", error.Message, "Quit", () => host.Quit(1));
        }
    }

    /// <summary>Resumes the first memory-card save found in the user data folder.</summary>
    private void ContinueSavedGame()
    {
        // Scans slots 0 to 14 and resumes the first slot whose card file exists; later files are
        // not looked at. The file is unpacked into a fixed-size record and turned into a campaign
        // using the disc's name and gear tables. Play then resumes at the field and entry that the
        // record stores. Errors from reading or unpacking are not caught here.
        for (int slot = 0; slot < 15; slot++)
        {
            string path = CardPath(slot);
            if (!File.Exists(path))
                continue;
            byte[] record = new byte[BramezoSaveRecord.Size];
            BramezoMemoryCard.Unpack(File.ReadAllBytes(path), record);
            BramezoWorld world = BramezoSaveRecord.Read(record, new MenuTables(ActiveDisc).Names, DiscMenuCatalogs.For(ActiveDisc).GearEquipment);
            _titleMenu?.Hide();
            _fieldStage?.Dispose();
            _fieldStage = null;
            ResumeSavedWorld(world, world.Resume.Field, world.Resume.Entry);
            return;
        }
        _host.Log("No saved game was found.");
    }

    /// <summary>The card names a file "bu00:" plus its title; on this computer it is a file of that title in the user data folder.</summary>
    private string CardPath(int slot) => Path.Combine(_host.UserDataRoot, BramezoMemoryCard.FileName(slot, ActiveDisc.Region)["bu00:".Length..]);

    // The main menu's File screen works on the same card files that Continue reads.
    int IMenuSaveSlots.Count => BramezoMemoryCard.Slots;

    /// <summary>
    /// A slot counts as occupied exactly when its card file exists; the file's contents are not
    /// checked here.
    /// </summary>
    bool IMenuSaveSlots.Occupied(int slot) => File.Exists(CardPath(slot));

    byte[] IMenuSaveSlots.CardFile(int slot) => File.ReadAllBytes(CardPath(slot));

    /// <summary>
    /// Throws when there is no campaign. The file holds the card image built from the first three
    /// party identities, the slot and the current disc number, and it replaces any file already in
    /// that slot. Messages count slots from 1, so slot 0 is reported as slot 1.
    /// </summary>
    string IMenuSaveSlots.SaveFromMenu(int slot)
    {
        BramezoWorld world = _world ?? throw new InvalidOperationException("There is no campaign to save.");
        File.WriteAllBytes(CardPath(slot), BramezoMemoryCard.Save(ActiveDisc, world,
            [world.PartyIdentity(0), world.PartyIdentity(1), world.PartyIdentity(2)], slot, _discNumber, out _));
        return $"Saved to slot {slot + 1}.";
    }

    string IMenuSaveSlots.Delete(int slot)
    {
        // File.Delete does not throw for a missing file, so deleting an empty slot still reports
        // success.
        File.Delete(CardPath(slot));
        return $"Slot {slot + 1} is deleted.";
    }

    string IMenuSaveSlots.Copy(int source, int destination)
    {
        // A copy needs a saved file and a free slot to take it.
        if ((uint)destination >= BramezoMemoryCard.Slots || !File.Exists(CardPath(source)))
            return "There is no file to copy or no free slot.";
        File.Copy(CardPath(source), CardPath(destination));
        return $"Slot {source + 1} is copied to slot {destination + 1}.";
    }

    /// <summary>
    /// Starts a fresh campaign. When a movie player exists, it plays movie 15 and then enters field
    /// 4 at entry 0; without a player it enters the field directly. The end action is set before
    /// Play, so both a skip and a normal finish find it.
    /// </summary>
    public void StartNewGame()
    {
        _titleMenu?.Hide();
        _fieldStage?.Dispose();
        _fieldStage = null;
        _world = BramezoNewGame.Create(ActiveDisc);
        if (_moviePlayer != null)
        {
            _onMovieFinished = () => EnterField(4, 0);
            _host.SetStageLayout(false, false, false, true, false, false);
            _moviePlayer.Play(ActiveDisc.Movie(15), BramezoMovieSubtitles.TryLoad(ActiveDisc, 15));
        }
        else
        {
            EnterField(4, 0);
        }
    }

    /// <summary>
    /// Only the low 14 bits of fieldWord pick the field. When they equal 0x400, the world map opens
    /// instead, using entry as its mode, or mode 1 when entry is 0 or less. Example: 0x4400 with
    /// entry 0 masks to 0x400 and opens the world map in mode 1.
    /// </summary>
    public void ResumeSavedWorld(BramezoWorld world, int fieldWord, int entry = 0)
    {
        _world = world;
        if ((fieldWord & 0x3fff) == 0x400)
        {
            EnterWorldMapFromField(entry > 0 ? entry : 1);
            return;
        }
        EnterField(fieldWord, entry);
    }

    /// <summary>Changes only the field stage and controller. Helper, manager,
    /// party, inventory, and field-variable state live in the campaign record.</summary>
    public void EnterField(int fieldWord, int entry)
    {
        // Each stage slot is disposed and cleared before the new field is built, so afterwards the
        // field is the only live stage.
        _battleStage?.Dispose();
        _battleStage = null;
        _battlingStage?.Dispose();
        _worldMapStage?.Dispose();
        _worldMapStage = null;
        _battlingStage?.Dispose();
        _battlingStage = null;
        _fieldStage?.Dispose();
        _fieldStage = null;
        // A field whose slot on the active disc is the CDMAKE placeholder is on the other disc:
        // play goes on there, with the sound and the menu reading it too.
        if (FieldArchive.Classify(ActiveDisc.Field(fieldWord & 0x3fff)) == FieldArchive.SlotKind.Placeholder)
        {
            // Switches disc 1 to 2 or disc 2 to 1. The field stage below is then built from the
            // new ActiveDisc.
            _discNumber = 3 - _discNumber;
            if (_sound != null) _sound.Disc = ActiveDisc;
            _mainMenu?.Prepare(DiscMenuCatalogs.For(ActiveDisc).MainMenu, ActiveDisc);
        }
        _world ??= BramezoNewGame.Create(ActiveDisc);
        _moviePlayer?.Stop();
        _host.ClearMoviePicture();
        _host.SetStageLayout(false, false, false, false, true, false);
        // The callbacks send the field's requests back into this class: field changes, battles,
        // menus, world-map entry and battling.
        _fieldStage = new PortableFieldStage(_host, ActiveDisc, _world, _sound!, fieldWord & 0x3fff, entry,
            (nextField, nextEntry) => EnterField(nextField, nextEntry),
            request => EnterBattle(in request),
            mode => OpenMainMenu(mode), mode => EnterWorldMapFromField(mode), _fieldWindowOverlay,
            (battling, finished) => EnterBattling(battling, onFinished: finished));
    }

    /// <summary>Creates and enters the battle stage. The field or world-map
    /// stage stays paused and hidden behind it.</summary>
    public void EnterBattle(in BattleHandoff request, bool musicContinues = false)
    {
        // The paused stage is not disposed. BattleReturned later resumes it, restarts it or
        // replaces it with a new field. Any earlier battle stage is disposed.
        _world ??= BramezoNewGame.Create(ActiveDisc);
        _fieldStage?.SetVisible(false);
        if (_fieldStage != null)
            _fieldStage.Paused = true;
        if (_worldMapStage != null)
        {
            _worldMapStage.Paused = true;
            _worldMapStage.SetVisible(false);
        }
        _battleStage?.Dispose();
        _host.SetStageLayout(false, false, false, false, true, false);
        _battleStage = new PortableBattleStage(
            _host, ActiveDisc, _world, _sound!, request, BattleReturned, musicContinues);
    }

    public void EnterWorldMapBattle(byte[] encounters, int source, int formation)
    {
        // Does nothing without a campaign, open discs or any encounter data.
        if (_world == null || _discs == null || encounters.Length == 0) return;
        EnterBattle(new BattleHandoff(source, formation, true, null, BattleEntryMode.Encounter,
            Encounters: encounters, WorldMap: true));
    }

    /// <summary>Routes only completed battle results. A small continuation or
    /// movie state stays active across the one-frame screen/music break.</summary>
    private void BattleReturned(BattleExit exit)
    {
        // Everything needed from the finished stage is copied out before the stage is disposed.
        // Outcomes are checked in a fixed order: game over, a battle movie, a chained battle,
        // resuming the paused stage, and finally a fixed return field. A missing stage, campaign,
        // movie, resume field or return field throws.
        PortableBattleStage finished = _battleStage
            ?? throw new InvalidOperationException("A battle returned without its stage.");
        BattleHandoff request = finished.Request;
        BattleHandoff? continuation = finished.Next;
        (int Mode, int Movie, int Next, int Frame)? movieRequest = finished.MovieRequest;
        // Without a battle script, the field restarts in Reveal mode.
        BattleReturnMode fieldReturn = finished.Encounter.State.Script?.FieldReturn
                                       ?? BattleReturnMode.Reveal;
        finished.Dispose();
        _battleStage = null;
        BramezoWorld world = _world
            ?? throw new InvalidOperationException("A battle returned without a campaign.");
        // The campaign keeps the low byte of the battle result.
        world.ResultByte = (int)exit & 0xff;
        if (exit == BattleExit.GameOver)
        {
            // Game over returns to the title field with a fresh campaign.
            _fieldStage?.Dispose();
            _fieldStage = null;
            _worldMapStage?.Dispose();
            _worldMapStage = null;
            EnterTitleField();
            return;
        }
        if (movieRequest is { } movie)
        {
            // The movie values are passed as mode, selector, skip lock and last frame. Plays
            // confirms the movie is on the active disc before anything is torn down.
            BramezoBootProgram program = new(ActiveDisc, movie.Mode, movie.Movie, movie.Next, movie.Frame);
            if (!program.Plays) throw new InvalidOperationException($"Battle movie {movie.Movie} is not on the disc.");
            if (world.Resume.Field < 0 || world.Resume.Entry < 0)
                throw new InvalidOperationException("The save record has no resume field after the battle movie.");
            _worldMapStage?.Dispose();
            _worldMapStage = null;
            // The world map is dropped. The lambda reads the campaign's resume field and entry
            // when it runs, not when it is created.
            _onMovieFinished = () => EnterField(world.Resume.Field, world.Resume.Entry);
            if (_moviePlayer == null) OnBootMovieFinished();
            else
            {
                _host.SetStageLayout(false, false, false, true, false, false);
                _moviePlayer.Play(ActiveDisc.Movie(program.MovieFile), BramezoMovieSubtitles.TryLoad(ActiveDisc, program.MovieFile));
            }
            return;
        }
        if (continuation is { } next)
        {
            // A chained battle starts at once and keeps the current music.
            EnterBattle(next, musicContinues: true);
        }
        else if (request.Resume)
        {
            // A paused world map is resumed in preference to the field. Otherwise the field
            // restarts with the return mode taken from the battle script.
            if (_worldMapStage != null)
            {
                _host.SetStageLayout(false, false, false, false, true, false);
                _worldMapStage.ResumeAfterBattle();
            }
            else _fieldStage?.RestartAfterBattle(fieldReturn);
        }
        else
        {
            FieldDestination destination = request.Return
                ?? throw new InvalidOperationException($"Battle {request.Field}.{request.Formation} has no field to return to.");
            EnterField(destination.Field, destination.Entry);
        }
    }

    /// <summary>Loads the world-map program from the disc and enters the map
    /// record it picks for the given mode.</summary>
    public void EnterWorldMapFromField(int mode)
    {
        // The map record depends on both the mode and the campaign's variable 0 as read here.
        _world ??= BramezoNewGame.Create(ActiveDisc);
        WorldMapProgram program = WorldMapProgram.Load(ActiveDisc);
        int config = program.MapRecord(mode, _world.Variables.Read(0, false));
        EnterWorldMap(config);
    }

    public void EnterWorldMap(int config)
    {
        // Field and battling stages are disposed and cleared, and a previous world map is disposed
        // and overwritten. The new stage's callbacks send map exits to EnterField, encounters to
        // EnterWorldMapBattle and menu requests to OpenMainMenu.
        _fieldStage?.Dispose();
        _fieldStage = null;
        _battlingStage?.Dispose();
        _battlingStage = null;
        _worldMapStage?.Dispose();
        _world ??= BramezoNewGame.Create(ActiveDisc);
        _host.SetStageLayout(false, false, false, false, true, false);
        _worldMapStage = new PortableWorldMapStage(
            _host, ActiveDisc, _world, _sound!, config,
            (map, entry) => EnterField(map, entry),
            (block, source, formation) => EnterWorldMapBattle(block, source, formation),
            req => OpenMainMenu(req));
    }

    public void EnterBattling(in BattlingRequest request, uint seed = 1,
                              Action<bool>? onFinished = null)
    {
        // Does nothing without a campaign or open discs. The field is paused and hidden while the
        // stage runs.
        if (_world == null || _discs == null) return;
        _fieldStage?.SetVisible(false);
        if (_fieldStage != null) _fieldStage.Paused = true;
        _battlingStage?.Dispose();
        _host.SetStageLayout(false, false, false, false, true, false);
        _battlingStage = new PortableBattlingStage(_host, ActiveDisc, _sound!, request, seed, won =>
        {
            _battlingStage?.Dispose();
            _battlingStage = null;
            onFinished?.Invoke(won);
            if (_fieldStage != null)
            {
                _fieldStage.Paused = false;
                _fieldStage.SetVisible(true);
            }
        });
    }

    /// <summary>
    /// Request codes as handled here: 2 shows the title menu, 4 a shop, 5 a gear shop, 1 the party
    /// menu and 3 name entry. Each of these falls through to the main menu when its state object
    /// declines the request. The main menu opens as type 1 for request 6 and type 0 otherwise.
    /// Menus that are given ReturnToField use it to resume the field and the world map.
    /// </summary>
    public void OpenMainMenu(int request)
    {
        void ReturnToField()
        {
            _fieldStage?.ResumeAfterMenu();
            if (_worldMapStage != null)
                _worldMapStage.Paused = false;
        }
        // The title menu needs no campaign, so it is checked before the _world guard.
        if (request == 2 && _titleMenu != null)
        {
            if (_fieldStage != null) _fieldStage.Paused = true;
            _titleMenu.Show();
            return;
        }
        if (_world == null)
            return;
        // The field's menu parameter is passed to the shop, gear-shop and name-entry requests.
        // With no field stage it is 0.
        int commandAction = _fieldStage?.State.Menus.Parameter ?? 0;
        DiscMenuCatalogs catalogs = DiscMenuCatalogs.For(ActiveDisc);
        // Post-increment: with _menuReceipt at 1, the receipt is built from 1 and 2, and the field
        // is left at 2 for the next menu.
        PresentationReceipt receipt = new(_menuReceipt++, 0, _menuReceipt, 0);
        if (request == 4 && _shopMenu != null)
        {
            ShopState shop = new(catalogs.Merchants);
            if (shop.Request(_world, receipt, commandAction))
            {
                if (_fieldStage != null) _fieldStage.Paused = true;
                _shopMenu.OpenDisc(shop, receipt, ReturnToField);
                return;
            }
        }
        if (request == 5 && _gearShopMenu != null)
        {
            GearShopState gear = new(catalogs.GearEquipment, catalogs.GearMerchants);
            if (gear.Request(_world, receipt, commandAction))
            {
                if (_fieldStage != null) _fieldStage.Paused = true;
                _gearShopMenu.OpenDisc(gear, receipt, ReturnToField);
                return;
            }
        }
        if (request == 1 && _partyMenu != null)
        {
            PartyOrganizationState party = new(catalogs.CharacterNames);
            if (party.Request(_world, receipt))
            {
                if (_fieldStage != null) _fieldStage.Paused = true;
                _partyMenu.OpenDisc(party, receipt, ReturnToField);
                return;
            }
        }
        if (request == 3 && _nameEntryMenu != null)
        {
            NameEntryState entry = new(catalogs.NameEntry);
            if (entry.Request(_world, receipt, commandAction))
            {
                if (_fieldStage != null) _fieldStage.Paused = true;
                _nameEntryMenu.OpenDisc(entry, receipt, ReturnToField);
                return;
            }
        }
        if (_mainMenu == null)
            return;
        if (_fieldStage != null) _fieldStage.Paused = true;
        int type = request == 6 ? 1 : 0;
        _mainMenu.Present(_world, type, ReturnToField);
    }

    private void EnterTitleField()
    {
        _moviePlayer?.Stop();
        _host.ClearMoviePicture();
        // Game over also comes through here, so the previous campaign is always discarded.
        _world = BramezoNewGame.Create(ActiveDisc);
        EnterField(BramezoNewGame.InitialField(ActiveDisc), BramezoNewGame.InitialEntry(ActiveDisc));
    }

    private void OnBootMovieFinished()
    {
        // The action is cleared before it runs, so a callback that starts another movie and sets a
        // new action keeps that action.
        var callback = _onMovieFinished ?? EnterTitleField;
        _onMovieFinished = null;
        callback();
    }

    /// <summary>
    /// Runs every frame, even while a stage is active. It feeds the sound player and advances any
    /// playing movie. After Dispose it does nothing.
    /// </summary>
    public void Process(double delta)
    {
        if (_disposed)
            return;
        _soundPlayer?.Fill();
        _moviePlayer?.Process(delta);
    }

    /// <summary>Advances the open menu, or else the active stage, by one
    /// frame with the current pad word.</summary>
    public void PhysicsProcess(double delta)
    {
        // Only one thing advances per frame, chosen in this order: main menu, shop, gear shop,
        // battle, battling, world map, field. A battle therefore runs while the field or world map
        // beneath it stays untouched.
        if (_disposed) return;
        if (_mainMenu?.IsOpen == true)
        {
            _mainMenu.PhysicsProcess(delta);
            return;
        }
        if (_shopMenu?.IsOpen == true)
        {
            _shopMenu.PhysicsProcess(delta);
            return;
        }
        if (_gearShopMenu?.IsOpen == true)
        {
            _gearShopMenu.PhysicsProcess(delta);
            return;
        }
        if (_battleStage != null)
        {
            _battleStage.Process(delta, PollPadWord());
            return;
        }
        if (_battlingStage != null)
        {
            // PollPadWord sets no bit above bit 15, so the ushort cast drops nothing.
            _battlingStage.Process(delta, (ushort)PollPadWord());
            return;
        }
        if (_worldMapStage != null)
        {
            _worldMapStage.Process(delta, PollPadWord());
            return;
        }
        if (_fieldStage != null)
        {
            _fieldStage.Process(delta, PollPadWord());
            return;
        }
    }

    public bool HandleInputAction(string action)
    {
        // Accept or cancel during a movie stops it and runs the movie's end action at once, so a
        // skip goes straight to the next stage.
        if (_moviePlayer is { Playing: true } && action is "ui_accept" or "ui_cancel")
        {
            _moviePlayer.Stop();
            OnBootMovieFinished();
            return true;
        }
        // The first open menu in this order takes the action, and the title menu takes it only
        // when visible. False means nothing used the action.
        if (_nameEntryMenu?.IsOpen == true)
            return _nameEntryMenu.HandleInputAction(action);
        if (_partyMenu?.IsOpen == true)
            return _partyMenu.HandleInputAction(action);
        if (_shopMenu?.IsOpen == true)
            return _shopMenu.HandleInputAction(action);
        if (_gearShopMenu?.IsOpen == true)
            return _gearShopMenu.HandleInputAction(action);
        if (_mainMenu?.IsOpen == true)
            return _mainMenu.HandleInputAction(action);
        return _titleMenu is { Visible: true } && _titleMenu.HandleInputAction(action);
    }

    public bool HandleRawKey(int key) => false;

    /// <summary>Packs input as PlayStation pad words.</summary>
    private int PollPadWord()
    {
        // Each pressed action sets one bit. Example: holding up and confirm gives (1 << 12) | (1
        // << 5) = 4096 + 32 = 4128. Bits 9 and 10 are never set.
        int word = 0;
        if (_host.IsActionPressed("ui_up")) word |= 1 << 12;
        if (_host.IsActionPressed("ui_right")) word |= 1 << 13;
        if (_host.IsActionPressed("ui_down")) word |= 1 << 14;
        if (_host.IsActionPressed("ui_left")) word |= 1 << 15;
        if (_host.IsActionPressed("ui_accept")) word |= 1 << 5;
        if (_host.IsActionPressed("ui_cancel")) word |= 1 << 6;
        if (_host.IsActionPressed("field_jump")) word |= 1 << 7;
        if (_host.IsActionPressed("battle_medium")) word |= 1 << 4;
        if (_host.IsActionPressed("field_l2")) word |= 1;
        if (_host.IsActionPressed("field_r2")) word |= 1 << 1;
        if (_host.IsActionPressed("field_camera_left")) word |= 1 << 2;
        if (_host.IsActionPressed("field_camera_right")) word |= 1 << 3;
        if (_host.IsActionPressed("field_select")) word |= 1 << 8;
        if (_host.IsActionPressed("field_start")) word |= 1 << 11;
        return word;
    }

    private static string ResolveDiscRoot(string installRoot, string[]? args = null)
    {
        if (args != null)
        {
            // The first argument starting with --disc-root= wins, and its prefix is cut off, so
            // --disc-root=discs yields discs. With no such argument, or with null args,
            // installRoot is used.
            foreach (string argument in args)
            {
                if (argument.StartsWith("--disc-root=", StringComparison.Ordinal))
                    return argument["--disc-root=".Length..];
            }
        }
        return installRoot;
    }

    public void Dispose()
    {
        // Repeated calls return at once. Stages are disposed first, then menus, players, the sound
        // driver and finally the disc set. Start's failure path also calls this method, so any
        // field may still be null.
        if (_disposed) return;
        _disposed = true;
        _battleStage?.Dispose();
        _battlingStage?.Dispose();
        _worldMapStage?.Dispose();
        _fieldStage?.Dispose();
        _nameEntryMenu?.Dispose();
        _partyMenu?.Dispose();
        _gearShopMenu?.Dispose();
        _shopMenu?.Dispose();
        _mainMenu?.Dispose();
        _titleMenu?.Dispose();
        _moviePlayer?.Dispose();
        _soundPlayer?.Dispose();
        _sound?.Driver.Dispose();
        _discs?.Dispose();
    }

}
