/*
 * Runs a battle session inside a host-provided stage mount and mirrors its state into the field
 * view and HUD overlay. The constructor builds program, content and terrain from the disc,
 * configures the mount, starts the session with the request and seed, adds two actors and presents
 * a first frame. Process turns elapsed time into whole 60 Hz steps. Each step advances the
 * session, then presents, and reports completion through the callback.
 */
using System.Numerics;
using CalnoDex.Host;
using CalnoDex.World;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Sound;
using Bramezo.Ui;

namespace Bramezo.Stages;

/// <summary>
/// Portable battle runner: host-mounted field plus HUD overlay, while
/// <see cref="BattlingSession"/> owns rules and state.
/// </summary>
public sealed class PortableBattlingStage : IDisposable
{
    private readonly IGameHost _host;
    private readonly PortableStageMount _mount;
    private readonly BattlingProgram _program;
    private readonly BattlingContent _content;
    private readonly BattlingTerrain _terrain;
    private readonly PortableMenuFramePresenter _overlayPresenter;
    private readonly Action<bool> _onFinished;

    public BattlingSession Session { get; }
    public PsxVram Vram { get; } = new();
    public IPortableFieldPresentation Presentation => _mount.Field;
    public bool Finished => Session.Finished;

    private double _accum;
    private bool _disposed;

    public PortableBattlingStage(
        IGameHost host,
        BramezoDisc disc,
        BramezoSound sound,
        in BattlingRequest request,
        uint seed,
        Action<bool> onFinished)
    {
        _host = host;
        _onFinished = onFinished;

        _program = new BattlingProgram(disc);
        _content = new BattlingContent(_program);
        _terrain = _program.Terrain();

        _mount = host.CreateStageMount("BattlingArena", false);
        _mount.Field.SetAffineTextures(320, 224);
        _mount.Field.LoadField(new PortableFieldDocument(), new Dictionary<string, CalnoDex.Imaging.RasterImage>());
        PortableFieldStage.ConfigurePs1Stage(
            _mount.Field,
            60f,
            true,
            true);

        _overlayPresenter = new PortableMenuFramePresenter(_mount.EffectsOverlay, "battling_hud", 25)
        {
            Vram = Vram,
        };

        Session = new BattlingSession(
            _program,
            _content,
            _terrain,
            Vram,
            arenaPalette: static (_, _) => 0,
            text: null,
            sound: sound);

        Session.Start(request, seed);
        // Actor names must match those used in SyncFighters; both sit at the origin until
        // PresentFrame moves them.
        _mount.Field.AddActor("fighter_0", -1, Vector3.Zero);
        _mount.Field.AddActor("fighter_1", -1, Vector3.Zero);
        PresentFrame();
    }

    private void PresentFrame()
    {
        // Fighters and camera are synced before the presentation is advanced and committed, so
        // each committed frame shows the latest session state.
        SyncFighters();
        SyncCamera();
        _overlayPresenter.Present(Session.Overlay.Drawn());
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
    }

    /// <summary>60 Hz stage tick.</summary>
    public void Process(double delta, ushort pad1, ushort pad2 = 0)
    {
        if (Finished)
            return;

        // Time is converted to frames. For example, a delta of 0.05 s adds 3.0, so three steps run
        // and any fraction carries over. The 0.999999 threshold lets a value a rounding error
        // below 1 still count as a frame.
        _accum += delta * 60.0;
        while (_accum >= 0.999999 && !Finished)
        {
            _accum -= 1f;
            StepFrame(pad1, pad2);
        }
    }

    /// <summary>Single PS1-style frame.</summary>
    public void StepFrame(ushort pad1, ushort pad2 = 0)
    {
        if (Finished)
            return;

        Session.Step(pad1, pad2);
        PresentFrame();
        // The callback fires on the step where the session finishes; the early return above stops
        // later steps while Finished stays true.
        if (Session.Finished)
            _onFinished(true);
    }

    private void SyncFighters()
    {
        if (Session.Match == null)
            return;

        for (int i = 0; i < 2; i++)
        {
            BattlingFighter? fighter = i == 0 ? Session.Match.First : Session.Match.Second;
            if (fighter == null)
                continue;

            // Session units are divided by 64 and Y is negated, so a position of (128, 64, 0)
            // becomes (2, -1, 0).
            var pos = new Vector3(
                fighter.Position.X / 64f,
                -fighter.Position.Y / 64f,
                fighter.Position.Z / 64f);
            _mount.Field.SetActorPosition(i == 0 ? "fighter_0" : "fighter_1", pos);
        }
    }

    private void SyncCamera()
    {
        if (Session.Match == null)
            return;

        BattlingCamera cam = Session.Match.Camera;
        var eye = new Vector3(cam.Eye.X / 64f, -cam.Eye.Y / 64f, cam.Eye.Z / 64f);
        var at = new Vector3(cam.Reference.X / 64f, -cam.Reference.Y / 64f, cam.Reference.Z / 64f);
        // The view is left unchanged when eye and target are within 0.01 units, since no look
        // direction can be formed.
        if (Vector3.DistanceSquared(eye, at) > 0.0001f)
            _mount.Field.SetCameraView(eye, at);
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the overlay and mount are disposed once.
        if (_disposed)
            return;
        _disposed = true;
        _overlayPresenter.Dispose();
        _mount.Dispose();
    }
}
