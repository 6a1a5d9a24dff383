/*
 * Turns each field command into a change on the scene's actors, camera, screen effects or
 * pictures, choosing the handler in Present by the command's runtime type. Script durations and
 * rates are given in frames at the command's FrameRate and are rescaled once into presentation
 * tics, so every helper below works in tics. Most commands take effect at once and return an
 * Error. Waiting commands store their receipt and done callback in one of four pending lists, to
 * be completed later, and CancelCommand removes them again. Turn and Glide turn an angle or a
 * distance into a duration, and the walk, route, heading-job and clip caches are kept per actor
 * name.
 */
using Godot;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CalnoDex.Field;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public partial class FieldScene : Node3D, IFieldPresentation
    {
        // Re-timed from sim-frames to sim-tics for a client presenting at another
        // rate, and everything downstream counts tics.
        public Error Present(in PresentationReceipt receipt, FieldCommand command,
            Action<PresentationReceipt> done, Node3D cameraAnchor = null)
        {
            // One conversion, reused everywhere below.
            float ticksPerFrame = (float)(PresentationHz / (command.FrameRate > 0 ? command.FrameRate : PresentationHz));
            // Types not matched here fall through to default and return Error.Unavailable. Waiting
            // commands return Ok as soon as their wait is stored, not when it completes.
            switch (command)
            {
                // ── actors ──
                case ActorPlace place:
                    // Placement goes straight to SetActorPosition, with no actor check here, and
                    // it leaves any walk, route or heading job in place.
                    return SetActorPosition(place.Actor, ToGodot(place.Position));
                case ActorFace face:
                    if (!Actors.ContainsKey(face.Actor)) return Error.DoesNotExist;
                    // A snap abandons any turn or settle still retreating toward
                    // the old heading; left running, it would wind the actor back.
                    ActorHeadingJobs.Remove(face.Actor);
                    // The heading is wrapped into -π..π, so a heading of 4 becomes 4 − 2π ≈ −2.28
                    // before it is applied with no animation.
                    UpdateCharacterDirection(face.Actor, false, Mathf.Wrap(face.Heading, -Mathf.Pi, Mathf.Pi));
                    return Error.Ok;
                // A turn that carries an explicit Frames value uses that duration and the
                // command's own direction. Turns without one fall to the next case, where Turn
                // derives the duration from the angle to cover.
                case ActorTurn turn when turn.Frames is float turnFrames:
                    if (!Actors.ContainsKey(turn.Actor)) return Error.DoesNotExist;
                    PrepareActorAim(turn.Actor);
                    return TurnActor(turn.Actor, turn.Heading,
                        FrameTicks(turnFrames, ticksPerFrame), turn.Direction);
                case ActorTurn turn:
                    // Turn does its own actor check and PrepareActorAim, so this case needs
                    // neither.
                    return Turn(turn.Actor, turn.Heading, turn.Direction, turn.FramesPerTurn, ticksPerFrame);
                case ActorGlide glide:
                    if (!Actors.ContainsKey(glide.Actor)) return Error.DoesNotExist;
                    // A glide replaces any walk still in flight.
                    _walks.Remove(glide.Actor);
                    // The destination passes through ActorRelative with the Relative flag before
                    // Glide measures the distance to it.
                    return Glide(glide.Actor, ActorRelative(glide.Actor, glide.Destination, glide.Relative),
                        glide.FramesPerUnit, ticksPerFrame);
                case ActorWalkTo walk:
                {
                    string name = walk.Actor;
                    if (!Actors.TryGetValue(name, out Node3D actor)) return Error.DoesNotExist;
                    var job = new ActorWalk
                    {
                        Destination = ActorRelative(name, walk.Destination, walk.Relative),
                        Heading = walk.Heading,
                        FramesPerUnit = walk.FramesPerUnit,
                        FramesPerTurn = walk.FramesPerTurn,
                        TicksPerFrame = ticksPerFrame,
                    };
                    // The offset is taken from the actor's position before anything moves. It
                    // serves both the instant heading below and the opening turn of a real walk.
                    Vector3 direction = job.Destination - actor.Position;
                    // Both rates zero: the whole transaction is one datum, so the
                    // actor stops and is already where it was told to be.
                    if (job.FramesPerUnit == 0 && job.FramesPerTurn == 0)
                    {
                        _walks.Remove(name);
                        StopActor(name);
                        ActorHeadingJobs.Remove(name);
                        // The heading falls back in order: the explicit heading first, then the
                        // horizontal travel direction, where Atan2(X, Z) gives 0 along +Z, then
                        // the stored heading, which is 0 for an actor that has none.
                        float heading = walk.Heading ?? (new Vector2(direction.X, direction.Z).LengthSquared() > 0
                            ? Mathf.Atan2(direction.X, direction.Z)
                            : ActorHeadings.GetValueOrDefault(name));
                        UpdateCharacterDirection(name, false, Mathf.Wrap(heading, -Mathf.Pi, Mathf.Pi));
                        return SetActorPosition(name, job.Destination);
                    }
                    // Storing the job under the actor's name replaces any earlier walk by that
                    // actor, and Phase is set to 1 before the turn described below starts.
                    _walks[name] = job;
                    job.Phase = 1;
                    // The actor first turns toward the destination; with no
                    // horizontal distance there is nothing to turn toward.
                    return direction.X * direction.X + direction.Z * direction.Z > 0
                        ? Turn(name, Mathf.Atan2(direction.X, direction.Z), 0,
                            job.FramesPerTurn, job.TicksPerFrame)
                        : Error.Ok;
                }
                case ActorClip clipCommand:
                {
                    string name = clipCommand.Actor;
                    if (!Rigs.ContainsKey(name)) return Error.DoesNotExist;
                    var player = Rigs[name].Player;
                    if (!player.HasAnimation(clipCommand.Clip)) return Error.DoesNotExist;
                    // A script author fits the authored loop flag per clip, since an
                    // idle loops and a flinch does not; the override is part of the
                    // cached sequence's descriptor, so each variant is prepared once.
                    Animation clip = player.GetAnimation(clipCommand.Clip);
                    // The authored flag is read the first time an Animation is seen and then kept.
                    // Later commands use the cached value even if the clip's LoopMode changes in
                    // the meantime.
                    if (!_authoredLoops.TryGetValue(clip, out bool authored))
                        _authoredLoops[clip] = authored = clip.LoopMode != Animation.LoopModeEnum.None;
                    bool loops = clipCommand.Loop ?? authored;
                    // The cache key holds the resolved loop flag, not the raw override. A null
                    // override on a non-looping clip therefore shares its entry with an explicit
                    // false.
                    var signature = (name, clipCommand.Clip, loops ? 1 : 0,
                        clipCommand.BlendSeconds, clipCommand.StartSeconds);
                    if (!_commandClips.TryGetValue(signature, out RigAnimation sequence))
                    {
                        // Blend time is converted with PresentationHz and not ticksPerFrame,
                        // because it is given in seconds; 0.25 s at 60 Hz gives 15 tics.
                        sequence = new RigAnimation
                        {
                            Clips = new[] { clipCommand.Clip },
                            Loop = loops,
                            BlendTicks = (float)(clipCommand.BlendSeconds * PresentationHz),
                            StartSeconds = clipCommand.StartSeconds,
                        };
                        Error error = PrepareRigAnimation(name, sequence);
                        // A failed preparation is not cached, so the next identical command
                        // prepares the sequence again.
                        if (error != Error.Ok) return error;
                        _commandClips[signature] = sequence;
                    }
                    return clipCommand.Queue
                        ? QueueRigAnimation(name, sequence)
                        : PlayRigAnimation(name, sequence);
                }
                case ActorRouteTo routeCommand:
                {
                    if (!Actors.ContainsKey(routeCommand.Actor)) return Error.DoesNotExist;
                    // Pace is converted from per-frame to per-tic: a speed of 0.5 at 2 tics per
                    // frame gives 0.25 per tic.
                    var job = new ActorRoute { Pace = routeCommand.Speed / ticksPerFrame };
                    foreach (System.Numerics.Vector3 point in routeCommand.Points)
                        job.Points.Add(ToGodot(point));
                    // A route cancels any walk and stops the actor. An empty point list removes
                    // the existing route, so such a command simply halts the actor.
                    _walks.Remove(routeCommand.Actor);
                    StopActor(routeCommand.Actor);
                    if (job.Points.Count == 0) _routes.Remove(routeCommand.Actor);
                    else _routes[routeCommand.Actor] = job;
                    return Error.Ok;
                }
                case ActorReshape reshape:
                {
                    if (!Actors.ContainsKey(reshape.Actor)) return Error.DoesNotExist;
                    var shape = Shape(reshape.Actor);
                    if (reshape.Angles is System.Numerics.Vector3 angles)
                    {
                        shape.AnglesFrom = shape.Angles;
                        // With Relative set, the new angles are added to the current ones;
                        // otherwise they are absolute. The interpolation always starts from the
                        // current angles.
                        shape.AnglesTo = ToGodot(angles) +
                            (reshape.Relative ? shape.Angles : Vector3.Zero);
                        Vector3 span = shape.AnglesTo - shape.AnglesFrom;
                        Vector3 spans = span.Abs();
                        shape.AnglesTick = 0;
                        // The duration follows the largest axis span as a fraction of a full turn.
                        // A π/2 span with 40 frames per turn gives 10 frames, which then pass to
                        // FrameTicks. Zero or negative FramesPerTurn gives 0 tics.
                        shape.AnglesTicks = reshape.FramesPerTurn <= 0 ? 0 : FrameTicks(
                            Math.Max(spans.X, Math.Max(spans.Y, spans.Z)) / Mathf.Tau * reshape.FramesPerTurn, ticksPerFrame);
                        // A zero-tic change is applied at once instead of being left for
                        // interpolation.
                        if (shape.AnglesTicks == 0) shape.Angles = shape.AnglesTo;
                    }
                    if (reshape.Scale is System.Numerics.Vector3 scale)
                    {
                        shape.ScaleFrom = shape.Scale;
                        shape.ScaleTo = ToGodot(scale);
                        shape.ScaleTick = 0;
                        // Scale is always absolute, and its tics are Frames × ticksPerFrame
                        // rounded; 3 frames at 2 tics per frame gives 6, and 0 snaps.
                        shape.ScaleTicks = (int)Math.Round(reshape.Frames * ticksPerFrame);
                        if (shape.ScaleTicks == 0) shape.Scale = shape.ScaleTo;
                    }
                    // The body is pushed once, after both optional changes, so a command that
                    // changes neither still re-applies the current shape.
                    return SetActorBody(reshape.Actor, shape.Body);
                }
                case ActorSway sway:
                {
                    if (!Actors.ContainsKey(sway.Actor)) return Error.DoesNotExist;
                    var shape = Shape(sway.Actor);
                    // Every sway counter is reset, so a new sway starts from its first step even
                    // if one was running. Its step length is one script frame in tics.
                    shape.SwayPeriod = sway.Period;
                    shape.SwayCount = 0;
                    shape.SwayFalling = false;
                    shape.SwayTicksPerStep = ticksPerFrame;
                    shape.SwayTicks = 0;
                    return SetActorBody(sway.Actor, shape.Body);
                }
                case ActorRimCommand rim:
                    if (!Actors.ContainsKey(rim.Actor)) return Error.DoesNotExist;
                    return SetActorRim(rim.Actor, ToGodot(rim.Offset), rim.Push,
                        rim.Tint is System.Numerics.Vector4 colour ? new Color(colour.X, colour.Y, colour.Z, colour.W) : (Color?)null);
                case ActorWait wait:
                    // An actor this host does not stage has nothing to settle:
                    // the wait completes now instead of blocking the script on a
                    // body there is no motion to follow.
                    if (!Actors.ContainsKey(wait.Actor))
                    { done(receipt); return Error.Ok; }
                    // The tuple keeps the receipt and callback together so that CancelCommand can
                    // find the wait by receipt later.
                    _activityWaits.Add((receipt, wait.Actor, wait.Activity, done));
                    return Error.Ok;
                // ── camera ──
                case CameraStage stage:
                    // Staging a point does not switch the camera to script mode; only the snap,
                    // guide and wait cases below use the stored point.
                    return SetCameraPoint(stage.Part, true, ToGodot(stage.Position));
                case CameraSnap snap:
                    // Script camera moves switch the camera to script mode first.
                    SetCameraScriptMode(true);
                    // The snap uses the End value already held in CameraPoints for that part, such
                    // as one set by an earlier CameraStage.
                    return SnapCamera(snap.Part, CameraPoints[(int)snap.Part].End);
                case CameraGuide guide:
                {
                    // Land and Away paths carry the three eases and the shaping values. Focus
                    // carries the actor, the caller's cameraAnchor and the offset. Every other
                    // kind is built from defaults only.
                    var path = guide.Path switch
                    {
                        CameraPathKind.Land or CameraPathKind.Away => new CameraPath(guide.Path, default,
                            ScriptCurve(guide.HeadingEase), ScriptCurve(guide.DistanceEase), ScriptCurve(guide.HeightEase),
                            guide.Direction, guide.Turn, guide.DistanceScale,
                            guide.EndHeight, "", null, default),
                        CameraPathKind.Focus => new CameraPath(CameraPathKind.Focus,
                            default, default, default, default, 0, 0f, 1, 0f,
                            guide.Actor, cameraAnchor, ToGodot(guide.Offset)),
                        _ => new CameraPath(guide.Path, default, default, default, default, 0, 0f, 1, 0f, "", null, default),
                    };
                    // An actor-anchored move whose actor is not staged does nothing.
                    if (path.Kind == CameraPathKind.Focus && !Actors.ContainsKey(guide.Actor))
                        return Error.Ok;
                    SetCameraScriptMode(true);
                    // The duration is at least one frame, so a zero-frame guide still runs over a
                    // short move instead of having no length.
                    return GuideCamera(guide.Part, CameraPoints[(int)guide.Part].End,
                        FrameTicks(Math.Max(1f, guide.Frames), ticksPerFrame), ScriptCurve(guide.Ease), path);
                }
                case CameraStillWait still:
                    // Completes once the camera is still in the requested bits.
                    _cameraStillWaits.Add((receipt, still.Mask, done));
                    return Error.Ok;
                case CameraRollTo roll:
                {
                    // The arc from the current roll, wound per the direction:
                    // negative the other way, zero the shortest in either sense.
                    float delta = Mathf.PosMod(roll.Angle - CameraRoll, Mathf.Tau);
                    if (roll.Direction < 0 || (roll.Direction == 0 && delta > Mathf.Pi))
                        delta -= Mathf.Tau;
                    return SetCameraScalar(CameraPart.Angle, CameraRoll + delta,
                        FrameTicks(roll.Frames, ticksPerFrame), false, default, null,
                        ScriptCurve(roll.Ease));
                }
                case CameraProjectionTo projection:
                    // The projection change always lasts at least one tic, even when Frames is 0.
                    return SetCameraScalar(CameraPart.Field, projection.Value,
                        Math.Max(1, FrameTicks(projection.Frames, ticksPerFrame)), false, default, null,
                        ScriptCurve(projection.Ease));
                case CameraShake shake:
                    return ShakeCameraWave(shake.Cycles, shake.Amplitude,
                        ToGodot(shake.EyeAxes), ToGodot(shake.TargetAxes),
                        shake.Envelope, FrameTicks(shake.Frames, ticksPerFrame));
                case CameraAnchorTo anchor:
                    // An actor that is not staged is passed on as an empty name.
                    return SetCameraAnchor(Actors.ContainsKey(anchor.Actor) ? anchor.Actor : "");
                case CameraMomentumOf momentum:
                    SetCameraMomentum(momentum.Eye, momentum.Target);
                    return Error.Ok;
                case CameraStop _:
                    StopCameraPoints();
                    return Error.Ok;
                case CameraCurveSet curve:
                    // Slot & 3 keeps the index within 0..3, so slot 5 writes slot 1.
                    CameraCurves[curve.Slot & 3] = new CameraEase(curve.Shape, curve.Power);
                    return Error.Ok;
                // ── screen ──
                case ScreenFade fade:
                {
                    // The rate is made signed, positive for out and negative for in, and converted
                    // to per tic. The fade starts from the current ScreenFadeLevel.
                    SetScreenFade(fade.Mode, ScreenFadeLevel, (fade.Out ? 1 : -1) * fade.Rate / ticksPerFrame);
                    // Only an awaited fade-out waits for the fade to settle.
                    if (command.Awaited && fade.Out) _fadeWaits.Add((receipt, done));
                    return Error.Ok;
                }
                case ScreenBlank blank:
                    SetScreenBlank(blank.Blank);
                    return Error.Ok;
                case ScreenFadeWait _:
                    _fadeWaits.Add((receipt, done));
                    return Error.Ok;
                // ── screen echo ──
                case ScreenEchoCommand echoCommand:
                {
                    // The echo is one effect node whose live values are eased together;
                    // every call names only the aspects it changes.
                    ScreenEcho echo = Echo();
                    var ease = ScriptCurve(echoCommand.Ease);
                    int frames = FrameTicks(echoCommand.Frames, ticksPerFrame);
                    var scale = echoCommand.Scale is System.Numerics.Vector2 scaleVector ? new Godot.Vector2(scaleVector.X, scaleVector.Y) : (Godot.Vector2?)null;
                    var tint = echoCommand.Tint is System.Numerics.Vector3 tintVector ? ToGodot(tintVector) : (Godot.Vector3?)null;
                    var offset = echoCommand.Offset is System.Numerics.Vector2 offsetVector ? new Godot.Vector2(offsetVector.X, offsetVector.Y) : (Godot.Vector2?)null;
                    // Order matters here. Reset clears first; Preset then lands tint and offset at
                    // once with scale left out; the general ease is skipped on preset calls, so
                    // such a call never eases scale.
                    if (echoCommand.Reset) echo.Clear();
                    if (echoCommand.Preset)
                    {
                        // Frames 0 lands every track at once.
                        echo.Enable(true, false, 0);
                        echo.Ease(null, tint, offset, ease, 0);
                    }
                    // Enabling or disabling uses its own StopFrames duration, separate from the
                    // shared Frames used by the eases.
                    if (echoCommand.Enabled is bool on) echo.Enable(on, true, FrameTicks(echoCommand.StopFrames, ticksPerFrame));
                    if (echoCommand.Blend is ScreenEchoBlend blend) echo.Blend(blend);
                    if (!echoCommand.Preset) echo.Ease(scale, tint, offset, ease, frames);
                    if (echoCommand.Trail is bool trail) echo.Source(trail);
                    if (echoCommand.Depth is float depth) echo.Depth(depth);
                    if (echoCommand.Turn is float roll) echo.Turn(roll, ease, frames);
                    return Error.Ok;
                }
                case ScreenWarp warp:
                {
                    // Layer 5 carries the warp; `:once` leaves one already warping
                    // alone.
                    var layer = Filter(5);
                    // UnlessBusy only skips the warp when the layer is already warping; otherwise
                    // a new warp replaces the settings.
                    if (layer.Warping && warp.UnlessBusy) return Error.Ok;
                    layer.Warp(warp.Scale, warp.Falloff, ScriptCurve(warp.Ease), FrameTicks(warp.Frames, ticksPerFrame));
                    return Error.Ok;
                }
                case ScreenScanlines scanlines:
                    // The scanline period is converted to tics like every other frame count.
                    Filter(5).Scanlines(scanlines.Amount, FrameTicks(scanlines.PeriodFrames, ticksPerFrame));
                    return Error.Ok;
                case ScreenGlowTo glow:
                    Glow().Depth = glow.Depth;
                    return Error.Ok;
                case ScreenFiltersOff _:
                    // The filter layer may never have been created, hence the null-conditional.
                    // Glow is set to depth 0, not removed.
                    _filter?.Clear();
                    if (_glow != null) _glow.Depth = 0;
                    return Error.Ok;
                // ── pictures ──
                case PictureSet set:
                    // Layers above 2 are clamped to 2, so layer 7 draws on layer 2; negative
                    // values pass through unchanged.
                    return SetScreenPicture(Math.Min(set.Layer, 2), set.Blend,
                        new Godot.Vector2(set.Position.X, set.Position.Y), set.Scale,
                        set.Brightness, set.Behind, set.Rows);
                case PictureEase ease:
                    return EaseScreenPicture(Math.Min(ease.Layer, 2),
                        new Godot.Vector2(ease.Position.X, ease.Position.Y), ease.Scale,
                        ease.Brightness, ScriptCurve(ease.Ease),
                        FrameTicks(ease.Frames, ticksPerFrame));
                case PictureWait _:
                    // Picture waits take no parameters, so any picture wait is keyed only by its
                    // receipt.
                    _pictureWaits.Add((receipt, done));
                    return Error.Ok;
                case PictureClear _:
                    ClearScreenPictures();
                    return Error.Ok;
                default: return Error.Unavailable;
            }
        }

        /// <summary>
        /// Each set bit marks something idle: 1 for track 1, 2 for track 0, 4 for track 7, 8 for
        /// track 6, and 128 when not waving. The bits in 112 (16, 32, 64) are always set, so a
        /// fully still camera reads 255.
        /// </summary>
        public int CameraStill =>
            (CameraTracks[1].Active ? 0 : 1) | (CameraTracks[0].Active ? 0 : 2) | (CameraTracks[7].Active ? 0 : 4)
            | (CameraTracks[6].Active ? 0 : 8) | 112 | (CameraWaving ? 0 : 128);

        // Drops every wait still pending on the cancelled receipt.
        public void CancelCommand(in PresentationReceipt receipt)
        {
            // Lists are walked backwards so that RemoveAt does not skip the entry that shifts into
            // the freed slot.
            for (int i = _cameraStillWaits.Count - 1; i >= 0; i--)
                if (_cameraStillWaits[i].Receipt.Equals(receipt))
                    _cameraStillWaits.RemoveAt(i);
            // The receipt is copied to a local because an in parameter cannot be captured by the
            // lambdas below.
            PresentationReceipt dropped = receipt;
            _fadeWaits.RemoveAll(wait => wait.Receipt.Equals(dropped));
            _pictureWaits.RemoveAll(wait => wait.Receipt.Equals(dropped));
            for (int i = _activityWaits.Count - 1; i >= 0; i--)
                if (_activityWaits[i].Receipt.Equals(receipt))
                    _activityWaits.RemoveAt(i);
        }

        private Error Turn(string actor, float heading, int direction, float framesPerTurn, float ticksPerFrame)
        {
            if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            PrepareActorAim(actor);
            float current = ActorHeadings.GetValueOrDefault(actor);
            // From heading 0 toward −1 with direction 0, PosMod gives 5.28, which is more than π,
            // so the delta becomes −1. The turn then lasts 1/2π of framesPerTurn, and
            // Math.Sign(delta) supplies the turn direction.
            float delta = Mathf.PosMod(heading - current, Mathf.Tau);
            if (direction < 0 || (direction == 0 && delta > Mathf.Pi)) delta -= Mathf.Tau;
            return TurnActor(actor, heading, FrameTicks(Math.Abs(delta) / Mathf.Tau * framesPerTurn, ticksPerFrame),
                Math.Sign(delta));
        }

        private Error Glide(string actor, Vector3 destination, float framesPerUnit, float ticksPerFrame)
        {
            if (!Actors.TryGetValue(actor, out Node3D node)) return Error.DoesNotExist;
            Vector3 position = node.Position;
            // The duration is distance × framesPerUnit; 4 units at 5 frames per unit gives 20
            // frames before FrameTicks. Zero or negative tics place the actor at once, so a zero
            // rate teleports it.
            int ticks = FrameTicks(position.DistanceTo(destination) * framesPerUnit, ticksPerFrame);
            if (ticks <= 0) return SetActorPosition(actor, destination);
            PrepareActorTravel(actor);
            return TravelActor(actor, new ActorTravelOptions(destination, true, null, ticks));
        }

    }
}
