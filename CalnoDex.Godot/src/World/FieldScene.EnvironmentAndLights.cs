/*
 * Manages how the field scene looks: the sky dome, the background layers, geometry tinting, the
 * world environment (ambient light and fog), point and directional lights, camera shake and wave,
 * camera fitting and the saved camera frame. Most setters check every input for finite values and
 * ranges first and return InvalidParameter or InvalidData before changing anything, so a rejected
 * call leaves the scene as it was. Some calls must come first. PrepareEnvironment must run before
 * SetAmbientLight and SetDepthFog, PrepareGeometryTint before the tint setters, PreparePointLight
 * before SetPointLight, and PrepareDirectionalLight before the directional-light setters.
 * Background calls share BackgroundLayers, ActivePanorama, ActiveGradient and BackdropEnabled, and
 * camera calls share CameraFrame, CameraFit and the camera tracks.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Rebuilds all five dome band colours from _domeBands and uploads them as one array. It does
    /// nothing if there is no dome or its override is not a ShaderMaterial. Each band is scaled,
    /// mixed with its own grey and offset, then clamped to 0..1 and converted from sRGB to linear.
    /// With unit scale, zero grey weight and zero offset, each band keeps its source colour.
    /// </summary>
    public void SetDomeTransform(in ColourTransform transform)
    {
        if (_dome?.MaterialOverride is not ShaderMaterial material)
            return;
        var bands = new Vector3[5];
        for (int band = 0; band < 5; band++)
        {
            Vector3 source = _domeBands[band];
            // The weights 2/6, 3/6 and 1/6 add up to one, so a neutral colour keeps its value:
            // (0.5, 0.5, 0.5) gives (1 + 1.5 + 0.5) / 6 = 0.5.
            float grey = (2f * source.X + 3f * source.Y + source.Z) / 6f;
            Vector3 mixed = (source * transform.Scale + new Vector3(grey, grey, grey) * transform.Grey
                + transform.Offset).Clamp(Vector3.Zero, Vector3.One);
            // The clamp comes before this step, so SrgbToLinear always gets components in 0..1.
            Color linear = new Color(mixed.X, mixed.Y, mixed.Z, 1f).SrgbToLinear();
            bands[band] = new Vector3(linear.R, linear.G, linear.B);
        }
        material.SetShaderParameter(DomeBandsParameter, bands);
    }
    /// <summary>
    /// Hides the dome while any panorama layer is not angularly hidden. With no layers, or only
    /// hidden or non-panorama ones, the dome stays visible.
    /// </summary>
    private void ShowDome()
    {
        if (_dome == null)
            return;
        bool panoramaShown = false;
        foreach (var layer in BackgroundLayers)
            if (layer.Mode == BackgroundMode.Panorama && !layer.AngularHidden)
                panoramaShown = true;
        _dome.Visible = !panoramaShown;
    }
    public GeometryTint GeometryTint { get; private set; }
    /// <summary>
    /// Can run once only: a second call, or a modelCount outside 0..ModelMeshes.Count, returns
    /// InvalidParameter. It walks the first modelCount meshes and each surface's NextPass chain.
    /// The walk stops at the first pass that is not a StandardMaterial3D. Each pass's current
    /// AlbedoColor is recorded as its target colour. With untextured false, only passes with an
    /// albedo texture are collected. The seen set keeps a material shared across surfaces or models
    /// from being added twice.
    /// </summary>
    public Error PrepareGeometryTint(int modelCount, bool untextured = true)
    {
        if (GeometryTint != null || modelCount < 0 || modelCount > ModelMeshes.Count)
            return Error.InvalidParameter;
        var materials = new List<(StandardMaterial3D Material, Color Target)>();
        var seen = new HashSet<StandardMaterial3D>();
        for (int modelIndex = 0; modelIndex < modelCount; modelIndex++)
            for (int surface = 0; surface < ModelMeshes[modelIndex].GetSurfaceCount(); surface++)
            {
                if (ModelMeshes[modelIndex].SurfaceGetMaterial(surface) is not StandardMaterial3D material)
                    continue;
                for (StandardMaterial3D pass = material; pass != null; pass = pass.NextPass as StandardMaterial3D)
                    if ((untextured || pass.AlbedoTexture != null) && seen.Add(pass))
                        materials.Add((pass, pass.AlbedoColor));
            }
        // Captures every background layer's shader material in list order, even when modelCount is
        // zero.
        var screens = new ShaderMaterial[BackgroundLayers.Count];
        for (int layer = 0; layer < screens.Length; layer++)
            screens[layer] = BackgroundLayers[layer].Material;
        GeometryTint = new GeometryTint(materials.ToArray(), screens);
        return Error.Ok;
    }
    /// <summary>
    /// Restarts the tint with a new weight and duration while reusing the tint's current Target,
    /// Levels and PackedBorrow, and goes through the same validation as the full overload.
    /// </summary>
    public Error SetGeometryTint(int weight, int ticks)
    {
        if (GeometryTint == null)
            return Error.Unconfigured;
        return SetGeometryTint(weight, ticks, GeometryTint.Target, GeometryTint.Levels, GeometryTint.PackedBorrow);
    }
    public Error SetGeometryTint(int weight, int ticks, GeometryTintTarget target,
        int levels, bool packedBorrow = false)
    {
        if (GeometryTint == null)
            return Error.Unconfigured;
        // Weight must be 0..32 and levels 2..256, and packed borrow needs a power-of-two level
        // count: 16 & 15 is 0 and passes, 12 & 11 is 8 and is rejected.
        if (weight is < 0 or > 32 || ticks < 0 || levels is < 2 or > 256
            || packedBorrow && ((levels & (levels - 1)) != 0) || !Enum.IsDefined(target))
            return Error.InvalidParameter;
        // The tint is timed from ActorPresentationTick, not PresentationTick.
        GeometryTint.Begin(weight, ticks, ActorPresentationTick, target, levels, packedBorrow);
        return Error.Ok;
    }
    public Error SetGeometryTintOffset(GeometryTintOffset? offset)
    {
        if (GeometryTint == null)
            return Error.Unconfigured;
        // A null offset skips validation and is handed to SetOffset unchanged.
        if (offset.HasValue && !offset.Value.IsValid) return Error.InvalidParameter;
        GeometryTint.SetOffset(offset);
        return Error.Ok;
    }
    /// <summary>
    /// Makes the layer the single active panorama and hides the previous one's view. It sets both
    /// BaseTurns and Turns, so SetBackgroundAnchor can later flip Turns from the unsigned base. The
    /// new view shows only while BackdropEnabled is set.
    /// </summary>
    public Error SetBackgroundPanorama(BackgroundLayer layer, float turns)
    {
        if (layer.Mode != BackgroundMode.Panorama || layer.View == null
            || !BackgroundLayers.Contains(layer) || !float.IsFinite(turns))
            return Error.InvalidParameter;
        if (ActivePanorama?.View is { } old) old.Visible = false;
        ActivePanorama = layer;
        layer.BaseTurns = turns;
        layer.Turns = turns;
        layer.View.Visible = BackdropEnabled;
        return Error.Ok;
    }
    public Error SetBackgroundAngles(BackgroundLayer layer, Vector2? pixelsPerTurn,
        Vector2 offset, bool hidden = false, float origin = 0f, int sense = 1)
    {
        // && binds tighter than ||, so pixelsPerTurn is checked only when it has a value. Sense
        // must be exactly -1 or 1.
        if (!BackgroundLayers.Contains(layer) || pixelsPerTurn is { } turn
            && !turn.IsFinite() || !offset.IsFinite() || !float.IsFinite(origin)
            || sense is not (-1 or 1))
            return Error.InvalidParameter;
        layer.AngularPixels = pixelsPerTurn;
        layer.AngularOffset = offset;
        layer.AngularHidden = hidden;
        layer.AngularOrigin = origin;
        layer.AngularSense = sense;
        return Error.Ok;
    }
    public Error SetBackgroundPanoramaPicture(BackgroundLayer layer,
        Texture2D picture, Vector2 pixelSize)
    {
        if (layer.Mode != BackgroundMode.Panorama || !BackgroundLayers.Contains(layer)
            || picture == null || !GodotObject.IsInstanceValid(picture)
            || !pixelSize.IsFinite() || pixelSize.X <= 0f || pixelSize.Y <= 0f)
            return Error.InvalidParameter;
        // Writes the picture and its size to the shader and copies the size onto the layer, so
        // both stay in step.
        layer.Material.SetShaderParameter(BackgroundPanoramaPicture, picture);
        layer.Material.SetShaderParameter(BackgroundPixelSize, pixelSize);
        layer.Width = pixelSize.X;
        layer.PixelHeight = pixelSize.Y;
        return Error.Ok;
    }
    /// <summary>
    /// Applies one anchor to every panorama and plane layer. Distance is stored as its absolute
    /// value, and its sign sets the panorama direction: BaseTurns 2 with distance -5 gives Distance
    /// 5 and Turns -2.
    /// </summary>
    public Error SetBackgroundAnchor(float distance, float height)
    {
        if (!float.IsFinite(distance) || !float.IsFinite(height)) return Error.InvalidParameter;
        bool found = false;
        foreach (var layer in BackgroundLayers)
            if (layer.Mode is BackgroundMode.Panorama or BackgroundMode.Plane)
            {
                layer.Distance = Math.Abs(distance);
                layer.Height = height;
                if (layer.Mode == BackgroundMode.Panorama)
                    layer.Turns = layer.BaseTurns * (distance < 0f ? -1f : 1f);
                found = true;
            }
        // Unconfigured when no panorama or plane layer exists.
        return found ? Error.Ok : Error.Unconfigured;
    }
    /// <summary>
    /// A wrong-mode or unknown layer gives Unconfigured here, not InvalidParameter. Colour alpha is
    /// not checked. With lowerAnchorScale set, the upper band width becomes zero and the main band
    /// width is left as it was. Without it, both take GradientBandWidth.
    /// </summary>
    public Error SetBackgroundColors(BackgroundLayer layer,
        Color top, Color middle, Color bottom, float? lowerAnchorScale = null)
    {
        if (layer.Mode != BackgroundMode.Gradient || layer.View == null ||
            !BackgroundLayers.Contains(layer))
            return Error.Unconfigured;
        if (!float.IsFinite(top.R) || !float.IsFinite(top.G) || !float.IsFinite(top.B)
            || !float.IsFinite(middle.R) || !float.IsFinite(middle.G) || !float.IsFinite(middle.B)
            || !float.IsFinite(bottom.R) || !float.IsFinite(bottom.G) || !float.IsFinite(bottom.B)
            || lowerAnchorScale.HasValue && !float.IsFinite(lowerAnchorScale.Value))
            return Error.InvalidParameter;
        layer.LowerAnchorScale = lowerAnchorScale;
        layer.Material.SetShaderParameter(BackgroundUpperBandWidth,
            lowerAnchorScale.HasValue ? 0f : layer.GradientBandWidth);
        if (!lowerAnchorScale.HasValue)
            layer.Material.SetShaderParameter(BackgroundBandWidth, layer.GradientBandWidth);
        // Only one gradient shows at a time. When a panorama is active, the gradient copies its
        // height and distance and the panorama view is forced visible. The call then also turns
        // the whole backdrop on.
        if (ActiveGradient?.View is { } oldGradient) oldGradient.Visible = false;
        ActiveGradient = layer;
        if (ActivePanorama is { } panorama)
        {
            layer.Height = panorama.Height;
            layer.Distance = panorama.Distance;
            panorama.View.Visible = true;
        }
        layer.Material.SetShaderParameter(BackgroundTopColor, top);
        layer.Material.SetShaderParameter(BackgroundMiddleColor, middle);
        layer.Material.SetShaderParameter(BackgroundBottomColor, bottom);
        BackdropEnabled = true;
        layer.View.Visible = true;
        return Error.Ok;
    }
    /// <summary>
    /// Runs once only. It reads the project's default clear colour (black if the setting is
    /// absent), builds a colour-background environment from it through DisplaySpace, lets
    /// DisplaySpace prepare it and adds it as a child. Later ambient and fog calls need this node.
    /// </summary>
    public void PrepareEnvironment()
    {
        if (FieldEnvironment != null)
            return;
        ScreenBackground = ProjectSettings.GetSetting(
            "rendering/environment/defaults/default_clear_color", Colors.Black).AsColor();
        FieldEnvironment = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Display.DisplaySpace.EnvironmentColor(ScreenBackground)
            }
        };
        Display.DisplaySpace.PrepareEnvironment(FieldEnvironment.Environment);
        AddChild(FieldEnvironment);
    }
    /// <summary>
    /// Adds one hidden omni light as a child of the actor's model, so it moves with the actor.
    /// Repeat calls keep the existing light. An unknown actor gives DoesNotExist.
    /// </summary>
    public Error PreparePointLight(string actor)
    {
        if (!Actors.TryGetValue(actor, out Node3D model)) return Error.DoesNotExist;
        if (!_pointLights.ContainsKey(actor))
        {
            var light = new OmniLight3D { Name = "PointLight", Visible = false };
            model.AddChild(light);
            _pointLights.Add(actor, light);
        }
        return Error.Ok;
    }
    /// <summary>
    /// Needs both the actor and a prepared light. Alpha is ignored. A zero radius becomes a range
    /// of 0.001, so the range stays positive.
    /// </summary>
    public Error SetPointLight(string actor, bool enabled, Color color, float radius)
    {
        if (!Actors.TryGetValue(actor, out Node3D model)
            || !_pointLights.TryGetValue(actor, out OmniLight3D light)) return Error.DoesNotExist;
        if (!float.IsFinite(radius) || radius < 0f || !float.IsFinite(color.R)
            || !float.IsFinite(color.G) || !float.IsFinite(color.B)) return Error.InvalidParameter;
        light.LightColor = Display.DisplaySpace.EnvironmentColor(color);
        light.OmniRange = Math.Max(radius, 0.001f);
        light.Visible = enabled;
        return Error.Ok;
    }
    /// <summary>
    /// Unlike the other setters, this throws on a null or empty id instead of returning an Error.
    /// It creates the light and its distance-colour record under the same id, and repeat calls are
    /// no-ops.
    /// </summary>
    public void PrepareDirectionalLight(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        if (DirectionalLights.ContainsKey(id)) return;
        var light = new DirectionalLight3D();
        AddChild(light);
        DirectionalLights.Add(id, light);
        _distanceLightColors.Add(id, new DistanceLightColor());
    }
    /// <summary>
    /// A partial update: null arguments leave their fields as they are, but linearColor is always
    /// overwritten. Every value is checked before anything is assigned, so a bad argument changes
    /// nothing.
    /// </summary>
    public Error SetDirectionalLightDistance(string id, Color? start = null, Color? end = null,
        float? range = null, Vector3? origin = null, string actor = null,
        bool? enabled = null, float? quantum = null, bool linearColor = false)
    {
        if (!_distanceLightColors.TryGetValue(id, out var animation)) return Error.DoesNotExist;
        if (start.HasValue && (!float.IsFinite(start.Value.R) || !float.IsFinite(start.Value.G) || !float.IsFinite(start.Value.B))
            || end.HasValue && (!float.IsFinite(end.Value.R) || !float.IsFinite(end.Value.G) || !float.IsFinite(end.Value.B))
            || range.HasValue && (!float.IsFinite(range.Value) || range.Value <= 0f)
            || origin.HasValue && !origin.Value.IsFinite()
            || quantum.HasValue && (!float.IsFinite(quantum.Value) || quantum.Value < 0f))
            return Error.InvalidParameter;
        Node3D target = animation.Target;
        // A null actor keeps the current target. A named actor that does not exist returns before
        // any change.
        if (!string.IsNullOrEmpty(actor) && !Actors.TryGetValue(actor, out target))
            return Error.DoesNotExist;
        // An empty string clears the target, which is different from null.
        if (actor == "") target = null;
        if (start.HasValue) animation.Start = start.Value;
        if (end.HasValue) animation.End = end.Value;
        if (range.HasValue) animation.Range = range.Value;
        if (origin.HasValue) animation.Origin = origin.Value;
        if (quantum.HasValue) animation.Quantum = quantum.Value;
        animation.Target = target;
        if (enabled.HasValue) animation.Enabled = enabled.Value;
        animation.LinearColor = linearColor;
        return Error.Ok;
    }
    public Error SetDirectionalLight(string id, Color? color = null, Vector3? direction = null,
        bool linearColor = false)
    {
        // Values are checked before the id lookup, so a bad colour gives InvalidParameter even for
        // an unknown id.
        if ((color is { } c && (!float.IsFinite(c.R) || !float.IsFinite(c.G) || !float.IsFinite(c.B) || !float.IsFinite(c.A)))
            || (direction is { } d && !d.IsFinite()))
            return Error.InvalidParameter;
        if (!DirectionalLights.TryGetValue(id, out DirectionalLight3D light))
            return Error.DoesNotExist;
        // With linearColor, the colour is first converted to sRGB and then passed through
        // DisplaySpace like other colours.
        if (color.HasValue)
            light.LightColor = Display.DisplaySpace.EnvironmentColor(linearColor ? color.Value.LinearToSrgb() : color.Value);
        // A zero direction leaves the light's orientation unchanged. The light's forward axis
        // points at -direction, so direction points back toward the source. For a nearly vertical
        // direction (|normalized Y| > 0.99), Forward is used as the up vector, because Up would be
        // almost parallel to the look direction.
        if (direction.HasValue && !direction.Value.IsZeroApprox())
            light.LookAtFromPosition(Vector3.Zero, -direction.Value,
                Math.Abs(direction.Value.Normalized().Y) > 0.99f ? Vector3.Forward : Vector3.Up);
        return Error.Ok;
    }
    /// <summary>
    /// The colour is checked before the environment check. Ambient energy is fixed at 1, so
    /// brightness comes only from the colour.
    /// </summary>
    public Error SetAmbientLight(Color color, bool linearColor = false)
    {
        if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B) || !float.IsFinite(color.A))
            return Error.InvalidParameter;
        if (FieldEnvironment == null) return Error.Unconfigured;
        var render = FieldEnvironment.Environment;
        render.AmbientLightSource = Godot.Environment.AmbientSource.Color;
        render.AmbientLightColor = Display.DisplaySpace.EnvironmentColor(linearColor ? color.LinearToSrgb() : color);
        render.AmbientLightEnergy = 1f;
        return Error.Ok;
    }
    /// <summary>
    /// A minimumSpan of zero needs far &gt; near. The negated comparisons also reject NaN strength
    /// and curve.
    /// </summary>
    public Error SetDepthFog(Color color, float near, float far, float minimumSpan = 0f,
        bool affectBackground = true, float strength = 1f, float curve = 1f)
    {
        if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B)
            || !float.IsFinite(color.A) || !float.IsFinite(near) || !float.IsFinite(far)
            || !float.IsFinite(minimumSpan) || minimumSpan < 0f || minimumSpan == 0f && far <= near
            || !(strength >= 0f) || !(strength <= 1f) || !(curve > 0f) || !float.IsFinite(curve))
            return Error.InvalidParameter;
        if (FieldEnvironment == null) return Error.Unconfigured;
        var render = FieldEnvironment.Environment;
        render.FogMode = Godot.Environment.FogModeEnum.Depth;
        render.FogEnabled = true;
        render.FogSkyAffect = affectBackground ? 1f : 0f;
        render.FogLightColor = Display.DisplaySpace.EnvironmentColor(color);
        // A span below minimumSpan keeps the previous begin and end while the other fog settings
        // still apply: near 10, far 12, minimumSpan 5 gives a span of 2, so the depth range is
        // unchanged.
        if (far - near >= minimumSpan)
        {
            render.FogDepthBegin = near;
            render.FogDepthEnd = far;
        }
        render.FogSunScatter = 0f;
        render.FogDensity = strength;
        render.FogDepthCurve = curve;
        return Error.Ok;
    }
    /// <summary>
    /// Replaces the shake track with a ramp from the current amplitude to the new one over ticks,
    /// starting at PresentationTick. The phase restarts only from rest, with near-zero amplitude
    /// and no active track, so a shake in progress keeps its rhythm. Period is raised to at least
    /// 1.
    /// </summary>
    public Error ShakeCamera(Vector3 amplitude, int ticks = 1,
        CameraShakePattern pattern = CameraShakePattern.Random, int period = 2,
        CameraShakeSpace space = CameraShakeSpace.World)
    {
        if (!amplitude.IsFinite() || pattern is not (CameraShakePattern.Random or CameraShakePattern.Alternate)
            || space is not (CameraShakeSpace.World or CameraShakeSpace.View))
            return Error.InvalidParameter;
        if (CameraShakeAmplitude.IsZeroApprox() && !CameraShakeTrack.Active)
            CameraShakePhase = 0;
        CameraShakePattern = pattern;
        CameraShakePeriod = Math.Max(1, period);
        CameraShakeSpace = space;
        CameraShakeTrack = new CameraTrack(CameraShakeAmplitude, amplitude,
            PresentationTick, ticks, default, default, false);
        return Error.Ok;
    }
    public Error ShakeCameraWave(int cycles, float amplitude, Vector3 eyeAxes,
        Vector3 targetAxes, CameraShakeEnvelope envelope, int ticks)
    {
        if (!float.IsFinite(amplitude) || !eyeAxes.IsFinite() || !targetAxes.IsFinite() || ticks < 0)
            return Error.InvalidParameter;
        // Item6 is progress and starts at zero. Item7 is the end, and is zero for a zero
        // amplitude, so CameraWaving is false at once.
        CameraWave = (cycles, amplitude, envelope, eyeAxes, targetAxes, 0,
            amplitude == 0f ? 0 : ticks);
        return Error.Ok;
    }
    /// <summary>Whether the steady wave component is active.</summary>
    public bool CameraWaving => CameraWave.Item6 < CameraWave.Item7;
    /// <summary>
    /// Replaces any pause still counting down rather than adding to it.
    /// </summary>
    public Error PauseActorClock(int ticks)
    {
        if (ticks < 0) return Error.InvalidParameter;
        _actorPauseTicks = ticks;
        return Error.Ok;
    }
    /// <summary>
    /// A null fitting clears the fit. Orthogonal cameras give Unavailable. Elevation must stay
    /// strictly inside ±π/2, and Response must be in (0, 1].
    /// </summary>
    public Error FitCamera(CameraFitting fitting)
    {
        if (fitting == null)
        {
            CameraFit = null;
            return Error.Ok;
        }
        if (Camera.Projection == Camera3D.ProjectionType.Orthogonal)
            return Error.Unavailable;
        if (fitting.Actors == null || !fitting.ReferenceSize.IsFinite()
            || fitting.ReferenceSize.X <= 0f || fitting.ReferenceSize.Y <= 0f
            || !float.IsFinite(fitting.ReferenceDistance) || fitting.ReferenceDistance <= 0f
            || !float.IsFinite(fitting.MinimumDistance) || fitting.MinimumDistance <= 0f
            || !float.IsFinite(fitting.Radius) || fitting.Radius <= 0f
            || !float.IsFinite(fitting.Azimuth) || !float.IsFinite(fitting.Elevation)
            || Math.Abs(fitting.Elevation) >= Math.PI / 2d
            || !float.IsFinite(fitting.Quantum) || fitting.Quantum < 0f
            || !float.IsFinite(fitting.ProjectionQuantum) || fitting.ProjectionQuantum < 0f
            || !float.IsFinite(fitting.Response) || fitting.Response <= 0f || fitting.Response > 1f)
            return Error.InvalidData;
        // With fewer than 64 actors, no mask bit may be at or above the actor count: 3 actors with
        // mask 0b1000 gives 8 >> 3 = 1 and is rejected. With exactly 64, every bit is in range and
        // the shift is skipped.
        if (fitting.SelectionMask is { } mask && (fitting.Actors.Length > 64
            || fitting.Actors.Length < 64 && (mask >> fitting.Actors.Length) != 0))
            return Error.InvalidData;
        // Every slot the fitting includes must name an existing actor. Active counts those slots
        // for the empty check.
        int active = 0;
        for (int slot = 0; slot < fitting.Actors.Length; slot++)
            if (fitting.Includes(slot))
            {
                active++;
                if (fitting.Actors[slot] == null ||
                    !Actors.ContainsKey(fitting.Actors[slot]))
                    return Error.DoesNotExist;
            }
        if (active == 0 && !fitting.AllowEmpty) return Error.InvalidData;
        // An empty fitting that replaces an existing fit keeps the old goals. Otherwise the goals
        // start from the current eye and target.
        if (active > 0 || CameraFit == null)
        {
            CameraFitEyeGoal = CameraEye;
            CameraFitTargetGoal = CameraTarget;
        }
        CameraFit = fitting;
        // Fitting takes over the camera: the saved frame is dropped and every camera track is
        // replaced with an empty one. The cast through byte turns each array index into its
        // CameraPart.
        CameraFrame.Reset();
        CameraScriptMode = true;
        for (int track = 0; track < CameraTracks.Length; track++)
            ReplaceCameraTrack((CameraPart)(byte)track, default(CameraTrack), default(PresentationReceipt), null);
        return Error.Ok;
    }
    /// <summary>
    /// Hands the current eye, target and fit to CameraFrame and clears the live fit.
    /// RestoreCameraFrame gives them back.
    /// </summary>
    public void BeginCameraFrame()
    {
        CameraFrame.Begin(CameraEye, CameraTarget, CameraFit);
        CameraFit = null;
        CameraScriptMode = true;
    }
    /// <summary>
    /// Does nothing without an active frame. It sets both the current values and the goals, so
    /// nothing interpolates, and flags a cut.
    /// </summary>
    public void RestoreCameraFrame()
    {
        if (!CameraFrame.Active) return;
        CameraEye = _cameraEyeGoal = CameraFrame.SavedEye;
        CameraTarget = _cameraTargetGoal = CameraFrame.SavedTarget;
        CameraFit = CameraFrame.SavedFit;
        CameraFrame.Reset();
        CameraCutPending = true;
    }
    /// <summary>
    /// Only Eye and LookAt are accepted. The enum value is also the Bindings index. The binding
    /// starts from the part's current position, and its duration is at least one tick.
    /// </summary>
    public Error BindCameraFrame(CameraPart component, Vector3 position,
        string actor = null, string other = null, float height = 0f,
        int ticks = 1, CameraCurve curve = CameraCurve.Linear, int period = 1,
        int group = 0)
    {
        if (component is not (CameraPart.Eye or CameraPart.LookAt)
            || !position.IsFinite() || !float.IsFinite(height)
            || curve is not (CameraCurve.Approach or CameraCurve.Linear)
            || period < 1 || group < 0)
            return Error.InvalidData;
        if (!string.IsNullOrEmpty(actor) && !Actors.ContainsKey(actor)
            || !string.IsNullOrEmpty(other) && !Actors.ContainsKey(other))
            return Error.DoesNotExist;
        var start = component == CameraPart.Eye ? CameraEye : CameraTarget;
        CameraFrame.Bindings[(int)component] = new CameraBinding
        {
            Active = true, Actor = actor, Other = other, Position = position,
            Height = height, Start = start, Current = start, Tick = PresentationTick,
            Duration = Math.Max(1, ticks), Period = period, Group = group, Curve = curve
        };
        return Error.Ok;
    }
    /// <summary>
    /// Resolves start and end in channel units before storing the track. Basis is the actor's
    /// heading plus basisOffset. relativeStart adds the channel's stored start, and relativeEnd
    /// measures end from the resolved start instead of from basis. Example: basis 1, stored 0.5,
    /// start 0.2 gives 1.7, and a relative end of 0.3 gives 2.0.
    /// </summary>
    public Error SetCameraFrameChannel(CameraChannel channel, float start,
        float end, int ticks = 1, CameraCurve curve = CameraCurve.Linear,
        float quantum = 0f, bool relativeStart = false, bool relativeEnd = false,
        bool shortest = false, string basisActor = null, float basisOffset = 0f,
        int period = 1, int group = 0)
    {
        if ((int)channel >= 7 || curve is not (CameraCurve.Approach or CameraCurve.Linear)
            || !float.IsFinite(start) || !float.IsFinite(end) || !float.IsFinite(quantum)
            || quantum < 0f || !float.IsFinite(basisOffset) || period < 1 || group < 0)
            return Error.InvalidData;
        float basis = 0f;
        if (basisActor != null)
        {
            if (!Actors.ContainsKey(basisActor)) return Error.DoesNotExist;
            basis = ActorHeadings.GetValueOrDefault(basisActor) + basisOffset;
        }
        ref float storedStart = ref CameraFrame.Channel(channel);
        start += basis + (relativeStart ? storedStart : 0f);
        end = end + (relativeEnd ? start : basis);
        // The sums can overflow to infinity even when every input was finite.
        if (!float.IsFinite(start) || !float.IsFinite(end))
            return Error.InvalidData;
        // Wraps the difference into [-π, π): start 0.1 and end 6.2 differ by 6.1, which wraps to
        // about -0.18, so end becomes about -0.08.
        if (shortest && !relativeEnd)
            end = start + Mathf.Wrap(end - start, -Mathf.Pi, Mathf.Pi);
        // Storing the resolved start lets the next relativeStart call build on it.
        storedStart = start;
        CameraFrame.Tracks[(int)channel] = new CameraChannelTrack(start, end,
            PresentationTick, ticks, curve, quantum, period, group);
        return Error.Ok;
    }
    // ==================================================================
    // INVALIDATION
    // ==================================================================
    public void BeginSourceChange()
    {
        // Poses are restored before the dirty flag is set. Without a presentation, only the flag
        // is set.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
    }
}
