/*
 * Runs the world map for one map configuration. The constructor loads the program, package and
 * scene from the disc and builds the field presentation. It places the leader at the entry read
 * from world variable 2, binds the player sprite, starts the music and commits a first frame.
 * After that, each 30 Hz StepFrame feeds the pad to the encounter logic. The step may end in one
 * of three hand-offs, each ending the frame early: an exit to a field, the command menu, or a
 * battle. Otherwise it moves the camera, minimap, location banner and player sprite to match the
 * leader's position.
 */
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.World;
using System.Numerics;
using Bramezo.Battle;
using Bramezo.Combat;
using Bramezo.Disc;
using Bramezo.Menu;
using Bramezo.Sound;
using Bramezo.Ui;
using Bramezo.Field;

namespace Bramezo.Stages;

public sealed class PortableWorldMapStage : IDisposable
{
    private readonly IGameHost _host;
    private readonly PortableStageMount _mount;
    private readonly PortableWorldMapMinimap _minimap;
    private readonly BramezoDisc _disc;
    private readonly BramezoFont _font;
    private readonly byte[] _nameSection;
    private readonly PortableMenuFramePresenter _bannerPresenter;
    private readonly PsxVram _bannerVram = new();
    private readonly List<MenuPacket> _bannerPackets = [];
    private readonly PortableVramPictures _vramPictures;
    private readonly WorldMapProgram _program;
    private readonly WorldMapPackage _package;
    private readonly WorldMapScene _scene;
    private readonly WorldMapEncounters _encounters;
    private readonly BramezoWorld _world;
    private readonly BramezoSound? _sound;
    private readonly Action<int, int> _onExitToField;
    private readonly Action<byte[], int, int> _onBattle;
    private readonly Action<int>? _onMenu;
    private BattleEffectVm? _playerSpriteVm;
    private BattleEffectTask? _playerSpriteTask;
    private string? _playerClip;
    /// <summary>
    /// Fraction of a 30 Hz frame carried between Process calls.
    /// </summary>
    private double _accum;
    /// <summary>
    /// The previous frame's pad word, kept so StepFrame can find buttons newly pressed.
    /// </summary>
    private int _heldPad;
    /// <summary>
    /// The −1 start means no banner is shown yet; -1 also stands for "no location".
    /// </summary>
    private int _shownLocation = -1;
    /// <summary>
    /// The −1 start makes the first pose differ from 0 or 1 and forces an animation start.
    /// </summary>
    private int _playerPose = -1;
    private bool _minimapVisible = true;
    private bool _disposed;
    public int Configuration { get; }
    public WorldMapPackage Package => _package;
    public WorldMapScene Scene => _scene;
    public WorldMapEncounters Encounters => _encounters;
    public PsxVram Vram => _scene.Vram;
    public IPortableFieldPresentation Presentation => _mount.Field;
    public bool Paused { get; set; }

    public PortableWorldMapStage(
        IGameHost host,
        BramezoDisc disc,
        BramezoWorld world,
        BramezoSound? sound,
        int configuration,
        Action<int, int> onExitToField,
        Action<byte[], int, int> onBattle,
        Action<int>? onMenu = null)
    {
        _host = host;
        _world = world;
        _sound = sound;
        Configuration = configuration;
        _onExitToField = onExitToField;
        _onBattle = onBattle;
        _onMenu = onMenu;
        _program = WorldMapProgram.Load(disc);
        _package = WorldMapPackage.Load(disc, configuration, _program);
        _scene = WorldMapScene.Load(disc, _package);
        _encounters = new WorldMapEncounters(_package, true);
        _encounters.Enter();
        _mount = host.CreateStageMount($"WorldMap_{configuration}", false, false);
        _disc = disc;
        _font = BramezoFont.Load(disc);
        _nameSection = _package.Section("names").ToArray();
        FieldWindowPackets.UploadTextPalette(_bannerVram, disc.Executable(), 0, 496);
        _bannerPresenter = new PortableMenuFramePresenter(
            _mount.EffectsOverlay, $"wm_banner_{configuration}", 25) { Vram = _bannerVram };
        _minimap = new PortableWorldMapMinimap(_mount.EffectsOverlay);
        _mount.Field.SetAffineTextures(320, 224);
        var (field, images) = PortableFieldDiscDocument.BuildWorldMap(_scene);
        _mount.Field.LoadField(field, images);
        PortableFieldStage.ConfigurePs1Stage(_mount.Field, 30f, true, true);
        // 112 is half of the 224-line screen, so this is the vertical field of view in degrees.
        // Example: a projection of 112 gives 2 × 45° = 90°. Math.Max avoids dividing by zero.
        float fov = 2f * MathF.Atan(112f /
            Math.Max(1, _program.Projection)) * 57.2957763671875f;
        _mount.Field.SetCameraPerspective(fov, 0.5f, 8192f);
        _vramPictures = new PortableVramPictures(_mount.Field, _scene.Pictures);
        // An entry id that the package does not list falls back to its first entry. If the package
        // has no entries, the raw value stays.
        int entry = _world.Variables.Read(2, false);
        bool known = false;
        foreach (var candidate in _package.Entries) if (candidate.Id == entry) known = true;
        if (!known && _package.Entries.Length > 0) entry = _package.Entries[0].Id;
        var arrival = WorldMapArrivalRoutine.Resolve(_world.WorldMap, _package, entry, 0, false, 1);
        _encounters.BeginFoot(_world, arrival);
        _encounters.StartCamera(_encounters.TravelMode, arrival.Heading);
        // The sprite is bound after StartCamera because BindPlayerSprite reads the camera yaw and
        // the leader heading to set its first direction.
        BindPlayerSprite(disc);
        StartMusic();
        SyncCamera();
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
    }
    // The world-map music: the sequence block plus its program, read from
    // tracks 4/5 of the map configuration.
    private void StartMusic()
    {
        if (_sound is null) return;
        try
        {
            // File index 4 supplies the program and index 5 the sequence. An empty sequence plays
            // nothing, and an empty program is passed as null.
            byte[] program = _disc.File(_program.FileIndex(_disc, Configuration, 4));
            byte[] sequence = _disc.File(_program.FileIndex(_disc, Configuration, 5));
            if (sequence.Length != 0)
                _sound.PlayMusic(sequence, program.Length != 0 ? program : null);
        }
        catch { /* music is asset driven; absent assets leave the stage silent */ }
    }
    public void SetVisible(bool visible) => _mount.SetVisible(visible);
    /// <summary>
    /// Re-entering the encounters and resuming the leader come before unpausing, so the next
    /// StepFrame sees a live scene.
    /// </summary>
    public void ResumeAfterBattle()
    {
        _encounters.Enter();
        _encounters.Leader?.Resume();
        Paused = false;
        SetVisible(true);
        StartMusic();
    }
    // Direct public-stage use drives 30 Hz itself.
    public void Process(double delta, int padWord = 0)
    {
        if (_disposed || Paused) return;
        // Example: at 60 fps delta × 30 is 0.5, so one step runs every second call. The 0.999999
        // threshold lets a sum that float rounding leaves just under 1 still count.
        _accum += delta * 30.0;
        // The loop checks Paused and _disposed again because a step can pause the stage for the
        // menu, or a callback can end it.
        while (!_disposed && !Paused && _accum >= 0.999999)
        {
            _accum -= 1.0;
            StepFrame(padWord);
        }
    }
    public void StepFrame(int padWord = 0)
    {
        if (_disposed || Paused) return;
        // Bits that are set now but were clear last frame are fresh presses, so toggles act once
        // per press.
        int newly = padWord & ~_heldPad;
        _heldPad = padWord;
        // Heading and yaw are read before CameraFrame, so foot movement this frame uses the yaw
        // from before this frame's camera update.
        int heading = _encounters.Leader?.Heading ?? 0;
        int camYaw = _encounters.Camera?.Yaw ?? 0;
        _encounters.CameraFrame(padWord, heading);
        if (_encounters.Leader is not null)
        {
            _encounters.AdvanceFoot(_world, padWord, newly, camYaw);
            UpdatePlayerSprite(_encounters.Leader.Pose, _encounters.Leader.Heading, camYaw);
            if (_encounters.Leader.Confirmed
                && (uint)_encounters.Leader.Record < (uint)_package.ExitGroups[0].Length)
            {
                // A confirmed location hands off to its exit's field and entry.
                var exit = _package.ExitGroups[0][_encounters.Leader.Record];
                _onExitToField(exit.Field, exit.Entry);
                return;
            }
        }
        else if (_encounters.Ship is not null || _encounters.Gear is not null)
            _encounters.AdvanceControl(_world, padWord, newly, camYaw);
        // Button bit 0x100 toggles the minimap, and hiding it clears what was drawn.
        if ((newly & 0x100) != 0)
        {
            _minimapVisible = !_minimapVisible;
            if (!_minimapVisible) _minimap.Clear();
        }
        if ((newly & 0x10) != 0 && _onMenu is not null)
        {
            // Circle pauses the scene and raises 0x80 to the command menu.
            Paused = true;
            _onMenu(0x80);
            return;
        }
        // A random encounter closes the scene before the battle call: the
        // world continues inside the fight.
        if (_encounters.Formation >= 0)
        {
            int formation = _encounters.Formation;
            int region = _encounters.Region;
            // The trigger's own packed context, or a deterministic fallback keyed
            // from configuration and region when the scene never recorded one.
            int source = _encounters.Source >= 0
                ? _encounters.Source
                : 0x800 + Configuration * 16 + Math.Max(0, region);
            // Clearing the formation before the callback keeps the same encounter from firing
            // again when the stage resumes.
            _encounters.Formation = -1;
            byte[] regionData = region >= 0
                ? _package.Section($"region.{region}").ToArray() : Array.Empty<byte>();
            _onBattle(regionData, source, formation);
            return;
        }
        SyncCamera();
        _vramPictures.Flush();
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
    }
    private void SyncCamera()
    {
        var camera = _encounters.Camera;
        if (camera is null) { _mount.Field.SetCameraView(new Vector3(0, 18, 28), Vector3.Zero); return; }
        int targetX = _encounters.Leader is not null ? _encounters.Leader.X : camera.Target[0];
        int targetZ = _encounters.Leader is not null ? _encounters.Leader.Z : camera.Target[2];
        // Table forward is negative Z.
        float targetXM = targetX / 4096f / 64f;
        float targetYM = -(_package.GroundHeight(targetX, targetZ) / 4096f) / 64f;
        float targetZM = -(targetZ / 4096f) / 64f;
        // A full turn is 4096 units, so a yaw of 1024 is 90°. Pitch is negated, and a zero or
        // negative distance falls back to 17.5.
        float yawRadians = camera.Yaw * (MathF.Tau / 4096f);
        float distance = camera.Distance > 0
            ? camera.Distance / 4096f / 64f : 17.5f;
        float pitchRadians = -camera.Pitch * (MathF.Tau / 4096f);
        float horizontal = distance * MathF.Cos(pitchRadians);
        float height = distance * MathF.Sin(pitchRadians);
        var target = new Vector3(targetXM, targetYM, targetZM);
        // The player model is its feet at its origin; lift it to body height.
        if (_mount.Field.HasActor("player"))
            _mount.Field.SetActorPosition("player", target + new Vector3(0, 0.25f, 0));
        // Map extent is the record's size × 2048 in the same 1/4096 scale. Example: mx = 4 gives a
        // width of 8192, so a leader at X/4096 = 4096 maps to U = 32, the middle of the 64-pixel
        // minimap drawn at (248, 152). Both axes are clamped to 0–64.
        var (_, mx, mz, _) = _program.MapRecords[Configuration];
        float width = Math.Max(1f, mx * 2048f);
        float depth = Math.Max(1f, mz * 2048f);
        float mapU = targetX / 4096f / width * 64f;
        float mapV = targetZ / 4096f / depth * 64f;
        if (_minimapVisible)
            _minimap.Show(
                _scene.MinimapPicture,
                new Vector2(248f, 152f),
                new Vector2(64f, 64f),
                new Vector2(Math.Clamp(mapU, 0f, 64f),
                    Math.Clamp(mapV, 0f, 64f)));
        SyncLocationBanner();
        // The camera sits behind the target opposite its yaw, lifted by the pitch height, and
        // looks at the target.
        var position = target + new Vector3(
            -MathF.Sin(yawRadians) * horizontal, height,
            -MathF.Cos(yawRadians) * horizontal);
        _mount.Field.SetCameraView(position, target);
    }
    // The player walks on the party leader's animation bank, and his
    // direction is re-aimed every frame relative to the camera.
    private void BindPlayerSprite(BramezoDisc disc)
    {
        if (!_mount.Field.HasActor("player"))
            _mount.Field.AddActor("player", -1, Vector3.Zero);
        int identity = _world.PartyIdentity(0);
        // Identities outside 0–10 are treated as 0. Sheets start at file 3 of directory 4.
        if (identity < 0 || identity >= 11) identity = 0;
        byte[] sheet = disc.DirectoryFile(4, identity + 3);
        var bank = new SpriteBank(BramezoDisc.Unpack(sheet));
        var animationVram = new PsxVram();
        var animationPalette = bank.PaletteWords(0);
        if (animationPalette.Length != 0)
            animationVram.Write(0, 480, animationPalette.Length, 1, animationPalette);
        var playerSheet = new SpriteSheet(animationVram, (768, 0), null, (0, 480));
        var (book, images) = PortableCharacterBankBuilder.FromSpriteBank(
            bank, default(SpriteHost), playerSheet, 0, $"wm_p{identity}", 0.03f);
        // With no frames, no VM or task is stored, so UpdatePlayerSprite and PresentPlayerSprite
        // do nothing.
        if (book.Frames.Count == 0) return;
        _mount.Field.SetCharacter("player", book, images, false);
        _mount.Field.SetActorVisible("player", true);
        _mount.Field.SetCharacterVisibility("player", true);
        var host = new WorldMapSpriteHost(_world);
        var vm = new BattleEffectVm(host)
        {
            OverlayStep = false,
            KernelStepCallerDuration = 255,
            FrameSkip = 1,
            PictureSlots = _world.PictureSlots,
        };
        var task = new BattleEffectTask { Name = "wm_player", Primary = bank, Code = bank.Data };
        task.Initialize();
        task.Animations = animation =>
            (bank.Data, bank.AnimationHeader(Math.Max(0, animation)));
        // The alias table follows the animation table: its first word holds a count in the low 6
        // bits, plus one, with 2 bytes per entry.
        task.AliasTable = bank.AnimationTable
            + ((bank.U16(bank.AnimationTable) & 63) + 1) * 2;
        // These keep the other bits of words 0x3C and 0x40 and overwrite only the masked fields.
        task.Set32(0x3C, task.U32(0x3C) & 0xFFFFFFFCu | 1u | 0x40000000u);
        task.Set32(0x40, task.U32(0x40) & 0xFFFE1FFFu | 0x300u);
        task.Set16(0x2C, 3072); // basic down direction
        task.Set16(0x82, 0x2000);
        task.Travel = new byte[32];
        task.VmWord |= 1u;
        vm.StartAnimation(task, 0);
        int yaw = _encounters.Camera?.Yaw ?? 0;
        int heading = _encounters.Leader?.Heading ?? 0;
        // Example: when heading equals yaw the value is 3072, the down direction; a heading 1024
        // past the yaw gives 2048.
        short sheetHeading = (short)((3072 - (heading - yaw)) & 0xFFF);
        vm.Direction(task, sheetHeading);
        // Up to four ticks run so the first presented frame is not 0, which PresentPlayerSprite
        // would skip.
        for (int i = 0; i < 4 && task.Frame == 0; i++) { vm.Frame(); vm.Tick(task); }
        _playerSpriteVm = vm;
        _playerSpriteTask = task;
        _playerPose = 0;
        PresentPlayerSprite();
    }
    private void UpdatePlayerSprite(int pose, int heading, int camYaw)
    {
        if (_playerSpriteVm is null || _playerSpriteTask is null) return;
        // Any nonzero pose plays animation 1, and pose 0 plays animation 0. The animation restarts
        // only when this choice changes, so a running loop is not reset every frame.
        int wanted = pose != 0 ? 1 : 0;
        if (wanted != _playerPose)
        {
            _playerPose = wanted;
            _playerSpriteVm.StartAnimation(_playerSpriteTask, wanted);
        }
        // The camera-local direction: the heading relative to the camera yaw.
        short direction = (short)((3072 - (heading - camYaw)) & 0xFFF);
        _playerSpriteVm.Direction(_playerSpriteTask, direction);
        _playerSpriteVm.Frame();
        _playerSpriteVm.Tick(_playerSpriteTask);
        PresentPlayerSprite();
    }
    private void PresentPlayerSprite()
    {
        if (_playerSpriteTask is null || _playerSpriteTask.Frame == 0 || !_mount.Field.HasActor("player")) return;
        // Bit 3 of word 0x3C adds the ".m" suffix. The clip is set only when its name changes, so
        // the actor's animation is not restarted each frame.
        string clip = $"frame.{_playerSpriteTask.Frame}"
            + ((_playerSpriteTask.U32(0x3C) & 8u) != 0u ? ".m" : "");
        if (clip == _playerClip) return;
        _playerClip = clip;
        _mount.Field.SetActorAnimation("player", clip);
    }
    // Shows the name of the location the leader stands at as a framed banner.
    private void SyncLocationBanner()
    {
        int name = _encounters.Leader?.ShownName ?? -1;
        // The banner is rebuilt only when the shown name changes; a name below 0 clears it.
        if (name == _shownLocation) return;
        _shownLocation = name;
        _bannerPackets.Clear();
        if (name < 0) { _bannerPresenter.Present([]); return; }
        try
        {
            byte[] label = BattleInterfaceSource.Entry(_nameSection, name, 254)
                ?? Array.Empty<byte>();
            if (label.Length <= 0) { _bannerPresenter.Present([]); return; }
            ushort[] page = new ushort[60 * 13];
            // The label is rendered into a 60×13 page and uploaded at VRAM (896, 256). Only the
            // low byte of the result is used as the pixel width.
            int width = LabelRaster.Render(_font, label, _disc, page, 60, 0, 232) & 255;
            if (width <= 0) { _bannerPresenter.Present([]); return; }
            _bannerVram.Write(896, 256, 60, 13, page);
            _bannerPresenter.Invalidate(896, 256, 60, 13);
            const int padding = 10, x = 12, y = 12;
            // Example: a 40-pixel label gives max(64, 60) = 64, and a 100-pixel label gives a
            // 120-wide plate at (12, 12). Four 1-pixel edge strips frame its body.
            int plateWidth = Math.Max(64, width + padding * 2);
            const int plateHeight = 20;
            _bannerPackets.Add(MenuPacket.FlatQuad(
                [(x, y), (x + plateWidth, y), (x, y + plateHeight), (x + plateWidth, y + plateHeight)],
                3150858, true));
            _bannerPackets.Add(MenuPacket.FlatQuad(
                [(x, y), (x + plateWidth, y), (x, y + 1), (x + plateWidth, y + 1)],
                0xE0D8C8, false));
            _bannerPackets.Add(MenuPacket.FlatQuad(
                [(x, y + plateHeight - 1), (x + plateWidth, y + plateHeight - 1), (x, y + plateHeight), (x + plateWidth, y + plateHeight)],
                0xE0D8C8, false));
            _bannerPackets.Add(MenuPacket.FlatQuad(
                [(x, y), (x + 1, y), (x, y + plateHeight), (x + 1, y + plateHeight)],
                0xE0D8C8, false));
            _bannerPackets.Add(MenuPacket.FlatQuad(
                [(x + plateWidth - 1, y), (x + plateWidth, y),
                    (x + plateWidth - 1, y + plateHeight), (x + plateWidth, y + plateHeight)],
                0xE0D8C8, false));
            int page0 = MenuPacket.Page(0, 0, 896, 256);
            // The text sits 10 pixels in and 4 down, and samples the uploaded label from the page
            // at (896, 256).
            int textX = x + padding, textY = y + 4;
            _bannerPackets.Add(MenuPacket.TexturedQuad(
                [(textX, textY), (textX + width, textY),
                    (textX, textY + 13), (textX + width, textY + 13)],
                [(0, 0), (width, 0), (0, 13), (width, 13)],
                BattleHudLabels.EvenClut, page0, 0x808080, false, true));
            _bannerPresenter.Present(_bannerPackets);
        }
        catch { _bannerPresenter.Present([]); }
    }
    public void Dispose()
    {
        // A second Dispose does nothing. The mount is disposed last, after the presenters built on
        // its effects overlay.
        if (_disposed) return;
        _disposed = true;
        _bannerPresenter.Dispose();
        _vramPictures.Dispose();
        _minimap.Dispose();
        _mount.Dispose();
    }
    private sealed class WorldMapSpriteHost : BattleEffectHostBase
    {
        /// <summary>
        /// Gives the sprite VM the world's random number source.
        /// </summary>
        public WorldMapSpriteHost(BramezoWorld world) : base(world.NextRandom) { }
    }
}
