/*
 * Drives the per-actor presentation of a field scene: rigged model animation, shader lighting and
 * rim outlines on actors, door rotations, and full-screen fade, colour and overlay layers.
 * Animations go through two steps: PrepareRigAnimation validates a request, caches its clips and
 * the nodes they move, and records it on the rig, and only then will PlayRigAnimation or
 * QueueRigAnimation accept it. Playback waits are fixed slots sized by PrepareRigWaits. Their
 * completions are queued by FinishRigWaits and delivered later by NotifyRigCompletions, so
 * callbacks never run in the middle of a state change. Screen effects create their layer lazily
 * and push their state to shader parameters.
 */
using Godot;
using System;
using System.Collections.Generic;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    public Error PrepareRigAnimation(string actor, RigAnimation request, string? bank = null)
    {
        // Without a bank the actor's main rig in Rigs is used; with one, the rig is looked up by
        // the (actor, bank) pair. A stop request or one already prepared needs no work and returns
        // Ok.
        RigInstance rig; if (bank is null ? !Rigs.TryGetValue(actor, out rig) : !_rigBanks.TryGetValue((actor, bank), out rig)) return Error.DoesNotExist;
        AnimationPlayer player = rig.Player; if (request.Stop || rig.Animations.Contains(request)) return Error.Ok;
        // Casting RotationOrder to uint turns negatives into large values, so one comparison
        // accepts only 0 to 5. A pose-relative request must be a single, non-looping clip that
        // blends in over a positive number of ticks. PoseSteps is either empty or pairs one step
        // with each clip.
        if (request.Clips.Length == 0 || !float.IsFinite(request.BlendTicks) || request.BlendTicks < 0 || !float.IsFinite(request.StartSeconds) || request.StartSeconds < 0 || (uint)request.RotationOrder > 5 || request.PoseRelative && (!request.PoseTransition || request.BlendTicks <= 0 || request.Clips.Length != 1 || request.Loop)) return Error.InvalidData; if (request.PoseSteps.Length > 0 && request.PoseSteps.Length != request.Clips.Length) return Error.InvalidData;
        // Each node track must resolve to an attachment anchor now, so starting the tracks at play
        // time finds its targets.
        foreach (RigNodeTrackRequest track in request.NodeTracks)
            if (BindAttachmentAnchor(actor, track.Node, out Node3D? anchor) != Error.Ok || anchor is null) return Error.DoesNotExist;
        // A step with zero ticks is a no-op and needs no target. A step with positive ticks needs
        // a target clip and a positive limit.
        foreach (RigPoseStep step in request.PoseSteps) if (!float.IsFinite(step.Ticks) || !float.IsFinite(step.Limit) || step.Ticks < 0 || step.Limit < 0 || step.Ticks > 0 && (step.Target.Length == 0 || step.Limit <= 0) || (uint)step.Order > 5) return Error.InvalidData;
        // In a looping request the last pose step must take zero ticks.
        if (request.Loop && request.PoseSteps.Length > 0) { RigPoseStep[] poseSteps = request.PoseSteps; if (poseSteps[^1].Ticks > 0) return Error.InvalidData; }
        if (request.RootDeltas is not null) { if (request.RootDeltas.Length == 0 || !float.IsFinite(request.RootPeriod) || request.RootPeriod <= 0 || !float.IsFinite(request.RootHeading)) return Error.InvalidData; foreach (Vector3 delta in request.RootDeltas) if (!delta.IsFinite()) return Error.InvalidData; }
        // Missing names default to the clip names. This writes into the request object itself, so
        // a later call sees the filled-in array.
        if (request.Names.Length == 0)
        {
            request.Names = new StringName[request.Clips.Length];
            for (int i = 0; i < request.Clips.Length; i++) request.Names[i] = request.Clips[i];
        }
        if (request.Names.Length != request.Clips.Length) return Error.InvalidData;
        // Pose targets default the same way, to each step's Target string.
        if (request.PoseTargets.Length == 0 && request.PoseSteps.Length > 0)
        {
            request.PoseTargets = new StringName[request.PoseSteps.Length];
            for (int i = 0; i < request.PoseSteps.Length; i++) request.PoseTargets[i] = request.PoseSteps[i].Target;
        }
        int nodes = 0;
        // One pass walks clips and then pose steps. With 2 clips and 3 steps, index 0 to 1 are
        // clips and index 2 to 4 are steps 0 to 2. Steps with zero ticks are skipped.
        for (int index = 0; index < request.Clips.Length + request.PoseSteps.Length; index++)
        {
            bool step = index >= request.Clips.Length;
            int clip = step ? index - request.Clips.Length : index;
            if (step && request.PoseSteps[clip].Ticks == 0) continue;
            string source = step ? request.PoseSteps[clip].Target : request.Clips[clip];
            StringName name = step ? request.PoseTargets[clip] : request.Names[clip];
            if (!player.HasAnimation(name)) return Error.FileMissingDependencies;
            // Clips are cached per rig by name, so later checks and loop-mode changes use this
            // Animation object.
            if (!rig.Clips.TryGetValue(name, out Animation? animation))
            {
                animation = player.GetAnimation(name);
                rig.Clips.Add(name, animation);
            }
            // Only requests that blend poses need the set of nodes a clip moves.
            if (!request.PoseTransition && request.PoseSteps.Length == 0) continue;
            // Node sets are cached per source string. Only position, rotation and scale tracks
            // count. A track path with a sub-name, such as a bone inside a skeleton, returns
            // Unavailable, and a path that does not resolve returns DoesNotExist. The HashSet
            // removes nodes that several tracks drive.
            if (!rig.PoseNodes.TryGetValue(source, out Node3D[]? poseNodes))
            {
                HashSet<Node3D> unique = [];
                Node root = player.GetNode(player.RootNode);
                for (int i = 0; i < animation.GetTrackCount(); i++)
                {
                    Animation.TrackType type = animation.TrackGetType(i);
                    if (type is not (Animation.TrackType.Position3D or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D)) continue;
                    using NodePath path = animation.TrackGetPath(i);
                    if (path.GetSubNameCount() > 0) return Error.Unavailable;
                    Node3D? node = root.GetNodeOrNull<Node3D>(path);
                    if (node is null) return Error.DoesNotExist;
                    unique.Add(node);
                }
                poseNodes = new Node3D[unique.Count];
                unique.CopyTo(poseNodes);
                rig.PoseNodes.Add(source, poseNodes);
            }
            // nodes ends as the largest node count of any clip or step in the request, which sizes
            // the shared pose buffers.
            nodes = Math.Max(nodes, poseNodes.Length);
        }
        // The pose buffers only grow. They cannot be replaced while the actor has a pose
        // transition running, because that transition is still using the old arrays, so this
        // returns Busy.
        RigPoseTransition pose = rig.Pose; if (pose.Start.Length < nodes)
        {
            if (RigPoseTransitions.ContainsKey(actor)) return Error.Busy;
            pose.Start = new Transform3D[nodes]; pose.Target = new Transform3D[nodes]; pose.Angles = new Vector3[nodes]; pose.Destination = new Vector3[nodes];
        }
        rig.Animations.Add(request);
        return Error.Ok;
    }

    public Error QueueRigAnimation(string actorId, RigAnimation request)
    {
        // Only main rigs in Rigs can queue, not bank rigs. A stop request or an unprepared one
        // returns Unconfigured.
        if (!Rigs.TryGetValue(actorId, out RigInstance? rig)) return Error.DoesNotExist;
        if (request.Stop || !rig.Animations.Contains(request)) return Error.Unconfigured;
        // With no sequence running, or a player that has stopped, the request plays at once.
        if (!RigSequences.ContainsKey(actorId) || !rig.Player.IsPlaying()) return PlayRigAnimation(actorId, request);
        rig.Queued = request;
        // Clearing the loop mode on the cached current clip lets it run to its end instead of
        // repeating.
        if (rig.Clips.TryGetValue(rig.Player.CurrentAnimation, out Animation? animation)) animation.LoopMode = Animation.LoopModeEnum.None;
        return Error.Ok;
    }

    /// <summary>
    /// A looping sequence whose Next has reached its clip count counts as idle. For example, with 3
    /// clips and Next == 3 this returns false unless a request is queued. A non-looping sequence
    /// counts as busy for as long as it exists.
    /// </summary>
    public bool IsRigAnimating(string actorId)
        => RigSequences.TryGetValue(actorId, out RigSequence? next) && (!next.Loop || next.Next != next.Clips.Length) || Rigs.TryGetValue(actorId, out RigInstance? instance) && instance.Queued is not null;
    public Error PlayRigAnimation(string actorId, RigAnimation request, in PresentationReceipt receipt = default, RigCompletion? completed = null)
    {
        if (!Rigs.TryGetValue(actorId, out RigInstance? instance)) return request.Stop ? Error.DoesNotExist : Error.InvalidData;
        AnimationPlayer player = instance.Player;
        if (!request.Stop && !instance.Animations.Contains(request)) return Error.Unconfigured;
        // A completion needs an awaited receipt that is not already registered. It is refused for
        // a looping play because that play has no end to report, but a stop request may carry one.
        if (completed is not null && (!receipt.Awaited || _rigWaitAddresses.ContainsKey(receipt) || request.Loop && !request.Stop)) return Error.InvalidParameter;
        // Outstanding waits plus undelivered completions may not exceed the slots made by
        // PrepareRigWaits.
        if (completed is not null && _rigWaitAddresses.Count + _rigCompletions.Count >= _rigWaits.Length) return Error.OutOfMemory;
        // Every play or stop first tears down the actor's current pose transition, sequence,
        // queued request and node tracks. It ends both kinds of wait as Interrupted, but those
        // callbacks only go into the queue here.
        _presentation?.RestorePresentationPoses(); _presentationDirty = true; RigPoseTransitions.Remove(actorId); RigSequences.Remove(actorId); instance.Queued = null;
        instance.NodeTracks.Clear(); FinishRigWaits(actorId, null, RigAnimationEnd.Interrupted);
        Error result;
        if (request.Stop)
        {
            // keepState: true stops the player without resetting it, so the rig holds its current
            // pose.
            RigRootMotion.Remove(actorId); instance.Sequence.BlendRemaining = 0; player.Stop(keepState: true);
        }
        else
        {
            // Root motion is replaced only when the request supplies deltas. Otherwise any entry
            // already in RigRootMotion for the actor stays.
            if (request.RootDeltas is not null)
            {
                RigRootMotionState motion = instance.Motion;
                motion.Deltas = request.RootDeltas; motion.Period = request.RootPeriod; motion.Phase = 0; motion.HeadingOffset = request.RootHeading; motion.Loop = request.RootLoop;
                RigRootMotion[actorId] = motion;
            }
            // The rig's own RigSequence object is reused and reset: Next starts at 0 and the full
            // blend budget is restored before AdvanceRigSequence runs.
            float blend = request.BlendTicks; RigSequence sequence = instance.Sequence; sequence.Definition = request; sequence.BlendRemaining = blend; sequence.Clips = request.Names;
            sequence.Next = 0; sequence.Loop = request.Loop; sequence.BlendTicks = blend; RigSequences[actorId] = sequence;
            AdvanceRigSequence(actorId);
            foreach (RigNodeTrackRequest track in request.NodeTracks) { Error trackError = StartRigNodeTrack(actorId, track); if (trackError != Error.Ok) return trackError; }
        }
        // The new wait is registered after the earlier interruption, so it is not ended by its own
        // play. NotifyRigCompletions then delivers the queued Interrupted callbacks.
        result = Error.Ok; if (completed is not null) result = WaitForRig(actorId, RigWaitMode.Clip, receipt, completed);
        NotifyRigCompletions();
        return result;
    }

    public Error SetActorSpecular(string actor, float strength)
    {
        if (!float.IsFinite(strength) || strength < 0) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actor, out Node3D? node)) return Error.DoesNotExist;
        // The strength is stored per actor and then pushed to every geometry node under the actor
        // and under each bank rig that belongs to the actor.
        _actorSpecular[actor] = strength;
        foreach (Node child in node.FindChildren("*", nameof(GeometryInstance3D)))
            ((GeometryInstance3D)child).SetInstanceShaderParameter(ActorSpecularParameter, strength);
        foreach (KeyValuePair<(string Actor, string Bank), RigInstance> bank in _rigBanks)
            if (bank.Key.Actor == actor)
                foreach (Node child in bank.Value.FindChildren("*", nameof(GeometryInstance3D)))
                    ((GeometryInstance3D)child).SetInstanceShaderParameter(ActorSpecularParameter, strength);
        return Error.Ok;
    }
    public Error SetRigLight(string actor, Color tint, Vector3? back)
    {
        // Alpha is not checked because only RGB is sent to the shader.
        if (!float.IsFinite(tint.R) || !float.IsFinite(tint.G) || !float.IsFinite(tint.B) || back is { } vector && !vector.IsFinite()) return Error.InvalidParameter;
        bool found = false;
        // Only bank rigs are touched. An actor with no bank rig returns DoesNotExist.
        foreach (KeyValuePair<(string Actor, string Bank), RigInstance> bank in _rigBanks)
            if (bank.Key.Actor == actor)
            {
                found = true;
                foreach (GeometryInstance3D child in bank.Value.FindChildren("*", nameof(GeometryInstance3D)))
                {
                    child.SetInstanceShaderParameter(RigTintParameter, new Vector3(tint.R, tint.G, tint.B));
                    // The fourth component of the back light acts as an on flag: 1 with a
                    // direction, or an all-zero vector when back is null.
                    child.SetInstanceShaderParameter(RigLightBackParameter, back is { } value ? new Vector4(value.X, value.Y, value.Z, 1) : Vector4.Zero);
                }
            }
        return found ? Error.Ok : Error.DoesNotExist;
    }
    public Error SetActorVertexLight(string actor, VertexLight? light)
    {
        // Missing entries read as zero vectors. These local functions are only called once light
        // is known to be non-null.
        Vector3 Direction(int index) => index < light!.Directions.Length ? light.Directions[index] : Vector3.Zero;
        Vector3 Colour(int index) => index < light!.Colours.Length ? light.Colours[index] : Vector3.Zero;
        if (light is not null && !light.IsValid) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actor, out Node3D? node)) return Error.DoesNotExist;
        foreach (GeometryInstance3D child in node.FindChildren("*", nameof(GeometryInstance3D)))
        {
            if (light is not null)
            {
                // Three directions and three colours are packed into four Vector4 parameters and
                // one Vector3. Direction 0 carries a w of 1. The w slots of direction 1, direction
                // 2 and colour 1 carry colour 0's X, Y and Z, and colour 2 is sent on its own.
                child.SetInstanceShaderParameter(RigLightBackParameter, new Vector4(light.Back.X, light.Back.Y, light.Back.Z, 1));
                Vector3 direction0 = Direction(0), direction1 = Direction(1), direction2 = Direction(2);
                Vector3 colour0 = Colour(0), colour1 = Colour(1);
                child.SetInstanceShaderParameter(RigLightDirectionParameters[0], new Vector4(direction0.X, direction0.Y, direction0.Z, 1));
                child.SetInstanceShaderParameter(RigLightDirectionParameters[1], new Vector4(direction1.X, direction1.Y, direction1.Z, colour0.X));
                child.SetInstanceShaderParameter(RigLightDirectionParameters[2], new Vector4(direction2.X, direction2.Y, direction2.Z, colour0.Y));
                child.SetInstanceShaderParameter(RigLightColour1Parameter, new Vector4(colour1.X, colour1.Y, colour1.Z, colour0.Z));
                child.SetInstanceShaderParameter(RigLightColour2Parameter, Colour(2));
            }
            else
            {
                // Clearing writes zero to the back light and the first direction only. The other
                // parameters keep their last values.
                child.SetInstanceShaderParameter(RigLightBackParameter, Vector4.Zero);
                child.SetInstanceShaderParameter(RigLightDirectionParameters[0], Vector4.Zero);
            }
        }
        return Error.Ok;
    }
    public int RigWaitCount => _rigWaitAddresses.Count;
    public void PrepareRigWaits(int capacity)
    {
        // Capacity must be between 1 and 0x4000. A smaller or equal request than the current slot
        // count is a no-op, so slots only grow.
        if (capacity is < 1 or > 0x4000) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (_rigWaits.Length >= capacity) return;
        // Slots can only be reallocated while no wait is outstanding, no completion is pending and
        // no delivery is running, because existing handles index into the old arrays.
        if (_rigWaitAddresses.Count != 0 || _rigCompletions.Count != 0 || _notifyingRigs) throw new InvalidOperationException("Prepare rig receipts before starting events.");
        _rigWaits = new RigWait[capacity]; _freeRigWaits = new int[capacity]; _freeRigWaitCount = capacity;
        // The free list is filled high to low. For example, capacity 3 gives [2, 1, 0].
        for (int i = 0; i < capacity; i++) _freeRigWaits[i] = capacity - i - 1;
        _rigWaitAddresses.EnsureCapacity(capacity); _rigCompletions.EnsureCapacity(capacity);
    }
    private void FinishRigWaits(string actor, RigWaitMode? mode, RigAnimationEnd ending)
    {
        if (!Rigs.TryGetValue(actor, out RigInstance? instance)) return;
        RigSequence next = instance.Sequence;
        while (true)
        {
            // The names are crossed: blendWait reads ClipWait and clipWait reads BlendWait. The
            // mode chooses which kind ends. Clip keeps only ClipWait, Blend keeps only BlendWait,
            // and null keeps both, taking the lower Sequence, the older wait, first.
            int blendWait = mode == RigWaitMode.Blend ? -1 : next.ClipWait;
            int clipWait = mode == RigWaitMode.Clip ? -1 : next.BlendWait;
            int handle;
            if (blendWait < 0) handle = clipWait; else if (clipWait < 0 || _rigWaits[blendWait].Sequence < _rigWaits[clipWait].Sequence) handle = blendWait; else handle = clipWait;
            // The loop stops only when both chosen slots read negative, so it relies on
            // CancelRigWait clearing the slot it frees.
            if (handle < 0) return;
            RigWait wait = _rigWaits[handle];
            CancelRigWait(wait.Receipt);
            // Callbacks are queued rather than invoked here, so callers finish changing state
            // before any callback runs.
            _rigCompletions.Enqueue((wait.Receipt, wait.Completed, ending));
        }
    }
    private void NotifyRigCompletions()
    {
        // This guard stops nested delivery and defers it while a rig is being selected.
        // Completions enqueued by a callback are drained by the same loop. If a callback throws,
        // the flag is reset and the rest stay queued.
        if (_notifyingRigs || _selectingRig) return;
        _notifyingRigs = true;
        try
        {
            while (_rigCompletions.TryDequeue(out (PresentationReceipt Receipt, RigCompletion Completion, RigAnimationEnd Ending) waiting))
                waiting.Completion(waiting.Receipt, waiting.Ending);
        }
        finally { _notifyingRigs = false; }
    }
    public Error SetActorRim(string actorId, Vector3 offset, float push, Color? tint)
    {
        if (!Actors.TryGetValue(actorId, out Node3D? node)) return Error.DoesNotExist;
        if (!offset.IsFinite() || !float.IsFinite(push)) return Error.InvalidParameter;
        _rims.TryGetValue(actorId, out Rim? rim);
        // An existing rim is torn down when the tint is null, or when any source mesh has been
        // freed or has changed its mesh since the copy was made.
        if (rim is not null && (!tint.HasValue || rim.Copies.Exists(pair => !GodotObject.IsInstanceValid(pair.Source) || pair.Source.Mesh != pair.Copy.Mesh)))
        {
            foreach ((MeshInstance3D _, MeshInstance3D copy) in rim.Copies)
                if (GodotObject.IsInstanceValid(copy)) copy.QueueFree();
            _rims.Remove(actorId);
            rim = null;
        }
        if (!tint.HasValue) return Error.Ok;
        Color colour = tint.Value;
        if (rim is null)
        {
            // The shader is built once and shared by every rim material.
            _rimShader ??= new() { Code = CalnoDex.Display.DisplaySpace.WithFunctions(RimShaderCode) };
            rim = new();
            foreach (MeshInstance3D source in node.FindChildren("*", nameof(MeshInstance3D)))
            {
                // Rim copies are siblings inside the same actor tree and carry the "rim" meta, so
                // this skip keeps a rebuild from copying earlier copies. Meshes named "Shadow" are
                // left out.
                if (source.Mesh is null || source.Name == "Shadow" || source.HasMeta("rim")) continue;
                // The copy shares the mesh, skin and skeleton path. Because it is added as a
                // sibling, the relative skeleton path resolves to the same skeleton.
                MeshInstance3D copy = new()
                {
                    Name = "Rim",
                    Mesh = source.Mesh,
                    Skin = source.Skin,
                    Skeleton = source.Skeleton,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Layers = source.Layers
                };
                copy.SetMeta("rim", true);
                for (int surface = 0; surface < source.Mesh.GetSurfaceCount(); surface++)
                {
                    ShaderMaterial material = new() { Shader = _rimShader };
                    if (source.GetActiveMaterial(surface) is BaseMaterial3D standard)
                    {
                        material.SetShaderParameter("textured", standard.AlbedoTexture is not null);
                        material.SetShaderParameter("albedo_texture", standard.AlbedoTexture);
                        // Alpha-scissor and depth-prepass materials keep their own threshold.
                        // Opaque materials get 0 and other transparency modes get 0.5. Surfaces
                        // whose material is not a BaseMaterial3D keep the shader defaults.
                        material.SetShaderParameter("alpha_scissor", standard.Transparency switch
                        {
                            BaseMaterial3D.TransparencyEnum.AlphaScissor or BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass => standard.AlphaScissorThreshold,
                            BaseMaterial3D.TransparencyEnum.Disabled => 0f,
                            _ => 0.5f
                        });
                    }
                    copy.SetSurfaceOverrideMaterial(surface, material);
                    rim.Materials.Add(material);
                }
                source.AddSibling(copy);
                rim.Copies.Add((source, copy));
            }
            _rims[actorId] = rim;
        }
        // When the parent is in the tree the offset is turned into world space through the
        // parent's global basis. Otherwise it is used as given.
        Vector3 direction = node.GetParentNode3D() is { } parent && parent.IsInsideTree() ? parent.GlobalBasis * offset : offset;
        // Tint, offset and push are written on every call, so repeated calls with a tint update
        // the existing rim without rebuilding it.
        foreach (ShaderMaterial material in rim.Materials)
            { material.SetShaderParameter(RimTintParameter, colour); material.SetShaderParameter(RimOffsetParameter, direction); material.SetShaderParameter(RimPushParameter, push); }
        return Error.Ok;
    }
    public Error PrepareActorRotation(string actor)
    {
        if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
        // Reserves room in the three rotation dictionaries for every current actor.
        ActorRotations.EnsureCapacity(Actors.Count); _closedDoorHeadings.EnsureCapacity(Actors.Count); _rotationWaits.EnsureCapacity(Actors.Count);
        return Error.Ok;
    }
    public Error SetActorDoor(string actorId, bool open, float radians, int ticks, in PresentationReceipt receipt = default, ActorRotationCompletion? completed = null)
    {
        if (!float.IsFinite(radians) || ticks < 1 || completed is not null && (!receipt.Awaited || _rotationWaits.ContainsKey(receipt))) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D? node)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        float current = node.Rotation.Y;
        // The first door call records the heading at that moment as closed, and TryAdd keeps it
        // afterwards. For example, with a current heading of 0.5, opening by 1.2 targets 1.7 and a
        // later close targets 0.5.
        float closed = _closedDoorHeadings.GetValueOrDefault(actorId, current);
        float open_ = closed + (open ? radians : 0);
        if (!float.IsFinite(current) || !float.IsFinite(open_)) return Error.InvalidParameter;
        // A running rotation ends first and its callback runs at once with Interrupted. That also
        // removes its receipt before the new one is added.
        if (ActorRotations.TryGetValue(actorId, out ActorRotation previous)) FinishActorRotation(actorId, previous, ActorRotationEnd.Interrupted);
        _closedDoorHeadings.TryAdd(actorId, closed);
        ActorRotations[actorId] = new(current, open_, ActorPresentationTick, ticks, completed is null ? null : receipt, completed);
        if (completed is not null) _rotationWaits.Add(receipt, actorId);
        _presentationDirty = true;
        return Error.Ok;
    }
    public bool CancelActorRotation(in PresentationReceipt receipt)
    {
        // The receipt is dropped from the waits even when the actor's rotation belongs to another
        // receipt. No callback runs.
        if (!_rotationWaits.Remove(receipt, out string? actor) || !ActorRotations.TryGetValue(actor, out ActorRotation rotation) || rotation.Receipt != receipt) return false;
        ActorRotations.Remove(actor);
        return true;
    }
    private void FinishActorRotation(string actorId, in ActorRotation rotation, ActorRotationEnd ending)
    {
        // The rotation is removed before the callback runs, so the callback can start a new
        // rotation for the same actor.
        ActorRotations.Remove(actorId);
        if (rotation.Receipt is { } receipt)
        {
            _rotationWaits.Remove(receipt);
            rotation.Completed?.Invoke(receipt, ending);
        }
    }
    public bool HasColorEffect { get; private set; }
    public CanvasItemMaterial.BlendModeEnum ColorEffectBlend { get; private set; }
    public Error SetScreenBackground(Color color)
    {
        if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B) || !float.IsFinite(color.A)) return Error.InvalidParameter;
        // The colour is kept in ScreenBackground and also converted through DisplaySpace for the
        // environment.
        PrepareEnvironment(); ScreenBackground = color; FieldEnvironment.Environment.BackgroundColor = CalnoDex.Display.DisplaySpace.EnvironmentColor(color);
        return Error.Ok;
    }
    /// <summary>
    /// A fade in lowers the level and a fade out raises it, starting from the current level. For
    /// example, 30 ticks gives a rate of 1/30 per tick. Zero or negative ticks count as one.
    /// </summary>
    public void FadeScreen(bool fadeIn, int ticks) => SetScreenFade(ScreenFadeMode.Mix, ScreenFadeLevel, (fadeIn ? -1 : 1) / float.Max(1, ticks));
    public void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick)
    {
        if (ScreenLayer is null) CreateScreenLayer();
        ScreenFadeMode = mode;
        // The level is clamped to 0 to 1 but the rate is stored as given.
        ScreenFadeLevel = Math.Clamp(level, 0, 1);
        ScreenFadeRate = ratePerTick;
        ShowScreenFade();
    }
    /// <summary>
    /// This is true only while the level can still move in the rate's direction.
    /// </summary>
    public bool ScreenFading => ScreenFadeRate > 0 && ScreenFadeLevel < 1 || ScreenFadeRate < 0 && ScreenFadeLevel > 0;
    public void SetScreenBlank(bool blank)
    {
        if (ScreenLayer is null) CreateScreenLayer();
        // Blanking overrides the fade and shows a full Mix cover until it is cleared, while the
        // fade level keeps advancing underneath.
        ScreenBlanked = blank;
        ShowScreenFade();
    }
    private void AdvanceScreenFade()
    {
        if (ScreenFadeRate == 0) return;
        // The rate is not reset when the level reaches a bound, so the shader is updated on every
        // tick until the rate is set to zero.
        ScreenFadeLevel = Math.Clamp(ScreenFadeLevel + ScreenFadeRate, 0, 1);
        ShowScreenFade();
    }
    private void ShowScreenFade()
    {
        if (ScreenFade is null) return;
        ShaderMaterial material = (ShaderMaterial)ScreenFade.Material!;
        material.SetShaderParameter(ScreenFadeLevelParameter, ScreenBlanked ? 1f : ScreenFadeLevel);
        material.SetShaderParameter(ScreenFadeModeParameter, ScreenBlanked ? (int)ScreenFadeMode.Mix : (int)ScreenFadeMode);
        // This tells the shader whether the 2D root renders in linear HDR.
        material.SetShaderParameter(ScreenFadeLinearParameter, GetTree()?.Root.UseHdr2D == true);
        // The overlay is hidden at level 0 so it costs nothing while the screen is clear.
        ScreenFade.Visible = ScreenBlanked || ScreenFadeLevel > 0;
    }
    public Error SetScreenColorEffect(Color color, int ticks, CanvasItemMaterial.BlendModeEnum blend = CanvasItemMaterial.BlendModeEnum.Mix, bool actorClock = false, float gain = 1f, bool releaseWhenZero = false)
    {
        if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B) || !float.IsFinite(color.A) || !float.IsFinite(gain) || gain < 0f) return Error.InvalidParameter;
        int blendIndex = blend switch
        {
            CanvasItemMaterial.BlendModeEnum.Mix => 0,
            CanvasItemMaterial.BlendModeEnum.Add => 1,
            CanvasItemMaterial.BlendModeEnum.Sub => 2,
            _ => -1
        };
        // The blend must be one of the three materials in _screenEffectMaterials. The gain is
        // checked per channel because a finite colour times a finite gain can overflow to
        // infinity.
        if (blendIndex < 0 || !float.IsFinite(color.R * gain) || !float.IsFinite(color.G * gain) || !float.IsFinite(color.B * gain)) return Error.InvalidParameter;
        if (ScreenLayer is null) CreateScreenLayer();
        HasColorEffect = true;
        ColorEffectBlend = blend;
        ColorEffectGain = gain;
        _releaseColorEffectWhenZero = releaseWhenZero;
        // Gain scales RGB but not alpha. For example, (0.5, 0.2, 1, 0.8) with gain 2 becomes (1,
        // 0.4, 2, 0.8).
        color = new(color.R * gain, color.G * gain, color.B * gain, color.A);
        ScreenEffect.Material = _screenEffectMaterials[blendIndex];
        // The job starts from the colour ScreenEffect shows now and runs on the actor clock or the
        // presentation clock, over at least one tick.
        EffectJob = new()
        {
            Active = true,
            Start = ScreenEffect.Color,
            End = color,
            ActorClock = actorClock,
            Tick = actorClock ? ActorPresentationTick : PresentationTick,
            Ticks = Math.Max(1, ticks)
        };
        return Error.Ok;
    }
    private ScreenEcho? _echo;
    private ScreenFilter? _filter;
    private ScreenGlow? _glow;
    public ScreenEcho Echo()
    {
        // Echo, Filter and Glow are each created once and returned on later calls.
        if (_echo is not null) return _echo;
        _echo = new ScreenEcho { Name = "Echo" };
        AddChild(_echo);
        return _echo;
    }
    public ScreenFilter Filter(int layer = 5)
    {
        // The layer argument is used only on the first call, which puts the filter on its own
        // CanvasLayer.
        if (_filter is not null) return _filter;
        CanvasLayer filterLayer = new() { Layer = layer, Name = "Filter" };
        AddChild(filterLayer);
        _filter = new ScreenFilter { Name = "Filter" };
        filterLayer.AddChild(_filter);
        return _filter;
    }
    public ScreenGlow Glow()
    {
        if (_glow is not null) return _glow;
        _glow = new ScreenGlow { Name = "Glow" };
        AddChild(_glow);
        return _glow;
    }
    public void SetScreenPrompt(string text, bool visible = true)
    {
        // A null text throws, while an empty string is accepted and shown.
        ArgumentNullException.ThrowIfNull(text);
        if (ScreenLayer is null) CreateScreenLayer();
        InputPrompt.Text = text;
        InputPrompt.Visible = visible;
    }
}
