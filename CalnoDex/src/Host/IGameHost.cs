using CalnoDex.Audio;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.Media;
using CalnoDex.Models;
using CalnoDex.UI;
using CalnoDex.World;
using System.Numerics;

namespace CalnoDex.Host;

/// <summary>
/// One composited stage instance handed to a portable model content layer.
/// Each stage has its own field presentation and effect overlay.
/// </summary>
public sealed class PortableStageMount : IDisposable
{
    /// <summary>
    /// Optional. When it is null, disposing the mount does nothing. The mount frees nothing itself
    /// and leaves all teardown to whoever supplies this action.
    /// </summary>
    private readonly Action _dispose;

    /// <summary>
    /// Arguments are stored as given and never checked, so a null field, overlay or visibility
    /// delegate only shows up when a caller uses it. The dispose action defaults to null, so a
    /// mount can be built with no teardown.
    /// </summary>
    public PortableStageMount(IPortableFieldPresentation field, IScreenOverlay effectsOverlay,
        Action<bool> setVisible, Action dispose = null)
    {
        Field = field;
        EffectsOverlay = effectsOverlay;
        SetVisible = setVisible;
        _dispose = dispose;
    }

    /// <summary>
    /// These properties have no setters, so a mount keeps the same presentation and overlay for its
    /// whole life. To swap them, dispose this mount and create another.
    /// </summary>
    public IPortableFieldPresentation Field { get; }
    /// <summary>
    /// This overlay belongs to this mount and is separate from IGameHost.SubtitleOverlay and from
    /// other mounts' overlays, so effects drawn here stay with this stage.
    /// </summary>
    public IScreenOverlay EffectsOverlay { get; }
    /// <summary>
    /// This is a delegate rather than a method, so the creator decides what showing or hiding means
    /// for its scene subtree. Invoking it on a mount built with a null delegate throws
    /// NullReferenceException.
    /// </summary>
    public Action<bool> SetVisible { get; }

    /// <summary>Free the presentation and overlay instances.</summary>
    public void Dispose()
    {
        // The null-conditional call lets a mount built without a dispose action do nothing here.
        // Nothing records that disposal happened, so every call runs the action again. Dispose
        // each mount once unless the action tolerates repeats.
        _dispose?.Invoke();
    }
}

/// <summary>
/// The platform-free host the portable game provides. The portable engine code only ever talks to this
/// contract, so the same client runs on a real engine build or under a headless host with no window at all.
/// </summary>
public interface IGameHost
{
    /// <summary>Where the portable game installs its assets.</summary>
    string InstallRoot { get; }

    /// <summary>Where user data such as settings lives.</summary>
    string UserDataRoot { get; }

    /// <summary>Install source-media access.</summary>
    IInstallHost InstallHost { get; }

    /// <summary>The asset backend the game draws models through.</summary>
    IAssetBackend AssetBackend { get; }

    /// <summary>The audio host (music / SFX / voice).</summary>
    IAudioHost Audio { get; }

    /// <summary>The subtitle overlay above the field.</summary>
    IScreenOverlay SubtitleOverlay { get; }

    /// <summary>Create a screen overlay at the given layer with the given blend mode.</summary>
    IScreenOverlay CreateScreenOverlay(string name, int layer, OverlayBlend blend = OverlayBlend.Normal);

    /// <summary>Create a 3D model preview stage of the given size and camera settings.</summary>
    IModelPreviewStage CreateModelPreviewStage(string name, int layer, int width, int height,
        float fovDegrees, float near, float far, IScreenOverlay targetOverlay, string atlasId);

    /// <summary>Create a PS1 2D screen host at the given layer.</summary>
    IPs1ScreenHost CreatePs1Screen(string name, int layer);

    /// <summary>Create the PS1 sound sandbox.</summary>
    IPs1AudioSandbox CreatePs1AudioSandbox();

    /// <summary>Create a live PCM stream at the given sample rate.</summary>
    IPcmAudioOutput CreatePcmAudioOutput(int sampleRate, float bufferSeconds = 0.08f);

    /// <summary>Create a portable dialog/menu overlay at the given stacking order.</summary>
    IUIOverlay CreateUIOverlay(string name, int layer);

    /// <summary>Whether the portable settings overlay is open.</summary>
    bool SettingsOpen { get; }

    /// <summary>Open the settings overlay.</summary>
    void OpenSettings();

    /// <summary>Open the settings overlay with the given toggle rows.</summary>
    void OpenSettings(IReadOnlyList<PortableToggleOption> toggles);

    /// <summary>Set the notice text; empty hides it.</summary>
    void SetNoticeText(string text);

    /// <summary>Show or hide the pause panel. Image content is set via <see cref="SetPauseImage"/>.</summary>
    void SetPauseVisible(bool visible);

    /// <summary>Set the pause-panel artwork.</summary>
    void SetPauseImage(RasterImage image);

    /// <summary>Switch the visibility of the stage's panels.</summary>
    void SetStageLayout(bool showVideo, bool show2DScreen, bool showNotice, bool showFrame, bool showField, bool showScenePicture);

    /// <summary>Start playback of a video file.</summary>
    void PlayVideoFile(string filePath);

    /// <summary>Start playback of a raw PS1 STR file.</summary>
    void PlayPs1StrVideo(string rawSectorPath);

    /// <summary>Stop video playback.</summary>
    void StopVideo();

    /// <summary>Whether a video is playing.</summary>
    bool VideoPlaying { get; }

    /// <summary>The elapsed seconds since the video started.</summary>
    double VideoPosition { get; }

    /// <summary>Raised when video playback reaches the end.</summary>
    event Action VideoFinished;

    /// <summary>Start XA audio playback from a raw PS1 STR file.</summary>
    void PlayPs1XaAudio(string rawSectorPath, int interleave);

    /// <summary>Stop XA playback.</summary>
    void StopPs1XaAudio();

    /// <summary>Whether XA audio is still playing.</summary>
    bool Ps1XaPlaying { get; }

    /// <summary>Whether audio is mixed down to mono.</summary>
    bool AudioMono { get; set; }

    /// <summary>Whether the named logical action is currently held (see <see cref="HostActions"/>).</summary>
    bool IsActionPressed(string action);

    /// <summary>Whether the named logical action was pressed since the last input update.</summary>
    bool IsActionJustPressed(string action);

    /// <summary>The axis value formed by a negative and a positive action.</summary>
    float GetAxis(string negativeAction, string positiveAction);

    /// <summary>The viewport size.</summary>
    Vector2 ViewportSize { get; }

    /// <summary>Start controller rumble (weak/strong 0..1) for the given seconds.</summary>
    void SetJoyVibration(float weak, float strong, float seconds);

    /// <summary>Show a decoded movie frame.</summary>
    void ShowMovieFrame(MoviePicture frame);

    /// <summary>Clear the movie frame.</summary>
    void ClearMoviePicture();

    /// <summary>Draw 2D sprite commands with the given fade.</summary>
    void Set2DFrame(IReadOnlyList<Sprite2DCommand> commands, float fadeAlpha);

    /// <summary>Create a stage mount with its own scene subtree and effects overlay.</summary>
    PortableStageMount CreateStageMount(string name, bool inSubViewport);

    /// <summary>Decode a PNG into the shared portable RGBA format using the host's image decoder.</summary>
    RasterImage DecodePng(byte[] pngBytes);

    /// <summary>Switch to the scene at the given path.</summary>
    /// <param name="scenePath">scene path</param>
    /// <param name="loadingImage">image drawn while loading; null otherwise</param>
    /// <param name="showLoading">true to draw the loading image</param>
    void ChangeScene(string scenePath, RasterImage loadingImage = null, bool showLoading = false);

    /// <summary>Create a stage mount; the replace flag is ignored by default.</summary>
    PortableStageMount CreateStageMount(string name, bool inSubViewport, bool replaceExisting)
        => CreateStageMount(name, inSubViewport);

    // --- Platform + diagnostics, so a portable script host never references the app layer. ---

    /// <summary>The command-line arguments; empty by default.</summary>
    string[] CommandLineArgs => Array.Empty<string>();

    /// <summary>True when there is no graphics window.</summary>
    bool IsHeadless => false;

    /// <summary>Write an informational diagnostic line; a no-op by default.</summary>
    void Log(string message) { }

    /// <summary>Write a warning/error diagnostic line; a no-op by default.</summary>
    void LogError(string message) { }

    /// <summary>
    /// Show a fatal error dialog; closing it invokes <paramref name="onClosed"/>. By default the
    /// continuation is invoked immediately.
    /// </summary>
    void ShowFatalDialog(string title, string message, string okLabel, Action onClosed)
        => onClosed();

    /// <summary>End the process; a no-op by default.</summary>
    void Quit(int exitCode = 0) { }
    /// <summary>Create a PS1 screen host; same object as <see cref="CreatePs1Screen"/>.</summary>
    IPs1ScreenHost CreatePs1ScreenHost(string name, int layer) => CreatePs1Screen(name, layer);

    /// <summary>Capture the game window as an image; null by default.</summary>
    RasterImage CaptureViewport() => null;

    /// <summary>Restrict rendering to a pixel rectangle inside the game window; a no-op by default.</summary>
    void SetViewportClip(int x, int y, int width, int height) { }

    /// <summary>Remove the viewport restriction; a no-op by default.</summary>
    void ClearViewportClip() { }
}
