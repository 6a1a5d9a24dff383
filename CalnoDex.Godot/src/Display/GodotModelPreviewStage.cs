/*
 * Lazily builds an off-screen SubViewport with its own 3D world, a transparent background and a
 * current camera, and hands out its render texture for display elsewhere. ShowCopy duplicates a
 * source node into that viewport, can force held weapon and shield branches visible and swap
 * surface materials for unshaded duplicates, then plays a named clip on the copied AnimationPlayer
 * and restarts it whenever it finishes. ShowActorCopy looks up an actor in a field presentation
 * before delegating, and Clear removes everything but the camera. SetCameraPose and ProjectBone do
 * nothing or return null until EnsureTexture or ShowCopy has created the stage.
 */
using Godot;
using CalnoDex.World;

namespace CalnoDex.Display;

/// <summary>
/// A tiny off-world Godot scene used by Model Browser and BattleAnimDemo. The
/// browser avatar and a battle actor may show the same loaded GLB copy, but
/// SubViewport.OwnWorld3D gives tool poses their own stable world.
/// </summary>
public sealed partial class GodotModelPreviewStage : Node, IModelPreviewStage
{
    private readonly Vector2I _size;
    private readonly float _fovDegrees;
    private readonly float _near;
    private readonly float _far;
    private SubViewport? _viewport;
    private Camera3D? _camera;
    private bool _hasSubject;
    /// <summary>
    /// Read by the finished-animation handler each time it fires rather than when the handler is
    /// attached, so the latest ShowCopy decides which clip loops.
    /// </summary>
    private string _clip = "";

    public GodotModelPreviewStage(int width = 640, int height = 576,
        float fovDegrees = 28.072487f, float near = 0.05f, float far = 32f)
    {
        _size = new Vector2I(width, height);
        _fovDegrees = fovDegrees;
        _near = near;
        _far = far;
    }

    public bool HasSubject => _hasSubject;

    public Texture2D EnsureTexture()
    {
        EnsureStage();
        return _viewport!.GetTexture();
    }

    private void EnsureStage()
    {
        // Repeated calls reuse the first viewport and camera, so the texture returned earlier
        // stays valid.
        if (_viewport != null) return;
        var viewport = new SubViewport { Name = "Stage", OwnWorld3D = true, TransparentBg = true };
        viewport.Size = _size;
        // Renders every frame so the texture keeps tracking animation and camera moves.
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        _viewport = viewport;
        _camera = new Camera3D
        {
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Fov = _fovDegrees, Near = _near, Far = _far, Current = true,
        };
        _viewport.AddChild(_camera);
        AddChild(_viewport);
    }

    public void Clear()
    {
        _hasSubject = false;
        if (_viewport == null) return;
        foreach (Node child in _viewport.GetChildren())
        {
            // The camera survives clearing so the stage stays usable without being rebuilt.
            if (child == _camera) continue;
            // Detaching at once, rather than only queueing the free, keeps ProjectBone's skeleton
            // search from finding a node that is still waiting to be deleted.
            _viewport.RemoveChild(child);
            child.QueueFree();
        }
    }

    public void ShowActorCopy(IPortableFieldPresentation field, string actorId, string clipName)
    {
        // An unsupported field type, an unknown id or an actor that has already been freed all
        // leave the stage empty.
        if (field is GodotPortableFieldPresentation godotField
            && godotField.Inner.Actors.TryGetValue(actorId, out Node3D? actor)
            && GodotObject.IsInstanceValid(actor))
        {
            Godot.Collections.Array<Node> found = actor.FindChildren("*", "AnimationPlayer", true, false);
            // Only the first AnimationPlayer the recursive search returns is used.
            AnimationPlayer? player = found != null && found.Count > 0 ? (AnimationPlayer)found[0] : null;
            ShowCopy(actor, player, clipName);
        }
        else Clear();
    }

    /// <summary>Copies the actual visual actor; animation remains usable because
    /// its skeleton path and object-local manual-root tracks are preserved.</summary>
    public void ShowCopy(Node3D source, AnimationPlayer? sourcePlayer, string clip,
        bool revealHeld = true, bool unshaded = true)
    {
        EnsureStage();
        Clear();
        _clip = clip;
        // Set before the null check, so a null source leaves HasSubject false after clearing.
        _hasSubject = source != null;
        if (source == null) return;

        var copy = (Node3D)source.Duplicate((int)(Node.DuplicateFlags.Signals | Node.DuplicateFlags.Groups
            | Node.DuplicateFlags.Scripts | Node.DuplicateFlags.UseInstantiation));
        // Identity places the copy at the stage origin whatever its placement in the source scene,
        // so camera poses are relative to that origin.
        copy.Transform = Transform3D.Identity;
        copy.Visible = true;
        _viewport!.AddChild(copy);
        if (revealHeld) RevealHeld(copy, false);
        if (unshaded)
            foreach (MeshInstance3D model in copy.FindChildren("*", nameof(MeshInstance3D), true, false))
            {
                if (model.Mesh == null) continue;
                for (int i = 0; i < model.Mesh.GetSurfaceCount(); i++)
                    if (model.Mesh.SurfaceGetMaterial(i) is StandardMaterial3D material
                        && material.Duplicate(false) is StandardMaterial3D unshadedMaterial)
                    {
                        // With vertex colours as albedo the two are multiplied, so 2.0 doubles
                        // them: a vertex colour of 0.5 shows as 1.0.
                        unshadedMaterial.AlbedoColor = unshadedMaterial.VertexColorUseAsAlbedo
                            ? new Color(2.0f, 2.0f, 2.0f, 1.0f) : Colors.White;
                        unshadedMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                        // The override is set per surface on the copy's instance, leaving the
                        // material on the shared mesh untouched.
                        model.SetSurfaceOverrideMaterial(i, unshadedMaterial);
                    }
            }

        if (sourcePlayer == null) return;
        // The copy has the same structure as the source, so the path from source to player also
        // finds the player inside the copy.
        NodePath relative = source.GetPathTo(sourcePlayer);
        AnimationPlayer? player = copy.GetNodeOrNull<AnimationPlayer>(relative);
        if (player == null) return;
        player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Idle;
        player.Active = true;
        // If the clip is missing nothing plays, so the finished handler never fires and nothing
        // loops.
        if (player.HasAnimation(clip)) player.Play(clip, -1, 1f);
        player.AnimationFinished += _ =>
        {
            if (player.HasAnimation(_clip)) player.Play(_clip, -1, 1f);
        };
    }

    private static void RevealHeld(Node node, bool held)
    {
        // Once a node named exactly Weapon or Shield is reached, every node beneath it counts as
        // held.
        held |= node.Name == "Weapon" || node.Name == "Shield";
        // Only makes nodes visible; nodes outside held branches keep their duplicated visibility.
        if (held && node is Node3D visual) visual.Visible = true;
        foreach (Node child in node.GetChildren()) RevealHeld(child, held);
    }

    public void SetCameraPose(System.Numerics.Vector3 eye, System.Numerics.Vector3 lookAt)
    {
        if (_camera == null) return;
        _camera.LookAtFromPosition(new Vector3(eye.X, eye.Y, eye.Z),
            new Vector3(lookAt.X, lookAt.Y, lookAt.Z), Vector3.Up);
    }

    public System.Numerics.Vector2? ProjectBone(string boneName, float virtualWidth, float virtualHeight,
        float yOffset = 0.0f)
    {
        if (_camera == null || _viewport == null || string.IsNullOrEmpty(boneName)) return null;
        var found = _viewport.FindChildren("*", nameof(Skeleton3D), true, false);
        if (found == null || found.Count == 0) return null;
        var skeleton = (Skeleton3D)found[0];
        int bone = skeleton.FindBone(boneName);
        if (bone < 0) return null;
        // The bone pose is relative to the skeleton, so the skeleton's global transform turns it
        // into a world position.
        Vector3 point = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone).Origin;
        if (_camera.IsPositionBehind(point)) return null;
        Vector2 screen = _camera.UnprojectPosition(point);
        // Maps viewport pixels to the caller's virtual size: with a 640-wide viewport and a
        // virtual width of 320, x 400 becomes 200; yOffset is added after scaling.
        return new System.Numerics.Vector2(screen.X * virtualWidth / _size.X,
            screen.Y * virtualHeight / _size.Y + yOffset);
    }
}
