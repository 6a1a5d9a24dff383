/*
 * Holds the nested data types that FieldScene uses to draw its world: material bindings with the
 * values last pushed to them, per-instance shader vectors, ribbon trails, rim copies, screen-space
 * picture layers and polygons, and particle effects with their particles. Most of them are mutable
 * holders that other FieldScene code fills in and updates. ScreenDepthPlacement is the one that
 * computes anything: it turns a screen pixel and a depth in front of the camera into a
 * camera-local or world position. ScreenQuad is public; the other classes and records here are
 * private to the scene.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Being a record struct, two snapshots with equal fields compare equal by value, so a
    /// binding's Applied value can be checked against a new snapshot field by field.
    /// </summary>
    private readonly record struct OrderedValues(int Priority, Color Albedo, Texture2D Texture, Vector3 Uv1Scale,
        Vector3 Uv1Offset, float Scissor, float Roughness, float Metallic, float Specular);

    private sealed class OrderBinding
    {
        public required Material Source;
        public required ShaderMaterial Ordered;
        public required Material Override;
        public required Mesh Mesh;
        public VertexLitMaterial Lit;
        public int LitChanges = -1;
        public OrderedVariant? Variant;
        public OrderedValues? Applied;
    }

    private sealed class OrderedInstance
    {
        /// <summary>
        /// Every value is nullable, so an instance can leave any of them unset.
        /// </summary>
        public Vector4? Affine;
        public Vector4? Table;
        public Vector4? Entry;
        public Vector4? Screen;
        public Vector4? Touch;
        public Vector4? Bound;
        public Vector4? Frame;
        public Vector4? Limits;
        public float? Rule;
    }

    private sealed record OrderedCopy(Shader Shader, StringName[] Uniforms);

    private sealed class SpriteRibbon
    {
        public required string Owner;
        public required SpriteRibbonSpec Spec;
        public required Vector2[] Current;
        public required MeshInstance3D[] Drawings;
        public required ImmediateMesh[] Meshes;
        public required StandardMaterial3D Material;
        public bool Started;
        public int FrontSegments;
        public int BehindSegments;
        /// <summary>
        /// Allocated with two slots up front, so it is never null for a new ribbon.
        /// </summary>
        public Vector2[] Corners = new Vector2[2];
    }

    private sealed class Rim
    {
        /// <summary>
        /// Each entry pairs a source model view with the rim copy drawn beside it.
        /// </summary>
        public readonly System.Collections.Generic.List<(MeshInstance3D Source, MeshInstance3D Copy)> Copies = [];
        public readonly System.Collections.Generic.List<ShaderMaterial> Materials = [];
    }

    private sealed class ScreenPictureLayer
    {
        public Texture2D Texture;
        /// <summary>
        /// Starts at 1, while Brightness and the start and end values start at 0.
        /// </summary>
        public float Scale = 1;
        public int[] Rows = new int[240];
        public Color? Fill;
        public Vector2 Position;
        public Vector2 StartPosition, EndPosition;
        public float StartScale, EndScale;
        public float Brightness, StartBrightness, EndBrightness;
        public int Tick, Ticks;
        public CameraEase Ease;
        public ScreenPictureBlend Blend;
        public Control Canvas;
    }

    private sealed class ScreenPolygonDisplay
    {
        public readonly System.Collections.Generic.List<(MeshInstance3D Node, ImmediateMesh Mesh)> Parts = [];
    }

    internal readonly struct ScreenDepthPlacement
    {
        private readonly Projection _inverse;
        private readonly Transform3D _camera;
        private readonly Vector2 _size;

        /// <summary>
        /// Copies the camera's inverse projection, transform and visible size when constructed.
        /// Later camera moves or viewport resizes are not seen by this value, so build a new one
        /// after such changes.
        /// </summary>
        public ScreenDepthPlacement(Camera3D camera)
        {
            _inverse = camera.GetCameraProjection().Inverse();
            _camera = camera.GetCameraTransform();
            _size = camera.GetViewport().GetVisibleRect().Size;
        }

        /// <summary>
        /// Applies the camera transform to the camera-local result, giving a world position.
        /// </summary>
        public Vector3 At(Vector2 point, float depth) => _camera * AtLocal(point, depth);

        public Vector3 AtLocal(Vector2 point, float depth)
        {
            // Maps pixels to normalized device coordinates and flips Y, because screen Y grows
            // downward. On a 1280x720 view, (0,0) gives (-1,1) and (640,360) gives (0,0).
            var ndc = new Vector2(point.X / _size.X * 2 - 1, 1 - point.Y / _size.Y * 2);
            // The local function cannot capture instance members of a struct, so it uses this
            // local copy of the inverse projection.
            var inverse = _inverse;
            Vector3 Unproject(float z)
            {
                // Divides by W to leave homogeneous coordinates.
                Vector4 unprojected = inverse * new Vector4(ndc.X, ndc.Y, z, 1);
                return new Vector3(unprojected.X, unprojected.Y, unprojected.Z) / unprojected.W;
            }

            // Unprojects at clip depths -1 and 1 to get two camera-local points on the ray through
            // the pixel.
            Vector3 near = Unproject(-1f);
            Vector3 far = Unproject(1f);
            // Chooses the lerp factor so the result's Z is -depth, because the camera looks down
            // -Z. For example, with near.Z = -0.05, far.Z = -4000 and depth 10, t is about 0.0025
            // and Z comes out at -10.
            return near.Lerp(far, (-depth - near.Z) / (far.Z - near.Z));
        }
    }

    public readonly record struct ScreenQuad(Texture2D Texture, Vector2 Offset, Vector2 Size, Color Tint,
        bool FlipX = false, bool FlipY = false, global::System.Nullable<CanvasItemMaterial.BlendModeEnum> Blend = null,
        bool DisplayBlend = false);

    private sealed class Particle
    {
        public Sprite3D Sprite;
        public int Age = -1, WaitTicks;
        public bool Live, ResetPose;
        public Vector3 Velocity;
        public float DrawingScale = 1;
    }

    private sealed class ParticleEffect
    {
        public Node3D Node;
        /// <summary>
        /// Text settings start as empty strings or fixed keywords, so none of them is null before
        /// configuration.
        /// </summary>
        public string Owner = "", Blend = "add", RangeMode = "random", Attachment = "", Anchor = "";
        public ParticleSpace Space;
        public float HeadingOffset;
        public readonly Vector2[] ViewOffsets = new Vector2[8];
        public Texture2D Texture;
        public Vector2 Offset, Size, SizeDelta;
        public Vector3 Start, End, Gravity, Color, ColorDelta;
        public float PixelSize, StartRange, EndRange, Speed, Rotation, RotationSpeed, Alpha, FadeIn, FadeOut;
        public bool Linear, Prewarm, RandomRotation, StartOrigin;
        public int Delay, EmissionTicks, StartDelay, EndDelay, Count, Group;
        public int Age = -1;
        /// <summary>
        /// Starts as an empty array, so an effect with no particles can be iterated without a null
        /// check.
        /// </summary>
        public Particle[] Particles = [];
    }

    private readonly partial record struct MaterialTexture(StandardMaterial3D Material, Texture2D Texture);
}
