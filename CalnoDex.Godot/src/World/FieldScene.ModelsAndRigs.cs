/*
 * Manages how actors look in the field: it validates and stores transform tracks, swaps a model's
 * mesh or vertex colours, prepares and styles model appearances, replaces an actor's model,
 * registers and activates rig banks, steps rig clip sequences, removes an actor and sizes the
 * actor condition pool. Model lookups share _modelViews, a list of (actor, node, basis, primary)
 * entries where the primary entry is the actor's own model. Before a model's materials change, its
 * depth cue and ordering registrations are released, and the new materials are then entered into
 * Materials or _depthCueMaterials. Structural changes first restore presentation poses and set
 * _presentationDirty. Rig banks are held in _rigBanks by (actor, bank), and Rigs holds the active
 * rig of each actor.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    // Validates and stores one named transform track of positions, rotations
    // and optional scales sampled at its own rate.
    public Error SetTransformTrack(string name, Godot.Collections.Dictionary definition)
    {
        // An empty name is rejected. A missing key yields a Variant whose type is not Array, so
        // positions and rotations are both required.
        if (name == "" || definition.GetValueOrDefault("positions").VariantType != Variant.Type.Array
            || definition.GetValueOrDefault("rotations").VariantType != Variant.Type.Array)
            return Error.InvalidData;
        var positions = definition["positions"].AsGodotArray();
        var rotations = definition["rotations"].AsGodotArray();
        // There must be at least one sample, and rotations must pair one-to-one with positions.
        if (positions.Count == 0 || rotations.Count != positions.Count)
            return Error.InvalidData;
        // The rate defaults to PresentationHz. loop_from defaults to -1 and must lie between -1
        // and the last sample index: with 4 positions, only -1 through 3 pass.
        double hz = definition.GetValueOrDefault("hz", PresentationHz).AsDouble();
        int loopFrom = definition.GetValueOrDefault("loop_from", -1).AsInt32();
        // NaN, infinite, zero and negative rates are refused. hide_on_end may be absent, because
        // its default false is a Bool, but if present it must be a real Bool and not a number.
        if (!double.IsFinite(hz) || hz <= 0.0 || loopFrom < -1 || loopFrom >= positions.Count ||
            definition.GetValueOrDefault("hide_on_end", false).VariantType != Variant.Type.Bool)
            return Error.InvalidData;
        // Scales are optional. An empty list means every sample gets scale 1, and otherwise there
        // must be exactly one scale per position.
        var scales = definition.GetValueOrDefault("scales", new Godot.Collections.Array()).AsGodotArray();
        if (scales.Count != 0 && scales.Count != positions.Count)
            return Error.InvalidData;
        // Samples go into fresh arrays and are stored only after every sample passes, so a
        // rejected definition leaves any existing track under this name unchanged.
        var pos = new Vector3[positions.Count];
        var rot = new Quaternion[rotations.Count];
        var scale = new float[positions.Count];
        for (int i = 0; i < pos.Length; i++)
        {
            // Each position must be a 3-element array and each rotation a 4-element array.
            if (positions[i].VariantType != Variant.Type.Array || rotations[i].VariantType != Variant.Type.Array ||
                positions[i].AsGodotArray().Count != 3 || rotations[i].AsGodotArray().Count != 4)
                return Error.InvalidData;
            var p = positions[i].AsGodotArray();
            var r = rotations[i].AsGodotArray();
            // Every component must be an Int or Float that stays finite after conversion to single
            // precision.
            foreach (var v in p)
                if (v.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                    !float.IsFinite(v.AsSingle()))
                    return Error.InvalidData;
            foreach (var v in r)
                if (v.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                    !float.IsFinite(v.AsSingle()))
                    return Error.InvalidData;
            scale[i] = scales.Count == 0 ? 1f : scales[i].AsSingle();
            // Each scale must be finite and strictly positive; the default of 1 always passes.
            if (!float.IsFinite(scale[i]) || scale[i] <= 0f)
                return Error.InvalidData;
            pos[i] = new Vector3(p[0].AsSingle(), p[1].AsSingle(), p[2].AsSingle());
            // Components are read in x, y, z, w order, matching the Quaternion constructor.
            var q = new Quaternion(r[0].AsSingle(), r[1].AsSingle(), r[2].AsSingle(), r[3].AsSingle());
            // A squared length below 0.000001 (length under 0.001) cannot be normalised reliably
            // and is refused. Others are normalised, so (0, 0, 0, 2) is stored as (0, 0, 0, 1).
            if (q.LengthSquared() < 0.000001f)
                return Error.InvalidData;
            rot[i] = q.Normalized();
        }
        // Stores the tuple under the name, replacing any earlier track with the same name.
        TransformTracks[name] = (pos, rot, scale, hz, loopFrom,
            definition.GetValueOrDefault("hide_on_end", false).AsBool());
        return Error.Ok;
    }

    // Replaces the mesh of an actor's primary model in place, keeping the
    // model node itself.
    public Error ReplaceModelMesh(string actor, Mesh mesh)
    {
        // A null or already freed mesh is refused before any model is searched.
        if (mesh == null || !GodotObject.IsInstanceValid(mesh)) return Error.InvalidParameter;
        // Only the actor's primary view is considered, and only when that view is a ModelInstance.
        foreach (var view in _modelViews)
            if (view.Actor == actor && view.Primary && view.Node is ModelInstance model)
            {
                // A prepared appearance locks the mesh, so the call reports Busy and changes
                // nothing.
                if (model.AppearancePrepared) return Error.Busy;
                // Depth cue and ordering registrations tied to the old mesh are dropped before the
                // swap.
                ReleaseDepthCue(model);
                ReleaseOrdering(model);
                // Mesh vertex buffers cannot survive a topology swap.
                ClearModelVertexColours(model);
                model.Mesh = mesh;
                return Error.Ok;
            }
        // Reached when the actor has no primary ModelInstance, including when the actor id is
        // unknown.
        return Error.DoesNotExist;
    }

    // Sets or clears vertex colours on an actor's primary model. A prepared
    // appearance is locked against changes; new colour materials inherit the
    // depth cue of their source materials.
    public Error SetModelVertexColours(string actor, IReadOnlyList<Color[]> colours, bool unshaded = false)
    {
        foreach (var view in _modelViews)
            if (view.Actor == actor && view.Primary && view.Node is ModelInstance model)
            {
                // Clearing colours that were never set succeeds as a no-op, even on a prepared
                // model.
                if (colours == null && model.VertexColourMesh == null) return Error.Ok;
                if (model.AppearancePrepared) return Error.Busy;
                if (colours == null) { ClearModelVertexColours(model); return Error.Ok; }
                // Hands the model a callback that releases the depth cue and ordering
                // registrations, together with VertexLitSource for converting materials.
                var error = model.SetVertexColours(colours, unshaded, VertexLitSource, () =>
                {
                    ReleaseDepthCue(model);
                    ReleaseOrdering(model);
                });
                // Only on success: each per-surface colour material joins _depthCueMaterials when
                // that surface's source material is already in the set. A non-standard source is
                // first converted through VertexLitSource before the check, and empty slots are
                // skipped.
                if (error == Error.Ok)
                    for (int i = 0; i < model.VertexColourMaterials.Count; i++)
                    {
                        var colour = model.VertexColourMaterials[i];
                        if (colour == null) continue;
                        var source = model.VertexColourSource.SurfaceGetMaterial(i);
                        var material = source as StandardMaterial3D ?? VertexLitSource(source);
                        if (material != null && _depthCueMaterials.Contains(material)) _depthCueMaterials.Add(colour);
                    }
                return error;
            }
        return Error.DoesNotExist;
    }

    /// <summary>
    /// Does nothing when the model has no vertex colour mesh. Otherwise it drops the registrations
    /// and removes the colour materials from the depth cue set before ResetVertexColours, so the
    /// set keeps no stale materials.
    /// </summary>
    private void ClearModelVertexColours(ModelInstance model)
    {
        if (model.VertexColourMesh == null) return;
        ReleaseDepthCue(model);
        ReleaseOrdering(model);
        foreach (var material in model.VertexColourMaterials)
            if (material != null) _depthCueMaterials.Remove(material);
        model.ResetVertexColours();
    }

    /// <summary>
    /// Prepares the appearance of an actor's primary model, creating the model
    /// when the actor has none. Only on a first successful preparation are the
    /// new appearance materials registered, inheriting the depth cue of the
    /// materials they replace.
    /// </summary>
    public Godot.Error PrepareModelStyle(string actor, out ModelInstance model)
    {
        // The out model stays null when the actor is unknown.
        model = null;
        if (!Actors.TryGetValue(actor, out var node))
            return Error.DoesNotExist;
        foreach (var view in _modelViews)
            if (view.Actor == actor && view.Primary && view.Node is ModelInstance existing)
            {
                model = existing;
                break;
            }
        // With no primary model yet, a fresh ModelInstance is added under the actor node and
        // registered as the primary view with its current basis.
        if (model == null)
        {
            model = new ModelInstance { Name = "Model" };
            node.AddChild(model);
            _modelViews.Add((actor, model, model.Basis, true));
            _presentation?.PreparePresentationPose(model, true);
        }
        // Registrations are released only before the first preparation; repeated calls leave them
        // alone.
        bool wasPrepared = model.AppearancePrepared;
        if (!wasPrepared)
        {
            ReleaseDepthCue(model);
            ReleaseOrdering(model);
        }
        // Snapshots each surface's active material before PrepareAppearance replaces them, so
        // InheritDepthCue can pair each original with its replacement. Without a mesh the array is
        // empty.
        var originalMaterials = new Material[model.Mesh?.GetSurfaceCount() ?? 0];
        for (int index = 0; index < originalMaterials.Length; index++)
            originalMaterials[index] = model.GetActiveMaterial(index);
        var error = model.PrepareAppearance();
        // Repeat preparations do not register the appearance materials again, so Materials gets no
        // duplicate entries from this path.
        if (error == Error.Ok && !wasPrepared)
        {
            foreach (var material in model.AppearanceMaterials)
                Materials.Add(material);
            InheritDepthCue(originalMaterials, model.AppearanceMaterials);
        }
        return error;
    }

    // Applies a style to a prepared model, taking facing, scale and angles
    // from the appearances of the actors the style names.
    public Godot.Error ApplyModelStyle(ModelInstance model, SpriteStyle style)
    {
        // Refuses a freed or null model before touching any presentation state.
        if (!GodotObject.IsInstanceValid(model)) return Error.DoesNotExist;
        // Poses are restored and marked dirty even when a named actor is then found to lack an
        // appearance.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        bool? facing = null;
        Vector3? scale = null;
        Vector3? angles = null;
        // Each source actor is optional. A named actor without an appearance aborts with
        // DoesNotExist before ApplyStyle runs, and an unnamed one passes null for that property.
        if (style.FacingFromActor is { } facingActor)
        {
            if (!TryGetActorAppearance(facingActor, out var appearance))
                return Error.DoesNotExist;
            facing = appearance.Mirrored;
        }
        if (style.ScaleFromActor is { } scaleActor)
        {
            if (!TryGetActorAppearance(scaleActor, out var appearance))
                return Error.DoesNotExist;
            scale = appearance.Scale;
        }
        if (style.AngleFromActor is { } angleActor)
        {
            if (!TryGetActorAppearance(angleActor, out var appearance))
                return Error.DoesNotExist;
            angles = appearance.Angles;
        }
        return model.ApplyStyle(style, facing, scale, angles);
    }

    /// <summary>
    /// Replaces an actor's visible model child while keeping the actor's own
    /// Node3D. Invalid ids or model indices leave the presentation unchanged.
    /// </summary>
    public Godot.Error SetModel(string id, int model)
    {
        // Unknown ids and model indices outside 0 to ModelMeshes.Count - 1 return InvalidData
        // before anything is changed.
        if (!Actors.TryGetValue(id, out var node) || model < 0 || model >= ModelMeshes.Count)
            return Error.InvalidData;
        PrepareActorPresentation(id);
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // Walks backwards so RemoveAt does not shift unvisited entries. Only the actor's primary
        // views are removed; mounted non-primary views stay in the list.
        for (int index = _modelViews.Count - 1; index >= 0; index--)
        {
            var view = _modelViews[index];
            if (view.Actor != id || !view.Primary) continue;
            // Mesh views lose their ordering registration and their entry in _orderedInstances
            // before being freed.
            if (view.Node is MeshInstance3D visual)
            {
                ReleaseOrdering(visual);
                _orderedInstances.Remove(visual);
            }
            if (view.Node is ModelInstance existing)
                ClearModelVertexColours(existing);
            // The node is detached at once because QueueFree only frees it at the end of the
            // frame.
            view.Node.GetParent().RemoveChild(view.Node);
            view.Node.QueueFree();
            _modelViews.RemoveAt(index);
        }
        // A rounded variant of the model, when one has been built, is used
        // instead of the plain mesh.
        var node3D = new ModelInstance
        {
            Name = "Model",
            Mesh = _roundedModels.TryGetValue(model, out var rounded)
                ? rounded.Mesh : ModelMeshes[model]
        };
        node.AddChild(node3D);
        // Repoints an existing screen scale at the new model, using that model's transform as its
        // base, and stores the updated entry back under the same id.
        if (ModelScreenScales.TryGetValue(id, out var screenScale))
        {
            // The screen scale now rests on the new model.
            screenScale.Base = node3D.Transform;
            screenScale.Rest.Item1 = node3D;
            ModelScreenScales[id] = screenScale;
        }
        // The new model is the primary view; mounted children retain their
        // previous relative order after it.
        _modelViews.Add((id, node3D, node3D.Basis, true));
        _presentation?.PreparePresentationPose(node3D, true);
        // A deformation bound to the old model is rebound to the replacement.
        if (_actorDeformations.TryGetValue(id, out var deformation))
            deformation.Bind(node3D);
        _presentationSnaps.Add(id);
        // Clears physics interpolation so the actor does not blend from its previous transform
        // into the new model.
        node.ResetPhysicsInterpolation();
        return Error.Ok;
    }

    public Godot.Error RemoveActor(string id)
    {
        // Poses are restored and marked dirty even when the id turns out to be unknown.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (!Actors.TryGetValue(id, out var node)) return Error.DoesNotExist;
        DetachActor(id);
        _pointLights.Remove(id);
        Actors.Remove(id);
        _actorColours.Remove(id);
        _actorSpecular.Remove(id);
        // Actors whose nodes sit under this actor's node are removed recursively.
        foreach (var actor in Actors)
            if (Actors.ContainsKey(actor.Key) && node.IsAncestorOf(actor.Value))
                RemoveActor(actor.Key);
        // Ends this actor's own travel job and any job following it, with the Removed reason.
        if (ActorJobs.TryGetValue(id, out var travel))
            FinishActorTravel(travel, ActorTravelEnd.Removed, true);
        foreach (var follower in Actors)
            if (ActorJobs.TryGetValue(follower.Key, out var state) && state.Follow == id)
                FinishActorTravel(state, ActorTravelEnd.Removed, true);
        // Rig waits, conditions and animations finish with Removed before the pending completions
        // are notified.
        FinishRigWaits(id, null, RigAnimationEnd.Removed);
        RemoveActorConditions(id);
        FinishActorAnimation(id, ActorAnimationEnd.Removed);
        _animationWaits.Remove(id);
        NotifyAnimationCompletions();
        if (ActorRotations.TryGetValue(id, out var rotation))
            FinishActorRotation(id, rotation, ActorRotationEnd.Removed);
        CloseDialogue(id, true);
        DialogueAnswers.Remove(id);
        _dialogueWaits.Remove(id);
        _dialogueChoiceStates.Remove(id);
        if (_dialogueViews.Remove(id, out var view)) view.Panel.QueueFree();
        // Iterates a copy so entries can be removed. Each bank's materials leave the shared
        // Materials set as well.
        foreach (var bank in new List<KeyValuePair<(string Actor, string Bank), RigInstance>>(_rigBanks))
            if (bank.Key.Actor == id)
            {
                foreach (var material in bank.Value.Materials) Materials.Remove(material);
                _rigBanks.Remove(bank.Key);
            }
        Rigs.Remove(id);
        RigSequences.Remove(id);
        RigRootMotion.Remove(id);
        RigPoseTransitions.Remove(id);
        ActorTransformTracks.Remove(id);
        _actorTransformStates.Remove(id);
        ModelScreenScales.Remove(id);
        _stoppedVisualActors.Remove(id);
        ActorCollisionSurfaces.Remove(id);
        ActorCarrySurfaces.Remove(id);
        if (PlayerSupport == id) PlayerSupport = "";
        foreach (var material in new List<KeyValuePair<(string Actor, string Clip), ShaderMaterial>>(_spriteMaterials))
            if (material.Key.Actor == id) _spriteMaterials.Remove(material.Key);
        CharacterDrawingScales.Remove(id);
        SpriteTints.Remove(id);
        SpriteStates.Remove(id);
        ActorSpriteMirrors.Remove(id);
        ActorInteractionAngles.Remove(id);
        _actorTravelStates.Remove(id);
        _assignedCharacterAssets.Remove(id);
        CurrentCharacterFrames.Remove(id);
        CharacterDefinitions.Remove(id);
        CharacterRates.Remove(id);
        CharacterSprites.Remove(id);
        AnimationStates.Remove(id);
        ActorForcedAnimations.Remove(id);
        CharacterClips.Remove(id);
        _cameraSpaceActors.Remove(id);
        ActorBounds.Remove(id);
        ActorHeadings.Remove(id);
        ActorSpeeds.Remove(id);
        ActorTimeScales.Remove(id);
        ActorTurnRates.Remove(id);
        ActorWalkmeshes.Remove(id);
        ActorPhysics.Remove(id);
        ActorCollisionLayers.Remove(id);
        ActorSteering.Remove(id);
        ActorInteractionOffsets.Remove(id);
        ActorInteractions.Remove(id);
        ActorPresentationOwners.Remove(id);
        ActorProtectionUntil.Remove(id);
        // Drops presentation ownership links that point at the removed actor.
        foreach (var link in ActorPresentationOwners)
            if (link.Value == id) ActorPresentationOwners.Remove(link.Key);
        _spriteClips.Remove(id);
        _spriteDepthSources.Remove(id);
        // Shadow strengths are keyed by the shadow object, so the strength is removed only when a
        // shadow was registered.
        if (_actorShadows.Remove(id, out var shadow)) _shadowStrengths.Remove(shadow);
        _actorDeformations.Remove(id);
        ActorZones.Remove(id);
        ActorRotations.Remove(id);
        _closedDoorHeadings.Remove(id);
        ActorMotion.Remove(id);
        _actorMotionStates.Remove(id);
        ActorHeadingJobs.Remove(id);
        _actorHeadingStates.Remove(id);
        ActorBodies.Remove(id);
        _walks.Remove(id);
        _routes.Remove(id);
        _shapes.Remove(id);
        foreach (var command in new List<(string Actor, string Clip, int Command, float Width, float Thickness)>(_commandClips.Keys))
            if (command.Actor == id) _commandClips.Remove(command);
        _attachmentStates.Remove(id);
        InteractionTargets.Remove(id);
        // Walks attachments backwards and detaches every actor attached to, or positioned by, the
        // removed one.
        for (int order = _orderedAttachments.Count - 1; order >= 0; order--)
            if (_orderedAttachments[order].Target == id ||
                _orderedAttachments[order].PositionActor == id)
                DetachActor(_orderedAttachments[order].Actor);
        foreach (var heading in new List<KeyValuePair<string, ActorHeadingState>>(ActorHeadingJobs))
            if (heading.Value.Target == id) ActorHeadingJobs.Remove(heading.Key);
        // Camera bindings that involve the actor on either side are reset to default.
        for (int i = 0; i < CameraFrame.Bindings.Length; i++)
            if (CameraFrame.Bindings[i].Active && (CameraFrame.Bindings[i].Actor == id || CameraFrame.Bindings[i].Other == id))
                CameraFrame.Bindings[i] = default;
        StopParticles(id, true);
        // Views are only unregistered here; those whose nodes are children of the actor node are
        // freed with it below.
        for (int index = _modelViews.Count - 1; index >= 0; index--)
            if (_modelViews[index].Actor == id)
            {
                if (_modelViews[index].Node is MeshInstance3D visual)
                {
                    ReleaseOrdering(visual);
                    _orderedInstances.Remove(visual);
                }
                if (_modelViews[index].Node is ModelInstance model)
                    ClearModelVertexColours(model);
                _modelViews.RemoveAt(index);
            }
        _presentationSnaps.Remove(id);
        // Removing the controlled or camera-follow actor stops their per-step
        // lookups.
        if (CameraFollowId == id) CameraFollowId = "";
        // Removing the controlled actor also disables control and clears the pending input, the
        // triangle and the support state.
        if (PlayerId == id)
        {
            PlayerId = "";
            ControlEnabled = false;
            PlayerTriangle = -1;
            _controlPending = _controlJump = false;
            PlayerSupport = "";
        }
        // Notifications run last, so listeners see the actor already fully removed.
        node.QueueFree();
        NotifyActorConditions();
        NotifyRigCompletions();
        return Error.Ok;
    }

    // Adds an imported scene with exactly one AnimationPlayer as a hidden rig
    // bank of an actor, registers its materials and prepares its programs.
    public Godot.Error PrepareRigBank(string actor, string bank, Node3D scene,
        IReadOnlyDictionary<string, RigAnimation> programs = null)
    {
        // Rejects an unknown actor, an empty bank name, a null scene, a scene that already has a
        // parent, and a bank name the actor already uses.
        if (!Actors.TryGetValue(actor, out var parent) || string.IsNullOrEmpty(bank) ||
            scene == null || scene.GetParent() != null ||
            _rigBanks.ContainsKey((actor, bank)))
            return Error.InvalidData;
        // Searches recursively with owned set to false, so players inside instanced sub-scenes are
        // counted too.
        var players = scene.FindChildren("*", "AnimationPlayer", true, false);
        if (players.Count != 1) return Error.InvalidData;
        // The rig stays hidden until ActivateRig makes it visible.
        var player = new RigInstance
        {
            Actor = actor,
            Bank = bank,
            Name = "Rig",
            Visible = false,
            Player = (AnimationPlayer)players[0]
        };
        if (programs != null) player.Programs = programs;
        parent.AddChild(player);
        player.AddChild(scene);
        // The animation player is advanced manually.
        player.Player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        player.Model = scene;
        // The rest transform is kept so body bases can be reapplied on top of it.
        player.ModelRest = scene.Transform;
        // An existing body basis is applied on top of the scene's rest
        // transform.
        if (ActorBodies.TryGetValue(actor, out var prepared))
            scene.Transform = new Transform3D(prepared, Vector3.Zero) * player.ModelRest;
        // Anchors already known to other banks of this actor are looked up by name in the new
        // bank, so ActivateRig's anchor check can pass. Names the new scene lacks stay missing.
        foreach (var existing in _rigBanks)
            if (existing.Key.Actor == actor)
                foreach (var anchor in existing.Value.Anchors.Keys)
                    if (!player.Anchors.ContainsKey(anchor) &&
                        player.FindChild(anchor, true, false) is Node3D node)
                        player.Anchors.Add(anchor, node);
        _rigBanks.Add((actor, bank), player);
        // TryAdd makes the first bank the actor's active rig; later banks wait for ActivateRig.
        Rigs.TryAdd(actor, player);
        PrepareRigWaits(32);
        RigSequences.EnsureCapacity(Actors.Count);
        RigRootMotion.EnsureCapacity(Actors.Count);
        RigPoseTransitions.EnsureCapacity(Actors.Count);
        _presentationSnaps.EnsureCapacity(Actors.Count);
        // Each StandardMaterial3D on each surface takes the scene's texture filter and is
        // registered both globally and on the bank, so RemoveActor can unregister it.
        foreach (MeshInstance3D child in scene.FindChildren("*", "MeshInstance3D", true, false))
            for (int surface = 0; surface < child.Mesh.GetSurfaceCount(); surface++)
                if (child.Mesh.SurfaceGetMaterial(surface) is StandardMaterial3D material)
                {
                    material.TextureFilter = TextureFilter;
                    Materials.Add(material);
                    player.Materials.Add(material);
                }
        // The first failing program returns its error at once, with the bank already registered.
        foreach (var program in player.Programs.Values)
        {
            var error = PrepareRigAnimation(actor, program, bank);
            if (error != Error.Ok) return error;
        }
        foreach (var character in _assignedCharacterAssets)
        {
            // Assigned characters rebind their rig cues so they can see the new bank.
            var error = character.Value.BindRigCues(this, character.Key);
            if (error != Error.Ok) return error;
        }
        _presentation?.PreparePresentationPose(player, true);
        WarmUpDrawingsUnder(scene);
        player.ResetPhysicsInterpolation();
        return Error.Ok;
    }

    public Godot.Error ActivateRig(RigInstance rig)
    {
        // The rig must be the exact instance registered for its actor and bank, and its actor must
        // still exist.
        if (!GodotObject.IsInstanceValid(rig) ||
            !_rigBanks.TryGetValue((rig.Actor, rig.Bank), out var owned) ||
            !ReferenceEquals(owned, rig) || !Actors.ContainsKey(rig.Actor))
            return Error.DoesNotExist;
        // Every named anchor that an attachment on this actor uses must exist in the new rig.
        // Otherwise the call returns before anything changes.
        foreach (var attachment in _orderedAttachments)
            if (attachment.Target == rig.Actor && attachment.AnchorName != "" &&
                !rig.Anchors.ContainsKey(attachment.AnchorName))
                return Error.FileMissingDependencies;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // The flag is cleared in finally, so an early return from the stop request cannot leave it
        // set.
        _selectingRig = true;
        try
        {
            // Switching from a different rig first plays StopRig on the actor and hides the old
            // rig; a failure there keeps the old rig active.
            if (Rigs.TryGetValue(rig.Actor, out var old) && !ReferenceEquals(old, rig))
            {
                var error = PlayRigAnimation(rig.Actor, StopRig, default, null);
                if (error != Error.Ok) return error;
                old.Visible = false;
            }
            Rigs[rig.Actor] = rig;
            rig.Visible = true;
            // Re-anchors attachments to the matching nodes of the new rig.
            foreach (var attachment in _orderedAttachments)
                if (attachment.Target == rig.Actor && attachment.AnchorName != "")
                    attachment.Anchor = rig.Anchors[attachment.AnchorName];
            // Restore the committed actor heading and seed the now-visible
            // transform immediately.
            var turn = rig.Rotation;
            // Applies the committed heading, or 0 when none is recorded, leaving the other
            // rotation axes as they were.
            turn.Y = ActorHeadings.GetValueOrDefault(rig.Actor);
            rig.Rotation = turn;
            _presentationSnaps.Add(rig.Actor);
        }
        finally { _selectingRig = false; }
        // Notified after the selection flag is cleared.
        NotifyRigCompletions();
        return Error.Ok;
    }

    private void AdvanceRigSequence(string id)
    {
        if (!RigSequences.TryGetValue(id, out var sequence)) return;
        // Past the last clip: the sequence is dropped, waiters finish, and any queued animation
        // starts.
        if (sequence.Next == sequence.Clips.Length)
        {
            RigSequences.Remove(id);
            FinishRigWaits(id, null, RigAnimationEnd.Finished);
            if (Rigs[id].Queued is { } next) PlayRigAnimation(id, next, default, null);
            return;
        }
        int index = sequence.Next;
        // Post-increment: index keeps the current position while Next already points at the
        // following clip.
        var clip = sequence.Clips[sequence.Next++];
        var rig = Rigs[id];
        var player = rig.Player;
        var definition = sequence.Definition;
        // Only the final clip can loop, and only when the sequence loops. With 3 clips and Loop
        // set, clips 0 and 1 play once and clip 2 loops linearly.
        rig.Clips[clip].LoopMode = sequence.Next == sequence.Clips.Length && sequence.Loop
            ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
        // Explicit pose steps drive a pose chain. Otherwise a step is built in which only the
        // first clip, and only with PoseTransition, gets BlendTicks as its transition length.
        bool poseChain = definition.PoseSteps.Length != 0;
        var step = poseChain ? definition.PoseSteps[index] : new RigPoseStep(
                    definition.Clips[index],
                    index == 0 && definition.PoseTransition ? definition.BlendTicks : 0f,
                    definition.BlendTicks, definition.PoseRelative, definition.RotationOrder);
        // A positive tick count starts a pose transition instead of a plain crossfade.
        if (step.Ticks > 0f)
        {
            var transition = rig.Pose;
            transition.Nodes = rig.PoseNodes[step.Target];
            transition.Duration = step.Ticks;
            transition.Limit = step.Limit;
            transition.Elapsed = 0f;
            transition.Order = step.Order;
            transition.Relative = step.Relative;
            transition.ResumeClip = !poseChain && !transition.Relative;
            // Records each node's start transform and its Euler angles in the transition's
            // rotation order.
            for (int index2 = 0; index2 < transition.Nodes.Length; index2++)
            {
                transition.Start[index2] = transition.Nodes[index2].Transform;
                transition.Angles[index2] = transition.Nodes[index2].Basis.Orthonormalized()
                    .GetEuler(transition.Order);
            }
            // Sample the target pose, record it, then restore the start pose.
            player.Play(poseChain ? definition.PoseTargets[index] : clip, 0, 1f, false);
            player.Advance(0);
            player.Pause();
            for (int index2 = 0; index2 < transition.Nodes.Length; index2++)
            {
                var node = transition.Nodes[index2];
                var angles = node.Basis.Orthonormalized().GetEuler(transition.Order);
                // A relative step adds the sampled angles to the start angles, so 30° plus 15° of
                // yaw targets 45°. The node's scale is then reapplied to each basis column.
                if (transition.Relative)
                {
                    angles += transition.Angles[index2];
                    var destination = Basis.FromEuler(angles, transition.Order);
                    destination.X *= node.Basis.Scale.X;
                    destination.Y *= node.Basis.Scale.Y;
                    destination.Z *= node.Basis.Scale.Z;
                    node.Transform = new Transform3D(destination, node.Position);
                }
                transition.Target[index2] = node.Transform;
                transition.Destination[index2] = angles;
                // The start pose is restored so the transition can interpolate from it.
                node.Transform = transition.Start[index2];
            }
            // The crossfade ticks are consumed, and BlendRemaining takes the step's limit.
            sequence.BlendTicks = 0;
            sequence.BlendRemaining = transition.Limit;
            RigPoseTransitions[id] = transition;
        }
        else
        {
            // The crossfade is converted from ticks to seconds: 6 ticks at 30 Hz blend over 0.2
            // seconds.
            player.Play(clip, sequence.BlendTicks / PresentationHz);
            sequence.BlendTicks = 0;
            // Only the first clip can start late, with its start time capped at the clip length.
            // Other clips apply their first frame through Advance(0).
            if (index == 0 && definition.StartSeconds > 0f)
                player.Seek(Math.Min(player.CurrentAnimationLength,
                    definition.StartSeconds), true);
            else player.Advance(0);
        }
    }

    public int ActorConditionCount => _actorConditionCount;

    // Sizes the actor condition pool; only allowed while no condition is
    // pending or being notified.
    public void PrepareActorConditions(int capacity)
    {
        // Capacity must be between 1 and 16384, and no condition may be pending, completing or
        // being notified; otherwise the call throws.
        if (capacity < 1 || capacity > 16384 || _actorConditionCount != 0 ||
            _actorConditionCompletions.Count != 0 || _notifyingActorConditions)
            throw new InvalidOperationException("Prepare actor conditions before starting field events.");
        // The pool never shrinks; a capacity at or below the current size is a no-op.
        if (capacity <= _actorConditions.Length) return;
        _actorConditions = new ActorConditionWait[capacity];
        _freeActorConditions = new int[capacity];
        _freeActorConditionCount = capacity;
        // Every slot starts free, listed in descending order: capacity 4 gives [3, 2, 1, 0].
        for (int slot = 0; slot < capacity; slot++)
            _freeActorConditions[slot] = capacity - slot - 1;
        _actorConditionAddresses.EnsureCapacity(capacity);
        _actorConditionCompletions.EnsureCapacity(capacity);
    }
}
