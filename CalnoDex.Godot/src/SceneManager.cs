using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace CalnoDex;

/// <summary>
/// The engine's root node, reached at /root/SceneManager as an autoload. It changes scenes behind a
/// fade and an optional loading picture, and it presents the poses of the nodes the simulation
/// moves on fixed ticks: between two captures a node is drawn blended from its previous captured
/// pose to its latest one, so motion stays smooth at any display rate. The simulated pose is put
/// back by <see cref="RestorePresentationPoses"/> before the simulation reads or moves the node.
/// </summary>
public partial class SceneManager : CanvasLayer
{
    /// <summary>One clock of captures: the step between its ticks and the time since its last tick.</summary>
    private sealed class PoseClock
    {
        public ulong Tick;
        public double Step;
        public double Since;
    }

    /// <summary>The poses kept for one presented node.</summary>
    private sealed class PoseRecord
    {
        public Node3D Node;
        public bool Interpolate;
        public bool Captured;
        public PoseClock Clock;
        public Transform3D Previous;
        public Transform3D Current;
        public int Depth;
        public bool Applied;
        public Transform3D Simulated;
    }

    private readonly Dictionary<Node3D, PoseRecord> _poses = new();
    private readonly Dictionary<string, PoseClock> _clocks = new(StringComparer.Ordinal);
    private readonly List<PoseRecord> _applied = new();
    private readonly List<PoseRecord> _order = new();
    private readonly List<Node3D> _stale = new();

    private ColorRect _fade;
    private AspectRatioContainer _loadingFrame;
    private TextureRect _loadingPicture;
    private Tween _fadeTween;
    private string _pendingScene = "";
    private bool _pendingLoading;
    private double _pendingFade;

    /// <summary>
    /// Whether captured poses are drawn blended between ticks. Off, each node is drawn at its latest
    /// captured pose.
    /// </summary>
    public bool PresentationInterpolation { get; set; } = true;

    /// <summary>True from <see cref="ChangeScene"/> until the new scene has faded in.</summary>
    public bool Changing { get; private set; }

    public override void _Ready()
    {
        // Drawn over every scene and over the host's own layers.
        Layer = 128;
        ProcessMode = ProcessModeEnum.Always;
        _fade = new ColorRect
        {
            Name = "Fade", Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_fade);
        // The loading picture keeps its own aspect inside the window, like the 4:3 frame of the host.
        _loadingFrame = new AspectRatioContainer
        {
            Name = "Loading", Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
        };
        _loadingFrame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _loadingPicture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _loadingFrame.AddChild(_loadingPicture);
        AddChild(_loadingFrame);
    }

    // ----- scene changes --------------------------------------------------------------

    /// <summary>
    /// The picture shown while a scene loads with showLoading. size is the virtual screen it was
    /// drawn for; the picture keeps that aspect in the window.
    /// </summary>
    public void SetLoadingImage(Texture2D texture, Vector2 size)
    {
        _loadingPicture.Texture = texture;
        // A zero or negative size keeps the texture's own aspect.
        if (size.X > 0 && size.Y > 0) _loadingFrame.Ratio = size.X / size.Y;
        else if (texture != null && texture.GetHeight() > 0) _loadingFrame.Ratio = (float)texture.GetWidth() / texture.GetHeight();
    }

    /// <summary>
    /// Fades to black over fadeSeconds, loads the scene at path in the background (showing the
    /// loading picture when asked and one is set), lets it prepare when it is an
    /// <see cref="IScenePresentation"/>, makes it the current scene and fades back in.
    /// A change asked for while another runs replaces the scene that is loaded.
    /// </summary>
    public void ChangeScene(string path, double fadeSeconds, bool showLoading)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _pendingScene = path;
        _pendingLoading = showLoading;
        _pendingFade = Math.Max(0, fadeSeconds);
        if (Changing) return;
        Changing = true;
        _ = RunChange();
    }

    private async Task RunChange()
    {
        try
        {
            await Fade(1f, _pendingFade);
            // A request made during the fade or the load restarts the load with the newest path.
            string path;
            PackedScene scene;
            do
            {
                path = _pendingScene;
                _loadingFrame.Visible = _pendingLoading && _loadingPicture.Texture != null;
                scene = await Load(path);
            } while (path != _pendingScene);
            if (scene == null)
            {
                GD.PushError("SceneManager could not load " + path + ".");
                _loadingFrame.Visible = false;
                await Fade(0f, _pendingFade);
                return;
            }
            Node next = scene.Instantiate();
            if (next is IScenePresentation presentation)
            {
                // The scene is prepared in the tree but hidden behind the black fade.
                GetTree().Root.AddChild(next);
                await presentation.PrepareForPresentation();
                RemoveScene(GetTree().CurrentScene);
                GetTree().CurrentScene = next;
            }
            else
            {
                RemoveScene(GetTree().CurrentScene);
                GetTree().Root.AddChild(next);
                GetTree().CurrentScene = next;
            }
            _loadingFrame.Visible = false;
            await Fade(0f, _pendingFade);
        }
        finally
        {
            Changing = false;
        }
    }

    private void RemoveScene(Node scene)
    {
        if (scene == null || !GodotObject.IsInstanceValid(scene)) return;
        // Poses of the old scene's nodes go with it.
        RestorePresentationPoses();
        scene.GetParent()?.RemoveChild(scene);
        scene.QueueFree();
        DropStale();
    }

    private async Task<PackedScene> Load(string path)
    {
        if (ResourceLoader.LoadThreadedRequest(path, "PackedScene") != Error.Ok) return null;
        while (true)
        {
            ResourceLoader.ThreadLoadStatus status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded) return ResourceLoader.LoadThreadedGet(path) as PackedScene;
            if (status != ResourceLoader.ThreadLoadStatus.InProgress) return null;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private async Task Fade(float alpha, double seconds)
    {
        _fadeTween?.Kill();
        if (seconds <= 0 || Mathf.IsEqualApprox(_fade.Color.A, alpha))
        {
            _fade.Color = new Color(0, 0, 0, alpha);
            return;
        }
        _fadeTween = CreateTween();
        _fadeTween.TweenProperty(_fade, "color:a", alpha, seconds);
        await ToSignal(_fadeTween, Tween.SignalName.Finished);
    }

    // ----- presentation poses ---------------------------------------------------------

    /// <summary>
    /// Registers a node whose drawn pose this manager presents. Animated nodes are drawn blended
    /// between their last two captures; the others step to each capture (each capture may change
    /// this). Godot's own physics interpolation is turned off for the node, since its pose is
    /// presented here. Until its first capture the node is drawn where the simulation puts it.
    /// </summary>
    public void PreparePresentationPose(Node3D node, bool animate)
    {
        if (node == null || !GodotObject.IsInstanceValid(node)) return;
        if (_poses.TryGetValue(node, out PoseRecord record) && record.Applied) RestorePresentationPoses();
        _poses[node] = new PoseRecord { Node = node, Interpolate = animate };
        node.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;
    }

    /// <summary>
    /// Records the node's simulated global pose as the latest pose of tick on the named clock, whose
    /// ticks are seconds apart. Step drops the previous pose, so the node is not drawn gliding from
    /// where it was (a cut or a teleport). Animate draws the node blended between its last two poses
    /// as the clock runs toward its next tick; without it the node is drawn at this pose.
    /// </summary>
    public void CapturePresentationPose(Node3D node, double seconds, ulong tick, string clock, bool Step, bool Animate = true)
    {
        if (node == null || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
        // A capture reads the simulated pose, never a presented one.
        if (_applied.Count > 0) RestorePresentationPoses();
        if (!_clocks.TryGetValue(clock, out PoseClock time)) _clocks[clock] = time = new PoseClock { Tick = tick };
        // The first capture of a tick restarts the clock's time toward its next tick.
        if (time.Tick != tick)
        {
            time.Tick = tick;
            time.Since = 0;
        }
        time.Step = seconds;
        if (!_poses.TryGetValue(node, out PoseRecord record))
            _poses[node] = record = new PoseRecord { Node = node };
        Transform3D pose = node.GlobalTransform;
        record.Previous = Step || !record.Captured ? pose : record.Current;
        record.Current = pose;
        record.Captured = true;
        record.Interpolate = Animate;
        record.Clock = time;
        record.Depth = node.GetPath().GetNameCount();
    }

    /// <summary>
    /// The pose the node is drawn with at this instant, and whether that pose is a presented one
    /// (false: the node is not presented here and its global pose is returned).
    /// </summary>
    public (Transform3D Transform, bool Presented) SamplePresentationPose(Node3D node)
    {
        if (node != null && _poses.TryGetValue(node, out PoseRecord record) && record.Captured && GodotObject.IsInstanceValid(node))
            return (Blend(record), true);
        return (node.GlobalTransform, false);
    }

    /// <summary>
    /// Draws the node at pose (global) until the next <see cref="RestorePresentationPoses"/>, in
    /// place of its blended pose for this frame.
    /// </summary>
    public void ApplyPresentationPose(Node3D node, Transform3D pose)
    {
        if (node == null || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
        if (!_poses.TryGetValue(node, out PoseRecord record))
            _poses[node] = record = new PoseRecord { Node = node, Interpolate = true, Depth = node.GetPath().GetNameCount() };
        if (!record.Applied)
        {
            record.Simulated = node.Transform;
            record.Applied = true;
            _applied.Add(record);
        }
        node.GlobalTransform = pose;
    }

    /// <summary>Puts every presented node back at its simulated pose.</summary>
    public void RestorePresentationPoses()
    {
        // Local transforms are put back, so the order of parents and children does not matter.
        foreach (PoseRecord record in _applied)
        {
            if (GodotObject.IsInstanceValid(record.Node)) record.Node.Transform = record.Simulated;
            record.Applied = false;
        }
        _applied.Clear();
    }

    /// <summary>
    /// Draws every tracked node again at its pose for this instant, so a change made between frames
    /// shows in the next drawn frame.
    /// </summary>
    public void RefreshView()
    {
        RestorePresentationPoses();
        Present();
    }

    public override void _Process(double delta)
    {
        foreach (PoseClock clock in _clocks.Values) clock.Since += delta;
        RestorePresentationPoses();
        Present();
    }

    private void Present()
    {
        DropStale();
        _order.Clear();
        foreach (PoseRecord record in _poses.Values)
            if (record.Captured && record.Node.IsInsideTree()) _order.Add(record);
        // Parents first, so a child's global pose is set after its parent has moved.
        _order.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        foreach (PoseRecord record in _order) ApplyPresentationPose(record.Node, Blend(record));
    }

    private Transform3D Blend(PoseRecord record)
    {
        if (!PresentationInterpolation || !record.Interpolate) return record.Current;
        PoseClock clock = record.Clock;
        double fraction = clock.Step > 0 ? Math.Clamp(clock.Since / clock.Step, 0, 1) : 1;
        return record.Previous.InterpolateWith(record.Current, (float)fraction);
    }

    private void DropStale()
    {
        _stale.Clear();
        foreach (Node3D node in _poses.Keys)
            if (!GodotObject.IsInstanceValid(node)) _stale.Add(node);
        foreach (Node3D node in _stale) _poses.Remove(node);
        _applied.RemoveAll(record => !GodotObject.IsInstanceValid(record.Node));
    }
}
