using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    public void CommitPresentationFrame()
    {
        _presentation?.RestorePresentationPoses();
        Vector3 anchor = CameraAnchor != "" && Actors.TryGetValue(CameraAnchor, out Node3D anchorNode)
            ? anchorNode.Position : Vector3.Zero;
        float yaw;
        if (_cameraPoseDirty || CameraScriptMode || EyeResponse.Enabled || EventControlledInput)
            Camera.Position = CameraEye + anchor + CameraShakeOffset;
        if (_cameraPoseDirty || CameraScriptMode)
        {
            // Squared distances are compared, so an eye 2 units from its target gives 4. Below the
            // threshold, the previous orientation is kept rather than looking along a near-zero
            // vector.
            if (CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale)
            {
                Vector3 toward = CameraTarget + CameraShakeTargetOffset - (CameraEye + CameraShakeOffset);
                ((Node3D)Camera).Basis = Basis.LookingAt(toward,
                    Mathf.Abs(toward.Normalized().Dot(Vector3.Up)) > 0.99999f ? Vector3.Forward : Vector3.Up)
                    * new Basis(CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll))
                    * (MirrorView ? ViewMirror : Basis.Identity);
            }
        }
        // Cleared even when the look rotation above was skipped.
        _cameraPoseDirty = false;
        // Characters exchange pictures when the camera's heading alone changes
        // (an orbit). Pitch and position do not, and so cost nothing.
        yaw = Mathf.Atan2(Camera.Basis.Z.X, Camera.Basis.Z.Z);
        if (!Mathf.IsEqualApprox(yaw, CharacterCameraYaw))
        {
            foreach (KeyValuePair<string, CharacterDefinition> staged in CharacterDefinitions)
                if (staged.Value.CameraFacing)
                {
                    // SpriteStates must hold every camera-facing character without a playing
                    // animation; the indexer throws otherwise.
                    string clip = AnimationStates.TryGetValue(staged.Key, out var playing)
                        ? playing.Clip : SpriteStates[staged.Key].Clip;
                    UpdateCharacterDirection(staged.Key, clip.StartsWith("walk.", StringComparison.Ordinal));
                }
            CharacterCameraYaw = yaw;
        }
        foreach (KeyValuePair<string, AnimatedSprite3D> shown in CharacterSprites)
            shown.Value.Visible = SpriteShown(shown.Key, SpriteStates[shown.Key]);
        // Returning here leaves _presentationDirty and _presentationSnaps untouched.
        if (_presentation == null)
            return;
        // At 60 Hz, dt is 1/60 ≈ 0.0167 s.
        double dt = 1d / PresentationHz;
        ulong tick = (ulong)PresentationTick;
        // The player is skipped only while it is under direct control and not event-controlled.
        foreach (KeyValuePair<string, AnimatedSprite3D> item in CharacterSprites)
            if (item.Key != PlayerId ||
                !ControlEnabled ||
                EventControlledInput)
                _presentation.CapturePresentationPose(item.Value, dt, tick, "source",
                    _presentationSnaps.Contains(item.Key));
        foreach (KeyValuePair<string, RigInstance> item in Rigs)
            if (item.Key != PlayerId || !ControlEnabled || EventControlledInput)
                _presentation.CapturePresentationPose(item.Value, dt, tick, "source",
                    _presentationSnaps.Contains(item.Key));
        // Model poses inside the rig (a standing sway) belong to that rig. Only
        // a directly driven figure - its pose written by the holder, which is
        // what lets its walk turn - is captured here.
        foreach ((string actor, Node3D view, _, bool _) in _modelViews)
            if (actor != PlayerId || !ControlEnabled || EventControlledInput)
                _presentation.CapturePresentationPose(view, dt, tick, "source",
                    _presentationSnaps.Contains(actor));
        // Live clouds advance and expire by ticks, so during rendered motion each
        // puff keeps its own alpha and shrinking size.
        foreach (ParticleEffect effect in ParticleEffects)
            if (effect.Age >= 0)
                for (int slot = 0; slot < effect.Count; slot++)
                {
                    Particle particle = effect.Particles[slot];
                    if (particle.Sprite == null)
                        continue;
                    // ResetPose snaps only the first capture after a reset; it is cleared straight
                    // after.
                    _presentation.CapturePresentationPose(particle.Sprite, dt, tick,
                        "source", particle.ResetPose);
                    particle.ResetPose = false;
                }
        // A quad follows its anchor while head-up, so the anchor's glide carries it.
        foreach (ScreenQuadDisplay display in ScreenQuads.Values)
            if (display.Active && display.ScreenPosition == null)
                _presentation.CapturePresentationPose(display.Anchor, dt,
                    (ulong)ActorPresentationTick, "actors", false, false);
        // Scripted-camera cutscenes own their pose until explicitly released.
        if (CameraScriptMode ||
            EyeResponse.Enabled ||
            EventControlledInput ||
            PlayerId == "")
        {
            _presentation.CapturePresentationPose(Camera, dt, tick, "source",
                CameraCutPending);
            // A pending cut is consumed by exactly one capture.
            CameraCutPending = false;
        }
        // Existing unpublished poses stay where they are — only the stale
        // restart records are dropped.
        bool stillSnapped = !EventControlledInput && ControlEnabled &&
            _presentationSnaps.Contains(PlayerId);
        _presentationSnaps.Clear();
        if (stillSnapped)
            _presentationSnaps.Add(PlayerId);
        _presentationDirty = false;
    }

    public override void _Process(double delta)
    {
        StepWarmUp();
        ShowCompletedRounding();
        // Screen HDR is a live fact; the additive emitter glow follows it
        // itself.
        float output = GetViewport().UseHdr2D
            ? (float)(GetNodeOrNull<Display.DisplaySettings>("/root/DisplaySettings")?.HdrHeadroom ?? 1.0) : 1f;
        // The gain stays within [1, max(1, limit)]. For example, an output of 4 with a limit of
        // 2.5 gives 2.5, an output of 0.8 gives 1, and a non-finite limit gives 1.
        float gain = float.IsFinite(AdditiveHighlightLimit)
            ? Mathf.Clamp(output, 1f, Mathf.Max(1f, AdditiveHighlightLimit)) : 1f;
        // Shader parameters are written only when the gain changes.
        if (!Mathf.IsEqualApprox(gain, _additiveHighlightGain))
        {
            _additiveHighlightGain = gain;
            foreach (KeyValuePair<(string, string), ShaderMaterial> material in _spriteMaterials)
                if (material.Key.Item2 == "add")
                    material.Value.SetShaderParameter(AdditiveHighlightParameter, gain);
            foreach (KeyValuePair<(Texture2D, string, bool, ParticleDepth), ShaderMaterial> material in _particleMaterials)
                if (material.Key.Item2 == "add")
                    material.Value.SetShaderParameter(AdditiveHighlightParameter, gain);
        }
        // Committed before projecting, so the quads and scales below see this frame's poses.
        if (_presentationDirty)
            CommitPresentationFrame();
        UpdateSpriteDepthSources();
        if (DepthCue.HasValue || _depthCueBindings.Count != 0)
            PresentDepthCue();
        PresentOrderingTable();
        if (ScreenQuads.Count == 0 && ModelScreenScales.Count == 0)
            return;
        // Motion quantises poses here, so it projects against the same pose the
        // draw call will use; at rest nothing moves.
        Transform3D camera = _presentation?.SamplePresentationPose(Camera).Item1 ?? Camera.GlobalTransform;
        Transform3D inverse = camera.AffineInverse();
        Projection lens = Camera.GetCameraProjection();
        Vector2 screen = GetViewport().GetVisibleRect().Size;
        foreach ((double share, Vector2 floor, double distanceDivision, double divisionShare,
            double floorLine, double floorDivision, Transform3D own, Node3D rest)
                in ModelScreenScales.Values)
        {
            // With interpolation, the presented pose is used. Otherwise the pose is rebuilt from
            // the parent's global transform and the stored local one.
            Transform3D above = _presentation.PresentationInterpolation
                ? _presentation.SamplePresentationPose(rest).Item1
                : rest.GetParent<Node3D>().GlobalTransform * own;
            // lens.Y.Y is the vertical scale of the projection (1 for a 90° perspective field of
            // view), so with floor.Y 200 the drawn height is 100; a divisionShare of 30 snaps that
            // to 90 (100 / 30 = 3.33, rounds to 3).
            double drawn = lens.Y.Y * floor.Y / 2f;
            if (divisionShare > 0)
                drawn = Math.Round(drawn / divisionShare,
                    MidpointRounding.AwayFromZero) * divisionShare;
            // The camera looks down -Z, so a point 10 units ahead has view Z -10 and an extent of
            // 10. An orthographic camera uses a constant 1.
            double extent = Camera.Projection == Camera3D.ProjectionType.Orthogonal
                ? 1f : -(inverse * above.Origin).Z;
            // Distance division belongs to a perspective camera; the
            // projection is constant for an orthographic one, so there it
            // would only delay a crossing that does not happen.
            if (distanceDivision > 0 &&
                Camera.Projection != Camera3D.ProjectionType.Orthogonal)
                extent = Math.Floor(extent / distanceDivision) * distanceDivision;
            // A point at or behind the camera, or a zero drawn height, gets its unscaled pose.
            // This also keeps the division below from dividing by zero.
            if (extent <= 0 || drawn <= 0)
            {
                _presentation.ApplyPresentationPose(rest, above);
                continue;
            }
            // Example: drawn 90, extent 10 and share 3 give a factor of 3. floorLine snaps it down
            // to a multiple of itself, but never below floorLine.
            double factor = drawn / (extent * share);
            if (floorLine > 0)
                factor = Math.Max(floorLine, Math.Floor(factor / floorLine) * floorLine);
            double adjustment = 1f / factor;
            // Example: an adjustment of 0.333 with floorDivision 0.25 floors to 0.25. Any
            // adjustment below floorDivision is held at floorDivision.
            if (floorDivision > 0)
                adjustment = Math.Max(floorDivision,
                    Math.Floor(adjustment / floorDivision) * floorDivision);
            _presentation.ApplyPresentationPose(rest, new Transform3D(
                above.Basis.Scaled(Vector3.One * (float)adjustment), above.Origin));
        }
        if (ScreenQuads.Count == 0)
            return;
        // Maps viewport pixels into DialogueLayer's local space.
        Transform2D layer = DialogueLayer.GetGlobalTransform().AffineInverse();
        foreach (ScreenQuadDisplay display in ScreenQuads.Values)
        {
            if (!display.Active)
            {
                display.Control.Visible = false;
                continue;
            }
            // Head-up: a fixed screen position, nothing to project.
            if (display.ScreenPosition is Vector2 pinned)
            {
                display.Control.Position = pinned;
                display.Control.Visible = true;
                continue;
            }
            Node3D anchor = display.Anchor;
            Vector3 anchorPosition = _presentation?.SamplePresentationPose(anchor).Item1.Origin
                                     ?? anchor.GlobalPosition;
            Vector3 view = inverse * anchorPosition;
            Vector4 clip = lens * new Vector4(view.X, view.Y, view.Z, 1f);
            // Shown only when the anchor is in front of the camera with a positive clip W, so the
            // divide below is safe.
            display.Control.Visible = view.Z < 0f && clip.W > 0f;
            if (display.Control.Visible)
                display.Control.Position = layer * new Vector2(
                    (clip.X / clip.W + 1f) * screen.X / 2f,
                    (1f - clip.Y / clip.W) * screen.Y / 2f);
        }
    }

    /// Draw `lines` under the field, in the same coordinates as its geometry.
    /// A line with an off-world endpoint is skipped; the rest of the set still
    /// draws.
    public Error DrawLines(string key, ReadOnlySpan<FieldLine> lines,
        bool add = true, uint layers = 1u)
    {
        if (key.Length == 0)
            return Error.InvalidParameter;
        // The blend mode is chosen only when a key's set is first created; `add` is ignored for an
        // existing key. Layers are updated on every call.
        if (!_lineSets.TryGetValue(key, out (MeshInstance3D host, ImmediateMesh mesh) entry))
        {
            StandardMaterial3D material = new()
            { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
              VertexColorUseAsAlbedo = true,
              BlendMode = add ? BaseMaterial3D.BlendModeEnum.Add
                  : BaseMaterial3D.BlendModeEnum.Mix,
              Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
              DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
              CullMode = BaseMaterial3D.CullModeEnum.Disabled };
            ImmediateMesh mesh = new();
            MeshInstance3D host = new()
            { Name = "Lines_" + key, Mesh = mesh, MaterialOverride = material,
              CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            host.Layers = layers;
            AddChild(host);
            _lineSets[key] = entry = (host, mesh);
        }
        entry.host.Layers = layers;
        // Cleared on every call, so an empty span erases the set.
        entry.mesh.ClearSurfaces();
        if (lines.Length == 0)
            return Error.Ok;
        entry.mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        foreach (FieldLine line in lines)
        {
            if (!line.From.IsFinite() || !line.To.IsFinite())
                continue;
            // The colour is set before each vertex it applies to.
            entry.mesh.SurfaceSetColor(line.FromColor);
            entry.mesh.SurfaceAddVertex(line.From);
            entry.mesh.SurfaceSetColor(line.ToColor);
            entry.mesh.SurfaceAddVertex(line.To);
        }
        entry.mesh.SurfaceEnd();
        return Error.Ok;
    }

    private void SyncFixedYBillboardMirror()
    {
        foreach (ArrayMesh mesh in ModelMeshes)
        {
            // True only when the metadata says the surfaces are already swapped.
            bool mirrored = mesh.HasMeta(FixedYMirroredMeta)
                && mesh.GetMeta(FixedYMirroredMeta, false).AsBool();
            if (mirrored == _mirrorView)
                continue; // Already in the correct representation for this view.
            int surfaces = mesh.GetSurfaceCount();
            bool anyBillboard = false;
            for (int s = 0; s < surfaces; s++)
                anyBillboard |= mesh.SurfaceGetMaterial(s) is BaseMaterial3D m
                    && m.BillboardMode == BaseMaterial3D.BillboardModeEnum.FixedY;
            if (!anyBillboard)
            {
                // Nothing faces the camera; mirror geometry is sufficient.
                mesh.SetMeta(FixedYMirroredMeta, _mirrorView);
                continue;
            }
            // Billboarded surfaces have their positions and normals negated,
            // blend shapes included.
            var currentSurfaces = new (Godot.Collections.Array arrays,
                Godot.Collections.Array<Godot.Collections.Array> blendShapes, Material material,
                string name, Mesh.ArrayFormat format)[surfaces];
            for (int s = 0; s < surfaces; s++)
            {
                Material material = mesh.SurfaceGetMaterial(s);
                Godot.Collections.Array arrays = mesh.SurfaceGetArrays(s);
                Godot.Collections.Array<Godot.Collections.Array> blendShapes =
                    mesh.SurfaceGetBlendShapeArrays(s);
                if (material is BaseMaterial3D m && m.BillboardMode == BaseMaterial3D.BillboardModeEnum.FixedY)
                {
                    NegateX(arrays);
                    foreach (Godot.Collections.Array blendShape in blendShapes)
                        NegateX(blendShape);
                }
                // Keep each custom channel's declared format; the arrays supply
                // the rest.
                Mesh.ArrayFormat format = mesh.SurfaceGetFormat(s)
                    & (Mesh.ArrayFormat)(
                        ((long)Mesh.ArrayFormat.FormatCustomMask << (int)Mesh.ArrayFormat.FormatCustom0Shift)
                        | ((long)Mesh.ArrayFormat.FormatCustomMask << (int)Mesh.ArrayFormat.FormatCustom1Shift)
                        | ((long)Mesh.ArrayFormat.FormatCustomMask << (int)Mesh.ArrayFormat.FormatCustom2Shift)
                        | ((long)Mesh.ArrayFormat.FormatCustomMask << (int)Mesh.ArrayFormat.FormatCustom3Shift));
                currentSurfaces[s] = (arrays, blendShapes, material, mesh.SurfaceGetName(s), format);
            }
            // Rebuild the surfaces in the opposite representation.
            mesh.ClearSurfaces();
            // Any entry keyed by this mesh is dropped, since its surfaces are rebuilt below.
            _modelSources.Remove(mesh);
            for (int s = 0; s < surfaces; s++)
            {
                // Every surface is re-added as triangles, in its original index order.
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles,
                    currentSurfaces[s].arrays, currentSurfaces[s].blendShapes,
                    null, currentSurfaces[s].format);
                mesh.SurfaceSetMaterial(s, currentSurfaces[s].material);
                mesh.SurfaceSetName(s, currentSurfaces[s].name);
            }
            mesh.SetMeta(FixedYMirroredMeta, _mirrorView);
        }
    }

    private static void NegateX(Godot.Collections.Array arrays)
    {
        foreach (Mesh.ArrayType component in new[] { Mesh.ArrayType.Vertex,
            Mesh.ArrayType.Normal })
            if (arrays[(int)component].VariantType == Variant.Type.PackedVector3Array)
            {
                Vector3[] values = (Vector3[])arrays[(int)component];
                for (int i = 0; i < values.Length; i++)
                    values[i].X = -values[i].X;
                // The write-back is what stores the negated values in the arrays.
                arrays[(int)component] = values;
            }
    }

    public System.Collections.Generic.IReadOnlyList<ModelFragments> ModelFragmentBursts =>
        _modelFragments;

    public Error ReleaseModelFragments(string actor, ModelFragmentBurst burst,
        int seed)
    {
        if (!Actors.ContainsKey(actor))
            return Error.DoesNotExist;
        MeshInstance3D mesh = null;
        foreach ((string model, Node3D view, _, bool visible) in _modelViews)
            if (model == actor && visible && view is MeshInstance3D candidate
                && candidate.Mesh != null)
            {
                mesh = candidate;
                break;
            }
        if (mesh == null)
            return Error.Unconfigured;
        // Poses are restored before the mesh transform is read. Marking the frame dirty makes the
        // next _Process recapture everything.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ModelFragments burstNode = new() { Name = "Fragments" };
        AddChild(burstNode);
        // The loaded mesh is passed, not a rounded replacement.
        Error error = burstNode.Start(burst, SourceMeshOf(mesh.Mesh),
            mesh.GetActiveMaterial, mesh.GlobalTransform, seed);
        if (error != Error.Ok)
        {
            // A burst that fails to start is never added to the list.
            RemoveChild(burstNode);
            burstNode.QueueFree();
            return error;
        }
        _modelFragments.Add(burstNode);
        return Error.Ok;
    }

    private void AdvanceModelFragments()
    {
        // Iterating backwards keeps RemoveAt from skipping the next burst.
        for (int i = _modelFragments.Count - 1; i >= 0; i--)
        {
            ModelFragments burst = _modelFragments[i];
            if (GodotObject.IsInstanceValid(burst) && burst.Advance())
                continue;
            if (GodotObject.IsInstanceValid(burst))
            {
                RemoveChild(burst);
                burst.QueueFree();
            }
            // Bursts that are already freed are only dropped from the list.
            _modelFragments.RemoveAt(i);
        }
    }

    private void ClearModelFragments()
    {
        foreach (ModelFragments burst in _modelFragments)
            if (GodotObject.IsInstanceValid(burst))
            {
                RemoveChild(burst);
                burst.QueueFree();
            }
        _modelFragments.Clear();
    }

    public bool RoundCurvedModels
    {
        get => _roundCurvedModels;
        set
        {
            // Setting the same value runs no pass. A failure is reported through
            // PresentationFailed, not thrown.
            if (_roundCurvedModels == value)
                return;
            _roundCurvedModels = value;
            Error error = ApplyCurvedModelRounding();
            if (error != Error.Ok)
                PresentationFailed?.Invoke("Rounded model display: " + error);
        }
    }

    /// Convert every model without blend shapes between its loaded surfaces and
    /// its rounded surface, blocking until the pass is done.
    public Error ApplyCurvedModelRounding()
    {
        _roundingPending = null;
        // The bump makes any running worker stop, but it is not waited on.
        _roundingGeneration++;
        List<RoundingJob> jobs = PrepareRounding(out Action compute);
        // Runs on the calling thread.
        compute();
        return ShowRounding(jobs);
    }

    /// Begin a frame-local rounding pass: classify and recompute on a worker
    /// task while the surface arrays are built. The new shape appears at
    /// ShowCompletedRounding, which the frame loop runs once the task has
    /// finished.
    public void BeginCurvedModelRounding()
    {
        int generation = ++_roundingGeneration;
        List<RoundingJob> jobs = PrepareRounding(out Action compute);
        // Restores were already applied during preparation. An older pending pass stays recorded,
        // but is discarded later by its generation.
        if (jobs.Count == 0)
        {
            // Nothing needs classification; show the frame now.
            ShowRounding(jobs);
            return;
        }
        // Tasks that already resolved are no longer tracked.
        _roundingWork.RemoveAll(work => work.IsCompleted);
        Task work = Task.Run(compute);
        _roundingWork.Add(work);
        // Replaces any earlier pending pass.
        _roundingPending = (generation, jobs, work);
    }

    /// Settle any frame-local pass before the published state is used, so no
    /// worker reads scene state past its lifetime. Bumping the generation first
    /// makes every remaining classification stop at its next model.
    private void EndCurvedModelRounding()
    {
        _roundingPending = null;
        _roundingGeneration++;
        // Worker faults are discarded here; only completion matters.
        try { Task.WaitAll(_roundingWork.ToArray()); } catch (AggregateException) { }
        _roundingWork.Clear();
    }

    public void RoundCurvedModelsInBackground(bool value)
    {
        // Sets the field directly, so the setter's blocking pass does not run, and a pass starts
        // even when the value is unchanged.
        _roundCurvedModels = value;
        BeginCurvedModelRounding();
    }

    public bool RoundingPending => _roundingPending != null;

    /// Show a frame-local pass that has finished. Returns true when nothing is
    /// still pending; a pass started meanwhile is not waited upon here.
    public bool ShowCompletedRounding()
    {
        // A pass that is not yet finished reports false.
        if (_roundingPending is not var (generation, jobs, work) || !work.IsCompleted)
            return _roundingPending == null;
        _roundingPending = null;
        // A superseded pass is dropped without being shown.
        if (generation != _roundingGeneration)
            return true;
        Error error;
        try
        {
            // GetResult rethrows the worker's own exception, not an AggregateException.
            work.GetAwaiter().GetResult();
            error = ShowRounding(jobs);
        }
        catch (Exception faulted)
        {
            // The rounding pass faulted: report it once, here.
            PresentationFailed?.Invoke("Rounded model display: " + faulted.Message);
            // The warm-up is skipped after a fault.
            return true;
        }
        if (error != Error.Ok)
            PresentationFailed?.Invoke("Rounded model display: " + error);
        // Prewarm over the content that just became visible, so its first
        // draw is not a live load.
        if (Camera != null && Geometry != null)
            WarmUpDrawingsUnder(Geometry);
        return true;
    }

    /// Resolve every model's budget decision: classify what can be enclosed,
    /// key the budget by the result, and prepare the replacement shape for any
    /// model whose key changed. The returned compute is independent per model
    /// and touches no scene state, which is what lets it run on a worker task;
    /// the engine scene is read only here and in ShowRounding.
    private List<RoundingJob> PrepareRounding(out Action compute)
    {
        var jobs = new List<RoundingJob>();
        for (int model = 0; model < ModelMeshes.Count; model++)
        {
            // Models with blend shapes are always restored, never rounded.
            if (!_roundCurvedModels || ModelMeshes[model].GetBlendShapeCount() > 0)
                Restore(model);
            else if (Gather(ModelMeshes[model], out SurfaceSource[] sources) != Error.Ok)
                Restore(model);
            else
            {
                var materials = new Material[sources.Length];
                for (int s = 0; s < sources.Length; s++)
                    materials[s] = ModelMeshes[model].SurfaceGetMaterial(s);
                jobs.Add(new RoundingJob
                {
                    Model = model, Sources = sources, Materials = materials,
                    Surfaces = sources.Length, Scale = ProfileScale(model),
                    Previous = _roundedModels.TryGetValue(model, out var held)
                        ? held.Key : null
                });
            }
        }
        // Scene values are captured here, so the worker reads no scene state.
        float groundSize = HasBounds ? GroundShare * SceneExtent : 0f;
        float extent = SceneExtent;
        bool bounded = HasBounds;
        int generation = _roundingGeneration;
        compute = () =>
        {
            Parallel.ForEach(jobs, (job, loop) =>
            {
                // The generation is bumped on the main thread, hence the volatile read.
                if (Volatile.Read(ref _roundingGeneration) != generation)
                {
                    loop.Stop(); // Superseded: the next pass starts over.
                    return;
                }
                if (Weld(job.Sources, out var positions, out var welded, out var weights)
                    != Error.Ok)
                {
                    job.Restore = true;
                    return;
                }
                var triples = new List<(int, int, int)>(welded.Count);
                foreach (ModelTriangle tri in welded)
                    triples.Add((tri.A.Vertex, tri.B.Vertex, tri.C.Vertex));
                // Same rule as Encloses: radius 5, scale 2 and extent 100 give a share of 0.2.
                job.Report = ModelCurvature.Classify(positions, triples, weights, groundSize,
                    profile => (bounded ? profile.Radius * job.Scale * 2f / extent : 0f)
                        >= EnclosureShare);
                if (!job.Report.Curved)
                    return;
                job.Key = $"auto:{job.Report.Subdivisions}";
                // A model unchanged since its last accepted build leaves its
                // shape untouched: no regeneration, no second triangle set at once.
                if (job.Previous == job.Key)
                    return;
                job.Result = RefineRounded(positions, welded, job.Surfaces,
                    job.Report.Subdivisions, 0f, 1f, 89f, job.Report,
                    out SurfaceArrays[] arrays);
                if (job.Result == Error.Ok)
                    job.Arrays = arrays;
            });
        };
        return jobs;
    }

    /// Replace each job's model with its new shape (building nothing twice for a
    /// model that did not change) or restore it exactly.
    private Error ShowRounding(List<RoundingJob> jobs)
    {
        foreach (RoundingJob job in jobs)
        {
            // A job the stopped loop never reached has no report and is restored.
            if (job.Restore || job.Report is not { Curved: true })
                Restore(job.Model);
            else if (job.Arrays != null || job.Result != Error.Ok)
            {
                Error error = job.Result == Error.Ok
                    ? ShowRounded(job.Model, job.Key, RoundedMesh(job.Arrays, job.Materials))
                    : job.Result;
                if (error != Error.Ok)
                {
                    Restore(job.Model);
                    // Unavailable restores and moves on; any other error stops the pass, leaving
                    // later jobs as they were.
                    if (error != Error.Ok && error != Error.Unavailable)
                        return error;
                }
            }
        }
        return Error.Ok;
    }

    /// Visual scale of the node a model view renders under: rotation preserves
    /// the uniform scale, and rounding changes no node transform.
    private float ProfileScale(int model)
    {
        foreach ((string _, Node3D view, _, bool visibleModel) in _modelViews)
        {
            if (!visibleModel || view is not MeshInstance3D shown)
                continue;
            // The original, or the shape left by a form the budget no longer
            // chooses - it marks the same figure.
            if (ReferenceEquals(shown.Mesh, ModelMeshes[model])
                || ReferenceEquals(shown.Mesh, DisplayedModelMesh(model)))
            {
                // Only X scales are read, so a uniform scale is assumed. With no visible view, the
                // scale is 1.
                Transform3D transform = shown.Transform;
                return transform.Basis.Scale.X *
                    shown.GetParent<Node3D>().Scale.X;
            }
        }
        return 1f;
    }

    /// The shape a model currently shows: the rounded replacement, or the
    /// loaded one.
    public ArrayMesh DisplayedModelMesh(int model) =>
        _roundedModels.TryGetValue(model, out var held) ? held.Mesh : ModelMeshes[model];

    /// The loaded shape behind a shown mesh: the model's original when the
    /// shown mesh is its rounded replacement, otherwise the shown mesh itself.
    public Mesh SourceMeshOf(Mesh shown)
    {
        foreach (KeyValuePair<int, (ArrayMesh mesh, string bucket)> round in _roundedModels)
            if (ReferenceEquals(round.Value.mesh, shown))
                return ModelMeshes[round.Key];
        return shown;
    }

    /// <summary>
    /// Without bounds, the extent is infinite.
    /// </summary>
    public float SceneExtent => HasBounds ? Math.Max(Bounds.Size.X, Bounds.Size.Z) : float.PositiveInfinity;

    /// The spared fraction of the scene extent for a model at its current
    /// authored scale.
    public float ProfileShare(int model, CurvedProfile profile) =>
        HasBounds ? profile.Radius * ProfileScale(model) * 2f / SceneExtent : 0f;

    /// Whether the circular profile's diameter spans enough of the scene to be a
    /// surrounding object rather than a point in it.
    private bool Encloses(int model, CurvedProfile profile) =>
        ProfileShare(model, profile) >= EnclosureShare;

    /// The classification of a loaded model's carried geometry with the authored
    /// scale and scene extent the budget is checked against. Null for a model
    /// index this scene does not load.
    public ModelCurvatureReport ModelCurvatureOf(int model)
    {
        // The uint cast also rejects negative indices.
        if ((uint)model >= ModelMeshes.Count)
            return null;
        if (Collect(ModelMeshes[model], out var positions, out var triangles, out var weights)
                == Error.Ok)
            return Classify(model, positions, triangles, weights);
        return null;
    }

    /// One deterministic classification path shared by load-time and authored
    /// rounding.
    private ModelCurvatureReport Classify(int model, List<Vector3> positions,
        List<ModelTriangle> triangles, List<bool> eligible)
    {
        var mapped = new List<(int, int, int)>(triangles.Count);
        foreach (ModelTriangle tri in triangles)
            mapped.Add((tri.A.Vertex, tri.B.Vertex, tri.C.Vertex));
        return ModelCurvature.Classify(positions, mapped, eligible,
            HasBounds ? GroundShare * SceneExtent : 0f,
            profile => Encloses(model, profile));
    }
}
