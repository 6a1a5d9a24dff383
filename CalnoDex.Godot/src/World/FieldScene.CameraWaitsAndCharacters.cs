/*
 * Keeps a fixed table of camera tracks and a list of camera waits, and completes each wait through
 * its callback once every listed camera part has settled. Waits are indexed by receipt in a second
 * map that must always match list positions, so adding, cancelling and completing all update both
 * tables together. Character cues change actor nodes and the ownership, protection and
 * transform-track tables that scene loading preallocates. Character assets are assigned, composed
 * as overlays and retired only when nothing refers to them. Sprite materials are warmed up by
 * drawing each blend mode for a few frames and then restoring every actor.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using CalnoDex;
using CalnoDex.Display;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    // Presentation tracks
    // Active table and unified wait queue.
    public bool CancelCameraTrack(in PresentationReceipt receipt)
    { if (!_cameraTrackWaits.Remove(receipt, out CameraPart component)) return false; if (CameraTracks[(int)component].Receipt is not PresentationReceipt active || active != receipt) return false;
        // The slot is cleared only when its current receipt is the one being cancelled. The wait
        // entry has already been removed either way, and no completion callback runs on cancel.
        CameraTracks[(int)component] = default; return true; }

    /// <summary>
    /// A callback needs an awaited receipt that is not yet registered. Any receipt on the outgoing
    /// track is unregistered first. The new track is installed and registered before the old
    /// callback runs with true, so a callback that inspects or replaces the slot sees the new
    /// track.
    /// </summary>
    private Error ReplaceCameraTrack(CameraPart component, in CameraTrack transition = default, in PresentationReceipt receipt = default, CameraCompletion? completed = null)
    { if (completed is not null && (!receipt.Awaited || _cameraTrackWaits.ContainsKey(receipt))) return Error.InvalidParameter; CameraTrack old = CameraTracks[(int)component]; if (old.Receipt is PresentationReceipt r) _cameraTrackWaits.Remove(r);
        ref CameraTrack current = ref CameraTracks[(int)component]; current = transition; // One replacement, then one old-track outcome
        // With no callback the new track gets no receipt here and no wait entry, so
        // CancelCameraTrack cannot find it.
        if (completed is not null) { current.Receipt = receipt; current.Completed = completed; _cameraTrackWaits.Add(receipt, component); }
        // The second argument is true for a replaced track; AdvanceCameraWaits passes false for a
        // wait that finished normally.
        if (old.Receipt is PresentationReceipt replacedReceipt) old.Completed?.Invoke(in replacedReceipt, true);
        return Error.Ok; }
    public int CameraWaitCount => _cameraWaits.Count;
    /// <summary>
    /// Capacity must be 1 to 1024, and both the wait list and the completion queue must be empty,
    /// so this runs during loading. WaitForCamera never grows the list past the capacity reserved
    /// here.
    /// </summary>
    public void PrepareCameraWaits(int capacity = 32)
    { if (capacity is < 1 or > 1024 || _cameraWaits.Count != 0 || _cameraWaitCompletions.Count != 0) throw new InvalidOperationException("Prepare camera waits before starting scene events."); _cameraWaits.EnsureCapacity(capacity); _cameraWaitAddresses.EnsureCapacity(capacity); _cameraWaitCompletions.EnsureCapacity(capacity); }
    /// <summary>
    /// A fitTolerance of -1 turns the distance check off, and frameGroup -1 turns frame gating off.
    /// An empty component array is accepted and completes on the next advance that is not gated.
    /// </summary>
    public Error WaitForCamera(CameraPart[] components, in PresentationReceipt receipt, CameraCompletion completed, double fitTolerance = -1.0, bool actorClock = false, int frameGroup = -1, int period = 1)
    {
        ArgumentNullException.ThrowIfNull(completed);
        // Any other tolerance must be finite, above zero and within float range; period must be at
        // least 1. A receipt already waiting is refused.
        if (!receipt.Awaited || components is null || _cameraWaitAddresses.ContainsKey(receipt) || period < 1 || frameGroup < -1 || (fitTolerance != -1.0 && (!double.IsFinite(fitTolerance) || fitTolerance <= 0.0 || fitTolerance > float.MaxValue))) return Error.InvalidData;
        foreach (CameraPart component in components) if (component > CameraPart.Fov) return Error.InvalidData;
        // Two tables change together: validate capacity before mutating either one
        if (_cameraWaits.Count == _cameraWaits.Capacity) return Error.OutOfMemory;
        // The address is the index the new wait is about to occupy, which is the current count.
        _cameraWaitAddresses.Add(receipt, _cameraWaits.Count);
        // PresentationTick is stored so later advances can measure elapsed ticks against the
        // period.
        _cameraWaits.Add(new CameraWait(receipt, components, fitTolerance, actorClock, completed, frameGroup, period, PresentationTick));
        return Error.Ok;
    }
    /// <summary>
    /// No callback runs here; the wait simply disappears.
    /// </summary>
    public bool CancelCameraWait(in PresentationReceipt receipt)
    {
        if (!_cameraWaitAddresses.Remove(receipt, out int index)) return false;
        // Keep the index aligned with its receipt before removing the pending wait
        _cameraWaits.RemoveAt(index);
        // RemoveAt shifts every later wait down by one, so their addresses are rewritten. Example:
        // waits A, B, C; cancelling A leaves B at 0 and C at 1, and both map entries are updated.
        for (int replacement = index; replacement < _cameraWaits.Count; replacement++) _cameraWaitAddresses[_cameraWaits[replacement].Receipt] = replacement;
        return true;
    }
    /// <summary>
    /// Work happens in two passes: a scan that only queues ready receipts, then a drain that
    /// removes and notifies. Callbacks and CancelCameraWait change the list, which cannot happen
    /// while it is being enumerated.
    /// </summary>
    private void AdvanceCameraWaits(bool advanceActors)
    {
        foreach (CameraWait wait in _cameraWaits)
        {
            // Waits on the actor clock only move forward on advances that also advance actors.
            if (wait.ActorClock && !advanceActors) continue;
            // A gated wait needs at least one tick since it was registered, an elapsed count that
            // is a multiple of its period, and a frame group that is not moving. Example:
            // registered at tick 10 with period 3, it can complete at ticks 13, 16 and so on.
            if (wait.FrameGroup >= 0 && (PresentationTick - wait.Tick <= 0 || (PresentationTick - wait.Tick) % wait.Period != 0 || CameraFrame.Moving(wait.FrameGroup))) continue;
            bool complete = true;
            // Every listed part must have an inactive track; the first failing part stops the
            // check.
            foreach (CameraPart component in wait.Components)
            { if (CameraTracks[(int)component].Active) { complete = false; break; }
              // For parts at or below Target, with a tolerance and an active fit, the
              // straight-line distance from the current eye or target to its fit goal must be
              // under the tolerance. Example: tolerance 0.5 and a 0.3 gap passes.
              if (wait.FitTolerance > 0.0 && CameraFit != null && component <= CameraPart.Target) { Vector3 goal = component == CameraPart.Target ? CameraFitTargetGoal - CameraTarget : CameraFitEyeGoal - CameraEye; if (Math.Sqrt(goal.X * goal.X + goal.Y * goal.Y + goal.Z * goal.Z) >= wait.FitTolerance) { complete = false; break; } } }
            if (!complete) continue;
            _cameraWaitCompletions.Enqueue(wait.Receipt);
        }
        // The lookup skips receipts that an earlier callback in this drain already cancelled. The
        // wait is copied before cancelling, because cancelling shifts indices. It is removed
        // before its callback runs, so the callback can register the same receipt again.
        while (_cameraWaitCompletions.TryDequeue(out PresentationReceipt finished))
            if (_cameraWaitAddresses.TryGetValue(finished, out int index)) { CameraWait wait = _cameraWaits[index]; CancelCameraWait(in finished); wait.Completed.Invoke(in finished, false); }
    }
    // Character performance
    // Prepare every per-actor table while scene loading is still allowed to allocate
    public Error PrepareActorPresentation(string actorId)
    {
        // Existing entries are kept, so calling this again for the same actor does not reset its
        // state.
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _spriteClips.TryAdd(actorId, default);
        if (!_attachmentStates.ContainsKey(actorId)) _attachmentStates.Add(actorId, new() { Actor = actorId });
        // Shared tables are reserved to the current actor count, so later cue handling can add
        // entries without resizing.
        ActorAttachments.EnsureCapacity(Actors.Count); _orderedAttachments.EnsureCapacity(Actors.Count);
        if (!_actorTransformStates.ContainsKey(actorId)) _actorTransformStates.Add(actorId, new());
        ActorTransformTracks.EnsureCapacity(Actors.Count);
        ActorPresentationOwners.EnsureCapacity(Actors.Count); ActorProtectionUntil.EnsureCapacity(Actors.Count);
        _ownedActorQueue.EnsureCapacity(Actors.Count); return Error.Ok;
    }
    public Error ApplyCharacterCue(in CharacterCue cue, string defaultActor = "")
    { if (cue.Kind > CharacterCueKind.Retire || !cue.Offset.IsFinite() || !float.IsFinite(cue.Radians) || !double.IsFinite(cue.Ticks) || cue.Ticks < 0.0 || (cue.Kind == CharacterCueKind.Style && cue.Style is null) || (cue.Kind == CharacterCueKind.Rig && cue.Rig is null)) return Error.InvalidParameter; _presentation?.RestorePresentationPoses(); _presentationDirty = true; string actor = cue.Actor ?? defaultActor; Actors.TryGetValue(actor, out Node3D node);
        // Before dispatch the cue has passed validation, poses have been restored and the scene
        // marked dirty, even if the actor node turns out to be missing. Cases that break fall
        // through to Ok.
        switch (cue.Kind)
        { case CharacterCueKind.Style: return ApplySpriteStyle(actor, cue.Style);
            case CharacterCueKind.Rig: return PlayRigAnimation(actor, cue.Rig);
            case CharacterCueKind.Offset:
                // With Flag set on a mirrored sprite the X offset is negated. Example: offset (1,
                // 0, 0) moves a mirrored actor by (-1, 0, 0).
                if (node is null) return Error.DoesNotExist; Vector3 offset = cue.Offset; if (cue.Flag && SpriteStates.GetValueOrDefault(actor)?.MirroredTransform == true) offset.X = -offset.X; node.Position += offset; break;
            case CharacterCueKind.Face: return SetActorFacing(actor, cue.Radians);
            case CharacterCueKind.Turn:
                // Turning adds to the stored heading, and an actor with no heading counts as zero.
                // Example: 1.0 plus 0.5 faces 1.5 radians.
                if (node is null) return Error.DoesNotExist; return SetActorFacing(actor, ActorHeadings.GetValueOrDefault(actor) + cue.Radians);
            case CharacterCueKind.Visible:
                if (node is null) return Error.DoesNotExist;
                // Showing a hidden actor snaps it and resets physics interpolation, so it does not
                // slide in from a stale transform.
                if (cue.Flag && !node.Visible) { _presentationSnaps.Add(actor); node.ResetPhysicsInterpolation(); }
                // Only the animation-state removal depends on the actor having been stopped by
                // Retire; the visibility write always happens.
                if (cue.Flag && _stoppedVisualActors.Remove(actor)) AnimationStates.Remove(actor); node.Visible = cue.Flag; break;
            case CharacterCueKind.Retire:
                // Owned rig motion stops before the node check, so it happens even when the actor
                // has no node.
                foreach (var view in _modelViews) if (view.Item1 == actor && view.Item2 is ModelInstance ownedRig) ownedRig.StopMotion();
                if (node is null) return Error.DoesNotExist; node.Visible = false; _stoppedVisualActors.Add(actor); ActorTransformTracks.Remove(actor); ActorMotion.Remove(actor); ActorHeadingJobs.Remove(actor); AnimationStates.Remove(actor); FinishActorAnimation(actor, ActorAnimationEnd.Interrupted);
                // Everything above has already been cleared, so a failing stop animation returns
                // its error with the actor already hidden and stopped.
                if (Rigs.ContainsKey(actor)) { Error retired = PlayRigAnimation(actor, StopRig); if (retired != Error.Ok) return retired; }
                _presentationDirty = true; break;
            case CharacterCueKind.TransformTrack:
            {
                string rateActor = cue.RateActor ?? actor;
                // The rate actor defaults to the cue's actor, and an empty heading actor means no
                // heading rotation. Every named actor must exist.
                if (node is null || !TransformTracks.TryGetValue(cue.Target, out var track) || (cue.HeadingActor != "" && !Actors.ContainsKey(cue.HeadingActor)) || !Actors.ContainsKey(rateActor)) return Error.InvalidParameter;
                // The playback entry comes from PrepareActorPresentation; an actor that was never
                // prepared gets Error.Bug. Elapsed time restarts at zero, and the rate copies the
                // rate actor's time scale, or 1.0 if it has none.
                if (!_actorTransformStates.TryGetValue(actor, out ActorTransformPlayback playback)) return Error.Bug; playback.Track = cue.Target; playback.Elapsed = 0.0; playback.Rate = ActorTimeScales.GetValueOrDefault(rateActor, 1.0f); playback.HeadingActor = cue.HeadingActor; ActorTransformTracks[actor] = playback;
                // The node jumps to the track's first key: uniform scale from the third list,
                // position from the first, and rotation from the second, preceded by the heading
                // actor's yaw about Up when one is given.
                node.Scale = Vector3.One * track.Item3[0]; node.Position = track.Item1[0]; node.Quaternion = (cue.HeadingActor == "" ? Quaternion.Identity : new Quaternion(Vector3.Up, ActorHeadings.GetValueOrDefault(cue.HeadingActor))) * track.Item2[0];
                _stoppedVisualActors.Remove(actor); _presentationSnaps.Add(actor); node.ResetPhysicsInterpolation(); break;
            }
            case CharacterCueKind.Owner:
                if (node is null || !Actors.ContainsKey(cue.Target) || actor == cue.Target) return Error.InvalidParameter;
                { string cursor = cue.Target; while (ActorPresentationOwners.TryGetValue(cursor, out string? next)) { cursor = next; if (cursor == actor) return Error.InvalidParameter; } }
                ActorPresentationOwners[actor] = cue.Target; break;
            // Protection lasts until the actor tick reaches the current actor tick plus the cue's
            // ticks.
            case CharacterCueKind.Protect: if (node is null) return Error.InvalidParameter; ActorProtectionUntil[actor] = ActorPresentationTick + cue.Ticks; break;
            case CharacterCueKind.ClearOwned:
                if (node is null) return Error.DoesNotExist; _ownedActorQueue.Clear(); _ownedActorQueue.Add(actor);
                // This is a breadth-first walk down the ownership tree starting at the actor,
                // which itself is not retired. Owned actors whose protection has ended, or who
                // never had one, are retired and queued so their own dependents follow. A
                // protected actor is skipped, and so is everything it owns.
                for (int entry = 0; entry < _ownedActorQueue.Count; entry++) { string owner = _ownedActorQueue[entry]; foreach (var owned in ActorPresentationOwners) if (owned.Value == owner && ActorProtectionUntil.GetValueOrDefault(owned.Key) <= ActorPresentationTick && Actors.TryGetValue(owned.Key, out Node3D? ownedNode)) { Error retired = ApplyCharacterCue(new() { Kind = CharacterCueKind.Retire, Actor = owned.Key }); if (retired != Error.Ok) return retired; _ownedActorQueue.Add(owned.Key); } } break;
        }
        return Error.Ok; }
    /// <summary>
    /// The first actor is switched before the second. If that fails nothing changes; if the second
    /// switch fails, the first actor already holds the other asset.
    /// </summary>
    public Error ExchangeCharacterBanks(string first, string second)
    { if (!_assignedCharacterAssets.TryGetValue(first, out CharacterAsset firstAsset) || !_assignedCharacterAssets.TryGetValue(second, out CharacterAsset secondAsset)) return Error.DoesNotExist; Error firstSet = SetCharacter(first, secondAsset); return firstSet != Error.Ok ? firstSet : SetCharacter(second, firstAsset); }
    public Error SetCharacterVisibility(string actor, bool visible)
    {
        if (!CharacterSprites.TryGetValue(actor, out AnimatedSprite3D? sprite) || !SpriteStates.TryGetValue(actor, out var state)) return Error.DoesNotExist;
        // The requested visibility is stored separately, and the sprite's real visibility is
        // recomputed from every condition in SpriteShown.
        state.Visible = visible; sprite.Visible = SpriteShown(actor, state); _presentationDirty = true; return Error.Ok;
    }
    /// <summary>
    /// The camera-local negative Z is the actor's depth in front of the camera. Example: with a
    /// near clip of 0.5, an actor at depth 0.3 stays hidden. A clip of zero or less turns the test
    /// off.
    /// </summary>
    private bool SpriteShown(string actor, SpritePresentationState state) => state.Visible && !state.ScreenDrawn && !state.MotionLineActive && (SpriteNearClip <= 0f || -Camera.ToLocal(Actors[actor].GlobalPosition).Z > SpriteNearClip);
    public Error SetCharacterScreenDrawn(string actor, bool screenDrawn)
    {
        if (!CharacterSprites.TryGetValue(actor, out AnimatedSprite3D? sprite) || !SpriteStates.TryGetValue(actor, out var state)) return Error.DoesNotExist;
        // An unchanged value returns early and leaves the scene clean.
        if (state.ScreenDrawn == screenDrawn) return Error.Ok;
        state.ScreenDrawn = screenDrawn;
        sprite.Visible = SpriteShown(actor, state); _presentationDirty = true;
        return Error.Ok;
    }
    public Error SetCharacter(string id, Godot.Collections.Dictionary definition,
        Godot.Collections.Dictionary images, string prefix = "")
    {
        // The actor is checked before loading, so an unknown id allocates no asset.
        if (!Actors.ContainsKey(id)) return Error.InvalidData;
        Error loadError = CharacterAsset.Load(definition, images, PresentationHz,
            out var asset, prefix);
        // The out asset is disposed even when loading fails, so a partial load is released here.
        if (loadError != Error.Ok) { asset.Dispose(); return loadError; }
        return SetCharacter(id, asset);
    }
    // Remove only an asset that no assignment, composition or filter still uses
    public Error RetireCharacterAsset(CharacterAsset asset)
    {
        // Only registered assets can be retired.
        if (!CharacterAssets.Contains(asset)) return Error.DoesNotExist;
        // Contains also matches assets nested inside composed ones, so an asset still inside any
        // assigned composition counts as in use.
        foreach (CharacterAsset assigned in _assignedCharacterAssets.Values)
            if (assigned.Contains(asset)) return Error.Busy;
        foreach (var composed in _composedCharacterAssets)
            if (composed.Key.Item1.Contains(asset) || composed.Key.Item2.Contains(asset)
                || composed.Value.Contains(asset)) return Error.Busy;
        foreach (var filtered in _filteredCharacterAssets)
            if (filtered.Key.Item1.Contains(asset) || filtered.Value.Contains(asset))
                return Error.Busy;
        // The asset's frames stop being shared before the asset is disposed.
        CharacterAssets.Remove(asset); SharedCharacterFrames.Remove(asset.Frames);
        asset.Dispose(); return Error.Ok;
    }
    public Error SetCharacter(string id, CharacterAsset asset,
        bool preservePresentation = false)
    {
        // The actor, style and rig checks all run before the scene state below changes.
        if (!Actors.ContainsKey(id)) return Error.InvalidData;
        Error styleError = PrepareSpriteStyles(id, asset.AnchorDepthBias);
        if (styleError != Error.Ok) return styleError;
        Error rigError = asset.BindRigCues(this, id);
        if (rigError != Error.Ok) return rigError;
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        // Preallocate dictionary arrays while loading
        AnimationStates.EnsureCapacity(Actors.Count); ActorForcedAnimations.EnsureCapacity(Actors.Count);
        // The incoming asset is registered even if an overlay swaps it for a composed asset below.
        CharacterAssets.Add(asset);
        // Replacing an overlay reuses its composed asset; an already contained overlay is idempotent
        string prefix = asset.Prefix;
        if (prefix.Length != 0 && _assignedCharacterAssets.TryGetValue(id, out CharacterAsset? previous))
        { if (previous.Contains(asset)) asset = previous;
            else { var pair = (previous, asset);
                // Compositions are cached by (previous, overlay). Example: overlaying O on P
                // builds C once, and the same pair later reuses C instead of composing again.
                if (!_composedCharacterAssets.TryGetValue(pair, out CharacterAsset? composed)) { composed = previous.Compose(asset); _composedCharacterAssets.Add(pair, composed); CharacterAssets.Add(composed); } asset = composed; } }
        SharedCharacterFrames.Add(asset.Frames);
        var definition = asset.Definition;
        CharacterDefinition offerings;
        // On first assignment a child sprite is created and hooked to a new presentation state;
        // later assignments update the existing definition and sprite in place.
        if (!CharacterSprites.TryGetValue(id, out var sprite))
        {
            sprite = new AnimatedSprite3D
            {
                Name = "Sprite",
                SpriteFrames = asset.Frames,
            }; Actors[id].AddChild(sprite);
            offerings = new CharacterDefinition
            { Frames = definition.Frames, Animations = definition.Animations,
                Physics = definition.Physics, HoldCompletion = definition.HoldCompletion };
            CharacterClips[id] = asset.Clips;
            var state = new SpritePresentationState(this, id, sprite)
            { PresentedHeading = ActorHeadings.GetValueOrDefault(id) };
            SpriteStates[id] = state;
            sprite.FrameChanged += state.FrameChanged;
            sprite.AnimationChanged += state.AnimationChanged;
        }
        else
        {
            offerings = CharacterDefinitions[id];
            offerings.Frames = definition.Frames; offerings.Animations = definition.Animations;
            offerings.Physics = definition.Physics; offerings.HoldCompletion = definition.HoldCompletion;
            CharacterClips[id] = asset.Clips;
            // Initial payload assignment is not a player-selected replacement
            var state = SpriteStates[id]; state.SelectingClip = true;
            // Frames are reassigned only when they differ, with clip selection flagged so the
            // state's handlers can tell this from a player-chosen change.
            try { if (sprite.SpriteFrames != asset.Frames) sprite.SpriteFrames = asset.Frames; }
            finally { state.SelectingClip = false; }
        }
        // An overlay adds frames; it does not reset an ordinary replacement's presentation
        if ((prefix == "" && !preservePresentation) || !CharacterDefinitions.ContainsKey(id))
        { offerings.ViewAxis = definition.ViewAxis; offerings.MirrorPositive = definition.MirrorPositive;
            offerings.GroundOrigin = definition.GroundOrigin; offerings.CameraFacing = definition.CameraFacing;
            offerings.PixelSize = definition.PixelSize; offerings.AnimationHz = definition.AnimationHz; offerings.Jump = definition.Jump;
            // A full reset also returns the drawing scale to 1 and the actor's rate to the
            // definition's animation rate.
            CharacterDrawingScales[id] = 1f;
            CharacterRates[id] = offerings.AnimationHz; }
        CharacterDefinitions[id] = offerings;
        CharacterSprites[id] = sprite;
        // For an overlay this is the composed asset, which is what RetireCharacterAsset later sees
        // as in use.
        _assignedCharacterAssets[id] = asset;
        if (!preservePresentation)
        { sprite.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
            // The pixel size comes from the asset's definition, which for an overlay is the
            // composed one.
            sprite.PixelSize = asset.Definition.PixelSize;
            sprite.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
            sprite.AlphaCut = SpriteBase3D.AlphaCutMode.Discard;
            if (asset.AnchorDepthBias is float bias)
            {
                // One anchor shader is shared by every actor. It billboards the quad using the
                // model's axis lengths, and it takes depth from the model origin shifted by
                // depth_bias in view space, so the whole sprite sorts at one depth. Texels with
                // alpha under 0.5 are discarded.
                if (!SpriteShaders.ContainsKey("anchor")) SpriteShaders["anchor"] = new Shader { Code = DisplaySpace.WithFunctions(@"shader_type spatial;render_mode unshaded,cull_disabled;uniform sampler2D picture:source_color,filter_nearest;uniform float depth_bias=0.0;void vertex(){MODELVIEW_MATRIX=VIEW_MATRIX*mat4(INV_VIEW_MATRIX[0]*length(MODEL_MATRIX[0].xyz),INV_VIEW_MATRIX[1]*length(MODEL_MATRIX[1].xyz),INV_VIEW_MATRIX[2]*length(MODEL_MATRIX[2].xyz),MODEL_MATRIX[3]);POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);vec4 anchor=VIEW_MATRIX*MODEL_MATRIX[3];anchor.z+=depth_bias;vec4 projected=PROJECTION_MATRIX*anchor;POSITION.z=projected.z/projected.w*POSITION.w;}void fragment(){vec4 c=texture(picture,UV);c.rgb=solderen_in(c.rgb);c*=COLOR;if(c.a<0.5){discard;}ALBEDO=c.rgb;}") };
                // Each actor gets its own cached material, so each can carry its own bias value.
                if (!_spriteMaterials.TryGetValue((id, "anchor"), out var biasedMaterial)) { biasedMaterial = new ShaderMaterial { Shader = SpriteShaders["anchor"] }; _spriteMaterials.Add((id, "anchor"), biasedMaterial); }
                biasedMaterial.SetShaderParameter(SpriteDepthBiasParameter, bias);
                sprite.MaterialOverride = biasedMaterial;
            }
        }
        // A speed scale of zero stops the AnimatedSprite3D from advancing frames by itself.
        sprite.SpeedScale = 0.0f;
        // A plain replacement makes the actor visible again, clears the idle override and
        // animation state, and plays the mapped name of the "idle.4" clip, or that literal name if
        // it is not mapped.
        if (prefix == "" && !preservePresentation)
        { SpriteStates[id].Visible = true; SpriteStates[id].IdleAnimation = null; AnimationStates.Remove(id); var state = SpriteStates[id]; state.Clip = "idle.4"; state.SelectingClip = true; try { sprite.Play(CharacterClips[id].TryGetValue("idle.4", out var idle) ? idle.Item5 : "idle.4"); } finally { state.SelectingClip = false; } }
        // Reserve bounds-update state for the actor
        if (!ActorBounds.ContainsKey(id)) ActorBounds.Add(id, new ActorBoundsState());
        _presentation?.PreparePresentationPose(sprite, true);
        CharacterFrameChanged(id);
        // A non-zero first field means the actor has a sprite clip, so the clipped style is
        // applied again over the new sprite.
        if (_spriteClips.GetValueOrDefault(id).Item1 != 0)
        { Error styleStatus = ApplySpriteStyle(id, ClippedSpriteStyle); if (styleStatus != Error.Ok) return styleStatus; }
        // A zero-time advance brings the new sprite up to date without moving time forward.
        return AdvanceCharacterAnimation(id, 0.0);
    }
    public async System.Threading.Tasks.Task<Error> PrepareSpriteMaterials(IEnumerable<string> actorIds)
    { if (DisplayServer.GetName() == "headless") return Error.Ok;
      var drawings = new List<(string Actor, Node3D Bounds, AnimatedSprite3D Sprite, Vector3 Position, bool BoundsVisible, bool SpriteVisible, Material Material, (string Blend, SpriteColor Color) Restore)>();
      // Capture each actor's ordinary style; measurement below changes it transiently
      foreach (string actorId in actorIds)
      { if (!Actors.TryGetValue(actorId, out Node3D bounds) || !CharacterSprites.TryGetValue(actorId, out AnimatedSprite3D sprite)) return Error.DoesNotExist;
        drawings.Add((actorId, bounds, sprite, bounds.Position, bounds.Visible, sprite.Visible, sprite.MaterialOverride, (SpriteStates[actorId].Blend, SpriteTints.GetValueOrDefault(actorId)?.Value ?? SpriteColor.White)));
      }
      try { foreach (string mode in new[] { "mix", "add", "subtract" })
        { foreach (var drawing in drawings) { drawing.Bounds.Position = CameraTarget; drawing.Bounds.Visible = true; drawing.Sprite.Visible = true;
            Error status = ApplySpriteStyle(drawing.Actor, new() { Blend = mode, Color = new(0.0, 0.0, 0.0, 0.0) }); if (status != Error.Ok) return status; }
          // Pipeline objects are pinned after submitted frames, not merely emitted to Godot.
          await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
          await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
          // If the scene was freed or left the tree during the waits, the method stops here; the
          // finally block still restores the actors.
          if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return Error.Unavailable;
        }
        return Error.Ok;
      } finally { foreach (var drawing in drawings) { if (GodotObject.IsInstanceValid(drawing.Bounds) && GodotObject.IsInstanceValid(drawing.Sprite)) {
            // Styles are restored only while the scene is alive and the actor still exists. Nodes
            // that were freed are skipped entirely.
            if (GodotObject.IsInstanceValid(this) && Actors.ContainsKey(drawing.Actor)) ApplySpriteStyle(drawing.Actor, new() { Blend = drawing.Restore.Blend, Color = drawing.Restore.Color });
            // The material override is restored after the style, so whatever the temporary styling
            // set is replaced by the captured material.
            drawing.Bounds.Position = drawing.Position; drawing.Bounds.Visible = drawing.BoundsVisible; drawing.Sprite.Visible = drawing.SpriteVisible; drawing.Sprite.MaterialOverride = drawing.Material; } } }
    }
}
