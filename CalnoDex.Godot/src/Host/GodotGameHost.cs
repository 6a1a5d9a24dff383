/*
 * Implements the Godot side of the engine's host interface: it finds the title's app through an
 * assembly attribute, then either installs from disc, audits the exported package, or boots the
 * game. _Ready routes on command-line switches: package verification and headless disc installs
 * end by quitting, and otherwise IsInstalled picks BootGame or the interactive installer. The
 * installer runs the install on a worker task, and _Process polls that task on the main thread
 * before booting. BootGame must run before any display, video, 2D or settings member is used,
 * because it creates the nodes those members touch. After boot, _started gates the per-frame,
 * physics and input forwarding to the app.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using CalnoDex;
using CalnoDex.Audio;
using CalnoDex.Controls;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.Media;
using CalnoDex.Models;
using CalnoDex.World;
using CalnoDex.Install;
using CalnoDex.UI;

namespace CalnoDex.Host;

/// <summary>
/// The one Godot-side shell shared by every title: shows a disc installer built from the
/// title's <see cref="GameAppDescriptor"/> when needed, boots the core, and serves the
/// engine's platform calls through <see cref="IGameHost"/>.
/// </summary>
public partial class GodotGameHost : Control, IGameHost
{
    // Raw key codes handed to the engine.
    private const int KeyConfirm = 64;
    private const int KeyCancel = 65;
    private const int KeyUp = 66;
    private const int KeyDown = 67;
    private const int KeyLeft = 68;
    private const int KeyRight = 69;
    /// <summary>
    /// RawKeyOf maps input to one of these seven codes or to 0, and _UnhandledInput passes only
    /// non-zero codes to the app's HandleRawKey.
    /// </summary>
    private const int KeyShoot = 70;

    /// <summary>
    /// Runs EngineRuntime.Initialize once, before the first instance of this type is created or any
    /// static member is used.
    /// </summary>
    static GodotGameHost()
    {
        EngineRuntime.Initialize();
    }

    // The title's app is found through its assembly registration; no game name lives here.
    protected virtual IGameApp CreateApp()
    {
        // The assembly named in the project settings is searched first, so its registration wins
        // over any other loaded assembly that carries the attribute.
        Assembly? gameAssembly = LoadGameAssembly();
        SolderenGameAppAttribute? registration = gameAssembly?.GetCustomAttribute<SolderenGameAppAttribute>();
        // Fallback scan: the first loaded assembly with the attribute is taken, in whatever order
        // the AppDomain lists them.
        if (registration == null)
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                registration = assembly.GetCustomAttribute<SolderenGameAppAttribute>();
                if (registration != null) break;
            }
        // With no registration at all the host cannot start, so this throws from _Ready instead of
        // running without an app.
        if (registration == null)
            throw new InvalidOperationException(
                "No [assembly: SolderenGameApp(typeof(...))] registration was found for this game.");
        // Activator needs a public parameterless constructor on the registered type; the "as" cast
        // yields null for a type that is not an IGameApp, which the ?? turns into a clear error.
        return Activator.CreateInstance(registration.AppType) as IGameApp
            ?? throw new InvalidOperationException(
                $"Registered SolderenGameApp type {registration.AppType.FullName} does not implement IGameApp.");
    }

    /// <summary>
    /// Returns null when the assembly_name setting is empty or when loading fails, so CreateApp
    /// falls back to scanning loaded assemblies. The engine-assembly check in
    /// RunPackageVerification also uses this result.
    /// </summary>
    private static Assembly? LoadGameAssembly()
    {
        string assemblyName =
            ProjectSettings.GetSetting("dotnet/project/assembly_name", "").AsString();
        if (assemblyName.Length == 0) return null;
        // The bare catch turns any load failure into null, leaving the scan in CreateApp to find
        // the registration.
        try { return Assembly.Load(assemblyName); }
        catch { return null; }
    }

    // ----- lifecycle and state -------------------------------------------

    private IGameApp? _app;
    private string _installRoot = "";
    /// <summary>
    /// Disc path from --disc=, passed to IsInstalled and Start; it stays empty when no such switch
    /// is given.
    /// </summary>
    private string _cliDiscPath = "";
    /// <summary>
    /// Set only in BootGame; until then frame, physics and input callbacks do not reach the app,
    /// and _ExitTree does not dispose it.
    /// </summary>
    private bool _started;
    private Control? _installerRoot;
    private Label? _installerMessage;
    private readonly List<LineEdit> _installerPaths = new();
    private readonly List<Button> _installerChooses = new();
    /// <summary>
    /// Row whose Choose button last opened the single shared file dialog; FileSelected writes the
    /// chosen path into that row.
    /// </summary>
    private int _installerPickingIndex;
    private Button? _installerStart;
    private FileDialog? _installerPicker;
    /// <summary>
    /// Background install task; _Process polls it each frame and clears it once it has completed.
    /// </summary>
    private Task<string>? _installWorker;
    /// <summary>
    /// Created on first use and reused, and recreated if Godot has freed the earlier instance.
    /// </summary>
    private AcceptDialog? _fatalDialog;

    /// <summary>
    /// Four black bars around the clip rectangle, made on the first SetViewportClip call and then
    /// only moved and resized.
    /// </summary>
    private ColorRect? _clipTop, _clipBottom, _clipLeft, _clipRight;
    private CanvasLayer? _clipLayer;

    /// <summary>
    /// These null! fields are assigned in BootGame; members that use them must not be called before
    /// the game has booted.
    /// </summary>
    private ColorRect _black = null!;
    private Control _frame = null!;
    private VideoStreamPlayer _video = null!;
    private VideoStream? _currentVideo;
    private AudioStreamPlayer? _xaPlayer;
    private SubViewport _viewport = null!;
    private TextureRect _scenePicture = null!;
    private TextureRect _moviePicture = null!;
    /// <summary>
    /// The movie image and texture are reallocated only when the frame size changes; ShowMovieFrame
    /// otherwise refills them in place.
    /// </summary>
    private Image? _movieImage;
    private ImageTexture? _movieTexture;
    private GodotScreenOverlay? _subtitleOverlay;
    private Control _screen2D = null!;
    private Control _layer2DNormal = null!;
    private Control _layer2DAdditive = null!;
    private Control _layer2DFade = null!;
    private TextureRect _pause = null!;
    private Label _notice = null!;
    private AcceptDialog? _settings;
    private DisplaySettings? _displaySettings;
    private GraphicsSettings? _graphicsSettings;
    private TabContainer? _settingsTabs;
    private GodotAudioHost? _audio;
    private float _fade2D;
    private GodotAssetBackend? _assetBackend;
    /// <summary>
    /// Cache of 2D textures by TextureId, filled in Set2DFrame and emptied only in _ExitTree; an id
    /// keeps its first texture for the life of the host.
    /// </summary>
    private readonly Dictionary<string, ImageTexture> _textures2D = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-frame draw lists split by blend mode; the Draw handlers made in BootGame read them.
    /// </summary>
    private readonly List<Sprite2DCommand> _commandsNormal = new();
    private readonly List<Sprite2DCommand> _commandsAdditive = new();

    /// <summary>
    /// Non-null only after _Ready has run CreateApp.
    /// </summary>
    public IGameApp App => _app!;

    /// <summary>The settings dialog.</summary>
    public AcceptDialog? SettingsDialog => _settings;

    /// <summary>
    /// Set when BuildSettingsDialog builds the settings dialog during boot; null before that.
    /// </summary>
    public HSlider? VolumeSlider { get; private set; }
    public string InstallRoot => _installRoot;
    public string UserDataRoot => OS.GetUserDataDir();
    public IInstallHost InstallHost => GodotInstallHost.Instance;
    /// <summary>
    /// Created lazily on first access; _ExitTree disposes it and clears the field, so a later
    /// access would build a new backend.
    /// </summary>
    public IAssetBackend AssetBackend => _assetBackend ??= new GodotAssetBackend();
    public IAudioHost? Audio => _audio;
    /// <summary>
    /// Assigned in BootGame, so this is null before the game boots.
    /// </summary>
    public IScreenOverlay SubtitleOverlay => _subtitleOverlay!;
    /// <summary>
    /// IsInstanceValid guards against a dialog that Godot has already freed while the field still
    /// holds it.
    /// </summary>
    public bool SettingsOpen => _settings != null && GodotObject.IsInstanceValid(_settings) && _settings.Visible;
    public bool VideoPlaying => _video != null && _video.IsPlaying();
    /// <summary>
    /// Reports 0 when no stream is loaded, for example right after StopVideo.
    /// </summary>
    public double VideoPosition => _video?.Stream != null ? _video.StreamPosition : 0d;
    public bool Ps1XaPlaying => _xaPlayer != null && GodotObject.IsInstanceValid(_xaPlayer) && _xaPlayer.Playing;

    public bool AudioMono
    {
        // Reads the AudioSettings autoload; it reports false when that node is absent.
        get => GetNodeOrNull<AudioSettings>("/root/AudioSettings")?.Mono ?? false;
        // A set is silently dropped when the AudioSettings autoload is absent.
        set { if (GetNodeOrNull<AudioSettings>("/root/AudioSettings") is {} s) s.Mono = value; }
    }

    // ----- input ----------------------------------------------------------------------

    public bool IsActionPressed(string action) =>
        InputMap.HasAction(action) && Input.IsActionPressed(action);

    /// <summary>
    /// Like IsActionPressed, the InputMap check makes an unregistered action name report false
    /// instead of being queried.
    /// </summary>
    public bool IsActionJustPressed(string action) =>
        InputMap.HasAction(action) && Input.IsActionJustPressed(action);

    /// <summary>
    /// Input.GetAxis gives a value from -1 to 1, the positive action's strength minus the negative
    /// one's.
    /// </summary>
    public float GetAxis(string negativeAction, string positiveAction) => Input.GetAxis(negativeAction, positiveAction);

    public System.Numerics.Vector2 ViewportSize
    {
        // Converts Godot's vector to System.Numerics so the interface exposes no Godot types.
        get { Vector2 value = GetViewportRect().Size; return new(value.X, value.Y); }
    }

    public void SetJoyVibration(float weak, float strong, float seconds)
    {
        // Vibration goes to every connected joypad; with none connected nothing happens.
        foreach (int device in Input.GetConnectedJoypads())
            Input.StartJoyVibration(device, weak, strong, seconds);
    }

    /// <summary>
    /// Raised from the video player's Finished signal, which BootGame wires up.
    /// </summary>
    public event System.Action? VideoFinished;

    // ----- platform --------------------------------------------------------

    public string[] CommandLineArgs => OS.GetCmdlineUserArgs();
    /// <summary>
    /// The headless display server is used for batch runs such as the --install-disc and
    /// --verify-package paths; dialogs and viewport capture are skipped under it.
    /// </summary>
    public bool IsHeadless => DisplayServer.GetName() == "headless";
    public void Log(string message) => GD.Print(message);
    public void LogError(string message) => GD.PushError(message);
    public void Quit(int exitCode = 0) => GetTree().Quit(exitCode);

    public void ShowFatalDialog(string title, string message, string okLabel, System.Action onClosed)
    {
        // In headless mode nothing is shown and onClosed is never invoked.
        if (IsHeadless) return;
        if (_fatalDialog == null || !GodotObject.IsInstanceValid(_fatalDialog))
        {
            _fatalDialog = new AcceptDialog { Title = title };
            AddChild(_fatalDialog);
        }
        _fatalDialog.Title = title;
        _fatalDialog.GetOkButton().Text = okLabel;
        _fatalDialog.DialogText = message;
        // The handler removes itself from both signals before calling back, so onClosed runs once
        // per popup and repeated calls do not stack handlers on the reused dialog.
        void Closed() { _fatalDialog.Confirmed -= Closed; _fatalDialog.Canceled -= Closed; onClosed(); }
        _fatalDialog.Confirmed += Closed;
        _fatalDialog.Canceled += Closed;
        // Opens the dialog centred at a minimum size of 720 by 180 pixels.
        _fatalDialog.PopupCentered(new Vector2I(720, 180));
    }

    // ----- display services -------------------------------------------------

    public IPs1ScreenHost CreatePs1ScreenHost(string name, int layer)
        => CreatePs1Screen(name, layer);

    /// <summary>
    /// Returns the current frame as 8-bit RGBA, or null when headless or when the viewport has no
    /// image.
    /// </summary>
    public RasterImage? CaptureViewport()
    {
        if (IsHeadless) return null;
        using Image? image = GetViewport()?.GetTexture()?.GetImage();
        if (image == null || image.IsEmpty()) return null;
        Image.Format format = image.GetFormat();
        // The float and half-float formats are first converted to 32-bit float RGBA so each
        // channel can be read as a 4-byte single.
        if (format is Image.Format.Rgbf or Image.Format.Rgbaf or Image.Format.Rgbh or Image.Format.Rgbah)
        {
            // Float images hold linear colour: encode the colour channels as 8-bit sRGB.
            image.Convert(Image.Format.Rgbaf);
            byte[] floats = image.GetData();
            // One output byte per float: a 2 by 1 image gives 8 floats in 32 bytes and so 8 output
            // bytes.
            byte[] pixels = new byte[floats.Length / 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Values are clamped to 0..1 before encoding, so overbright pixels come out as
                // 255.
                float value = Math.Clamp(BitConverter.ToSingle(floats, i * 4), 0f, 1f);
                // Index modulo 4 equal to 3 is alpha, which stays linear and is only scaled to a
                // byte.
                if (i % 4 != 3)
                    value = value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 0.41666666f) - 0.055f;
                pixels[i] = (byte)MathF.Round(value * 255f);
            }
            return new RasterImage(image.GetWidth(), image.GetHeight(), RasterFormat.Rgba8, pixels);
        }
        // Any other format is converted to Rgba8 so the RasterImage always holds four bytes per
        // pixel.
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return new RasterImage(image.GetWidth(), image.GetHeight(), RasterFormat.Rgba8, image.GetData());
    }

    /// <summary>
    /// Blacks out everything outside a rectangle given in the descriptor's virtual coordinates,
    /// drawn on canvas layer 90 above the usual game layers.
    /// </summary>
    public void SetViewportClip(int x, int y, int width, int height)
    {
        if (_clipLayer == null)
        {
            _clipLayer = new CanvasLayer { Name = "ViewportClip", Layer = 90 };
            _clipTop = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
            _clipBottom = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
            _clipLeft = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
            _clipRight = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
            _clipLayer.AddChild(_clipTop); _clipLayer.AddChild(_clipBottom);
            _clipLayer.AddChild(_clipLeft); _clipLayer.AddChild(_clipRight);
            AddChild(_clipLayer);
        }
        Vector2 viewport = GetViewportRect().Size;
        // Virtual-to-screen scale per axis: a 1280 by 960 window over a 320 by 240 virtual screen
        // gives 4 on both axes.
        float x0 = viewport.X / _app!.Descriptor.VirtualWidth;
        float y0 = viewport.Y / _app.Descriptor.VirtualHeight;
        float left = x * x0, top = y * y0;
        // With scale 4, a clip of x 16, y 8, width 288, height 224 gives left 64, top 32, right
        // 1216 and bottom 928 in window pixels.
        float right = (x + width) * x0, bottom = (y + height) * y0;
        _clipLayer.Visible = true;
        // Top and bottom bars span the full width; the side bars fill only the band between top
        // and bottom, so the corners are not drawn twice.
        _clipTop!.Position = Vector2.Zero;
        // MathF.Max keeps sizes at zero or more when the clip rectangle reaches past the window
        // edge.
        _clipTop.Size = new(viewport.X, MathF.Max(0, top));
        _clipBottom!.Position = new(0, bottom);
        _clipBottom.Size = new(viewport.X, MathF.Max(0, viewport.Y - bottom));
        _clipLeft!.Position = new(0, top);
        _clipLeft.Size = new(MathF.Max(0, left), MathF.Max(0, bottom - top));
        _clipRight!.Position = new(right, top);
        _clipRight.Size = new(MathF.Max(0, viewport.X - right), MathF.Max(0, bottom - top));
    }

    public void ClearViewportClip()
    {
        // Only hides the bars; the next SetViewportClip shows them again with new sizes.
        if (_clipLayer != null) _clipLayer.Visible = false;
    }

    // ----- engine lifecycle -----------------------------------------------------------

    public override void _Ready()
    {
        // The app must exist first because the descriptor supplies the install subfolder and every
        // later choice here.
        _app = CreateApp();
        GameAppDescriptor desc = _app.Descriptor;
        _installRoot = "user://" + desc.DefaultInstallSubdir;
        // Later switches override earlier ones; --install-root and --disc-root both set the same
        // install root.
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--install-root=", StringComparison.Ordinal))
                _installRoot = arg["--install-root=".Length..];
            else if (arg.StartsWith("--disc-root=", StringComparison.Ordinal))
                _installRoot = arg["--disc-root=".Length..];
            else if (arg.StartsWith("--disc=", StringComparison.Ordinal))
                _cliDiscPath = arg["--disc=".Length..];
        }
        _installRoot = ProjectSettings.GlobalizePath(_installRoot);

        // Package verification ends the run and takes priority over every install or boot path.
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--verify-package") >= 0)
        {
            RunPackageVerification(desc);
            return;
        }
        string[] cmdArgs = OS.GetCmdlineUserArgs();
        // Only the first --install-disc switch is acted on, because the loop returns after
        // handling it.
        for (int i = 0; i < cmdArgs.Length; i++)
        {
            if (!cmdArgs[i].StartsWith("--install-disc=", StringComparison.Ordinal)) continue;
            string discPath = cmdArgs[i]["--install-disc=".Length..];
            string error;
            try
            {
                // Progress goes to stdout so headless installs can be followed.
                error = _app!.InstallFromDisc(_installRoot, discPath, GodotInstallHost.Instance, message => GD.Print(message));
            }
            catch (Exception exception)
            {
                GD.PrintErr("INSTALL_FAILED: " + exception);
                GetTree().Quit(1);
                return;
            }
            // The app reports failure as a non-empty string; the process exits with 1 on a
            // rejected install or an exception, and with 0 on success.
            if (error.Length != 0) GD.PrintErr("INSTALL_REJECTED: " + error);
            else GD.Print("INSTALL_OK: " + _installRoot);
            GetTree().Quit(error.Length != 0 ? 1 : 0);
            return;
        }

        // On a failed check the failure text becomes the installer's opening message.
        if (_app.IsInstalled(_installRoot, _cliDiscPath, out string failure))
            BootGame();
        else
            BuildInstaller(desc, failure);
    }

    // ----- installer ------------------------------------------------------------------

    private void BuildInstaller(GameAppDescriptor desc, string initialFailure)
    {
        // Builds the install screen on top of a black background; the game is not booted until
        // _Process sees a completed install that IsInstalled accepts.
        SetAnchorsPreset(LayoutPreset.FullRect);
        _installerRoot = new Control { AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_installerRoot);
        _installerRoot.AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1 });
        var center = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        _installerRoot.AddChild(center);
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(760, 0) };
        column.AddThemeConstantOverride("separation", 16);
        center.AddChild(column);
        column.AddChild(new Label { Text = desc.Title, HorizontalAlignment = HorizontalAlignment.Center });
        column.AddChild(new Label { Text = desc.InstallPrompt, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // Clearing keeps the row lists matched to this build, since the FileSelected handler and
        // the Start button walk them.
        _installerPaths.Clear();
        _installerChooses.Clear();
        // At least one row is always built, so _installerChooses[0] at the end is valid even when
        // DiscCount is 0.
        int discCount = Math.Max(1, desc.DiscCount);
        for (int i = 0; i < discCount; i++)
        {
            // One row per disc; the label comes from the descriptor when it names the disc.
            int idx = i;
            // Descriptor labels are used while the array has an entry; otherwise a single disc
            // takes the file-dialog title and several take "Disc 1", "Disc 2" and so on.
            string label = desc.DiscLabels != null && i < desc.DiscLabels.Length
                ? desc.DiscLabels[i]
                : (discCount == 1 ? desc.FileDialogTitle : $"Disc {i + 1}");
            var row = new HBoxContainer();
            column.AddChild(row);
            // Not editable, so a path can only come from the file dialog.
            var path = new LineEdit { PlaceholderText = label, SizeFlagsHorizontal = SizeFlags.ExpandFill, Editable = false };
            row.AddChild(path);
            var choose = new Button { Text = discCount == 1 ? "Choose disc…" : $"Choose {label}…" };
            row.AddChild(choose);
            _installerPaths.Add(path);
            _installerChooses.Add(choose);
            choose.Pressed += () =>
            {
                _installerPickingIndex = idx;
                _installerPicker!.Title = discCount == 1 ? desc.FileDialogTitle : $"Choose {label}";
                _installerPicker.PopupCenteredRatio(0.75f);
            };
        }
        _installerStart = new Button { Text = discCount == 1 ? "Install from disc" : "Install from discs", Disabled = true };
        column.AddChild(_installerStart);
        _installerMessage = new Label { Text = initialFailure, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        column.AddChild(_installerMessage);
        _installerPicker = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            Filters = new string[] { desc.FileFilter },
            Title = desc.FileDialogTitle,
            UseNativeDialog = true,
        };
        _installerRoot.AddChild(_installerPicker);
        // Writes the chosen path into the row that opened the dialog, then enables Start only when
        // every row holds a path.
        _installerPicker.FileSelected += (path) =>
        {
            if (_installerPickingIndex >= 0 && _installerPickingIndex < _installerPaths.Count)
                _installerPaths[_installerPickingIndex].Text = path;
            bool ready = true;
            foreach (LineEdit field in _installerPaths)
                if (string.IsNullOrEmpty(field.Text)) { ready = false; break; }
            _installerStart!.Disabled = !ready;
        };
        _installerStart.Pressed += () =>
        {
            // All buttons stay disabled while the worker runs; _Process enables them again if the
            // install fails.
            _installerStart!.Disabled = true;
            foreach (Button value in _installerChooses) value.Disabled = true;
            _installerMessage.Text = discCount == 1
                ? "Installing from your disc. This takes a minute…"
                : "Installing from your discs. This takes a minute…";
            // The paths are copied on the main thread, since the worker must not read LineEdit
            // nodes.
            var discs = new List<string>(_installerPaths.Count);
            foreach (LineEdit field in _installerPaths) discs.Add(field.Text);
            // The install runs on a thread-pool thread; each progress message is deferred to the
            // main thread, because Godot nodes must not be changed from another thread.
            _installWorker = Task.Run(() => _app!.InstallFromDiscs(
                _installRoot, discs, GodotInstallHost.Instance,
                message => Callable.From(() => { if (_installerMessage != null) _installerMessage.Text = message; })
                    .CallDeferred()));
        };
        _installerChooses[0].GrabFocus();
    }

    /// <summary>
    /// Until the game has booted this only polls the install worker; afterwards it forwards each
    /// frame to the app.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_installWorker != null && _installWorker.IsCompleted)
        {
            Task<string> worker = _installWorker;
            _installWorker = null;
            // A faulted task reports its innermost exception message; a cancelled task, which has
            // no exception, reports the fixed fallback text.
            string failure = worker.IsCompletedSuccessfully ? worker.Result
                : worker.Exception?.GetBaseException().Message ?? "Installation failed.";
            if (failure.Length != 0)
            {
                if (_installerMessage != null) _installerMessage.Text = "Installation was not completed.\n\n" + failure;
                if (_installerStart != null) _installerStart.Disabled = false;
                foreach (Button value in _installerChooses) value.Disabled = false;
                return;
            }
            // A successful install is checked again with IsInstalled before boot; a failed recheck
            // puts the installer back into its ready state.
            if (!_app!.IsInstalled(_installRoot, _cliDiscPath, out string recheck))
            {
                if (_installerMessage != null) _installerMessage.Text = recheck;
                if (_installerStart != null) _installerStart.Disabled = false;
                foreach (Button value in _installerChooses) value.Disabled = false;
                return;
            }
            if (_installerRoot != null && GodotObject.IsInstanceValid(_installerRoot))
            {
                // The installer is detached at once and freed at the end of the frame so it no
                // longer draws under the booting game.
                RemoveChild(_installerRoot);
                _installerRoot.QueueFree();
                _installerRoot = null;
            }
            // The return skips app processing in the frame where the game boots.
            BootGame();
            return;
        }
        if (_started) _app!.Process(delta);
    }

    /// <summary>
    /// Physics ticks reach the app only after boot.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_started) _app!.PhysicsProcess(delta);
    }

    public override void _UnhandledInput(InputEvent input)
    {
        // Only fresh presses go further; releases, key repeats and all input before boot are
        // ignored.
        if (!_started || !input.IsPressed() || input.IsEcho()) return;
        // Every descriptor-declared control action goes to HandleInputAction first;
        // no game-specific input names live here.
        foreach (string action in _app!.Descriptor.ControlActions)
            if (input.IsActionPressed(action, false) && _app.HandleInputAction(action))
            { GetViewport().SetInputAsHandled(); return; }
        // If no action consumed the event, it is retried as a raw code, and only a non-zero code
        // the app accepts is marked handled.
        int raw = RawKeyOf(input);
        if (raw != 0 && _app.HandleRawKey(raw)) GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // The app is disposed only if it was started; an app that stayed at the installer is never
        // disposed here.
        if (_started) _app!.Dispose();
        StopPs1XaAudio();
        _currentVideo?.Dispose();
        _currentVideo = null;
        // The picture's texture is cleared before the texture itself is disposed.
        if (_moviePicture != null) _moviePicture.Texture = null;
        _movieTexture?.Dispose();
        _movieTexture = null;
        _movieImage?.Dispose();
        _movieImage = null;
        foreach (ImageTexture texture in _textures2D.Values) texture.Dispose();
        _textures2D.Clear();
        _assetBackend?.Dispose();
        _assetBackend = null;
    }

    // ----- services -------------------------------------------------------------------

    public IScreenOverlay CreateScreenOverlay(string name, int layer, OverlayBlend blend = OverlayBlend.Normal)
    {
        // Each overlay gets its own canvas layer, so the layer number decides its draw order
        // against other overlays.
        var canvasLayer = new CanvasLayer { Name = name + "Layer", Layer = layer };
        var overlay = new GodotScreenOverlay { Name = name };
        // Any blend other than Normal or Add is drawn with subtract blending.
        if (blend != OverlayBlend.Normal)
            overlay.Material = new CanvasItemMaterial
            {
                BlendMode = blend == OverlayBlend.Add ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Sub
            };
        overlay.SetAnchorsPreset(LayoutPreset.FullRect);
        canvasLayer.AddChild(overlay);
        AddChild(canvasLayer);
        return overlay;
    }

    /// <summary>
    /// The preview stage draws on its own canvas layer; when the target is a Godot overlay, the
    /// stage's texture is also registered there under atlasId so the overlay can draw it.
    /// </summary>
    public IModelPreviewStage CreateModelPreviewStage(string name, int layer, int width, int height, float fovDegrees, float near, float far, IScreenOverlay? targetOverlay, string atlasId)
    {
        var canvasLayer = new CanvasLayer { Name = name + "Layer", Layer = layer };
        var stage = new GodotModelPreviewStage(width, height, fovDegrees, near, far) { Name = name };
        canvasLayer.AddChild(stage);
        AddChild(canvasLayer);
        // Any other kind of overlay gets no texture registration.
        if (targetOverlay is GodotScreenOverlay godotOverlay)
            godotOverlay.RegisterTexture(atlasId, stage.EnsureTexture());
        return stage;
    }

    /// <summary>
    /// Each call adds a full-rect screen on a new canvas layer named after the screen.
    /// </summary>
    public IPs1ScreenHost CreatePs1Screen(string name, int layer)
    {
        CanvasLayer canvasLayer = new() { Name = name + "Layer", Layer = layer };
        GodotPs1Screen screen = new() { Name = name };
        screen.SetAnchorsPreset(LayoutPreset.FullRect);
        canvasLayer.AddChild(screen);
        AddChild(canvasLayer);
        return screen;
    }

    public IPs1AudioSandbox CreatePs1AudioSandbox() => new GodotPs1AudioSandbox();

    /// <summary>
    /// The output node is given this host and the sample rate; the buffer length defaults to 0.08
    /// seconds.
    /// </summary>
    public IPcmAudioOutput CreatePcmAudioOutput(int sampleRate, float bufferSeconds = 0.08F) =>
        new PcmStreamOutput(this, sampleRate, bufferSeconds);

    public IUIOverlay CreateUIOverlay(string name, int layer)
    {
        GodotUIOverlay overlay = new() { Name = name, Layer = layer };
        AddChild(overlay);
        return overlay;
    }

    /// <summary>
    /// Needs the dialog that BootGame builds, since _settings is used without a null check.
    /// </summary>
    public void OpenSettings() => OpenSettings(null);

    /// <summary>Opens the settings dialog on its first tab.</summary>
    public void OpenSettings(IReadOnlyList<PortableToggleOption>? toggles)
    {
        // Graphics controls reload their values before the dialog appears.
        _graphicsSettings?.Refresh();
        _settings!.PopupCentered();
        if (_settingsTabs != null) _settingsTabs.CurrentTab = 0;
        // The node path follows the names set in BuildSettingsDialog (Tabs, General, Options,
        // Graphics) and a Fullscreen child of the graphics scene; when that node is missing, focus
        // is left as it is.
        _settings.GetNodeOrNull<Control>("Tabs/General/Options/Graphics/Fullscreen")?.GrabFocus();
    }

    /// <summary>Sets the centred notice text.</summary>
    public void SetNoticeText(string text) { _notice.Text = text; }

    /// <summary>Shows or hides the pause picture.</summary>
    public void SetPauseVisible(bool visible) { _pause.Visible = visible; }

    /// <summary>Sets the pause picture's content.</summary>
    public void SetPauseImage(RasterImage image) { _pause.Texture = ToImageTexture(image); }

    /// <summary>
    /// The frame and its black backing share one flag; the sub-viewport renders only while its
    /// scene picture is shown.
    /// </summary>
    public void SetStageLayout(bool showVideo, bool show2DScreen, bool showNotice, bool showFrame, bool showField, bool showScenePicture)
    {
        _video.Visible = showVideo; _screen2D.Visible = show2DScreen; _notice.Visible = showNotice;
        _frame.Visible = showFrame; _black.Visible = showFrame;
        // The field node is present only after a CreateStageMount outside the sub-viewport that
        // replaced the existing one.
        if (_activeFieldNode != null && GodotObject.IsInstanceValid(_activeFieldNode)) _activeFieldNode.Visible = showField;
        _scenePicture.Visible = showScenePicture;
        _viewport.RenderTargetUpdateMode = showScenePicture
            ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
    }

    public void PlayVideoFile(string filePath)
    {
        // StopVideo disposes the previous stream first, so only one stream is held at a time.
        StopVideo();
        _currentVideo = new VideoStreamTheora { File = filePath };
        _video.Stream = _currentVideo;
        _video.Play();
    }

    /// <summary>Plays a PS1 STR movie stream from a raw MODE2/2352 sector file.</summary>
    public void PlayPs1StrVideo(string rawSectorPath)
    {
        StopVideo();
        // The stream class is made by name through ClassDB, so this works only in an engine build
        // that registers VideoStreamSTR; its file is set as a property.
        VideoStream stream = ClassDB.Instantiate("VideoStreamSTR").As<VideoStream>();
        stream.Set("file", rawSectorPath);
        _currentVideo = stream;
        _video.Stream = _currentVideo;
        _video.Play();
    }

    public void StopVideo()
    {
        _video.Stop();
        _video.Stream = null;
        // The pause flag is reset so the next stream does not start paused.
        _video.Paused = false;
        _currentVideo?.Dispose();
        _currentVideo = null;
    }

    /// <summary>Plays PS1 XA ADPCM audio from a raw MODE2/2352 movie container.</summary>
    public void PlayPs1XaAudio(string rawSectorPath, int interleave)
    {
        StopPs1XaAudio();
        // Built by class name like the STR video stream; the interleave value is passed straight
        // to the native stream.
        AudioStream stream = ClassDB.Instantiate("AudioStreamXA").As<AudioStream>();
        stream.Set("file", rawSectorPath);
        stream.Set("interleave", interleave);
        // One player node is made once and reused; it is attached only if it has no parent yet.
        _xaPlayer ??= new AudioStreamPlayer { Name = "Ps1XaAudio" };
        if (_xaPlayer.GetParent() == null) AddChild(_xaPlayer);
        _xaPlayer.Stream = stream;
        _xaPlayer.Play();
    }

    public void StopPs1XaAudio()
    {
        // Safe to call before any XA playback and after the player has been freed; only stops it
        // and drops the stream.
        if (_xaPlayer == null || !GodotObject.IsInstanceValid(_xaPlayer)) return;
        _xaPlayer.Stop();
        _xaPlayer.Stream = null;
    }

    public void ShowMovieFrame(MoviePicture frame)
    {
        _moviePicture.Visible = true;
        // Reallocates only when the size changes; otherwise the existing image and texture are
        // refilled, which avoids a new texture every frame.
        if (_movieTexture == null || _movieTexture.GetWidth() != frame.Width || _movieTexture.GetHeight() != frame.Height)
        {
            _movieImage = Image.CreateEmpty(frame.Width, frame.Height, false, Image.Format.Rgb8);
            _movieTexture = ImageTexture.CreateFromImage(_movieImage);
            _moviePicture.Texture = _movieTexture;
        }
        // Rgb8 takes three bytes per pixel, so a 320 by 240 frame needs 230400 bytes in frame.Rgb.
        _movieImage!.SetData(frame.Width, frame.Height, false, Image.Format.Rgb8, frame.Rgb);
        _movieTexture.Update(_movieImage);
    }

    public void ClearMoviePicture() => _moviePicture.Visible = false;

    /// <summary>
    /// Replaces the whole 2D frame: commands are split by blend mode in their given order, the fade
    /// is stored, and all three layers are asked to redraw.
    /// </summary>
    public void Set2DFrame(IReadOnlyList<Sprite2DCommand> commands, float fadeAlpha)
    {
        _commandsNormal.Clear(); _commandsAdditive.Clear();
        for (int i = 0; i < commands.Count; i++)
        {
            Sprite2DCommand command = commands[i];
            // An image is converted only the first time its TextureId is seen; later images under
            // the same id do not replace the cached texture.
            if (command.Image != null && !_textures2D.ContainsKey(command.TextureId))
                _textures2D[command.TextureId] = ToImageTexture(command.Image);
            if (command.Additive) _commandsAdditive.Add(command); else _commandsNormal.Add(command);
        }
        _fade2D = fadeAlpha;
        _layer2DNormal.QueueRedraw(); _layer2DAdditive.QueueRedraw(); _layer2DFade.QueueRedraw();
    }

    private Node3D? _activeSceneNode;
    private Node3D? _activeFieldNode;

    /// <summary>
    /// Defaults to replacing the tracked mount of the same kind.
    /// </summary>
    public PortableStageMount CreateStageMount(string name, bool inSubViewport)
        => CreateStageMount(name, inSubViewport, true);

    public PortableStageMount CreateStageMount(string name, bool inSubViewport, bool replaceExisting)
    {
        // Scene mounts go inside the off-screen sub-viewport, field mounts under the host itself;
        // only one of each kind is tracked.
        Node parent = inSubViewport ? _viewport : this;
        // With replaceExisting, the tracked mount of the same kind is detached and freed before
        // the new one is built.
        if (replaceExisting)
        {
            if (inSubViewport)
            {
                if (_activeSceneNode != null && GodotObject.IsInstanceValid(_activeSceneNode))
                { parent.RemoveChild(_activeSceneNode); _activeSceneNode.QueueFree(); }
            }
            else
            {
                if (_activeFieldNode != null && GodotObject.IsInstanceValid(_activeFieldNode))
                { parent.RemoveChild(_activeFieldNode); _activeFieldNode.QueueFree(); }
            }
        }
        Node3D container = new() { Name = name };
        FieldScene fieldScene = new() { Name = name + "Field" };
        GodotPortableFieldPresentation field = new(fieldScene);
        container.AddChild(fieldScene);
        // The effects layer copies the whole viewport into the back buffer first, so the Defocus
        // overlay drawn after it can read the rendered scene.
        CanvasLayer effects = new() { Layer = 5, Name = name + "Effects" };
        effects.AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
        GodotScreenOverlay overlay = new() { Name = "Defocus" };
        effects.AddChild(overlay);
        container.AddChild(effects);
        parent.AddChild(container);
        // A mount built without replacement is not tracked, so a later replacement does not free
        // it.
        if (replaceExisting)
        {
            if (inSubViewport) _activeSceneNode = container;
            else _activeFieldNode = container;
        }
        // The visibility callback attaches the container and makes its camera current when shown,
        // and detaches it from the tree when hidden.
        return new PortableStageMount(field, overlay, visible =>
        {
            if (!GodotObject.IsInstanceValid(container)) return;
            container.Visible = visible;
            if (visible)
            {
                if (container.GetParent() == null && GodotObject.IsInstanceValid(parent))
                    parent.AddChild(container);
                if (fieldScene.Camera != null && GodotObject.IsInstanceValid(fieldScene.Camera))
                    fieldScene.Camera.Current = true;
            }
            else
            {
                container.GetParent()?.RemoveChild(container);
            }
        }, () =>
        {
            if (GodotObject.IsInstanceValid(container))
            {
                container.GetParent()?.RemoveChild(container);
                container.QueueFree();
            }
            if (_activeSceneNode == container) _activeSceneNode = null;
            if (_activeFieldNode == container) _activeFieldNode = null;
        });
    }

    /// <summary>
    /// Delegates PNG decoding to PixelArtScaler.DecodePng.
    /// </summary>
    public RasterImage? DecodePng(byte[] pngBytes) => PixelArtScaler.DecodePng(pngBytes);

    public void ChangeScene(string scenePath, RasterImage? loadingImage = null, bool showLoading = false)
    {
        // The SceneManager autoload is used when present and passed 0.4 as a time argument;
        // without it the tree switches scenes directly and any loading image is ignored.
        SceneManager? manager = GetNodeOrNull<SceneManager>("/root/SceneManager");
        if (manager != null)
        {
            if (loadingImage != null)
                manager.SetLoadingImage(ToImageTexture(loadingImage),
                    new(_app!.Descriptor.VirtualWidth, _app.Descriptor.VirtualHeight));
            manager.ChangeScene(scenePath, 0.4, showLoading);
        }
        else GetTree().ChangeSceneToFile(scenePath);
    }

    // ----- boot -----------------------------------------------------------------------

    private void BootGame()
    {
        GameAppDescriptor desc = _app!.Descriptor;
        // Builds the game screen: a black backing, a 4:3 frame that fits the window, and inside
        // it, in order, video, scene picture, movie picture, subtitles, 2D screen and pause
        // picture, so later children draw on top.
        SetAnchorsPreset(LayoutPreset.FullRect);
        _black = new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_black);
        var frame = new AspectRatioContainer
        {
            Ratio = 4f / 3f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            AnchorRight = 1,
            AnchorBottom = 1,
        };
        _frame = frame;
        AddChild(_frame);
        _video = new VideoStreamPlayer { Expand = true, Visible = false };
        _video.Finished += () => VideoFinished?.Invoke();
        _frame.AddChild(_video);

        // With square stage pixels the height follows the 4:3 frame: a virtual width of 320 gives
        // 240 and 512 gives 384; otherwise the descriptor's virtual height is used.
        _viewport = new SubViewport
        {
            Size = new Vector2I(desc.VirtualWidth, desc.StageSquarePixels
                ? (int)MathF.Round(desc.VirtualWidth / frame.Ratio)
                : desc.VirtualHeight),
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled
        };
        AddChild(_viewport);
        _scenePicture = new TextureRect
        {
            Texture = _viewport.GetTexture(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _frame.AddChild(_scenePicture);
        _moviePicture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _frame.AddChild(_moviePicture);
        _subtitleOverlay = new GodotScreenOverlay { Name = "Subtitle", MouseFilter = MouseFilterEnum.Ignore };
        _frame.AddChild(_subtitleOverlay);
        // ClipContents keeps the scaled sprites inside the 2D screen's rectangle.
        _screen2D = new Control { Visible = false, ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        _frame.AddChild(_screen2D);
        _layer2DNormal = new Control { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        _layer2DNormal.Draw += () => DrawCommands(_layer2DNormal, _commandsNormal);
        _screen2D.AddChild(_layer2DNormal);
        _layer2DAdditive = new Control
        {
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add }
        };
        _layer2DAdditive.Draw += () => DrawCommands(_layer2DAdditive, _commandsAdditive);
        _screen2D.AddChild(_layer2DAdditive);
        _layer2DFade = new Control { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        _layer2DFade.Draw += () =>
        {
            // A fade at or below 0.0001 draws nothing; otherwise black is drawn over the 2D layers
            // with that alpha.
            if (_fade2D > 0.0001f)
                _layer2DFade.DrawRect(new Rect2(Vector2.Zero, _layer2DFade.Size), new Color(0, 0, 0, _fade2D));
        };
        _screen2D.AddChild(_layer2DFade);
        _pause = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _frame.AddChild(_pause);
        _notice = new Label
        {
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AnchorRight = 1,
            AnchorBottom = 1
        };
        // The notice is a child of the host, not the frame, so it spans the whole window.
        AddChild(_notice);

        BuildSettingsDialog(desc);

        _audio = new GodotAudioHost { Name = "AudioHost" };
        AddChild(_audio);
        // _started is set before Start, so frame, physics and input forwarding are already enabled
        // when the app starts with this host.
        _started = true;
        _app!.Start(this, _installRoot, _cliDiscPath);
    }

    /// <summary>
    /// Draws each command scaled from virtual coordinates to the canvas; commands whose TextureId
    /// has no cached texture are skipped.
    /// </summary>
    private void DrawCommands(Control canvas, List<Sprite2DCommand> commands)
    {
        GameAppDescriptor desc = _app!.Descriptor;
        // A 1280 by 960 canvas over a 320 by 240 virtual screen gives scale 4, so DstPos (10, 20)
        // with size 16 by 16 becomes the rect (40, 80, 64, 64).
        Vector2 scale = new(canvas.Size.X / desc.VirtualWidth, canvas.Size.Y / desc.VirtualHeight);
        for (int i = 0; i < commands.Count; i++)
        {
            Sprite2DCommand command = commands[i];
            if (!_textures2D.TryGetValue(command.TextureId, out ImageTexture? texture)) continue;
            Rect2 rect = new(
                command.DstPos.X * scale.X, command.DstPos.Y * scale.Y,
                command.DstSize.X * scale.X, command.DstSize.Y * scale.Y);
            Color color = new(1, 1, 1, command.Alpha);
            // A command with a source region draws only that part of its texture.
            if (command.SrcPos is System.Numerics.Vector2 sourcePos && command.SrcSize is System.Numerics.Vector2 sourceSize)
                canvas.DrawTextureRectRegion(texture, rect,
                    new Rect2(sourcePos.X, sourcePos.Y, sourceSize.X, sourceSize.Y), color, false);
            else canvas.DrawTextureRect(texture, rect, false, color);
        }
    }

    // ----- settings -------------------------------------------------------------------

    private void BuildSettingsDialog(GameAppDescriptor desc)
    {
        // The General tab holds display and sound settings; the Controls tab the title's actions.
        _displaySettings = GetNodeOrNull<DisplaySettings>("/root/DisplaySettings");
        // The dialog blocks input to other windows while open; it is built once per boot and only
        // shown and hidden afterwards.
        _settings = new AcceptDialog { Name = "Settings", Title = "Settings", OkButtonText = "Close", Exclusive = true };
        AddChild(_settings);
        _settingsTabs = new TabContainer { Name = "Tabs", CustomMinimumSize = new Vector2(780, 560) };
        _settings.AddChild(_settingsTabs);

        ScrollContainer generalTab = new() { Name = "General", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _settingsTabs.AddChild(generalTab);
        var options = new VBoxContainer { Name = "Options", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        options.AddThemeConstantOverride("separation", 10);
        generalTab.AddChild(options);
        options.AddChild(new Label { Text = "Display and graphics" });
        // The graphics panel is instanced from a packed scene and renamed Graphics, which is the
        // name OpenSettings relies on.
        _graphicsSettings = GD.Load<PackedScene>("res://addons/calnodex/runtime/display/graphics_settings.tscn").Instantiate<GraphicsSettings>();
        _graphicsSettings.Name = "Graphics";
        _graphicsSettings.OriginalFrameRate = desc.SettingsOriginalFrameRate;
        options.AddChild(_graphicsSettings);

        AudioSettings? audio = GetNodeOrNull<AudioSettings>("/root/AudioSettings");
        var volumeRow = new HBoxContainer { Name = "VolumeRow" };
        volumeRow.AddChild(new Label { Text = "Master volume" });
        VolumeSlider = new HSlider
        {
            Name = "Volume",
            MinValue = 0,
            MaxValue = 100,
            Step = 1,
            Value = (audio?.Volume ?? 1f) * 100,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // Slider 75 sets a volume of 0.75; with no AudioSettings autoload the change goes nowhere.
        VolumeSlider.ValueChanged += (value) => { if (audio != null) audio.Volume = (float)(value / 100d); };
        volumeRow.AddChild(VolumeSlider);
        options.AddChild(volumeRow);

        if (desc.SettingsFooterNote.Length > 0)
            options.AddChild(new Label { Text = desc.SettingsFooterNote, AutowrapMode = TextServer.AutowrapMode.WordSmart });

        ScrollContainer controlsTab = new() { Name = "Controls", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _settingsTabs.AddChild(controlsTab);
        controlsTab.AddChild(new ControlsSettings { SizeFlagsHorizontal = SizeFlags.ExpandFill, Name = "Controls", Actions = desc.ControlActions, Labels = desc.ControlLabels });
        // Display preferences are saved each time the dialog is hidden, however it was closed.
        _settings.VisibilityChanged += () =>
        {
            if (!_settings.Visible) _displaySettings?.SavePreferences();
        };
    }

    // ----- package verification ---------------------------------------------------------

    private void RunPackageVerification(GameAppDescriptor desc)
    {
        try
        {
            // Only the exported executable can be verified, not the editor.
            if (OS.HasFeature("editor"))
                throw new InvalidOperationException("Verify the exported executable, not the editor.");
            // The player must keep using the legacy user data directory.
            string expectedLegacy = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                OS.GetDataDir(), OperatingSystem.IsLinux() ? "godot" : "Godot",
                "app_userdata", desc.LegacyAppDataName));
            // Path case is ignored on Windows and respected elsewhere when the user data folder is
            // compared.
            if (!System.IO.Path.GetFullPath(OS.GetUserDataDir()).Equals(
                    expectedLegacy, OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The renamed player must retain existing installations, saves and preferences.");
            // The native classes the title needs are declared by its descriptor.
            if (desc.RequiredNativeClass.Length > 0 && !ClassDB.ClassExists(desc.RequiredNativeClass))
                throw new InvalidOperationException($"The compiled engine native runtime ({desc.RequiredNativeClass}) is missing.");
            if (desc.ExtraNativeClasses != null)
                foreach (string nativeClass in desc.ExtraNativeClasses)
                    if (!ClassDB.ClassExists(nativeClass))
                        throw new InvalidOperationException($"The compiled engine lacks its native {nativeClass}.");
            // Engine and gameplay must be separately compiled assemblies.
            Assembly engineAssembly = LoadGameAssembly() ?? GetType().Assembly;
            if (typeof(FieldScene).Assembly == engineAssembly)
                throw new InvalidOperationException("The engine must be a separately compiled binary dependency.");
            Assembly gameAssembly = _app!.GetType().Assembly;
            if (gameAssembly == engineAssembly)
                throw new InvalidOperationException("Gameplay must be a separately compiled engine-independent assembly.");
            // The gameplay assembly may reference only system and portable engine assemblies.
            foreach (AssemblyName dependency in gameAssembly.GetReferencedAssemblies())
            {
                string name = dependency.Name ?? "";
                // Allowed references are names starting with "System" plus the three listed engine
                // assemblies; any other reference fails.
                if (!name.StartsWith("System", StringComparison.Ordinal) &&
                    name != "CalnoDex.Core" && name != "CalnoDex.PS1" && name != "CalnoDex.PS2")
                    throw new InvalidOperationException("The gameplay assembly depends on a host engine: " + dependency.Name);
            }
            // The portable engine core may reference only system assemblies.
            foreach (AssemblyName dependency in typeof(RasterImage).Assembly.GetReferencedAssemblies())
            {
                string name = dependency.Name ?? "";
                if (!name.StartsWith("System", StringComparison.Ordinal))
                    throw new InvalidOperationException("The portable engine core depends on a host backend: " + dependency.Name);
            }
            // Any type in a namespace ending with ".Tests" fails the check.
            foreach (Type type in engineAssembly.GetTypes())
                if (type.Namespace != null && type.Namespace.EndsWith(".Tests", StringComparison.Ordinal))
                    throw new InvalidOperationException("Test code was compiled into the player.");

            // No source, development or retail disc content may be packed.
            Stack<string> directories = new();
            directories.Push("res://");
            while (directories.TryPop(out string? folder))
            {
                using DirAccess access = DirAccess.Open(folder)
                    ?? throw new InvalidOperationException("Cannot audit resource directory: " + folder);
                // Hidden entries are listed too, so dot-folders are audited.
                access.IncludeHidden = true;
                foreach (string child in access.GetDirectories())
                {
                    if (child == "." || child == "..") continue;
                    directories.Push(folder.PathJoin(child));
                }
                foreach (string name in access.GetFiles())
                {
                    string path = folder.PathJoin(name);
                    string extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
                    // Blocked by folder anywhere in the path or by extension, whatever the file
                    // holds.
                    bool hardBlocked = path.StartsWith("res://tests/", StringComparison.Ordinal)
                        || path.Contains("/.dependencies/", StringComparison.Ordinal)
                        || path.Contains("/.work/", StringComparison.Ordinal)
                        || path.Contains("/disc/", StringComparison.Ordinal)
                        || path.Contains("/cache/", StringComparison.Ordinal)
                        || path.Contains("/captures/", StringComparison.Ordinal)
                        || path.Contains("/screenshots/", StringComparison.Ordinal)
                        || extension is ".cpp" or ".hpp" or ".pdb" or ".cue" or ".iso" or ".pss" or ".h" or ".xenosaga";
                    if (hardBlocked) throw new InvalidOperationException("Development/disc content in player: " + path);
                    // A .cs file is accepted only when it is empty or whitespace.
                    if (extension == ".cs" && !string.IsNullOrWhiteSpace(Godot.FileAccess.GetFileAsString(path)))
                        throw new InvalidOperationException("C# source in player: " + path);
                    // File formats the title's descriptor declares as disc material must not ship.
                    if (desc.DisallowedExtensions != null && desc.DisallowedExtensions.Contains(extension)
                        && path != "res://.godot/uid_cache.bin")
                        throw new InvalidOperationException("Retail disc file format in player: " + path);
                    if (desc.DisallowedDigests != null)
                    {
                        // Disc sector headers, PS-X EXE files and the declared SHA-256
                        // digests are refused whatever the extension.
                        byte[] bytes = Godot.FileAccess.GetFileAsBytes(path);
                        bool psx = bytes.Length >= 12 && bytes[0] == 0 && bytes[11] == 0;
                        for (int k = 1; k <= 10 && psx; k++) psx = bytes[k] == 0xFF;
                        if (psx || bytes.AsSpan().StartsWith("PS-X EXE"u8)
                            || (bytes.Length >= 32 && desc.DisallowedDigests.Contains(
                                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)))))
                            throw new InvalidOperationException("Retail disc content/signature in player: " + path);
                    }
                }
            }
            // The window icon must be the shared engine icon.
            const string ICON_PATH = "application/config/icon";
            if (ProjectSettings.GetSetting(ICON_PATH, "").AsString() !=
                "res://addons/calnodex/runtime/branding/solderen_icon.png")
                throw new InvalidOperationException(
                    "The player must use the shared SoldeRen launch splash and window icon.");
            // The launch splash likewise belongs to the shared engine branding.
            const string SPLASH_PATH = "application/boot_splash/image";
            if (ProjectSettings.GetSetting(SPLASH_PATH, "").AsString() !=
                    "res://addons/calnodex/runtime/branding/solderen_splash.png"
                || !ProjectSettings.GetSetting("application/boot_splash/show_image", false).AsBool())
                throw new InvalidOperationException(
                    "The player must use the shared SoldeRen launch splash and window icon.");
            // The check runs last, after every package audit, against the install root and disc
            // path from the command line.
            if (!_app!.IsInstalled(_installRoot, _cliDiscPath, out string failure))
                throw new InvalidOperationException("The player started without a verified disc.");
            GD.Print("PACKAGE_VERIFY_OK");
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            GD.PrintErr("PACKAGE_VERIFY_FAILED: " + exception);
            GetTree().Quit(1);
        }
    }

    // ----- conversions ------------------------------------------------------------------

    private static ImageTexture ToImageTexture(RasterImage raster) =>
        ImageTexture.CreateFromImage(
            Image.CreateFromData(raster.Width, raster.Height, false, Image.Format.Rgba8, raster.Pixels));

    // ----- input mapping --------------------------------------------------------------

    private static int RawKeyOf(InputEvent @event)
    {
        // Keys match only on a fresh press; pad buttons match on press; every other event, or an
        // unmapped key or button, gives 0.
        switch (@event)
        {
            case InputEventKey key when key.Pressed && !key.Echo:
                return key.Keycode switch
                {
                    Key.Space or Key.X or Key.Enter or Key.KpEnter => KeyConfirm,
                    Key.Escape or Key.Backspace => KeyCancel,
                    Key.C or Key.F => KeyShoot,
                    Key.Up => KeyUp,
                    Key.Down => KeyDown,
                    Key.Left => KeyLeft,
                    Key.Right => KeyRight,
                    _ => 0
                };
            case InputEventJoypadButton pad when pad.Pressed:
                return pad.ButtonIndex switch
                {
                    JoyButton.A => KeyConfirm,
                    JoyButton.B => KeyCancel,
                    JoyButton.X => KeyShoot,
                    JoyButton.DpadUp => KeyUp,
                    JoyButton.DpadDown => KeyDown,
                    JoyButton.DpadLeft => KeyLeft,
                    JoyButton.DpadRight => KeyRight,
                    _ => 0
                };
            default: return 0;
        }
    }
}
