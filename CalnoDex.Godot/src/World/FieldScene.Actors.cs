/*
 * Actor-level commands for the field scene, each checking the actor id against the scene's
 * dictionaries and validating numbers before touching anything, then reporting the outcome as an
 * Error code. Only PrepareActorAnimationWaits, a null completion callback and an overflowing wait
 * counter throw. Most state changes first call RestorePresentationPoses on the presentation, when
 * one exists, and set _presentationDirty, so edits land on the restored poses. Heading changes
 * either go straight through UpdateCharacterDirection or are queued as jobs in ActorHeadingJobs.
 * Animation waits run in a fixed order: capacity is reserved per actor up front, each receipt is
 * registered against a slot, and FinishActorAnimation moves all of an actor's waits into a shared
 * completion queue ordered by registration.
 */
using Godot;
using System;
using System.Collections.Generic;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene
{
    public Error RotateActor(string actorId, Vector3.Axis axis, float radians, bool relative = true)
    {
        // The pattern test rejects axis values cast from out-of-range integers, which would
        // otherwise index past the three Euler components below.
        if (axis is not (Vector3.Axis.X or Vector3.Axis.Y or Vector3.Axis.Z) ||
            !float.IsFinite(radians))
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor))
            return Error.DoesNotExist;

        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        var rotation = actor.Rotation;
        // Relative mode adds to the current Euler angle and absolute mode replaces it: with
        // rotation.Y at 0.5 and radians 0.25, relative gives 0.75 and absolute gives 0.25.
        rotation[(int)axis] = (relative ? rotation[(int)axis] : 0f) + radians;
        actor.Rotation = rotation;
        return Error.Ok;
    }

    /// <summary>
    /// Only model views flagged independent are rotated, and each is set to its rest basis times
    /// one rotation about a local axis, so repeated calls replace the extra rotation rather than
    /// adding to it.
    /// </summary>
    public Error SetActorModelRotation(string actorId, Vector3.Axis axis, float radians)
    {
        if (axis is not (Vector3.Axis.X or Vector3.Axis.Y or Vector3.Axis.Z) ||
            !float.IsFinite(radians))
            return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;

        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // Axis Z maps to Vector3.Back, which is +Z, so each axis turns about its own positive
        // direction.
        Vector3 mappedAxis = axis == Vector3.Axis.X ? Vector3.Right : axis == Vector3.Axis.Y ? Vector3.Up : Vector3.Back;
        var extra = new Basis(mappedAxis, radians);
        bool applied = false;
        foreach (var (id, model, rest, independent) in _modelViews)
        {
            if (id != actorId || !independent) continue;
            model.Basis = rest * extra;
            applied = true;
            // The screen-scale entry's base basis is kept in step with the model, with its origin
            // left unchanged, and the updated entry is written back into the dictionary.
            if (ModelScreenScales.TryGetValue(actorId, out var display))
            {
                display.Base = new Transform3D(model.Basis, display.Base.Origin);
                ModelScreenScales[actorId] = display;
            }
        }
        // DoesNotExist is also returned when the actor exists but has no independent model view.
        return applied ? Error.Ok : Error.DoesNotExist;
    }

    public bool TryGetActorModelRotation(string actorId, out Vector3 rotation)
    {
        rotation = default;
        if (!Actors.TryGetValue(actorId, out var actor)) return false;
        _presentation?.RestorePresentationPoses();
        foreach (var view in _modelViews)
        {
            if (view.Actor != actorId || !view.Primary) continue;
            // Removes the view's stored basis from the node's current basis and expresses what
            // remains in the actor's frame, so the result reflects any extra model rotation on top
            // of the actor's own.
            var mappedRotation = actor.Basis * view.Basis.Inverse() * view.Node.Basis;
            // Orthonormalizing strips scale and skew, which would otherwise distort the Euler
            // angles read out in YXZ order.
            mappedRotation = mappedRotation.Orthonormalized();
            rotation = mappedRotation.GetEuler(EulerOrder.Yxz);
            return true;
        }
        // With no primary view, the actor's own rotation is returned, so the method succeeds
        // whenever the actor exists.
        rotation = actor.Rotation;
        return true;
    }

    public bool TryGetActorModelTransform(string actorId, out Transform3D transform)
    {
        transform = default;
        if (!Actors.TryGetValue(actorId, out var actor)) return false;
        _presentation?.RestorePresentationPoses();
        foreach (var view in _modelViews)
        {
            if (view.Actor != actorId || !view.Primary) continue;
            // The primary view's global transform is read after restoring presentation poses;
            // without a primary view, the actor's own global transform is used instead.
            transform = view.Node.GlobalTransform;
            return true;
        }
        transform = actor.GlobalTransform;
        return true;
    }

    public Error AimActor(string actorId, in ActorAim aim, in ActorAimMotion motion = default)
    {
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        // The rate must be non-negative only when given; a null rate means tracking is not
        // requested.
        if (!Enum.IsDefined(aim.Kind) || !aim.Position.IsFinite() || motion.Ticks < 0 ||
            (motion.Rate is { } rate && (!double.IsFinite(rate) || rate < 0)) ||
            !double.IsFinite(motion.DistanceRate) || !double.IsFinite(motion.DistanceGrowth) ||
            !double.IsFinite(motion.DistanceBias))
            return Error.InvalidParameter;

        Vector3 target = aim.Position;
        Node3D targetActor = null;
        if (aim.Kind == ActorAimKind.Actor)
        {
            // For the Actor kind, only the target's existence is checked here; its position is
            // read later, after poses are restored.
            if (!Actors.TryGetValue(aim.Target, out var actorTarget)) return Error.DoesNotExist;
            targetActor = actorTarget;
        }
        else if (aim.Kind == ActorAimKind.MotionDestination)
        {
            // MotionDestination needs a motion entry with a destination set; otherwise the aim has
            // no meaning and InvalidData is returned.
            if (!ActorMotion.TryGetValue(actorId, out var motionState) ||
                motionState.Destination is not { } destination)
                return Error.InvalidData;
            target = destination;
        }

        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (targetActor is not null) target = targetActor.Position;
        Vector3 direction = target - actor.Position;
        // A target straight above, below or at the actor's own position gives no horizontal
        // direction, so the call succeeds without changing anything.
        if (new Vector2(direction.X, direction.Z).IsZeroApprox()) return Error.Ok;
        // The heading is measured from +Z toward +X: a direction of (1, 0, 0) gives π/2 and (0, 0,
        // -1) gives π. Away adds π so the actor faces opposite the target.
        float heading = Mathf.Atan2(direction.X, direction.Z) + (motion.Away ? Mathf.Pi : 0);

        // A rate requests continuous tracking, a positive tick count requests a timed turn, and
        // neither requests an instant turn.
        if (motion.Rate is not null || motion.Ticks > 0)
        {
            if (!_actorHeadingStates.TryGetValue(actorId, out var job))
                return Error.Unconfigured;
            // The target id is passed only for the Actor kind, so tracking of a fixed point gets
            // an empty id; the current distance and any π offset for Away go with it.
            if (motion.Rate is { } trackRate)
                job.Track(aim.Kind == ActorAimKind.Actor ? aim.Target : "", target, trackRate,
                    motion.DistanceRate, motion.DistanceGrowth, motion.DistanceBias,
                    motion.Away ? Mathf.Pi : 0, direction.Length());
            else
            {
                float current = ActorHeadings.GetValueOrDefault(actorId);
                // Wrapping the difference into [-π, π) makes the turn take the short way: from 3.0
                // to -3.0 the difference -6.0 wraps to about 0.28, ending at about 3.28 rather
                // than swinging back through zero.
                job.Interpolate(current, current + Mathf.Wrap(
                    heading - current, -Mathf.Pi, Mathf.Pi), ActorPresentationTick,
                    motion.Ticks);
            }
            ActorHeadingJobs[actorId] = job;
        }
        else
        {
            // An instant turn cancels any heading job still running, so the job cannot override
            // the new heading on a later tick.
            ActorHeadingJobs.Remove(actorId);
            UpdateCharacterDirection(actorId, false, heading);
        }
        return Error.Ok;
    }

    /// <summary>
    /// radians is an absolute target heading; direction 1 forces a positive turn, -1 a negative
    /// one, and 0 takes the shorter way.
    /// </summary>
    public Error TurnActor(string actorId, float radians, int ticks, int direction = 0)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!float.IsFinite(radians) || ticks < 0 ||
            direction is < -1 or > 1) return Error.InvalidParameter;
        if (!_actorHeadingStates.TryGetValue(actorId, out var job)) return Error.Unconfigured;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        float current = ActorHeadings.GetValueOrDefault(actorId);
        // PosMod puts the difference in [0, τ): from 0.5 to -0.5 the raw difference is -1.0,
        // giving about 5.28, which exceeds π, so with direction 0 it becomes -1.0.
        float delta = Mathf.PosMod(radians - current, Mathf.Tau);
        // With direction -1 and the actor already at the target, delta becomes -τ, so the actor
        // makes a full turn rather than returning early.
        if (direction < 0 || (direction == 0 && delta > Mathf.Pi)) delta -= Mathf.Tau;
        if (ticks == 0 || delta == 0)
        {
            ActorHeadingJobs.Remove(actorId);
            // The instant path stores the target wrapped into [-π, π), the same range the wrapped
            // interpolation aims for.
            UpdateCharacterDirection(actorId, false, Mathf.Wrap(radians, -Mathf.Pi, Mathf.Pi));
            return Error.Ok;
        }
        job.Interpolate(current, current + delta, ActorPresentationTick, ticks);
        ActorHeadingJobs[actorId] = job;
        return Error.Ok;
    }

    public Error SetActorBounds(string actorId, ActorBoundsShape? shape = null, float? width = null,
        float? depth = null, float? height = null, float? radius = null)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // The shape must lie between Capsule and Box in enum order. Negative infinity is caught
        // by the < 0 test.
        if (shape is not null && (shape < ActorBoundsShape.Capsule || shape > ActorBoundsShape.Box) ||
            width is < 0 or float.PositiveInfinity or float.NaN ||
            depth is < 0 or float.PositiveInfinity or float.NaN ||
            height is < 0 or float.PositiveInfinity or float.NaN ||
            radius is < 0 or float.PositiveInfinity or float.NaN)
            return Error.InvalidParameter;
        // On the first call for an actor, a default entry is created and added; the given values
        // are then filled in.
        if (!ActorBounds.TryGetValue(actorId, out var state))
        {
            state = new();
            ActorBounds.Add(actorId, state);
        }
        if (shape is not null) state.Shape = shape.Value;
        if (width is not null) state.Width = width.Value;
        if (depth is not null) state.Depth = depth.Value;
        if (height is not null) state.Height = height.Value;
        if (radius is not null) state.Radius = radius.Value;
        return Error.Ok;
    }

    public Error SetActorInteraction(string actorId, bool? enabled = null, float? facingRadians = null)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // The interaction facing angle must lie within [0, π]; a null enabled flag or a null angle
        // leaves the stored value as it is.
        if (facingRadians is { } angle &&
            (!float.IsFinite(angle) || angle < 0 || angle > Mathf.Pi))
            return Error.InvalidParameter;
        if (enabled is { } value) ActorInteractions[actorId] = value;
        if (facingRadians is { } facing) ActorInteractionAngles[actorId] = facing;
        return Error.Ok;
    }

    public void SetControlEnabled(bool enabled)
    {
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ControlEnabled = enabled;
        // Disabling clears both the pending control request and the jump request, so neither fires
        // when control returns.
        if (!enabled) _controlPending = _controlJump = false;
        if (!enabled && ActorPhysics.TryGetValue(PlayerId, out var suspended) && suspended.Jump.Active)
        {
            // The forced animation is removed only if it is still the jump's own, so a different
            // forced animation set during the jump stays in place.
            if (ActorForcedAnimations.GetValueOrDefault(PlayerId, "") == suspended.Jump.Animation)
                ActorForcedAnimations.Remove(PlayerId);
            suspended.Jump = default;
        }
        // Re-enabling looks up the player's walkmesh triangle from the current position; if no
        // surface is found, the previous triangle is kept.
        if (enabled && PlayerId != "")
        {
            var found = SurfacePosition(Actors[PlayerId].Position);
            if (found.Ok) PlayerTriangle = found.Triangle;
        }
    }

    public Error SetActorPosition(string actorId, Vector3 position, bool relative = false)
    {
        if (!position.IsFinite()) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        if (relative) position += actor.Position;
        // Checked again after the relative add, because adding two finite vectors can overflow to
        // infinity.
        if (!position.IsFinite()) return Error.InvalidParameter;
        _presentationDirty = true;
        actor.Position = position;
        // The actor is recorded as snapped, and physics interpolation is reset so the jump is not
        // drawn as smooth motion between frames.
        _presentationSnaps.Add(actorId);
        actor.ResetPhysicsInterpolation();
        // Any active travel job ends as Interrupted, because the new position invalidates its
        // path.
        if (ActorJobs.TryGetValue(actorId, out var interrupted))
            FinishActorTravel(interrupted, ActorTravelEnd.Interrupted, true);
        return Error.Ok;
    }

    public Error SetActorPosition(string actorId, Vector3 anchor, float radius, float epsilon)
    {
        if (!anchor.IsFinite() || !float.IsFinite(radius) || !float.IsFinite(epsilon))
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        var offset = actor.Position - anchor;
        // Moves the actor along its line from the anchor to distance
        // radius·|offset|/(|offset|+epsilon): with |offset| 4, radius 2 and epsilon 0, it lands 2
        // from the anchor. The 1e-6 floor prevents division by zero when the actor sits on the
        // anchor with epsilon 0, in which case the offset is zero and it lands on the anchor.
        return SetActorPosition(actorId,
            anchor + offset * radius / Math.Max(1e-6f, offset.Length() + epsilon));
    }

    public Error GroundActor(string actorId)
    {
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        // An actor with no walkmesh entry uses layer 0.
        var layer = ActorWalkmeshes.GetValueOrDefault(actorId);
        if (layer < 0 || layer >= WalkmeshLayers.Length) return Error.InvalidData;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        var found = SurfacePosition(actor.Position, layer: WalkmeshLayers[layer]);
        // When no surface is found below the actor, the position is left unchanged and Ok is still
        // returned.
        if (found.Ok) actor.Position = found.Position;
        return Error.Ok;
    }

    public Error SetActorWalkmesh(string actorId, int layer, bool requireSurface = true)
    {
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        // The unsigned casts reject negative layers and layers past the end in a single
        // comparison.
        if ((uint)layer >= (uint)WalkmeshLayers.Length) return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses();
        var walkmesh = WalkmeshLayers[layer];
        var found = SurfacePosition(actor.Position, layer: walkmesh);
        // Only the player needs a surface on the new layer, and only when requireSurface is set;
        // other actors switch layers even when off the mesh.
        if ((actorId == PlayerId && !found.Ok) && requireSurface) return Error.InvalidData;
        ActorWalkmeshes[actorId] = layer;
        if (found.Ok) actor.Position = found.Position;
        if (actorId == PlayerId)
        {
            // For the player, the active walk layer and triangle follow the new layer.
            WalkLayer = walkmesh;
            PlayerTriangle = found.Triangle;
        }
        _presentationDirty = true;
        return Error.Ok;
    }

    public bool TryGetActorFacing(string actorId, out ActorFacing facing)
    {
        facing = default;
        if (!Actors.ContainsKey(actorId)) return false;
        if (CpuTimings != null) CpuTimings.FacingQueries++;
        float radians = ActorHeadings.GetValueOrDefault(actorId);
        // Rounds the heading to the nearest eighth of a turn and folds it into 0..7: a heading of
        // -π/2 gives -2, then 6; a heading of 1.0 gives 1.27, then 1.
        facing = new(radians, Mathf.PosMod((int)Mathf.Round(radians * 4 / Mathf.Pi), 8));
        return true;
    }

    public Error SetActorFacingLock(string actorId, bool locked)
    {
        // Locking needs a physics entry, so actors without one report DoesNotExist.
        if (!Actors.ContainsKey(actorId) || !ActorPhysics.TryGetValue(actorId, out var state))
            return Error.DoesNotExist;
        // Locking captures the current heading as the fixed facing, and unlocking clears it.
        state.FixedFacing = locked ? ActorHeadings.GetValueOrDefault(actorId) : null;
        UpdateCharacterDirection(actorId, false);
        _presentationDirty = true;
        return Error.Ok;
    }

    public Error SetActorFacing(string actorId, float radians, bool relativeCamera = false)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!float.IsFinite(radians)) return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (relativeCamera)
        {
            var basis = Camera.Basis;
            // Adds the camera's yaw, read from its Z basis column with the same atan2(x, z)
            // convention as actor headings, so 0 means facing along the camera's view axis.
            radians += Mathf.Atan2(basis.Z.X, basis.Z.Z);
        }
        UpdateCharacterDirection(actorId, false, radians);
        return Error.Ok;
    }

    public Error SetActorAnimation(string actorId, string animation, bool defaultForIdle = false)
    {
        if (!CharacterSprites.ContainsKey(actorId)) return Error.DoesNotExist;
        // With defaultForIdle set, only the idle animation is replaced, after checking the
        // assigned asset has directions for it. An empty name is accepted.
        if (defaultForIdle)
        {
            if (animation != "" && !_assignedCharacterAssets[actorId].Directions.ContainsKey(animation))
                return Error.Unavailable;
            SpriteStates[actorId].IdleAnimation = animation;
            return Error.Ok;
        }
        // Asking for "idle" when no idle override is set does nothing.
        if (animation == "idle" && SpriteStates[actorId].IdleAnimation == "") return Error.Ok;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ActorForcedAnimations[actorId] = animation;
        // Clearing the animation state makes the forced clip start afresh rather than continue
        // from the old state.
        AnimationStates.Remove(actorId);
        UpdateCharacterDirection(actorId, false);
        // The forced animation stays set even when Unavailable is returned; the result only
        // reports whether the resolved clip exists in the actor's clips.
        return CharacterClips[actorId].ContainsKey(SpriteStates[actorId].Clip)
            ? Error.Ok : Error.Unavailable;
    }

    public Error RemoveActorAnimationBank(string actorId, string prefix)
    {
        if (!_assignedCharacterAssets.TryGetValue(actorId, out var asset)) return Error.DoesNotExist;
        bool present = false;
        foreach (var clip in asset.Clips.Keys)
        {
            // Matching is ordinal, and an empty prefix matches every clip.
            if (!clip.StartsWith(prefix, StringComparison.Ordinal)) continue;
            present = true;
            break;
        }
        // When no clip carries the prefix, any forced animation is released and the asset is left
        // as it is.
        if (!present) return ReleaseActorAnimation(actorId);
        var key = (asset, prefix);
        // The result of Compose(null, prefix) is cached per asset and prefix pair, and added to
        // CharacterAssets only when first built, so repeated calls reuse one asset.
        if (!_filteredCharacterAssets.TryGetValue(key, out var filtered))
        {
            filtered = asset.Compose(null, prefix);
            _filteredCharacterAssets.Add(key, filtered);
            CharacterAssets.Add(filtered);
        }
        ReleaseActorAnimation(actorId);
        return SetCharacter(actorId, filtered, true);
    }

    public Error SetActorBody(string actorId, Basis body)
    {
        if (!body.X.IsFinite() || !body.Y.IsFinite() || !body.Z.IsFinite()) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // An identity body removes the override instead of storing it.
        if (body.IsEqualApprox(Basis.Identity)) ActorBodies.Remove(actorId);
        else ActorBodies[actorId] = body;
        foreach (var entry in _rigBanks)
            if (entry.Key.Actor == actorId)
                entry.Value.Model.Transform = new Transform3D(body, Vector3.Zero) * entry.Value.ModelRest;
        return Error.Ok;
    }

    public Error SetActorScale(string actorId, float value)
    {
        if (!float.IsFinite(value)) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        actor.Scale = Vector3.One * value;
        return Error.Ok;
    }

    public Error SetActorScale(string actorId, Vector3 value)
    {
        if (!value.IsFinite()) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        actor.Scale = value;
        return Error.Ok;
    }

    public Error SetActorTimeScale(string actorId, float value)
    {
        if (!float.IsFinite(value)) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // Values below 0.001, including zero and negatives, are clamped to 0.001: a value of 0
        // becomes 0.001.
        ActorTimeScales[actorId] = Math.Max(0.001f, value);
        return Error.Ok;
    }

    public Error ReleaseActorAnimation(string actorId)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ActorForcedAnimations.Remove(actorId);
        UpdateCharacterDirection(actorId, false);
        return Error.Ok;
    }

    public void PrepareActorAnimationWaits(string actorId, int capacity = 4)
    {
        if (!Actors.ContainsKey(actorId) || capacity is < 1 or > 256)
            throw new ArgumentException("Invalid animation wait actor or capacity.");
        // Waits must be prepared before any wait is registered or any completion is being
        // delivered, so the shared tables are never resized while in use.
        if (_notifyingAnimations || _animationWaitAddresses.Count > 0)
            throw new InvalidOperationException("Prepare animation waits before starting scene events.");
        if (!_animationWaits.TryGetValue(actorId, out var waits))
        {
            waits = new();
            _animationWaits.Add(actorId, waits);
        }
        // The real growth of the list is counted, since EnsureCapacity may reserve more than
        // asked. The address table and completion queue are then sized to the total, plus one slot
        // in the queue.
        int old = waits.Capacity;
        waits.EnsureCapacity(capacity);
        _animationWaitCapacity += waits.Capacity - old;
        _animationWaitAddresses.EnsureCapacity(_animationWaitCapacity);
        _animationCompletions.EnsureCapacity(_animationWaitCapacity + 1);
    }

    public Error WaitForActorAnimation(string actorId, in PresentationReceipt receipt,
        ActorAnimationCompletion completed)
    {
        ArgumentNullException.ThrowIfNull(completed);
        // The receipt must be awaited, the actor's waits must have been prepared, and the receipt
        // must not already be registered.
        if (!receipt.Awaited || !_animationWaits.TryGetValue(actorId, out var waits) ||
            _animationWaitAddresses.ContainsKey(receipt)) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // A full list returns OutOfMemory instead of growing, which keeps the capacities reserved
        // in PrepareActorAnimationWaits valid.
        if (waits.Count == waits.Capacity) return Error.OutOfMemory;
        // The order counter is checked, so overflow throws. The order is the queue priority, which
        // makes completions come out in registration order.
        var wait = new AnimationWait(receipt, completed, checked(++_animationWaitOrder));
        // The stored index lets CancelActorAnimationWait find the wait in its list without
        // searching.
        _animationWaitAddresses.Add(receipt, (actorId, waits.Count));
        waits.Add(wait);
        // A finished animation holds its last pose and will not end again, so registering a wait
        // on it completes every pending wait for the actor at once.
        if (AnimationStates.GetValueOrDefault(actorId).Finished)
        {
            FinishActorAnimation(actorId, ActorAnimationEnd.Finished);
            NotifyAnimationCompletions();
        }
        return Error.Ok;
    }

    public bool CancelActorAnimationWait(in PresentationReceipt receipt)
    {
        if (!_animationWaitAddresses.Remove(receipt, out var address)) return false;
        var siblings = _animationWaits[address.Actor];
        // Swap-remove: the last wait is moved into the freed slot and its address is updated, so
        // removal needs no shifting. List order changes, but completion order comes from each
        // wait's Order.
        var moved = siblings[^1];
        if (address.Index != siblings.Count - 1)
        {
            siblings[address.Index] = moved;
            _animationWaitAddresses[moved.Receipt] = (address.Actor, address.Index);
        }
        siblings.RemoveAt(siblings.Count - 1);
        return true;
    }

    private void FinishActorAnimation(string actorId, ActorAnimationEnd ending)
    {
        if (!_animationWaits.TryGetValue(actorId, out var waits) || waits.Count == 0) return;
        foreach (var wait in waits)
        {
            // Every wait of the actor is unregistered and queued with its registration order; the
            // list is then cleared.
            _animationWaitAddresses.Remove(wait.Receipt);
            // The queue is limited to the total reserved capacity plus one; exceeding it throws
            // rather than growing the queue.
            if (_animationCompletions.Count >= _animationWaitCapacity + 1)
                throw new InvalidOperationException("Animation completion capacity exceeded.");
            _animationCompletions.Enqueue((wait, ending), wait.Order);
        }
        waits.Clear();
        // A finished clip not marked to hold its completion drops the forced animation, and
        // direction is updated so the actor returns to its normal animation.
        if (ending == ActorAnimationEnd.Finished && AnimationStates.TryGetValue(actorId, out var animation) &&
            !CharacterDefinitions[actorId].HoldCompletion.GetValueOrDefault(animation.Clip))
        {
            ActorForcedAnimations.Remove(actorId);
            UpdateCharacterDirection(actorId, false);
        }
    }
}
