/*
 * Keeps the names FieldScene hands to Godot (shader uniforms, theme items, meta keys and input
 * actions) as static `StringName` values, next to static shader caches keyed by blend, variant or
 * string. It also holds mesh helpers for refining and smoothing triangle models. `PairTubeEdges`
 * matches tube triangles across shared edges, and `IsHardEdge` decides whether an edge keeps a
 * crease. `BandNormal` averages normals for band triangles, and `EdgeMidpoint` builds the corner
 * for a split edge. The small forwarders at the end adapt the interface and numeric types to the
 * scene's own methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Shader cache keyed by string; ordinal comparison means keys match only on exact,
    /// case-sensitive text.
    /// </summary>
    private static readonly Dictionary<string, Shader> BackgroundShaders = new(StringComparer.Ordinal);

    /// <summary>
    /// Built once as a static `StringName` so setting the uniform does not convert a string to a
    /// name on every call.
    /// </summary>
    private static readonly StringName AffineParameter = new("solderen_affine");
    /// <summary>
    /// Finds `texture(name, UV)` calls with any spacing, capturing the sampler name in group 1.
    /// </summary>
    private static readonly Regex TextureOfUv = new(
        @"texture\s*\(\s*(\w+)\s*,\s*UV\s*\)",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Word boundaries keep names such as `UV2` or `MY_UV` from matching; only the bare `UV` token
    /// counts.
    /// </summary>
    private static readonly Regex UvWord = new(
        @"\bUV\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the word `POSITION` followed by optional spaces and an equals sign.
    /// </summary>
    private static readonly Regex WritesPosition = new(
        @"\bPOSITION\s*=", RegexOptions.CultureInvariant);
    private static readonly Godot.StringName CameraLeftAction = new("field_camera_left");
    private static readonly Godot.StringName CameraRightAction = new("field_camera_right");
    /// <summary>
    /// One shared `RigAnimation` instance with `Stop` set, reused wherever a stop request is
    /// passed.
    /// </summary>
    private static readonly RigAnimation StopRig = new() { Stop = true };
    private static readonly StringName SpriteDepthBiasParameter = new("depth_bias");
    private static readonly StringName SpritePictureParameter = new("picture");
    /// <summary>
    /// These two keys are held as `Variant` rather than `StringName`.
    /// </summary>
    private static readonly Godot.Variant
        PresentationKey_flip_x = "flip_x", PresentationKey_flip_y = "flip_y";
    private static readonly StringName BackgroundTilt = new("tilt"),
        BackgroundPhase = new("phase"),
        BackgroundHorizon = new("horizon"),
        BackgroundHorizontalOffset = new("horizontal_offset"),
        BackgroundBandWidth = new("band_width"),
        BackgroundPixelSize = new("pixel_size");
    private static readonly StringName ColourStepParameter = new("colour_step");
    private static readonly StringName TransformAlbedoParameter = new("albedo"),
        TransformUv1OffsetParameter = new("uv1_offset"),
        TransformFadeParameter = new("distance_fade_min");
    private static readonly StringName PaletteScaleParameter = new("palette_scale"),
        PaletteGreyParameter = new("palette_grey"),
        PaletteOffsetParameter = new("palette_offset"),
        PaletteFloorParameter = new("palette_floor");
    private static readonly StringName CueTextureParameter = new("albedo_texture"),
        CueAlbedoParameter = new("albedo"),
        CueUv1OffsetParameter = new("uv1_offset"),
        CueUv1ScaleParameter = new("uv1_scale"),
        CueScissorParameter = new("alpha_scissor_threshold"),
        CueNearParameter = new("cue_near"),
        CueFarParameter = new("cue_far"),
        CueBiasParameter = new("cue_bias"),
        CueScaleParameter = new("cue_scale");
    /// <summary>
    /// Theme item names for the dialogue box: a stylebox, a font, a font size and a line-spacing
    /// constant.
    /// </summary>
    private static readonly StringName DialoguePanelTheme = new("panel"),
        DialogueFontTheme = new("font"),
        DialogueFontSizeTheme = new("font_size"),
        DialogueLineSpacingTheme = new("line_spacing");
    private static readonly StringName LinedParameter = new("lined"),
        LinesParameter = new("lines"),
        FirstLineParameter = new("first_line");
    private static readonly StringName DisplayFogColourParameter = new("fog_colour"),
        DisplayFogLeftParameter = new("fog_left"),
        DisplayFogFallParameter = new("fog_fall");
    private static readonly StringName WarpOffsetParameter = new("offset"),
        WarpAmplitudeParameter = new("amplitude"),
        WarpFrequencyParameter = new("frequency"),
        WarpPhaseParameter = new("phase"),
        WarpSizeParameter = new("display_size"),
        WarpQuantumParameter = new("quantum"),
        WarpPinnedParameter = new("pinned");
    private static readonly StringName TwistHoldingParameter = new("holding"),
        TwistHeldParameter = new("held"),
        TwistFrameParameter = new("frame"),
        TwistTurnParameter = new("turn"),
        TwistGainParameter = new("gain"),
        TwistShownParameter = new("shown"),
        TwistTrailParameter = new("trail");
    private static readonly StringName DomeBandsParameter = new("bands");
    private static readonly StringName AdditiveHighlightParameter = new("additive_highlight_gain");
    private static readonly StringName BackgroundTopColor = new("top_color"),
        BackgroundMiddleColor = new("middle_color"),
        BackgroundBottomColor = new("bottom_color"),
        BackgroundUpperBandWidth = new("upper_band_width");
    private static readonly StringName BackgroundPanoramaPicture = new("panorama");
    /// <summary>
    /// Meta key name, read or written through node metadata rather than a shader uniform.
    /// </summary>
    private static readonly StringName FixedYMirroredMeta = new("fixed_y_mirrored");
    /// <summary>
    /// The first four are Godot's default UI actions; the jump action must be defined in the
    /// project's input map.
    /// </summary>
    private static readonly StringName FieldLeftAction = new("ui_left"),
        FieldRightAction = new("ui_right"),
        FieldUpAction = new("ui_up"),
        FieldDownAction = new("ui_down"),
        FieldJumpAction = new("field_jump");
    private static readonly StringName OrderRuleParameter = new("solderen_order_rule"),
        OrderTableParameter = new("solderen_order_table"),
        OrderEntryParameter = new("solderen_order_entry"),
        OrderScreenParameter = new("solderen_order_screen"),
        OrderLimitsParameter = new("solderen_order_limits"),
        OrderBoundParameter = new("solderen_order_bound"),
        OrderFrameParameter = new("solderen_order_frame"),
        OrderTouchParameter = new("solderen_order_touch");
    /// <summary>
    /// Shader cache keyed by `OrderedVariant`, so each variant needs only one shader.
    /// </summary>
    private static readonly Dictionary<OrderedVariant, Shader> OrderedShaders = [];

    private static readonly StringName AlbedoParameter = new("albedo"),
        TexturedParameter = new("textured"),
        TextureParameter = new("texture_albedo"),
        Uv1ScaleParameter = new("uv1_scale"),
        Uv1OffsetParameter = new("uv1_offset"),
        ScissorParameter = new("alpha_scissor_threshold"),
        RoughnessParameter = new("roughness"),
        MetallicParameter = new("metallic"),
        SpecularParameter = new("specular");
    /// <summary>
    /// `ConditionalWeakTable` ties an `OrderedCopy` to a source shader without keeping that shader
    /// alive; the entry goes away once the shader is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Godot.Shader, OrderedCopy> OrderedCopies = new();
    private static readonly StringName ParticlePicture = new("picture"),
        ParticleDepthBias = new("depth_bias");
    private static readonly StringName RigLightBackParameter = new("solderen_light_back"),
        RigTintParameter = new("solderen_tint");
    /// <summary>
    /// Three uniform names indexed 0 to 2, one per light direction; the string literals convert
    /// implicitly to `StringName`.
    /// </summary>
    private static readonly Godot.StringName[] RigLightDirectionParameters = [
"solderen_light_direction0", "solderen_light_direction1", "solderen_light_direction2"];
    private static readonly StringName RigLightColour1Parameter = new("solderen_light_colour1"),
        RigLightColour2Parameter = new("solderen_light_colour2");
    private static readonly StringName ActorSpecularParameter = new("solderen_specular");
    private static readonly StringName RimTintParameter = new("tint"),
        RimOffsetParameter = new("offset"),
        RimPushParameter = new("push");
    private static readonly StringName ScreenFadeLevelParameter = new("level"),
        ScreenFadeModeParameter = new("mode"),
        ScreenFadeLinearParameter = new("linear");
    /// <summary>
    /// One screen-polygon shader per canvas blend mode.
    /// </summary>
    private static readonly Dictionary<CanvasItemMaterial.BlendModeEnum, Shader> ScreenPolygonShaders = [];
    private static readonly StringName ShadowDecalParameter = new("decal"),
        ShadowStrengthParameter = new("strength");
    /// <summary>
    /// Mixes meta keys (`tint`, `tint_bypass`) with sprite shader uniform names; the first two are
    /// metadata, not uniforms.
    /// </summary>
    private static readonly StringName SpriteTintMeta = new("tint"),
        SpriteTintBypassMeta = new("tint_bypass"),
        SpriteScaleSignParameter = new("scale_sign"),
        SpritePivotParameter = new("pivot"),
        SpriteAngleParameter = new("angle"),
        SpriteTiltParameter = new("tilt"),
        SpriteClipSideParameter = new("clip_side"),
        SpriteClipHeightParameter = new("clip_height"),
        SpriteClipFrameParameter = new("clip_frame"),
        SpriteStripWidthParameter = new("strip_width"),
        SpriteStripCenterParameter = new("strip_center"),
        SpriteScaleBeforeRotationParameter = new("scale_before_rotation"),
        SpriteWorldSpaceParameter = new("world_space"),
        SpriteRepeatXParameter = new("repeat_x");
    private static readonly SpriteStyle ClippedSpriteStyle = new();
    /// <summary>
    /// Blend names in the same order as the keys of `SpriteAnchoredShaderKeys`.
    /// </summary>
    private static readonly string[] SpriteBlendNames = ["mix", "add", "subtract"];
    private static readonly StringName SpriteAnchorDepthBiasParameter = new("anchor_depth_bias");
    /// <summary>
    /// Maps a blend name to the key of its anchored shader variant, e.g. `add` gives `add.anchor`.
    /// </summary>
    private static readonly Dictionary<string, string> SpriteAnchoredShaderKeys = new()
    {
        ["mix"] = "mix.anchor",
        ["add"] = "add.anchor",
        ["subtract"] = "subtract.anchor"
    };
    private static readonly StringName SpriteSecondTintParameter = new("second_tint"),
        SpriteDepthAnchorParameter = new("depth_anchor"),
        SpriteLayerDepthBiasParameter = new("depth_bias");
    /// <summary>
    /// Uniform names that sprite layers share with their base sprite.
    /// </summary>
    private static readonly StringName[] SpriteLayerSharedParameters = [
"scale_sign", "pivot", "angle", "tilt", "world_space", "scale_before_rotation",
        "repeat_x", "strip_width", "strip_center", "strip_phase", "tint_bypass"
    ];
    private static readonly Dictionary<string, List<string>> SpriteLayerKeys = [];
    /// <summary>
    /// Columns (-1,0,0), (0,1,0), (0,0,1) mirror only X: (2,3,4) becomes (-2,3,4).
    /// </summary>
    private static readonly Basis ViewMirror = new(new Vector3(-1, 0, 0),
        new Vector3(0, 1, 0), new Vector3(0, 0, 1));
    private static readonly Dictionary<FieldBlend, Shader> TriangleShaders = [];
    private static readonly StringName TriangleNearParameter = new("near"),
        TriangleBoostParameter = new("boost");
    private static readonly Dictionary<string, Shader> VertexLightShaders = [];
    private static readonly StringName VertexLightTexture = new("albedo_texture"),
        VertexLightTextured = new("textured"),
        VertexLightAlbedo = new("albedo_color"),
        VertexLightBack = new("light_back");
    private static readonly StringName VertexLightDirections =
        new("light_directions"), VertexLightColours = new("light_colours");
    private static readonly StringName VertexLightNormalSteps = new("normal_steps");
    private static readonly StringName VertexLightShadeSteps = new("shade_steps");
    private static readonly StringName VertexLightShadeLimit = new("shade_limit"),
        VertexLightSkinned = new("skinned"),
        VertexLightAlpha = new("solderen_alpha");
    private static readonly StringName VertexLightDiffuse = new("light_diffuse");
    private static readonly StringName VertexLightSpecular = new("light_specular"),
        VertexLightSpecularPower = new("light_specular_power");
    private static readonly StringName VertexLightSpecularOwn = new("light_specular_own"),
        VertexLightReflectionWindow = new("reflection_window");
    private static readonly StringName VertexLightReflectionStrength = new("reflection_strength");

    /// <summary>
    /// Explicit interface member that forwards to the class's own `SetDialogueView`; `in` passes
    /// the view struct by read-only reference.
    /// </summary>
    Error IFieldPresentation.SetDialogueView(string actorId, in DialogueView view)
        => SetDialogueView(actorId, in view);

    /// <summary>
    /// Forwards to `FrameTicks` with the same arguments.
    /// </summary>
    private int FramesToTicks(float frames, float ticksPerFrame)
        => FrameTicks(frames, ticksPerFrame);

    /// <summary>
    /// Copies a `System.Numerics.Vector3` into a Godot `Vector3` component by component.
    /// </summary>
    internal static Vector3 ToGodot(System.Numerics.Vector3 vector)
        => new(vector.X, vector.Y, vector.Z);

    private readonly record struct AnimationWait(
        PresentationReceipt Receipt,
        ActorAnimationCompletion Completed,
        long Order);

    /// <summary>
    /// When `relative` is true and the actor is known, its position is added: point (1,0,2) with
    /// the actor at (5,0,5) gives (6,0,7). An unknown actor, or `relative` false, leaves the point
    /// unchanged.
    /// </summary>
    private Vector3 ActorRelative(string actor, System.Numerics.Vector3 point, bool relative)
        => ToGodot(point) + (relative && Actors.TryGetValue(actor, out var node)
            ? node.Position
            : Vector3.Zero);

    private readonly partial record struct CameraWait(
        PresentationReceipt Receipt,
        CameraPart[] Components,
        double FitTolerance,
        bool ActorClock,
        CameraCompletion Completed,
        int FrameGroup = -1,
        int Period = 1,
        int Tick = 0);

    /// <summary>
    /// `List.Contains` is a linear scan, so each call costs O(n) per end.
    /// </summary>
    private static bool HasEitherEnd(List<int> list, int p, int q)
        => list.Contains(p) || list.Contains(q);

    /// <summary>
    /// Gives a vertex normal for one triangle corner. Non-band triangles keep their flat face
    /// normal. Band triangles sum the area-weighted normals of every triangle incident to the
    /// vertex whose normal is within `soft` of the face. `incident` must contain `vertex`, or the
    /// lookup throws.
    /// </summary>
    private static Vector3 BandNormal(int index, int vertex, List<ModelTriangle> triangles,
        Vector3[] faceNormals, float[] areas, Dictionary<int, List<int>> incident, float soft)
    {
        Vector3 face = faceNormals[index];
        if (!triangles[index].Band) return face;
        Vector3 sum = Vector3.Zero;
        foreach (var other in incident[vertex])
        {
            float dot = faceNormals[other].Dot(face);
            // A neighbour facing the opposite way still counts if nearly parallel. With `soft`
            // 0.7, a dot of -0.9 adds the negated normal, while a 90° neighbour (dot 0) is left
            // out.
            if (Math.Abs(dot) >= soft)
                sum += faceNormals[other] * Math.Sign(dot) * areas[other];
        }
        // Opposing contributions can cancel to zero; the flat face normal is used then.
        return sum.IsZeroApprox() ? face : sum.Normalized();
    }

    /// <summary>
    /// Returns C whenever neither A nor B has the vertex, so callers must pass a vertex of the
    /// triangle.
    /// </summary>
    private static ModelCorner CornerOf(ModelTriangle triangle, int vertex)
        => triangle.A.Vertex == vertex ? triangle.A
            : triangle.B.Vertex == vertex ? triangle.B : triangle.C;

    /// <summary>
    /// Cosine of the angle between two points measured around a tube's axis, from the first profile
    /// centre toward the last. Both points are projected onto the plane perpendicular to the axis.
    /// With the axis along Y, (1,0,0) and (0,5,1) project to (1,0,0) and (0,0,1), giving 0. A point
    /// lying on the axis yields 1.
    /// </summary>
    private static float TubeAngleCosine(int tube, Vector3 first, Vector3 second,
        List<(CurvedProfile First, CurvedProfile Last)> tubes)
    {
        Vector3 axis = (tubes[tube].Item2.Center
            - tubes[tube].Item1.Center).Normalized();
        first -= tubes[tube].Item1.Center;
        second -= tubes[tube].Item1.Center;
        first -= axis * first.Dot(axis);
        second -= axis * second.Dot(axis);
        return first.IsZeroApprox() || second.IsZeroApprox()
            ? 1f : first.Normalized().Dot(second.Normalized());
    }

    /// <summary>
    /// Pairs the triangles of refined tubes across each shared edge, keyed by the sorted vertex
    /// pair. The result holds `(face, -1)` for an edge seen once and `(face, other)` for a matched
    /// pair. It holds `(-2, -2)` when the second triangle does not match or a third triangle uses
    /// the edge; once set, `-2` never reverts.
    /// </summary>
    private static Dictionary<(int, int),
        (int Face, int Other)> PairTubeEdges(
        List<ModelTriangle> list,
        Dictionary<(int, int), int> rims)
    {
        Dictionary<(int, int), (int Face, int Other)> pairs = [];
        for (int index = 0; index < list.Count; index++)
        {
            ModelTriangle triangle = list[index];
            // Only triangles that belong to a tube and are flagged for refinement take part.
            if (triangle.Tube < 0 || !triangle.Refine) continue;
            foreach (var edge in new[]
            {
                (triangle.A.Vertex, triangle.B.Vertex), (triangle.B.Vertex, triangle.C.Vertex),
                (triangle.C.Vertex, triangle.A.Vertex)
            })
            {
                int from = edge.Item1, to = edge.Item2;
                var key = from < to ? (from, to) : (to, from);
                // Degenerate edges and edges listed in `rims` are skipped, so rims never get
                // paired.
                if (from == to || rims.ContainsKey(key)) continue;
                if (!pairs.TryGetValue(key, out var pair))
                    pairs.Add(key, (index, -1));
                else
                {
                    var first = pair.Other == -1
                        ? list[pair.Face]
                        : default;
                    // A third use of the edge finds `Other` not equal to -1, so `paired` starts
                    // false. The default `first` is then never read, because the loop breaks at
                    // once.
                    bool paired = pair.Other == -1
                        && first.Tube == triangle.Tube
                        && first.Surface == triangle.Surface;
                    foreach (int end in new[] { from, to })
                    {
                        if (!paired) break;
                        var p = CornerOf(triangle, end);
                        var q = CornerOf(first, end);
                        // Both triangles must agree on UV, colour, light and order at each shared
                        // vertex; otherwise a seam is kept.
                        paired = p.Uv == q.Uv && p.Color == q.Color
                            && p.Light == q.Light && p.Order == q.Order;
                    }
                    if (paired)
                    {
                        // Requires opposite winding. In `first`, the corner after `to` in A→B→C
                        // order must be `from`, so `first` runs the edge to→from while this
                        // triangle runs it from→to.
                        var third = CornerOf(first, to);
                        paired = (first.A == third ? first.B
                            : first.B == third ? first.C : first.A)
                            .Vertex == from;
                    }
                    pairs[key] = paired ? (pair.Face, index) : (-2, -2);
                }
            }
        }
        return pairs;
    }

    /// <summary>
    /// Decides whether an edge keeps a crease. With smoothing off, every edge is hard. Otherwise
    /// the two end vectors come from the first matching source: a circle, then a tube, then a valid
    /// `smoothEdges` entry. An edge in none of these is soft. The edge is hard when the vectors'
    /// cosine is below `fine`. With `fine` at 0.9, ends 90° apart (cosine 0) give a hard edge.
    /// </summary>
    private static bool IsHardEdge((int, int) edgeKey, bool smoothing, List<Vector3> positions,
        Dictionary<(int, int), int> circleEdges, List<CurvedProfile> circles,
        List<(CurvedProfile First, CurvedProfile Last)> tubes, float fine,
        Dictionary<(int, int), int> tubeEdges, Dictionary<(int, int), (int, int)> quads,
        Dictionary<(int, int), (Vector3 Left, Vector3 Right, bool Valid)> smoothEdges)
    {
        if (!smoothing) return true;
        Vector3 first, second;
        if (circleEdges.TryGetValue(edgeKey, out int circle))
        {
            first = positions[edgeKey.Item1] - circles[circle].Center;
            second = positions[edgeKey.Item2] - circles[circle].Center;
            // Removes each vector's component along the circle normal, so only the angle within
            // the circle's plane is measured.
            first -= circles[circle].Normal * first.Dot(circles[circle].Normal);
            second -= circles[circle].Normal * second.Dot(circles[circle].Normal);
        }
        else if (tubeEdges.TryGetValue(edgeKey, out int tube))
        {
            // `quads` may be null. A tube edge that `PairTubeEdges` matched to a second face
            // (index 0 or more) is always soft.
            if (quads?.TryGetValue(edgeKey, out var quadPair) == true
                && quadPair.Item2 >= 0)
                return false;
            Vector3 axis = (tubes[tube].Item2.Center - tubes[tube].Item1.Center).Normalized();
            first = positions[edgeKey.Item1] - tubes[tube].Item1.Center;
            second = positions[edgeKey.Item2] - tubes[tube].Item1.Center;
            first -= axis * first.Dot(axis);
            second -= axis * second.Dot(axis);
        }
        else if (smoothEdges.TryGetValue(edgeKey, out var flat) && flat.Item3)
        {
            first = flat.Item1;
            second = flat.Item2;
        }
        else return false;
        // A zero-length vector, such as an end at the circle centre or on the tube axis, makes the
        // edge soft.
        return !first.IsZeroApprox() && !second.IsZeroApprox()
            && first.Normalized().Dot(second.Normalized()) < fine;
    }

    /// <summary>
    /// Builds the corner for the vertex that splits edge p–q, or null if no midpoint vertex is
    /// registered for that edge. UV, colour and light are averaged: UVs (0,0) and (1,0.5) give
    /// (0.5,0.25). The normal comes from `Blend`, and the order is copied from `order`, not from p
    /// or q.
    /// </summary>
    private static ModelCorner? EdgeMidpoint(ModelCorner p, ModelCorner q,
        ModelCorner order, Dictionary<(int, int), int> midpoints)
    {
        var key = p.Vertex < q.Vertex
            ? (p.Vertex, q.Vertex) : (q.Vertex, p.Vertex);
        if (!midpoints.TryGetValue(key, out int midpoint)) return null;
        return new ModelCorner(midpoint, (p.Uv + q.Uv) / 2f,
            p.Color.Lerp(q.Color, .5f), Blend(p.Normal, q.Normal),
            (p.Light + q.Light) / 2f, order.Order);
    }
}
