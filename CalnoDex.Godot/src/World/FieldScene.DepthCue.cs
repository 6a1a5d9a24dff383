/*
 * Advances per-tick actor commands, fires queued wait callbacks, sets up per-actor deformation
 * channels, and swaps marked standard materials on primary mesh views for a generated depth-cue
 * shader. Walks run through three phases (face, glide, final turn), routes step toward each point
 * in turn, and shapes interpolate angles and scale while a sway counter rises and falls. Depth
 * cueing depends on call order: materials are first marked with MarkDepthCued or InheritDepthCue,
 * and PresentDepthCue then binds the marked ones by (view, surface) in _depthCueBindings, with
 * shaders cached per variant. ReleaseDepthCue puts back the saved overrides, and CreateScreenLayer
 * builds the overlay stack.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using Godot;
using Godot.Collections;
using CalnoDex.Display;
using CalnoDex.Field;
using CalnoDex.Flow;
using CalnoDex.Host;
using ColorArray = Godot.Collections.Array<Godot.Color>;
using Vector2Array = Godot.Collections.Array<Godot.Vector2>;
using Vector3Array = Godot.Collections.Array<Godot.Vector3>;
using VariantArray = Godot.Collections.Array<Godot.Variant>;

namespace CalnoDex.World;

public partial class FieldScene : Godot.Node3D, IFieldPresentation
{
    private void AdvanceCommands()
    {
        // Phases are checked in sequence rather than with else-if, so one tick can move a walk
        // through several of them. For example, if phase 3 starts no turn and no heading job
        // remains, the walk is removed in the same tick its glide ended.
        foreach (var (id, walk) in _walks)
        {
            if (!Actors.ContainsKey(id))
            {
                _walks.Remove(id);
                continue;
            }
            // Phase 1 waits for the facing turn to finish before the glide starts.
            if (walk.Phase == 1 && !ActorHeadingJobs.ContainsKey(id))
            {
                walk.Phase = 2;
                Glide(id, walk.Destination, walk.FramesPerUnit, walk.TicksPerFrame);
            }
            // Phase 2 ends once the glide job is gone. A final turn happens only when the walk
            // carries a heading.
            if (walk.Phase == 2 && !ActorJobs.ContainsKey(id))
            {
                walk.Phase = 3;
                if (walk.Heading is float heading)
                    Turn(id, heading, 0, walk.FramesPerTurn, walk.TicksPerFrame);
            }
            if (walk.Phase == 3 && !ActorHeadingJobs.ContainsKey(id))
                _walks.Remove(id);
        }

        foreach (var (id, route) in _routes)
        {
            if (!Actors.TryGetValue(id, out Node3D actor))
            {
                _routes.Remove(id);
                continue;
            }
            // The distance is measured on the XZ plane only. The step direction still uses the
            // full delta divided by that horizontal distance.
            Vector3 delta = route.Points[0] - actor.Position;
            float distance = new Vector2(delta.X, delta.Z).Length();
            // The actor turns to face the point only while it is more than 1/18 of the pace away,
            // so the snapping step does not re-aim it. Atan2(X, Z) measures the angle from +Z
            // toward +X.
            if (distance > route.Pace / 18f)
                UpdateCharacterDirection(id, false, Mathf.Atan2(delta.X, delta.Z), null);
            // Example with pace 1 and a point 2.5 away: the actor moves 1 per tick, and on the
            // third tick the distance is 0.5, which is within the pace, so it lands exactly on the
            // point.
            if (distance <= route.Pace)
            {
                actor.Position = route.Points[0];
                route.Points.RemoveAt(0);
                if (route.Points.Count == 0)
                    _routes.Remove(id);
            }
            else
            {
                actor.Position += delta / distance * route.Pace;
            }
            // Every tick that any route moves sets this flag.
            _presentationDirty = true;
        }

        foreach (var (id, shape) in _shapes)
        {
            if (!Actors.ContainsKey(id))
            {
                _shapes.Remove(id);
                continue;
            }
            bool changed = false;
            // Each tick adds one to the counter, and the value lerps by tick/ticks, ending exactly
            // on the target. With 4 ticks the fractions are 0.25, 0.5, 0.75 and 1.
            if (shape.AnglesTick < shape.AnglesTicks)
            {
                int tick = ++shape.AnglesTick;
                shape.Angles = shape.AnglesFrom.Lerp(shape.AnglesTo, (float)tick / shape.AnglesTicks);
                changed = true;
            }
            if (shape.ScaleTick < shape.ScaleTicks)
            {
                int tick = ++shape.ScaleTick;
                shape.Scale = shape.ScaleFrom.Lerp(shape.ScaleTo, (float)tick / shape.ScaleTicks);
                changed = true;
            }
            if (shape.SwayPeriod != 0)
            {
                // Subtracting the step length keeps any excess ticks instead of dropping them.
                // SwayCount runs as a triangle 0→Period→0: with Period 3 it goes 1, 2, 3 (turns to
                // falling), 2, 1, 0 (turns to rising).
                if (++shape.SwayTicks >= shape.SwayTicksPerStep)
                {
                    shape.SwayTicks -= shape.SwayTicksPerStep;
                    changed = true;
                    if (!shape.SwayFalling)
                    {
                        if (++shape.SwayCount >= shape.SwayPeriod)
                        {
                            shape.SwayCount = shape.SwayPeriod;
                            shape.SwayFalling = true;
                        }
                    }
                    else if (--shape.SwayCount <= 0)
                    {
                        shape.SwayCount = 0;
                        shape.SwayFalling = false;
                    }
                }
            }
            else if (shape.SwayCount != 0)
            {
                shape.SwayCount = 0;
                changed = true;
            }
            // The body is rebuilt only when a value actually moved this tick.
            if (changed)
                SetActorBody(id, shape.Body);
        }

        // Each entry is removed before its callback runs, and the decremented index keeps the loop
        // aligned. Entries a callback appends are seen later in the same pass, because Count is
        // read again on every iteration.
        for (int i = 0; i < _fadeWaits.Count; i++)
        {
            var (receipt, callback) = _fadeWaits[i];
            if (!ScreenFading)
            {
                _fadeWaits.RemoveAt(i--);
                callback(receipt);
            }
        }
        for (int i = 0; i < _pictureWaits.Count; i++)
        {
            var (receipt, callback) = _pictureWaits[i];
            if (ScreenPicturesIdle)
            {
                _pictureWaits.RemoveAt(i--);
                callback(receipt);
            }
        }
        for (int i = 0; i < _cameraStillWaits.Count; i++)
        {
            var (receipt, mask, callback) = _cameraStillWaits[i];
            // Every bit in the mask must be still. A partial match keeps waiting.
            if ((CameraStill & mask) == mask)
            {
                _cameraStillWaits.RemoveAt(i--);
                callback(receipt);
            }
        }
        for (int i = 0; i < _activityWaits.Count; i++)
        {
            var (receipt, actorId, activity, callback) = _activityWaits[i];
            // A wait ends when the actor no longer exists or when none of the watched activity
            // bits remain active.
            if (!Actors.ContainsKey(actorId) || (Activity(actorId) & activity) == 0)
            {
                _activityWaits.RemoveAt(i--);
                callback(receipt);
            }
        }
    }

    public Error PrepareActorDeformation(string actorId, int channels)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        // The valid range is 1 to 1024 channels.
        if (channels < 1 || channels > 1024)
            return Error.InvalidParameter;
        // An existing state is reused when it has at least the requested channels. For example,
        // with 8 channels a request for 4 returns Ok, but a request for 16 returns
        // InvalidParameter and leaves the state unchanged.
        if (_actorDeformations.TryGetValue(actorId, out ActorDeformationState existing))
            return existing.Channels < channels ? Error.InvalidParameter : Error.Ok;

        var state = new ActorDeformationState(channels);
        // The state binds only to the actor's first primary MeshInstance3D view. If there is none,
        // it is stored unbound.
        foreach (var (owner, view, _, primary) in _modelViews)
        {
            if (owner == actorId && primary && view is MeshInstance3D mesh)
            {
                state.Bind(mesh);
                break;
            }
        }
        _actorDeformations.Add(actorId, state);
        return Error.Ok;
    }

    public Error SetActorDeformation(string actorId, int channel, float weight)
    {
        // A channel cannot be set until PrepareActorDeformation has created the actor's state.
        if (!_actorDeformations.TryGetValue(actorId, out ActorDeformationState state))
            return Error.Unconfigured;
        return state.Set(channel, weight);
    }

    public ModelDepthCue? DepthCue { get; private set; }

    /// <summary>
    /// Counts bound (view, surface) pairs, not views.
    /// </summary>
    public int DepthCuedSurfaces => _depthCueBindings.Count;

    public Error SetModelDepthCue(ModelDepthCue? cue)
    {
        // An invalid cue is rejected before DepthCue changes.
        if (cue.HasValue && !cue.Value.IsValid)
            return Error.InvalidParameter;
        DepthCue = cue;
        // Clearing the cue restores the saved overrides on every bound surface.
        if (!cue.HasValue)
            ReleaseDepthCue(null);
        else
            PresentDepthCue();
        return Error.Ok;
    }

    private void MarkDepthCued(StandardMaterial3D material)
    {
        // The walk follows the NextPass chain and stops at the first pass that is not a
        // StandardMaterial3D.
        for (StandardMaterial3D pass = material; pass != null; pass = pass.NextPass as StandardMaterial3D)
            _depthCueMaterials.Add(pass);
    }

    private void InheritDepthCue(Material[] sources, StandardMaterial3D[] copies)
    {
        // Sources and copies are matched by index. Any extra entries in the longer array are
        // ignored.
        for (int i = 0; i < copies.Length && i < sources.Length; i++)
        {
            if (sources[i] is StandardMaterial3D source && _depthCueMaterials.Contains(source))
                _depthCueMaterials.Add(copies[i]);
        }
    }

    /// <summary>
    /// A null view releases every binding.
    /// </summary>
    private void ReleaseDepthCue(MeshInstance3D view)
    {
        List<(MeshInstance3D, int)> released = null;
        foreach (var (key, binding) in _depthCueBindings)
        {
            var (instance, surface) = key;
            if (view != null && instance != view)
                continue;
            // The saved override goes back only if the view still exists, keeps the same mesh and
            // still shows this binding's cue material. Otherwise whatever is there now stays. The
            // binding is dropped either way.
            if (GodotObject.IsInstanceValid(instance)
                && instance.Mesh == binding.Mesh
                && surface < instance.GetSurfaceOverrideMaterialCount()
                && instance.GetSurfaceOverrideMaterial(surface) == binding.Cue)
            {
                instance.SetSurfaceOverrideMaterial(surface, binding.Override);
            }
            (released ??= new List<(MeshInstance3D, int)>()).Add(key);
        }
        // Keys are collected first and removed afterwards, outside the enumeration.
        if (released != null)
        {
            foreach (var key in released)
                _depthCueBindings.Remove(key);
        }
    }

    /// <summary>
    /// Reduces a material to the render settings that change the generated shader code, so
    /// materials that differ only in uniforms share one shader.
    /// </summary>
    private static DepthCueVariant VariantOf(StandardMaterial3D material)
    {
        BaseMaterial3D.TransparencyEnum transparency = material.Transparency;
        bool alpha = transparency == BaseMaterial3D.TransparencyEnum.Alpha;
        // A non-mix blend is kept only with plain Alpha transparency. Every other case blends as
        // Mix.
        BaseMaterial3D.BlendModeEnum blend = alpha
            && material.BlendMode is BaseMaterial3D.BlendModeEnum.Add or BaseMaterial3D.BlendModeEnum.Sub or BaseMaterial3D.BlendModeEnum.Mul
            ? material.BlendMode
            : BaseMaterial3D.BlendModeEnum.Mix;
        BaseMaterial3D.CullModeEnum cull = material.CullMode is BaseMaterial3D.CullModeEnum.Back or BaseMaterial3D.CullModeEnum.Front
            ? material.CullMode
            : BaseMaterial3D.CullModeEnum.Disabled;
        BaseMaterial3D.DepthDrawModeEnum depth = material.DepthDrawMode is BaseMaterial3D.DepthDrawModeEnum.Always or BaseMaterial3D.DepthDrawModeEnum.Disabled
            ? material.DepthDrawMode
            : BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly;
        bool linear = material.TextureFilter is BaseMaterial3D.TextureFilterEnum.Linear
            or BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps
            or BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
        // Scissor and depth-prepass modes pass through unchanged, Alpha stays Alpha, and any other
        // transparency becomes Disabled.
        BaseMaterial3D.TransparencyEnum cut = transparency is BaseMaterial3D.TransparencyEnum.AlphaScissor or BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass
            ? transparency
            : alpha ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled;
        return new DepthCueVariant(blend, cull, depth, linear, cut);
    }

    private Shader DepthCueShader(DepthCueVariant variant)
    {
        // One compiled shader is kept per variant for the life of the scene.
        if (_depthCueShaders.TryGetValue(variant, out Shader cached))
            return cached;

        string blend = variant.Blend switch
        {
            BaseMaterial3D.BlendModeEnum.Add => "add",
            BaseMaterial3D.BlendModeEnum.Sub => "sub",
            BaseMaterial3D.BlendModeEnum.Mul => "mul",
            _ => "mix",
        };
        string cull = variant.Cull switch
        {
            BaseMaterial3D.CullModeEnum.Back => "back",
            BaseMaterial3D.CullModeEnum.Front => "front",
            _ => "disabled",
        };
        string depth = variant.Depth switch
        {
            BaseMaterial3D.DepthDrawModeEnum.Always => "always",
            BaseMaterial3D.DepthDrawModeEnum.Disabled => "never",
            _ => "opaque",
        };
        string filter = variant.Linear ? "linear" : "nearest";
        // Scissor mode hands the threshold to the renderer. Depth-prepass mode makes texels at or
        // above the threshold fully opaque and adds depth_prepass_alpha.
        string scissor = variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaScissor
            ? "ALPHA_SCISSOR_THRESHOLD=alpha_scissor_threshold;"
            : variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass ? "ALPHA=ALPHA>=alpha_scissor_threshold?1.0:ALPHA;" : "";
        string prepass = variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass ? ",depth_prepass_alpha" : "";
        // Alpha is written only when the variant is not opaque.
        string alpha = variant.Cut == BaseMaterial3D.TransparencyEnum.Disabled ? "" : "ALPHA=texel.a*albedo.a;";

        // The cue factor is p = clamp(bias + scale / view depth). For example, bias 0 and scale 10
        // at depth 20 give p = 0.5, halfway from the near to the far colour. A white texel (31)
        // under colour 0.5 (64) gives floor(31·64/128) = 15, shown as 120/255.
        string code =
            $"shader_type spatial;\r\n" +
            $"render_mode unshaded,fog_disabled,blend_{blend},cull_{cull},depth_draw_{depth}{prepass};\r\n" +
            $"uniform sampler2D albedo_texture:filter_{filter},repeat_disable;\r\n" +
            $"uniform vec4 albedo:source_color=vec4(1.0);\r\n" +
            $"uniform vec3 uv1_offset=vec3(0.0);\r\n" +
            $"uniform vec3 uv1_scale=vec3(1.0);\r\n" +
            $"uniform float alpha_scissor_threshold=0.5;\r\n" +
            $"uniform vec3 cue_near=vec3(1.0);\r\n" +
            $"uniform vec3 cue_far=vec3(1.0);\r\n" +
            $"uniform float cue_bias=0.0;\r\n" +
            $"uniform float cue_scale=0.0;\r\n" +
            $"varying float view_depth;\r\n" +
            $"void vertex(){{UV=UV*uv1_scale.xy+uv1_offset.xy;view_depth=-(MODELVIEW_MATRIX*vec4(VERTEX,1.0)).z;}}\r\n" +
            $"// The texel as stored (display values: the sampler has no colour hint, so neither renderer converts it), modulated as\r\n" +
            $"// a 15-bit GPU does (5-bit texel times the 8-bit colour over 128, at most 31, shown as the value shifted left 3);\r\n" +
            $"// decoded to linear only where the output is linear (OUTPUT_IS_SRGB false: Forward+ and Mobile).\r\n" +
            $"void fragment(){{\r\n" +
            $"    vec4 texel=texture(albedo_texture,UV);\r\n" +
            $"    vec3 shown=clamp(texel.rgb,0.0,1.0);\r\n" +
            $"    float p=clamp(cue_bias+cue_scale/max(view_depth,1e-6),0.0,1.0);\r\n" +
            $"    vec3 texel5=floor(shown*31.0+0.5),colour=floor(mix(cue_near,cue_far,p)*128.0+0.5);\r\n" +
            $"    vec3 cued=min(floor(texel5*colour/128.0),31.0)*8.0/255.0;\r\n" +
            $"    vec3 decoded=OUTPUT_IS_SRGB?cued:mix(cued/12.92,pow((cued+0.055)/1.055,vec3(2.4)),step(vec3(0.04045),cued));\r\n" +
            $"    // Display space: the cued value times the albedo colour as stored (display values throughout).\r\n" +
            $"    ALBEDO=OUTPUT_IS_SRGB?solderen_shown(decoded*albedo.rgb):solderen_display_space?cued*solderen_in(albedo.rgb):decoded*albedo.rgb;{alpha}{scissor}\r\n" +
            $"}}";

        // The code is passed through WithOrdering before it is compiled.
        var shader = new Shader { Code = WithOrdering(code) };
        _depthCueShaders[variant] = shader;
        return shader;
    }

    private void PresentDepthCue()
    {
        // With no cue set, any remaining bindings are released.
        if (DepthCue is not ModelDepthCue cue)
        {
            if (_depthCueBindings.Count != 0)
                ReleaseDepthCue(null);
            return;
        }
        // When nothing is marked, existing bindings are left as they are.
        if (_depthCueMaterials.Count == 0)
            return;

        List<(MeshInstance3D, int)> stale = null;
        // Bindings whose view has been freed are dropped without any restore, since there is
        // nothing left to restore to.
        foreach (var key in _depthCueBindings.Keys)
        {
            if (!GodotObject.IsInstanceValid(key.Item1))
                (stale ??= new List<(MeshInstance3D, int)>()).Add(key);
        }
        if (stale != null)
        {
            foreach (var key in stale)
                _depthCueBindings.Remove(key);
        }

        var near = new Vector3(cue.Near.R, cue.Near.G, cue.Near.B);
        var far = new Vector3(cue.Far.R, cue.Far.G, cue.Far.B);
        foreach (var (_, node, _, primary) in _modelViews)
        {
            if (!primary || node is not MeshInstance3D view)
                continue;
            Mesh mesh = GodotObject.IsInstanceValid(view) ? view.Mesh : null;
            if (mesh == null || !GodotObject.IsInstanceValid(view))
                continue;

            int surfaces = mesh.GetSurfaceCount();
            for (int surface = 0; surface < surfaces; surface++)
            {
                var key = (view, surface);
                // A binding is discarded without restoring when its mesh changed or when something
                // else replaced the cue override. The surface is then bound again from its current
                // material.
                if (_depthCueBindings.TryGetValue(key, out DepthCueBinding binding)
                    && (binding.Mesh != mesh || view.GetSurfaceOverrideMaterial(surface) != binding.Cue))
                {
                    _depthCueBindings.Remove(key);
                    binding = null;
                }

                if (binding == null)
                {
                    Material assigned = view.GetSurfaceOverrideMaterial(surface);
                    Material restore = assigned;
                    // When OrderedSource succeeds, its source picks the material to mirror, and
                    // its override is what release will later put back.
                    if (OrderedSource(view, surface, assigned, out var orderedSource, out var orderedOverride))
                    {
                        assigned = orderedSource;
                        restore = orderedOverride;
                    }
                    // The override takes precedence over the mesh surface material. Only marked
                    // StandardMaterial3D materials get a cue.
                    if ((assigned ?? mesh.SurfaceGetMaterial(surface)) is not StandardMaterial3D material
                        || !_depthCueMaterials.Contains(material))
                        continue;

                    binding = new DepthCueBinding { Source = material, Override = restore, Mesh = mesh, Cue = new ShaderMaterial() };
                    // For views not in _orderedViews, the order-rule instance parameter is zeroed.
                    // _orderedInstances tracks the last value so the parameter is set only when it
                    // is nonzero.
                    if (!_orderedViews.Contains(view))
                    {
                        if (!_orderedInstances.TryGetValue(view, out OrderedInstance ordered))
                            _orderedInstances[view] = ordered = new OrderedInstance();
                        if (ordered.Rule != 0f)
                        {
                            view.SetInstanceShaderParameter(OrderRuleParameter, 0f);
                            ordered.Rule = 0f;
                        }
                    }
                    _depthCueBindings[key] = binding;
                    view.SetSurfaceOverrideMaterial(surface, binding.Cue);
                }

                StandardMaterial3D source = binding.Source;
                // The variant is recomputed on every pass, so edits to the source's transparency,
                // cull, depth or filter take effect the next time this runs.
                DepthCueVariant variant = VariantOf(source);
                if (binding.Variant != variant)
                {
                    binding.Cue.Shader = DepthCueShader(variant);
                    binding.Variant = variant;
                    binding.Cue.RenderPriority = source.RenderPriority;
                    // Clearing Applied forces every uniform to be uploaded to the new shader.
                    binding.Applied = null;
                }

                ShaderMaterial cueMaterial = binding.Cue;
                var values = new DepthCueValues(source.AlbedoTexture, source.AlbedoColor, source.Uv1Offset, source.Uv1Scale,
                    source.AlphaScissorThreshold, near, far, cue.Bias, cue.Scale);
                // A surface whose inputs match the last upload is skipped.
                if (binding.Applied is DepthCueValues current && current == values)
                    continue;

                bool first = !binding.Applied.HasValue;
                DepthCueValues applied = binding.Applied.GetValueOrDefault();
                // Only uniforms that differ from the last upload are set, and all of them are set
                // the first time. A null texture is sent as a nil Variant.
                if (first || applied.Texture != values.Texture)
                    cueMaterial.SetShaderParameter(CueTextureParameter, values.Texture != null ? (Variant)values.Texture : default(Variant));
                if (first || applied.Albedo != values.Albedo)
                    cueMaterial.SetShaderParameter(CueAlbedoParameter, values.Albedo);
                if (first || applied.Uv1Offset != values.Uv1Offset)
                    cueMaterial.SetShaderParameter(CueUv1OffsetParameter, values.Uv1Offset);
                if (first || applied.Uv1Scale != values.Uv1Scale)
                    cueMaterial.SetShaderParameter(CueUv1ScaleParameter, values.Uv1Scale);
                if (first || applied.Scissor != values.Scissor)
                    cueMaterial.SetShaderParameter(CueScissorParameter, values.Scissor);
                if (first || applied.Near != values.Near)
                    cueMaterial.SetShaderParameter(CueNearParameter, values.Near);
                if (first || applied.Far != values.Far)
                    cueMaterial.SetShaderParameter(CueFarParameter, values.Far);
                if (first || applied.Bias != values.Bias)
                    cueMaterial.SetShaderParameter(CueBiasParameter, values.Bias);
                if (first || applied.Scale != values.Scale)
                    cueMaterial.SetShaderParameter(CueScaleParameter, values.Scale);
                binding.Applied = values;
            }
        }
    }

    public void CreateScreenLayer()
    {
        // Children of this layer draw in the order they are added, so the fade added last covers
        // the warp, twist, effect and dialogue.
        ScreenLayer = new CanvasLayer { Layer = 10 };
        AddChild(ScreenLayer);

        // The wave shifts vertices, and the pinned flag keeps edge vertices in place. A positive
        // quantum snaps the wave to steps (0.37 with quantum 0.1 gives floor(3.701)·0.1 = 0.3; the
        // +0.001 absorbs rounding) and switches to nearest sampling.
        ScreenWarp = new MeshInstance2D
        {
            Visible = false,
            Material = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = "shader_type canvas_item;render_mode unshaded;uniform sampler2D original:hint_screen_texture,repeat_disable,filter_linear;uniform sampler2D original_texels:hint_screen_texture,repeat_disable,filter_nearest;uniform vec2 amplitude;uniform vec2 frequency;uniform vec2 phase;uniform vec2 display_size;uniform vec2 offset;uniform vec2 quantum;uniform bool pinned;void vertex(){vec2 wave=sin(phase+UV*frequency)*amplitude;if(quantum.x>0.0)wave.x=floor(wave.x/quantum.x+0.001)*quantum.x;if(quantum.y>0.0)wave.y=floor(wave.y/quantum.y+0.001)*quantum.y;if(pinned){if(UV.x<0.0001||UV.x>0.9999)wave.x=0.0;if(UV.y<0.0001||UV.y>0.9999)wave.y=0.0;}VERTEX=(VERTEX+wave+offset)*display_size;}void fragment(){COLOR=quantum.x>0.0?texture(original_texels,UV):texture(original,UV);}",
                },
            },
        };
        ScreenLayer.AddChild(ScreenWarp);

        ScreenTwist = new MeshInstance2D
        {
            Visible = false,
            Material = new ShaderMaterial { Shader = new Shader { Code = ScreenTwistShader } },
        };
        ScreenLayer.AddChild(ScreenTwist);

        ScreenEffect = new ColorRect { Color = new Color(0f, 0f, 0f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore };
        ScreenEffect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(ScreenEffect);
        // The three blend materials sit at indices 0 Mix, 1 Add and 2 Sub. The ??= keeps existing
        // materials if the layer is built again.
        _screenEffectMaterials[0] ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Mix };
        _screenEffectMaterials[1] ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        _screenEffectMaterials[2] ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Sub };

        DialogueLayer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        DialogueLayer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(DialogueLayer);
        DialogueLayer.AddToGroup("solderen_ui");
        // Falls back to nearest filtering when the DisplaySettings node is absent.
        DialogueLayer.TextureFilter = (GetNodeOrNull<DisplaySettings>("/root/DisplaySettings")?.SmoothUi ?? false)
            ? CanvasItem.TextureFilterEnum.Linear
            : CanvasItem.TextureFilterEnum.Nearest;

        // The prompt spans x 60 to 260, a 200-wide band.
        InputPrompt = new Label
        {
            Position = new Vector2(60f, 207f),
            Size = new Vector2(200f, 14f),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        InputPrompt.AddThemeFontSizeOverride("font_size", 11);
        InputPrompt.AddThemeConstantOverride("outline_size", 2);
        if (DialogueFont != null)
            InputPrompt.AddThemeFontOverride("font", DialogueFont);
        DialogueLayer.AddChild(InputPrompt);
        DialogueLayer.Resized += ResizeDialogueLayer;
        // Called once directly so the layout applies before any Resized event arrives.
        ResizeDialogueLayer();

        ScreenFade = new ColorRect
        {
            Color = Colors.White,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
            Material = new ShaderMaterial { Shader = new Shader { Code = ScreenFadeShader } },
        };
        ScreenFade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(ScreenFade);
    }
}
