/*
 * Builds spatial shaders that copy a StandardMaterial3D's render setup and run each texel through
 * a palette transform in sRGB space, and puts them on actor meshes as surface overrides. Built
 * shaders are cached per material and add flag in _transformShaders and shared, so
 * SetColourTransform sets the per-material and per-transform uniforms each time it assigns one.
 * Quantizer adds a full-screen canvas pass to ScreenLayer that cuts each channel to a coarser
 * step. The remaining members are small lookups over shared scene state: actor shapes, camera
 * eases, pending command waits and actor activity flags.
 */
using CalnoDex.Display;
using CalnoDex.Flow;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// The loaded field drawn natively: Godot renders the field at its native size with its own lights and a looking camera.
/// </summary>
public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// A string.Format template: {0} takes the render modes, {1} the texture filter, {2} the fade
    /// discard, {3} the vertex colour decode, {4} the ALBEDO expression and {5} the alpha lines, so
    /// literal braces are doubled. palette_apply encodes to sRGB, applies scale, adds a 2:3:1
    /// weighted grey times palette_grey plus the offset, clamps to 0..1, raises to palette_floor
    /// and decodes. For example, a channel at 0.4 with scale 0.5 and grey 0.5 gives 0.2 + 0.2 =
    /// 0.4.
    /// </summary>
    private const string TransformCode =
        """
        shader_type spatial;
        render_mode {0};
        uniform vec4 albedo : source_color = vec4(1.0);
        uniform sampler2D texture_albedo : source_color, {1}, repeat_enable;
        uniform vec3 uv1_offset = vec3(0.0);
        uniform float distance_fade_min = 0.0;
        uniform float palette_scale = 1.0;
        uniform float palette_grey = 0.0;
        uniform vec3 palette_offset = vec3(0.0);
        uniform vec3 palette_floor = vec3(0.0);

        vec3 palette_apply(vec3 linear_colour) {{
        	vec3 c = mix(1.055 * pow(linear_colour, vec3(1.0 / 2.4)) - 0.055, linear_colour * 12.92, lessThan(linear_colour, vec3(0.0031308)));
        	c = max(clamp(c * palette_scale + vec3(dot(c, vec3(2.0, 3.0, 1.0) / 6.0)) * palette_grey + palette_offset, 0.0, 1.0), palette_floor);
        	return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045)));
        }}

        void vertex() {{
        	UV = UV + uv1_offset.xy;
        // The GS spreads a vertex's colour across the polygon as the display value it is: it is decoded per pixel, after.
        }}

        void fragment() {{
        {2}	vec4 texel = texture(texture_albedo, UV);
        	texel.rgb = palette_apply(texel.rgb);
        	vec4 colour = COLOR;
        {3}	texel *= colour;
        	ALBEDO = {4};
        	ROUGHNESS = 1.0;
        {5}}}
        """;

    /// <summary>
    /// Returns null for billboard or untextured materials, and the caller then leaves that surface
    /// alone. When add is true, blend_add replaces the material's own blend mode.
    /// </summary>
    private static ShaderMaterial TransformShader(StandardMaterial3D material, bool add)
    {
        if (material.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled || material.AlbedoTexture == null) return null;
        var modes = new List<string> { add ? "blend_add" : material.BlendMode switch { BaseMaterial3D.BlendModeEnum.Add => "blend_add", BaseMaterial3D.BlendModeEnum.Sub => "blend_sub", _ => "blend_mix" } };
        modes.Add(material.CullMode switch { BaseMaterial3D.CullModeEnum.Back => "cull_back", BaseMaterial3D.CullModeEnum.Front => "cull_front", _ => "cull_disabled" });
        // Any depth draw mode other than Disabled, including Always, maps to depth_draw_opaque.
        modes.Add(material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled ? "depth_draw_never" : "depth_draw_opaque");
        // flags is the same list as modes, so the unshaded and fog flags join the render_mode
        // line.
        var flags = modes;
        if (material.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded) flags.Add("unshaded");
        if (material.DisableFog) flags.Add("fog_disabled");
        // Any filter not matched here, including the anisotropic ones, falls back to nearest; the
        // template always adds repeat_enable.
        var filter = material.TextureFilter switch { BaseMaterial3D.TextureFilterEnum.Linear => "filter_linear", BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps => "filter_nearest_mipmap", BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps => "filter_linear_mipmap", _ => "filter_nearest" };
        // Alpha scissor uses the material's threshold, written with a '.' decimal point.
        var alpha = material.Transparency switch { BaseMaterial3D.TransparencyEnum.Alpha => "\tALPHA = albedo.a * texel.a;\n", BaseMaterial3D.TransparencyEnum.AlphaScissor => $"\tALPHA = albedo.a * texel.a;\n\tALPHA_SCISSOR_THRESHOLD = {material.AlphaScissorThreshold.ToString("0.0########", System.Globalization.CultureInfo.InvariantCulture)};\n", _ => "" };
        // The vertex colour is decoded to linear only when the output isn't sRGB. Unshaded
        // materials route the texel-times-albedo product through solderen_encode, capped at 1.0,
        // and then solderen_out.
        var code = string.Format(TransformCode, string.Join(", ", flags), filter,
            material.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled ? "\tif (-VERTEX.z < distance_fade_min) { discard; }\n" : "",
            material.VertexColorIsSrgb ? "\tif (!OUTPUT_IS_SRGB) { colour.rgb = mix(pow((colour.rgb + vec3(0.055)) * (1.0 / (1.0 + 0.055)), vec3(2.4)), colour.rgb * (1.0 / 12.92), lessThan(colour.rgb, vec3(0.04045))); }\n" : "",
            material.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded ? "solderen_out(min(solderen_encode(albedo.rgb * texel.rgb), vec3(1.0)))" : "albedo.rgb * texel.rgb",
            alpha);
        // Only the texture is bound here; the other uniforms are set on every use, because one
        // cached shader serves many surfaces.
        var shader = new ShaderMaterial { Shader = new Shader { Code = DisplaySpace.WithFunctions(code) } };
        shader.SetShaderParameter("texture_albedo", material.AlbedoTexture);
        return shader;
    }

    /// <summary>
    /// The BackBufferCopy is added before the rect so that the rect's screen texture holds the
    /// whole drawn viewport. Each channel is rounded to 0..255 and floored to a multiple of
    /// keep_step. With step 8, 0.5 becomes 128, which gives 128/255, and 0.49 becomes 125, which
    /// gives 120/255. Both nodes are returned so the caller can adjust or remove them.
    /// </summary>
    private (BackBufferCopy, ColorRect) Quantizer()
    {
        var copy = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport };
        var quantize = new ColorRect { Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore };
        quantize.Material = new ShaderMaterial { Shader = new Shader { Code =
            """
            shader_type canvas_item;
            render_mode unshaded, blend_disabled;
            uniform sampler2D drawn : hint_screen_texture, filter_nearest, repeat_disable;
            uniform float keep_step = 8.0;
            uniform bool linear_canvas = false;
            void fragment() {
                vec3 c = clamp(texture(drawn, SCREEN_UV).rgb, 0.0, 1.0);
                // An HDR 2D canvas holds linear values: the display value is their sRGB encoding.
                if (linear_canvas) c = mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
                vec3 q = floor(floor(c * 255.0 + 0.5) / keep_step) * keep_step / 255.0;
                if (linear_canvas) q = mix(q / 12.92, pow((q + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), q));
                COLOR = vec4(q, 1.0);
            }
            """ } };
        quantize.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(copy);
        ScreenLayer.AddChild(quantize);
        return (copy, quantize);
    }

    /// <summary>The bits each colour channel keeps (0 when off — the display's, not the HUD's).</summary>
    public int ColourDepth => _colourDepthBits;
    /// <summary>
    /// The quantizer step in 0..255 units: 5 bits give 1 &lt;&lt; 3 = 8, 8 bits give 1, and 0 means
    /// off.
    /// </summary>
    private float ColourStep => _colourDepthBits == 0 ? 0 : 1 << (8 - _colourDepthBits);

    /// <summary>Draws the given actors under a colour transform: consts 02 (blend), 03/13 (add), 25/65 (no blend), with its palette hook (07/01).</summary>
    public void SetColourTransform(IEnumerable<string> actorIds, ColourTransform transform)
    {
        // Ids with no loaded actor are skipped without error.
        foreach (var id in actorIds)
        {
            if (!Actors.TryGetValue(id, out var actor)) continue;
            // Searches all descendants, including nodes the actor doesn't own, so that attached
            // meshes are included too.
            foreach (var mesh in actor.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            {
                if (mesh.Mesh == null) continue;
                for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                {
                    // Only surfaces whose mesh material is a StandardMaterial3D are transformed;
                    // any other surface keeps its current state.
                    if (mesh.Mesh.SurfaceGetMaterial(surface) is not StandardMaterial3D material) continue;
                    // An identity transform clears the override, which brings back the mesh's own
                    // material.
                    if (transform.Identity) { mesh.SetSurfaceOverrideMaterial(surface, null); continue; }
                    // The cache key pairs the material with the add flag, so the same material can
                    // hold both an add shader and a blend shader.
                    if (!_transformShaders.TryGetValue((material, transform.Add), out var shader))
                    {
                        // When the material can't be converted, nothing is cached and the surface
                        // is left as it is.
                        if (TransformShader(material, transform.Add) is not { } built) continue;
                        _transformShaders[(material, transform.Add)] = shader = built;
                    }
                    // These values are written on each call because the shader is shared: the last
                    // transform set on it holds for every surface that uses it.
                    shader.SetShaderParameter(TransformAlbedoParameter, material.AlbedoColor);
                    shader.SetShaderParameter(TransformUv1OffsetParameter, material.Uv1Offset);
                    shader.SetShaderParameter(TransformFadeParameter, material.DistanceFadeMinDistance);
                    shader.SetShaderParameter(PaletteScaleParameter, transform.Scale);
                    shader.SetShaderParameter(PaletteGreyParameter, transform.Grey);
                    shader.SetShaderParameter(PaletteOffsetParameter, transform.Offset);
                    shader.SetShaderParameter(PaletteFloorParameter, transform.Floor);
                    mesh.SetSurfaceOverrideMaterial(surface, shader);
                }
            }
        }
    }

    /// <summary>This actor's TMD surface: its material and node, per surface index, for command 1.</summary>
    public bool TryGetActorShape(string actor, out ActorShape shape) => _shapes.TryGetValue(actor, out shape);
    /// <summary>
    /// On first use, creates and stores an empty ActorShape, so later TryGetActorShape calls find
    /// it.
    /// </summary>
    private ActorShape Shape(string actor) => _shapes.TryGetValue(actor, out var shape) ? shape : _shapes[actor] = new ActorShape();

    /// <summary>The camera ease a script's CAMERA command names by code (04–07), or the plain one for another (codes 00–03).</summary>
    public CameraEase ScriptCurve(int ease) => ease < 4 ? new CameraEase((CameraEaseShape)(ease & 3), 0) : CameraCurves[ease - 4 & 3];

    /// <summary>What this scene is waiting on for commands' ticket-0 receipts (a diagnostics line).</summary>
    public string CommandWaits =>
        $"activity [{string.Join(", ", _activityWaits.ConvertAll(w => $"{w.Actor}:{w.Mask}={Activity(w.Actor)}"))}] camera [{string.Join(", ", _cameraStillWaits.ConvertAll(w => $"{w.Still:x}/{CameraStill:x}"))}] fade {_fadeWaits.Count} pictures {_pictureWaits.Count}";

    /// <summary>What an actor's VM-visible scene state is doing (diagnostics only — never fed back).</summary>
    public ActorActivity Activity(string actor) =>
        (ActorJobs.ContainsKey(actor) ? ActorActivity.Walking : 0)
        | (ActorHeadingJobs.ContainsKey(actor) ? ActorActivity.Turning : 0)
        | (IsRigAnimating(actor) ? ActorActivity.Animating : 0)
        | (_walks.TryGetValue(actor, out var walk) ? walk.Phase < 3 ? ActorActivity.Travelling : ActorActivity.Arriving : 0)
        | (_routes.ContainsKey(actor) ? ActorActivity.Routing : 0)
        | (_shapes.TryGetValue(actor, out var shape) ? (shape.ScaleTick < shape.ScaleTicks ? ActorActivity.Scaling : 0) | (shape.AnglesTick < shape.AnglesTicks ? ActorActivity.Shaping : 0) : 0);

    /// <summary>Whole 30 Hz ticks for a number of 30 Hz frames, rounding up — the PSX's unit of time.</summary>
    private static int FrameTicks(float frames, float ticksPerFrame) => (int)System.Math.Round(System.Math.Ceiling(frames - 1e-4) * ticksPerFrame);
}
