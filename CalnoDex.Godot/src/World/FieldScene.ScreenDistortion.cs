/*
 * Mixes fog into unshaded textured surfaces by giving them generated shader copies of their
 * materials, drives two full-screen effects on the screen layer (a twist that can capture the
 * current frame and an afterimage, and a wave distortion drawn on cached grid meshes), and loads a
 * sky dome from a document dictionary. Callers can wait on the distortion with receipts. These are
 * kept in a fixed pool of slots linked head to tail, with a free-index stack and a receipt-to-slot
 * dictionary. When the distortion stops at once, the waits move to a completion queue and their
 * callbacks run in the order they were added. PrepareScreenDistortion must build a grid size
 * before SetScreenDistortion or SetScreenDistortionWave can use it, and
 * PrepareScreenDistortionWaits must size the pool while no receipt is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using CalnoDex.Display;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>Fog mixed in display space: every unshaded, textured, fog-enabled surface of the geometry gets a shader
    /// copy of its material that mixes the fog colour into the finished colour, between near and far in inverse depth.
    /// Turning the fog off removes the copies again.</summary>
    public Error SetDisplayFog(Color colour, float near, float far, float nearDensity, float farDensity)
    {
        // The densities are checked as negated comparisons, so a NaN density fails both tests and
        // is rejected along with anything outside 0 to 1. The colour's alpha is not checked.
        if (!float.IsFinite(colour.R) || !float.IsFinite(colour.G) || !float.IsFinite(colour.B)
            || !float.IsFinite(near) || !float.IsFinite(far) || !(nearDensity >= 0f) || !(nearDensity <= 1f)
            || !(farDensity >= 0f) || !(farDensity <= 1f))
        {
            return Error.InvalidParameter;
        }

        // When this is false, fall and left become 0 and 1 so the scene colour shows in full, and
        // the loop below only takes existing copies off their surfaces.
        bool active = near > 0f && far > near && (nearDensity > 0f || farDensity > 0f);
        // fall and left are chosen so that left + fall / depth, the scene's share, equals 1 -
        // nearDensity at depth near and 1 - farDensity at depth far, linear in 1/depth. For near
        // 10, far 30, densities 0 and 0.6: fall = 10*30*0.6/20 = 9 and left = 1 - 0 - 0.9 = 0.1.
        // The share is 0.1 + 9/10 = 1 at depth 10 and 0.1 + 9/30 = 0.4 at depth 30.
        float fall = active ? near * far * (farDensity - nearDensity) / (far - near) : 0f;
        float left = active ? 1f - nearDensity - fall / near : 1f;
        // Searches the whole Geometry subtree, including nodes that have no owner.
        foreach (Node node in Geometry.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            if (node is not MeshInstance3D instance || instance.Mesh == null) { continue; }
            for (int surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
            {
                // Only StandardMaterial3D surfaces that are unshaded, take part in fog, have an
                // albedo texture and are not billboards are handled. Every other surface keeps
                // whatever it had.
                if (instance.Mesh.SurfaceGetMaterial(surface) is not StandardMaterial3D source
                    || source.ShadingMode != BaseMaterial3D.ShadingModeEnum.Unshaded || source.DisableFog
                    || source.AlbedoTexture == null || source.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled)
                {
                    continue;
                }
                // Copies are cached per source material, so surfaces that share a material also
                // share one copy. While the fog is off, no new copy is built.
                if (!_displayFogShaders.TryGetValue(source, out ShaderMaterial fog))
                {
                    if (!active) { continue; }
                    _displayFogShaders[source] = fog = DisplayFogShader(source);
                }

                // The source's albedo colour, UV offset and fade distance are copied on every
                // call, so changes made to the source after its copy was built still reach the
                // copy.
                fog.SetShaderParameter(TransformAlbedoParameter, source.AlbedoColor);
                fog.SetShaderParameter(TransformUv1OffsetParameter, source.Uv1Offset);
                fog.SetShaderParameter(TransformFadeParameter, source.DistanceFadeMinDistance);
                fog.SetShaderParameter(DisplayFogColourParameter, new Vector3(colour.R, colour.G, colour.B));
                fog.SetShaderParameter(DisplayFogLeftParameter, left);
                fog.SetShaderParameter(DisplayFogFallParameter, fall);
                // The override is only written when the slot is empty or already holds this copy.
                // An override placed by other code is left in place, whether the fog is on or off.
                if (instance.GetSurfaceOverrideMaterial(surface) == null
                    || instance.GetSurfaceOverrideMaterial(surface) == fog)
                {
                    instance.SetSurfaceOverrideMaterial(surface, active ? fog : null);
                }
            }
        }

        return Error.Ok;
    }

    /// <summary>
    /// Builds a spatial shader that repeats the source material's blend, cull, depth-draw, filter,
    /// transparency and distance-fade choices and then mixes in the fog by hand. The texture is
    /// bound here and the other uniforms are left for the caller to fill.
    /// </summary>
    private static ShaderMaterial DisplayFogShader(StandardMaterial3D material)
    {
        // Blend modes other than Add and Sub fall back to blend_mix. Any cull mode other than Back
        // or Front becomes cull_disabled, and every depth-draw mode except Disabled becomes
        // depth_draw_opaque.
        List<string> modes = [material.BlendMode switch
        {
            BaseMaterial3D.BlendModeEnum.Add => "blend_add",
            BaseMaterial3D.BlendModeEnum.Sub => "blend_sub",
            _ => "blend_mix",
        }];
        modes.Add(material.CullMode switch
        {
            BaseMaterial3D.CullModeEnum.Back => "cull_back",
            BaseMaterial3D.CullModeEnum.Front => "cull_front",
            _ => "cull_disabled",
        });
        modes.Add(material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled
            ? "depth_draw_never" : "depth_draw_opaque");
        modes.Add("unshaded");
        // Engine fog is turned off because the fragment stage mixes the fog colour itself.
        modes.Add("fog_disabled");
        // prepass refers to the same list as modes, so the prepass mode added below joins the
        // render_mode line written into the shader.
        List<string> prepass = modes;
        if (material.Transparency == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass)
        {
            prepass.Add("depth_prepass_alpha");
        }

        // Invariant culture keeps the decimal point a period in the generated shader code, and the
        // format keeps one for a whole threshold such as 0 or 1, so it stays a float literal.
        string threshold = material.AlphaScissorThreshold.ToString("0.0########", CultureInfo.InvariantCulture);
        // Nearest, the anisotropic modes and any other value all become filter_nearest.
        string filter = material.TextureFilter switch
        {
            BaseMaterial3D.TextureFilterEnum.Linear => "filter_linear",
            BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps => "filter_nearest_mipmap",
            BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps => "filter_linear_mipmap",
            _ => "filter_nearest",
        };
        // With AlphaDepthPrePass, a product at or above the threshold becomes fully opaque: with
        // threshold 0.5, 0.7 becomes 1.0 while 0.3 stays 0.3. Disabled and any other mode write no
        // ALPHA, so the surface stays opaque.
        string alpha = material.Transparency switch
        {
            BaseMaterial3D.TransparencyEnum.Alpha => "\tALPHA = albedo.a * texel.a;\n",
            BaseMaterial3D.TransparencyEnum.AlphaScissor =>
                $"\tALPHA = albedo.a * texel.a;\n\tALPHA_SCISSOR_THRESHOLD = {threshold};\n",
            BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass =>
                $"\tALPHA = albedo.a * texel.a >= {threshold} ? 1.0 : albedo.a * texel.a;\n",
            _ => "",
        };
        // The $$ raw string keeps single braces as shader braces and interpolates only
        // double-braced C# expressions. The vertex depth is kept at 0.001 or more so the fog_fall
        // / depth division cannot divide by zero. The fragment stage discards texels nearer than
        // the fade distance when fading is on, encodes the clamped colour with the sRGB curve,
        // mixes in the fog by the interpolated share, and hands the result to solderen_out.
        string code = $$"""
            shader_type spatial;
            render_mode {{string.Join(", ", prepass)}};
            uniform vec4 albedo : source_color = vec4(1.0);
            uniform sampler2D texture_albedo : source_color, {{filter}}, repeat_enable;
            uniform vec3 uv1_offset = vec3(0.0);
            uniform float distance_fade_min = 0.0;
            uniform vec3 fog_colour = vec3(1.0);
            uniform float fog_left = 1.0;
            uniform float fog_fall = 0.0;
            // The fog's share and the vertex's w, carried so their ratio spreads linearly across the screen, as the GS spreads it
            // (not corrected for perspective).
            varying vec2 scene_left;

            void vertex() {
                UV = UV + uv1_offset.xy;
            // The GS spreads a vertex's colour across the polygon as the display value it is: it is decoded per pixel, after.
                // The GS works the fog out at each vertex and spreads it across the polygon.
                float depth = max(-(MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).z, 0.001);
                scene_left = vec2(clamp(fog_left + fog_fall / depth, 0.0, 1.0) * depth, depth);
            }

            void fragment() {
            {{(material.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled
                ? "\tif (-VERTEX.z < distance_fade_min) { discard; }\n" : "")}}
                vec4 colour = COLOR;
            {{(material.VertexColorIsSrgb
                ? "\tif (!OUTPUT_IS_SRGB) { colour.rgb = mix(pow((colour.rgb + vec3(0.055)) * (1.0 / (1.0 + 0.055)), vec3(2.4)), colour.rgb * (1.0 / 12.92), lessThan(colour.rgb, vec3(0.04045))); }\n"
                : "")}}
                vec4 texel = texture(texture_albedo, UV) * colour;
                // The GS stops a texel times its colour at the brightest the screen shows, before the fog.
                vec3 lit = min(albedo.rgb * texel.rgb, vec3(1.0));
                vec3 shown = mix(1.055 * pow(lit, vec3(1.0 / 2.4)) - 0.055, lit * 12.92, lessThan(lit, vec3(0.0031308)));
                shown = mix(fog_colour, shown, scene_left.x / scene_left.y);
                // The display value the fog leaves: the albedo display space writes as it is, a linear buffer decoded (solderen_out).
                ALBEDO = solderen_out(shown);
            {{alpha}}}
            """;
        // The generated code calls solderen_out without defining it; it is wrapped by
        // DisplaySpace.WithFunctions before compiling.
        ShaderMaterial fogMaterial = new()
        {
            Shader = new Shader
            {
                Code = DisplaySpace.WithFunctions(code),
            },
        };
        // The texture is bound only here, when the copy is created. SetDisplayFog refreshes the
        // other uniforms on every call.
        fogMaterial.SetShaderParameter("texture_albedo", material.AlbedoTexture);
        return fogMaterial;
    }

    /// <summary>Receipts currently waiting on the distortion.</summary>
    public int ScreenDistortionWaitCount => _distortionWaitAddresses.Count;

    /// <summary>Reserves room for the given number of distortion receipts so waiting never allocates. Growing the
    /// room is only allowed while no receipt is outstanding.</summary>
    public void PrepareScreenDistortionWaits(int capacity)
    {
        // Capacities outside 1 to 16384 throw rather than return an error.
        if (capacity < 1 || capacity > 16384) { throw new ArgumentOutOfRangeException(nameof(capacity)); }
        // The pool never shrinks: a request at or below the current size changes nothing, even
        // while receipts are outstanding.
        if (_distortionWaits.Length >= capacity) { return; }
        // Growing replaces the slot array and the free stack outright, so indices held by pending
        // waits or queued completions would no longer match them.
        if (_distortionWaitAddresses.Count > 0 || _distortionCompletions.Count > 0 || _notifyingDistortion)
        {
            throw new InvalidOperationException("Prepare distortion receipts before starting events.");
        }

        _distortionWaits = new DistortionWait[capacity];
        _freeDistortionWaits = new int[capacity];
        _freeDistortionWaitCount = capacity;
        for (int index = 0; index < capacity; index++)
        {
            // The free list is a stack popped from its end, so it is filled in reverse. For
            // capacity 3 it holds [2, 1, 0], and the first wait takes slot 0, then slot 1.
            _freeDistortionWaits[index] = capacity - index - 1;
        }

        // Sizing the dictionary and the queue up front lets waits be added later without growing
        // either one.
        _distortionWaitAddresses.EnsureCapacity(capacity);
        _distortionCompletions.EnsureCapacity(capacity);
    }

    /// <summary>Builds the flat unit grid mesh the screen effects displace on the GPU, once per grid size.</summary>
    public Error PrepareScreenDistortion(Vector2I grid)
    {
        // Each axis may have 1 to 128 cells.
        if (grid.X < 1 || grid.X > 128 || grid.Y < 1 || grid.Y > 128) { return Error.InvalidParameter; }
        if (ScreenLayer == null) { CreateScreenLayer(); }
        // Meshes are cached per grid size, so repeat calls for a size that is already built only
        // make sure the screen layer exists.
        if (_distortionMeshes.ContainsKey(grid)) { return Error.Ok; }

        // A grid of X by Y cells has (X+1)(Y+1) vertices and 6 indices per cell. A 2 by 1 grid has
        // 6 vertices and 12 indices.
        Vector3[] vertices = new Vector3[(grid.X + 1) * (grid.Y + 1)];
        Vector2[] texels = new Vector2[vertices.Length];
        int[] indices = new int[grid.X * grid.Y * 6];
        for (int row = 0; row <= grid.Y; row++)
        {
            for (int column = 0; column <= grid.X; column++)
            {
                // Vertices are stored row by row, and each position in the unit square doubles as
                // its UV.
                int at = row * (grid.X + 1) + column;
                Vector2 uv = new((float)column / grid.X, (float)row / grid.Y);
                vertices[at] = new Vector3(uv.X, uv.Y, 0f);
                texels[at] = uv;
            }
        }

        for (int row = 0; row < grid.Y; row++)
        {
            for (int column = 0; column < grid.X; column++)
            {
                int at = row * (grid.X + 1) + column;
                int cell = (row * grid.X + column) * 6;
                // Each cell becomes two triangles: at, at+1, the vertex below, then at+1, the one
                // below that, the vertex below. In a grid 2 wide, the first cell gives 0, 1, 3 and
                // 1, 4, 3.
                indices[cell] = at;
                indices[cell + 1] = at + 1;
                indices[cell + 2] = at + grid.X + 1;
                indices[cell + 3] = at + 1;
                indices[cell + 4] = at + grid.X + 2;
                indices[cell + 5] = at + grid.X + 1;
            }
        }

        using Godot.Collections.Array surface = [];
        // AddSurfaceFromArrays expects an array with one slot per Mesh.ArrayType. Slots for types
        // not set here stay empty.
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = vertices;
        surface[(int)Mesh.ArrayType.TexUV] = texels;
        surface[(int)Mesh.ArrayType.Index] = indices;
        ArrayMesh mesh = new();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface);
        _distortionMeshes.Add(grid, mesh);
        return Error.Ok;
    }

    /// <summary>Starts the twist over the screen layer on a 64 by 64 grid. When held, the current frame is captured once
    /// and kept until the hold ends; a positive trail copies each applied frame's presentation for the afterimage.</summary>
    public Error SetScreenTwist(Vector2 frame, float turn, float gain, bool held, float trail = 0f)
    {
        // The frame must be positive on both axes, and gain and trail may not be negative. Any
        // finite turn is accepted.
        if (!frame.IsFinite() || frame.X <= 0f || frame.Y <= 0f || !float.IsFinite(turn) || !float.IsFinite(gain) || gain < 0f
            || !float.IsFinite(trail) || trail < 0f)
        {
            return Error.InvalidParameter;
        }
        if (ScreenLayer == null) { CreateScreenLayer(); }

        const int twistGrid = 64;
        // The twist always uses the 64 by 64 grid and builds it on first use.
        Error prepared = PrepareScreenDistortion(new Vector2I(twistGrid, twistGrid));
        if (prepared != Error.Ok) { return prepared; }

        ShaderMaterial material = (ShaderMaterial)ScreenTwist.Material;
        // The frame is captured only on the first held call. Later held calls keep that same
        // capture until a call without hold releases it.
        if (held && _twistHeld == null)
        {
            // When the renderer provides no rendering device, or the viewport texture has none
            // behind it, the call returns Unavailable before any uniform is changed.
            RenderingDevice device = RenderingServer.GetRenderingDevice();
            Rid source = device == null ? default : RenderingServer.TextureGetRdTexture(GetViewport().GetTexture().GetRid());
            if (device == null || !source.IsValid) { return Error.Unavailable; }
            RDTextureFormat format = device.TextureGetFormat(source);
            // The copy has the viewport texture's size and format and is made samplable and a
            // valid copy target. Texture2Drd wraps it so the material can bind it.
            _twistHeldRd = device.TextureCreate(new RDTextureFormat
            {
                Width = format.Width, Height = format.Height, Format = format.Format,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanCopyToBit,
            }, new RDTextureView());
            device.TextureCopy(source, _twistHeldRd, Vector3.Zero, Vector3.Zero,
                new Vector3(format.Width, format.Height, 1f), 0, 0, 0, 0);
            _twistHeld = new Texture2Drd { TextureRdRid = _twistHeldRd };
            material.SetShaderParameter(TwistHeldParameter, _twistHeld);
        }
        else if (!held)
        {
            ReleaseTwistHeld();
        }

        // The afterimage: a copy of this frame's presentation, recreated when the viewport's size or format changes.
        if (trail > 0f)
        {
            RenderingDevice device = RenderingServer.GetRenderingDevice();
            Rid source = device == null ? default : RenderingServer.TextureGetRdTexture(GetViewport().GetTexture().GetRid());
            if (device == null || !source.IsValid) { return Error.Unavailable; }
            RDTextureFormat format = device.TextureGetFormat(source);
            // The afterimage texture is rebuilt only when the viewport's size or format differs
            // from the stored copy. Otherwise it is reused, and the current frame is copied into
            // it on every call with a positive trail.
            if (_twistShown != null)
            {
                RDTextureFormat existing = device.TextureGetFormat(_twistShownRd);
                if (existing.Width != format.Width || existing.Height != format.Height || existing.Format != format.Format)
                {
                    ReleaseTwistShown();
                }
            }
            if (_twistShown == null)
            {
                _twistShownRd = device.TextureCreate(new RDTextureFormat
                {
                    Width = format.Width, Height = format.Height, Format = format.Format,
                    TextureType = RenderingDevice.TextureType.Type2D,
                    UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanCopyToBit,
                }, new RDTextureView());
                _twistShown = new Texture2Drd { TextureRdRid = _twistShownRd };
                material.SetShaderParameter(TwistShownParameter, _twistShown);
            }
            device.TextureCopy(source, _twistShownRd, Vector3.Zero, Vector3.Zero,
                new Vector3(format.Width, format.Height, 1f), 0, 0, 0, 0);
        }
        else
        {
            ReleaseTwistShown();
        }

        // The trail is limited to the frame on each axis: frame (8, 6) with trail 10 gives (8, 6).
        material.SetShaderParameter(TwistTrailParameter, new Vector2(Mathf.Min(trail, frame.X), Mathf.Min(trail, frame.Y)));
        material.SetShaderParameter(TwistHoldingParameter, held);
        material.SetShaderParameter(TwistFrameParameter, frame);
        material.SetShaderParameter(TwistTurnParameter, turn);
        material.SetShaderParameter(TwistGainParameter, gain);
        material.SetShaderParameter(WarpSizeParameter, GetViewport().GetVisibleRect().Size);

        // The mesh and visibility are set on every call, so a twist that was hidden shows again.
        ScreenTwist.Mesh = _distortionMeshes[new Vector2I(twistGrid, twistGrid)];
        ScreenTwist.Visible = true;
        return Error.Ok;
    }

    /// <summary>Hides the twist and releases the held and afterimage frames; the mesh stays prepared for the next
    /// twist.</summary>
    public void StopScreenTwist()
    {
        // ScreenTwist can be null before the screen layer exists. The release helpers return at
        // once when nothing is held.
        if (ScreenTwist != null) { ScreenTwist.Visible = false; }
        ReleaseTwistHeld();
        ReleaseTwistShown();
    }

    /// <summary>Whether the twist is drawn.</summary>
    public bool ScreenTwistShown => ScreenTwist is { Visible: true };

    /// <summary>
    /// Unbinds the captured frame from the material before freeing its rendering-device texture, so
    /// the material never points at a freed texture.
    /// </summary>
    private void ReleaseTwistHeld()
    {
        if (_twistHeld == null) { return; }
        ((ShaderMaterial)ScreenTwist.Material).SetShaderParameter(TwistHeldParameter, default(Variant));
        _twistHeld = null;
        if (_twistHeldRd.IsValid) { RenderingServer.GetRenderingDevice()?.FreeRid(_twistHeldRd); }
        _twistHeldRd = default;
    }

    /// <summary>
    /// Zeroes the trail along with the afterimage, so the shader gets no trail extent while no
    /// afterimage is bound.
    /// </summary>
    private void ReleaseTwistShown()
    {
        if (_twistShown == null) { return; }
        ShaderMaterial material = (ShaderMaterial)ScreenTwist.Material;
        material.SetShaderParameter(TwistShownParameter, default(Variant));
        material.SetShaderParameter(TwistTrailParameter, Vector2.Zero);
        _twistShown = null;
        if (_twistShownRd.IsValid) { RenderingServer.GetRenderingDevice()?.FreeRid(_twistShownRd); }
        _twistShownRd = default;
    }

    /// <summary>Starts a distortion on a prepared grid, ramping from the current wave to the given one over the
    /// ticks.</summary>
    public Error SetScreenDistortion(Vector2I grid, Vector2 amplitude, Vector2 frequency, Vector2 speed, int ticks)
    {
        // A tick count of 0 is accepted and runs as a one-tick ramp.
        if (!amplitude.IsFinite() || !frequency.IsFinite() || !speed.IsFinite() || ticks < 0) { return Error.InvalidParameter; }
        // An unprepared grid size returns Unconfigured. A prepared one means
        // PrepareScreenDistortion has already created the screen layer that ScreenWarp belongs to.
        if (!_distortionMeshes.TryGetValue(grid, out ArrayMesh mesh)) { return Error.Unconfigured; }

        ScreenWarp.Mesh = mesh;
        ScreenWarp.Visible = true;
        // The ramp starts from the wave fields as they are at this call, and Tick records the
        // presentation tick it counts from.
        WarpJob = new WarpTransition
        {
            Active = true,
            AmplitudeStart = WarpAmplitude, FrequencyStart = WarpFrequency, SpeedStart = WarpSpeed,
            AmplitudeEnd = amplitude, FrequencyEnd = frequency, SpeedEnd = speed,
            Tick = PresentationTick, Ticks = Math.Max(1, ticks),
        };
        return Error.Ok;
    }

    /// <summary>Sets the whole-screen displacement of the distortion.</summary>
    public Error SetScreenDistortionOffset(Vector2 offset)
    {
        if (!offset.IsFinite()) { return Error.InvalidParameter; }
        // Unlike the wave setters, the offset needs no prepared grid and creates the screen layer
        // if needed.
        if (ScreenLayer == null) { CreateScreenLayer(); }
        ((ShaderMaterial)ScreenWarp.Material).SetShaderParameter(WarpOffsetParameter, offset);
        return Error.Ok;
    }

    /// <summary>Sets the step the distortion's offset snaps to and whether it is pinned.</summary>
    public Error SetScreenDistortionQuantum(Vector2 quantum, bool pinned)
    {
        // A zero component is accepted; negatives and non-finite values are rejected.
        if (!quantum.IsFinite() || quantum.X < 0f || quantum.Y < 0f) { return Error.InvalidParameter; }
        if (ScreenLayer == null) { CreateScreenLayer(); }
        ShaderMaterial material = (ShaderMaterial)ScreenWarp.Material;
        material.SetShaderParameter(WarpQuantumParameter, quantum);
        material.SetShaderParameter(WarpPinnedParameter, pinned);
        return Error.Ok;
    }

    /// <summary>The snap applied to the offset above; zero and unpinned without a distortion material.</summary>
    public (Vector2 Quantum, bool Pinned) ScreenDistortionQuantum
    {
        get
        {
            // The getter never creates the screen layer, and returns zero and unpinned until one
            // exists.
            if (ScreenWarp?.Material is not ShaderMaterial material)
            {
                return (Vector2.Zero, false);
            }
            return (material.GetShaderParameter(WarpQuantumParameter).AsVector2(),
                material.GetShaderParameter(WarpPinnedParameter).AsBool());
        }
    }

    /// <summary>The current whole-screen displacement; zero without a distortion material.</summary>
    public Vector2 ScreenDistortionOffset => (ScreenWarp?.Material as ShaderMaterial)
        ?.GetShaderParameter(WarpOffsetParameter).AsVector2() ?? Vector2.Zero;

    /// <summary>Sets the running wave's phase, wrapped to a full turn.</summary>
    public Error SetScreenDistortionPhase(Vector2 phase)
    {
        if (!phase.IsFinite()) { return Error.InvalidParameter; }
        // PosMod wraps into the range 0 up to Tau: -1 becomes about 5.283 and 7 becomes about
        // 0.717.
        WarpPhase = new Vector2(Mathf.PosMod(phase.X, Mathf.Tau), Mathf.PosMod(phase.Y, Mathf.Tau));
        return Error.Ok;
    }

    /// <summary>Shows a distortion on a prepared grid at a fixed wave: no ramp, no speed, the phase wrapped to a full
    /// turn.</summary>
    public Error SetScreenDistortionWave(Vector2I grid, Vector2 amplitude, Vector2 frequency, Vector2 phase)
    {
        if (!amplitude.IsFinite() || !frequency.IsFinite() || !phase.IsFinite()) { return Error.InvalidParameter; }
        if (!_distortionMeshes.TryGetValue(grid, out ArrayMesh mesh)) { return Error.Unconfigured; }
        ScreenWarp.Mesh = mesh;
        ScreenWarp.Visible = true;
        // Clearing the transition stops an earlier ramp from carrying on over the fixed wave set
        // here.
        WarpJob = default;
        WarpAmplitude = amplitude;
        WarpFrequency = frequency;
        WarpSpeed = Vector2.Zero;
        WarpPhase = new Vector2(Mathf.PosMod(phase.X, Mathf.Tau), Mathf.PosMod(phase.Y, Mathf.Tau));
        return Error.Ok;
    }

    /// <summary>Ends the distortion. Zero ticks hides it at once and completes every waiting receipt;
    /// <paramref name="release"/> also drops the mesh. Otherwise the current wave ramps down over the ticks.</summary>
    public Error StopScreenDistortion(int ticks = 0, bool release = false)
    {
        // Dropping the mesh is only allowed with an immediate stop. Without a distortion node
        // there is nothing to stop, and the call succeeds.
        if (ticks < 0 || (release && ticks > 0)) { return Error.InvalidParameter; }
        if (ScreenWarp == null) { return Error.Ok; }
        if (ticks == 0)
        {
            ScreenWarp.Visible = false;
            WarpJob = default;
            if (release) { ScreenWarp.Mesh = null; }
            // The distortion is hidden before the waits finish, so a callback that waits again
            // completes at once instead of queuing.
            FinishScreenDistortionWaits();
        }
        else
        {
            // The end values are left at their defaults, so the wave ramps from its current state
            // toward zero, and the Stop flag marks the ramp as ending the distortion.
            WarpJob = new WarpTransition
            {
                Active = true,
                AmplitudeStart = WarpAmplitude, FrequencyStart = WarpFrequency, SpeedStart = WarpSpeed,
                Tick = PresentationTick, Ticks = ticks, Stop = true,
            };
        }
        return Error.Ok;
    }

    /// <summary>
    /// Registers a callback to run when the distortion ends. A receipt must be awaited and may wait
    /// only once at a time.
    /// </summary>
    public Error WaitForScreenDistortion(in PresentationReceipt receipt,
        ScreenDistortionCompletion completed)
    {
        if (!receipt.Awaited || completed == null || _distortionWaitAddresses.ContainsKey(receipt))
        {
            return Error.InvalidParameter;
        }
        // Queued completions count against the pool as well as pending waits, so the call returns
        // OutOfMemory even when the callback would have run at once.
        if (_distortionWaitAddresses.Count + _distortionCompletions.Count >= _distortionWaits.Length)
        {
            return Error.OutOfMemory;
        }
        // With no distortion showing, the callback runs now, takes no slot and gives Error.Ok.
        if (ScreenWarp == null || !ScreenWarp.Visible)
        {
            completed(in receipt);
            return Error.Ok;
        }

        // Pops a free slot and appends it at the tail, so waits finish in the order they were
        // added. The dictionary maps each receipt to its slot for cancelling.
        int index = _freeDistortionWaits[--_freeDistortionWaitCount];
        _distortionWaits[index] = new DistortionWait
        {
            Receipt = receipt, Completed = completed,
            Previous = _distortionWaitTail, Next = -1,
        };
        if (_distortionWaitTail >= 0) { _distortionWaits[_distortionWaitTail].Next = index; }
        else { _distortionWaitHead = index; }
        _distortionWaitTail = index;
        _distortionWaitAddresses.Add(receipt, index);
        return Error.Ok;
    }

    /// <summary>
    /// Unlinks the slot from its neighbours, moving the head or tail when it sits at an end, then
    /// returns the index to the free stack. Returns false for a receipt that is not waiting.
    /// </summary>
    public bool CancelScreenDistortionWait(in PresentationReceipt receipt)
    {
        if (!_distortionWaitAddresses.Remove(receipt, out int index)) { return false; }
        ref DistortionWait wait = ref _distortionWaits[index];
        if (wait.Previous >= 0) { _distortionWaits[wait.Previous].Next = wait.Next; }
        else { _distortionWaitHead = wait.Next; }
        if (wait.Next >= 0) { _distortionWaits[wait.Next].Previous = wait.Previous; }
        else { _distortionWaitTail = wait.Previous; }
        // Clearing the slot drops its reference to the callback.
        wait = default;
        _freeDistortionWaits[_freeDistortionWaitCount++] = index;
        return true;
    }

    /// <summary>
    /// Moves every wait to the completion queue before calling any callback, so callbacks that add
    /// or cancel waits cannot disturb the list walk.
    /// </summary>
    private void FinishScreenDistortionWaits()
    {
        while (_distortionWaitHead >= 0)
        {
            // The copy is taken first because the cancel below clears the slot.
            DistortionWait wait = _distortionWaits[_distortionWaitHead];
            CancelScreenDistortionWait(in wait.Receipt);
            _distortionCompletions.Enqueue((wait.Receipt, wait.Completed));
        }

        // A nested call made from inside a callback only queues its completions, and the outer
        // loop delivers them in order.
        if (_notifyingDistortion) { return; }
        _notifyingDistortion = true;
        try
        {
            while (_distortionCompletions.TryDequeue(out var pending))
            {
                pending.Completed(in pending.Receipt);
            }
        }
        finally
        {
            // The flag is reset even when a callback throws. Completions still queued stay there
            // for the next call.
            _notifyingDistortion = false;
        }
    }

    /// <summary>Loads the sky dome from the document: five colour bands blended by the view's pitch around a ring,
    /// drawn on a full-screen quad at the far plane behind everything else. No dome entry means no dome.</summary>
    private Error LoadDome(Godot.Collections.Dictionary document)
    {
        // A document without a dome leaves _dome null, as does a failed load.
        _dome = null;
        if (document.GetValueOrDefault("sky_dome").VariantType != Variant.Type.Dictionary)
        {
            return Error.Ok;
        }

        Godot.Collections.Dictionary dome = document["sky_dome"].AsGodotDictionary();
        Godot.Collections.Array colours = dome["colours"].AsGodotArray();
        // Exactly five colours are required.
        if (colours.Count != 5)
        {
            return Error.InvalidData;
        }

        // The quad's corners go straight to clip space at the far plane. Each pixel becomes a view
        // direction on a sphere of radius lines across the screen height, and its world-space up
        // component selects a band. Bands go from 0 at the top to 4 at the bottom, and bands[2] is
        // the colour at the horizon. With ring 0.5 and up 0.75, the colour lies halfway between
        // bands[1] and bands[0].
        Shader shader = new()
        {
            Code = DisplaySpace.WithFunctions("""
                shader_type spatial;
                render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled;
                uniform vec3 bands[5];
                uniform float ring;
                uniform float radius;
                uniform float lines;

                void vertex() {
                    POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);
                }

                void fragment() {
                    vec2 p=(SCREEN_UV-0.5)*vec2(lines*VIEWPORT_SIZE.x/VIEWPORT_SIZE.y,lines)/radius;
                    vec3 view=vec3(p.x,-p.y,-sqrt(max(0.0,1.0-dot(p,p))));
                    float up=normalize(mat3(INV_VIEW_MATRIX)*view).y;
                    vec3 c;
                    if(up>ring){c=mix(bands[1],bands[0],(up-ring)/(1.0-ring));}
                    else if(up>0.0){c=mix(bands[2],bands[1],up/ring);}
                    else if(up>-ring){c=mix(bands[2],bands[3],-up/ring);}
                    else {c=mix(bands[3],bands[4],(-up-ring)/(1.0-ring));}
                    ALBEDO=solderen_out(solderen_encode(c));
                }
                """),
        };
        // -128 is the lowest render priority Godot allows for a material.
        ShaderMaterial material = new() { Shader = shader, RenderPriority = -128 };
        for (int i = 0; i < 5; i++)
        {
            Godot.Collections.Array colour = colours[i].AsGodotArray();
            // Channels are read as 0 to 255 integers and scaled, so [255, 128, 0] becomes about
            // (1, 0.502, 0). They are kept in _domeBands, and this method does not set the bands
            // uniform itself.
            _domeBands[i] = new Vector3(colour[0].AsInt32(), colour[1].AsInt32(), colour[2].AsInt32()) / 255f;
        }
        material.SetShaderParameter("ring", dome.GetValueOrDefault("ring", 0.5).AsSingle());
        material.SetShaderParameter("radius", dome.GetValueOrDefault("radius", 409).AsSingle());
        material.SetShaderParameter("lines", dome.GetValueOrDefault("lines", 224).AsSingle());
        // The quad's real vertices sit in clip space, so its own bounds say nothing about where it
        // shows. The very large custom AABB keeps frustum culling from dropping it.
        _dome = new MeshInstance3D
        {
            Name = "Dome",
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            MaterialOverride = material,
            CustomAabb = new Aabb(new Vector3(-100000f, -100000f, -100000f), new Vector3(200000f, 200000f, 200000f)),
        };
        AddChild(_dome);
        // The initial colour transform goes through SetDomeTransform once the node is in the tree.
        SetDomeTransform(new ColourTransform(1f, 0f, Vector3.Zero, Vector3.Zero, false));
        return Error.Ok;
    }
}
