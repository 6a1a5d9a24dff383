using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// What FieldScene has applied to one actor's sprite: its blend material, tint flags, transform,
/// strip repetition, motion line and the clip being shown. The sprite's signals are routed here
/// through <see cref="FrameChanged"/> and <see cref="AnimationChanged"/>.
/// </summary>
public sealed class SpritePresentationState
{
    private readonly FieldScene _scene;
    private readonly string _actor;
    private readonly AnimatedSprite3D _sprite;

    public SpritePresentationState(FieldScene scene, string actor, AnimatedSprite3D sprite)
    {
        _scene = scene;
        _actor = actor;
        _sprite = sprite;
    }

    /// <summary>The logical clip shown, such as "idle.4"; the sprite plays its row.</summary>
    public string Clip = "idle.4";
    /// <summary>Set while FieldScene itself changes the sprite's animation.</summary>
    public bool SelectingClip;
    /// <summary>Null falls back to "idle"; an empty name means no idle clip.</summary>
    public string? IdleAnimation;
    public string LastMarker = "";
    public float PresentedHeading;

    public bool Visible = true;
    public bool ScreenDrawn;

    public string Blend = "mix";
    public ShaderMaterial? Material;
    public int RenderPriority;
    public bool TintBypass;
    public bool DrawLayers;

    public bool DirectionMirror;
    public bool TransformMirror;
    /// <summary>True while the transform is mirrored; styles negate their angles then.</summary>
    public bool MirroredTransform => TransformMirror;
    public bool ScaleBeforeRotation;
    public bool WorldSpace;
    public Vector3 Scale = Vector3.One;
    public float Angle;
    public Vector2 Tilt;
    public Vector2 Pivot;

    /// <summary>How many times the picture repeats along X; 1 draws it once.</summary>
    public int RepeatX = 1;
    public float StripWidth;
    public float StripCenter;
    public Vector3 StripOrigin;
    public float StripTravel;
    public float StripQuantum;
    public float StripSpeed;

    /// <summary>The actor the motion line runs to, or null for none.</summary>
    public string? MotionLineTarget;
    public float MotionLineSeconds;
    public float MotionLineQuantum;
    public float MotionLineReferenceHeight;
    public ImmediateMesh? MotionLineMesh;
    public readonly List<StandardMaterial3D> MotionLineMaterials = new();

    /// <summary>A motion line with a target and a duration replaces the sprite's own drawing.</summary>
    public bool MotionLineActive => MotionLineTarget is not null && MotionLineSeconds > 0f && MotionLineMesh is not null;

    /// <summary>
    /// Builds the motion line's mesh and its material (one per sprite blend) once a target is
    /// set, and releases them when the target is cleared.
    /// </summary>
    public void PrepareMotionLine()
    {
        if (MotionLineTarget is null)
        {
            MotionLineMesh?.Dispose();
            MotionLineMesh = null;
            foreach (StandardMaterial3D material in MotionLineMaterials) material.Dispose();
            MotionLineMaterials.Clear();
            return;
        }
        MotionLineMesh ??= new ImmediateMesh();
        if (MotionLineMaterials.Count != 0) return;
        foreach (BaseMaterial3D.BlendModeEnum blend in new[]
            { BaseMaterial3D.BlendModeEnum.Mix, BaseMaterial3D.BlendModeEnum.Add, BaseMaterial3D.BlendModeEnum.Sub })
        {
            MotionLineMaterials.Add(new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                VertexColorUseAsAlbedo = true,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = blend,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            });
        }
    }

    /// <summary>
    /// The sprite's frame_changed signal. Frames set while FieldScene selects a clip are
    /// refreshed by FieldScene itself afterwards.
    /// </summary>
    public void FrameChanged()
    {
        if (SelectingClip || !GodotObject.IsInstanceValid(_scene)) return;
        _scene.CharacterFrameChanged(_actor);
    }

    /// <summary>
    /// The sprite's animation_changed signal. An animation changed from outside FieldScene
    /// becomes the shown clip.
    /// </summary>
    public void AnimationChanged()
    {
        if (SelectingClip || !GodotObject.IsInstanceValid(_scene) || !GodotObject.IsInstanceValid(_sprite)) return;
        Clip = _sprite.Animation;
        _scene.CharacterFrameChanged(_actor);
    }
}
