/*
 * Handles actor reparenting, actor-to-actor attachments and camera control for the field scene,
 * and drains queued animation-completion callbacks. The hierarchy-changing methods first call the
 * presentation layer's RestorePresentationPoses and afterwards mark the affected actors for
 * snapping and set a dirty flag. AttachActor computes a one-shot position and, when following,
 * records the attachment and reorders every attachment by dependency depth. The camera setters
 * validate their input, then store values, set _cameraPoseDirty, or hand a CameraTrack to
 * ReplaceCameraTrack; most of them return a Godot Error code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace CalnoDex.World
{
    public partial class FieldScene : Node3D, IFieldPresentation
    {
        /// <summary>
        /// Drains the completion queue, calling each entry's callback with its receipt and second
        /// value. The flag makes a nested call from inside a callback return at once; the outer
        /// loop then also delivers entries that callbacks enqueue while it runs.
        /// </summary>
        private void NotifyAnimationCompletions()
        {
            if (_notifyingAnimations) return;
            _notifyingAnimations = true;
            try
            {
                while (_animationCompletions.TryDequeue(out var entry, out _)) entry.Item1.Completed(entry.Item1.Receipt, entry.Item2);
            }
            finally
            {
                // Reset in finally so that a throwing callback does not leave later notifications
                // blocked.
                _notifyingAnimations = false;
            }
        }

        /// <summary>
        /// Reparents an actor under another actor, under one of that actor's rig anchors, or under
        /// Geometry when parent is empty. Reparent is called with keepGlobalTransform false, so the
        /// local transform is kept and the actor moves with its new parent. The subject and every
        /// actor beneath it are queued in _presentationSnaps.
        /// </summary>
        public Error ParentActor(string actor, string parent, string anchorName = "")
        {
            if (!Actors.TryGetValue(actor, out var subject)) return Error.DoesNotExist;
            Node3D destination = Geometry;
            if (parent != "" && !Actors.TryGetValue(parent, out destination)) return Error.DoesNotExist;
            if (anchorName != "") { if (!Rigs.TryGetValue(parent, out var rig) || !rig.Anchors.TryGetValue(anchorName, out destination)) return Error.DoesNotExist; }
            // Refuses to put a node under itself or under one of its own descendants.
            if (subject == destination || subject.IsAncestorOf(destination)) return Error.CyclicLink;
            _presentation?.RestorePresentationPoses();
            if (subject.GetParent() != destination) subject.Reparent(destination, false);
            foreach (var entry in Actors) if (entry.Value == subject || subject.IsAncestorOf(entry.Value)) _presentationSnaps.Add(entry.Key);
            _presentationDirty = true;
            return Error.Ok;
        }

        /// <summary>
        /// Moves an actor between Geometry and the Camera node, keeping its global transform so it
        /// does not visibly jump. Asking for the state it is already in returns Ok with no side
        /// effects.
        /// </summary>
        public Error SetActorCameraSpace(string actor, bool enabled)
        {
            if (!Actors.TryGetValue(actor, out var subject) || Camera == null) return Error.DoesNotExist;
            var destination = enabled ? Camera : Geometry;
            if (_cameraSpaceActors.Contains(actor) == enabled) return Error.Ok;
            if (subject == destination || subject.IsAncestorOf(destination)) return Error.CyclicLink;
            // Entering camera space drops any follow attachment first.
            if (enabled && ActorAttachments.ContainsKey(actor)) DetachActor(actor);
            _presentation?.RestorePresentationPoses();
            subject.Reparent(destination, true);
            if (enabled) _cameraSpaceActors.Add(actor); else _cameraSpaceActors.Remove(actor);
            foreach (var entry in Actors) if (entry.Value == subject || subject.IsAncestorOf(entry.Value)) _presentationSnaps.Add(entry.Key);
            _presentationDirty = true;
            return Error.Ok;
        }

        /// <summary>
        /// Resolves a named attachment point on an actor; an empty name yields the actor node
        /// itself. Each rig bank keyed to the target is searched, first in its Anchors table and
        /// then recursively among its descendants by name. A node found that way is cached into
        /// Anchors for later lookups.
        /// </summary>
        public Error BindAttachmentAnchor(string target, string name, out Node3D anchor)
        {
            anchor = null;
            if (!Actors.TryGetValue(target, out var targetNode)) return Error.DoesNotExist;
            if (name == "") { anchor = targetNode; return Error.Ok; }
            foreach (var bank in _rigBanks)
            {
                if (bank.Key.Item1 != target) continue;
                if (!bank.Value.Anchors.TryGetValue(name, out var authored))
                {
                    if (!(bank.Value.FindChild(name, true, false) is Node3D found)) continue;
                    authored = found;
                    bank.Value.Anchors.Add(name, authored);
                }
                // && binds tighter than ||: the first match is kept unless a later bank is the
                // target's current rig, whose match then wins.
                if (anchor == null || Rigs.TryGetValue(target, out var current) && current == bank.Value) anchor = authored;
            }
            return anchor != null ? Error.Ok : Error.DoesNotExist;
        }

        /// <summary>
        /// Positions an actor relative to a target's anchor, optionally keeping it there. With
        /// follow false the actor is placed once and any existing attachment is removed. Otherwise
        /// the actor's per-actor state object is filled in and inserted into the depth-ordered
        /// list.
        /// </summary>
        public Error AttachActor(string actor, string target, Vector3 offset = default, PositionAxes axes = PositionAxes.Xyz, bool follow = true, bool inheritHeading = false, float quantum = 0.0f, AttachmentRounding rounding = default, Node3D anchor = null, string anchorName = "", int targetDrawingAnchor = -1, int subjectDrawingAnchor = -1, string positionActor = "")
        {
            if (targetDrawingAnchor < -1 || subjectDrawingAnchor < -1) return Error.InvalidParameter;
            // Grid snapping (quantum > 0) is only allowed for one-shot placement, and each
            // rounding byte must be 0, 1 or 2.
            if (!offset.IsFinite() || !float.IsFinite(quantum) || quantum < 0.0f || quantum > 0.0f && follow || (axes & ~PositionAxes.Xyz) != 0 ||
                (byte)rounding.X > 2 || (byte)rounding.Y > 2 || (byte)rounding.Z > 2)
                return Error.InvalidData;
            if (!Actors.TryGetValue(actor, out var subject) || !Actors.TryGetValue(target, out var destination) || actor == target) return Error.InvalidData;
            if (positionActor != "" && !Actors.ContainsKey(positionActor)) return Error.DoesNotExist;
            // Each attachable actor must already own a state object; that object is reused across
            // attachments.
            if (!_attachmentStates.TryGetValue(actor, out var state)) return Error.Unconfigured;
            // Reuses shared stack and set fields to avoid allocation, so this search is not
            // reentrant. It walks from the target and positionActor through each attached actor's
            // target and positionActor; reaching the subject means the link would form a cycle.
            var pending = _attachmentPending;
            var visited = _attachmentVisited;
            pending.Clear();
            visited.Clear();
            pending.Push(target);
            if (positionActor != "") pending.Push(positionActor);
            while (pending.TryPop(out var current))
            {
                if (current == actor) return Error.CyclicLink;
                if (!visited.Add(current)) continue;
                if (ActorAttachments.TryGetValue(current, out var node))
                {
                    pending.Push(node.Target);
                    if (node.PositionActor != "") pending.Push(node.PositionActor);
                }
            }
            if (anchorName != "") { if (!Rigs.TryGetValue(target, out var rig) || !rig.Anchors.TryGetValue(anchorName, out anchor)) return Error.DoesNotExist; }
            if (anchor == null) anchor = destination;
            // The anchor must still be alive and be the target itself or one of its descendants.
            if (!GodotObject.IsInstanceValid(anchor) || (anchor != destination && !destination.IsAncestorOf(anchor))) return Error.DoesNotExist;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            // The offset is applied in the anchor's own space and converted into Geometry space.
            // restPosition keeps the subject's current coordinates for any axis left out of the
            // mask.
            Vector3 local = Geometry.ToLocal(anchor.ToGlobal(offset)), restPosition = subject.Position;
            // With a position actor, the result is shifted by the vector from the anchor to that
            // actor. For example, an anchor at (0,0,0), a position actor at (5,0,0) and an offset
            // (1,0,0) with no rotation give (6,0,0).
            if (positionActor != "") local += Geometry.ToLocal(Actors[positionActor].GlobalPosition) - Geometry.ToLocal(anchor.GlobalPosition);
            if (targetDrawingAnchor >= 0)
            {
                if (!TryGetDrawingAnchor(target, targetDrawingAnchor, out var anchorOffset)) return Error.DoesNotExist;
                local += anchorOffset;
            }
            // The target's drawing anchor is added and the subject's subtracted, so the subject's
            // drawing anchor lands on the target's.
            if (subjectDrawingAnchor >= 0)
            {
                if (!TryGetDrawingAnchor(actor, subjectDrawingAnchor, out var anchorOffset)) return Error.DoesNotExist;
                local -= anchorOffset;
            }
            // Shifts the result so the grid reference point falls on a multiple of quantum on each
            // axis. For example, quantum 2 and x 3.4 give 1.7 cells: Nearest and Ceiling round to
            // 2 (+0.6), and Floor, which covers any other policy, rounds to 1 (−1.4).
            if (quantum > 0.0f)
            {
                var gridAnchor = positionActor != "" ? Geometry.ToLocal(Actors[positionActor].GlobalPosition) : Geometry.ToLocal(anchor.GlobalPosition);
                for (var axis = 0; axis < 3; axis++)
                {
                    var cells = gridAnchor[axis] / quantum;
                    PositionRounding policy = axis == 0 ? rounding.X : axis == 1 ? rounding.Y : rounding.Z;
                    var rounded = policy switch { PositionRounding.Nearest => Mathf.Round(cells), PositionRounding.Ceiling => Mathf.Ceil(cells), _ => Mathf.Floor(cells) };
                    local[axis] += rounded * quantum - gridAnchor[axis];
                }
            }
            // Camera-space actors accept only a full-axis one-shot placement, converted from
            // Geometry space into Camera space.
            if (_cameraSpaceActors.Contains(actor))
            {
                if (axes != PositionAxes.Xyz || follow) return Error.InvalidData;
                local = Camera.ToLocal(Geometry.ToGlobal(local));
            }
            // Axis mask bits are 0 for X, 1 for Y and 2 for Z.
            for (var axis = 0; axis < 3; axis++) if (((byte)axes & (1 << axis)) != 0) restPosition[axis] = local[axis];
            subject.Position = restPosition;
            if (inheritHeading)
            {
                // Copies the target's heading, or the default when the target has none.
                ActorHeadings[actor] = ActorHeadings.GetValueOrDefault(target);
                UpdateCharacterDirection(actor, false);
            }
            if (!follow) return DetachActor(actor);
            state.Target = target;
            state.PositionActor = positionActor;
            state.Anchor = anchor;
            state.AnchorName = anchorName;
            state.Offset = offset;
            state.Axes = axes;
            state.TargetDrawingAnchor = targetDrawingAnchor;
            state.SubjectDrawingAnchor = subjectDrawingAnchor;
            if (!ActorAttachments.ContainsKey(actor))
            {
                ActorAttachments.Add(actor, state);
                _orderedAttachments.Add(state);
            }
            // Relaxes depths until stable: an attachment's depth is one more than the larger depth
            // of its target and position actor, or 0 when neither is attached. For example, A on B
            // and B on an unattached C give B 0 and A 1. The cycle check above lets this settle
            // within Count passes.
            for (var pass = 0; pass < _orderedAttachments.Count; pass++)
            {
                var changed = false;
                foreach (var node in _orderedAttachments)
                {
                    int depth = ActorAttachments.TryGetValue(node.Target, out var parent) ? parent.Depth + 1 : 0;
                    if (node.PositionActor != "" && ActorAttachments.TryGetValue(node.PositionActor, out var reference)) depth = Math.Max(depth, reference.Depth + 1);
                    changed |= node.Depth != depth;
                    node.Depth = depth;
                }
                if (!changed) break;
            }
            // Stable insertion sort by depth, so each attachment follows the ones it depends on
            // and equal depths keep their insertion order.
            for (var index = 1; index < _orderedAttachments.Count; index++)
            {
                var node = _orderedAttachments[index];
                var slot = index;
                for (; slot > 0 && _orderedAttachments[slot - 1].Depth > node.Depth; slot--) _orderedAttachments[slot] = _orderedAttachments[slot - 1];
                _orderedAttachments[slot] = node;
            }
            return Error.Ok;
        }

        /// <summary>
        /// Returns Ok for any existing actor, attached or not. The state object stays in
        /// _attachmentStates; only its link fields are cleared, while Offset and Axes keep their
        /// last values.
        /// </summary>
        public Error DetachActor(string actor)
        {
            if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            if (ActorAttachments.Remove(actor, out var node))
            {
                for (var index = 0; index < _orderedAttachments.Count; index++) if (_orderedAttachments[index] == node) { _orderedAttachments.RemoveAt(index); break; }
                node.Target = "";
                node.AnchorName = "";
                node.PositionActor = "";
                node.Anchor = null;
            }
            return Error.Ok;
        }

        public Error SetCameraViewRotation(Quaternion rotation)
        {
            // Only finite unit quaternions are accepted.
            if (!rotation.IsFinite() || !rotation.IsNormalized()) return Error.InvalidParameter;
            _presentation?.RestorePresentationPoses();
            CameraViewRotation = rotation;
            _cameraPoseDirty = true;
            return Error.Ok;
        }

        public Error NudgeCamera(Vector3 offset, float roll)
        {
            if (!offset.IsFinite() || !float.IsFinite(roll)) return Error.InvalidParameter;
            // An unchanged nudge returns without marking the pose dirty.
            if (offset == CameraNudge && roll == CameraNudgeRoll) return Error.Ok;
            CameraNudge = offset;
            CameraNudgeRoll = roll;
            _cameraPoseDirty = true;
            return Error.Ok;
        }

        public Error SetCameraFrustumOffset(Vector2 offset)
        {
            if (!offset.IsFinite()) return Error.InvalidParameter;
            // Works only in frustum projection; the offset is scaled by Camera.Size, so it is
            // given as a fraction of the frustum size.
            if (Camera.Projection != Camera3D.ProjectionType.Frustum) return Error.Unavailable;
            Camera.FrustumOffset = offset * Camera.Size;
            _cameraPoseDirty = true;
            return Error.Ok;
        }

        public bool CameraOrbitControlEnabled { get; private set; }
        public byte CameraOrbitStopMask { get; private set; }

        /// <summary>
        /// The step must lie in (0, π] radians, with ticks of at least 1; the default is an eighth
        /// of a turn over 8 ticks. The settings are stored even when control is being disabled.
        /// </summary>
        public Error SetCameraOrbitControl(bool enabled, float step = Mathf.Pi * 0.25f, int ticks = 8)
        {
            if (!float.IsFinite(step) || step <= 0.0f || step > Mathf.Pi || ticks < 1) return Error.InvalidParameter;
            CameraOrbitControlEnabled = enabled;
            _manualOrbitStep = step;
            _manualOrbitTicks = ticks;
            return Error.Ok;
        }

        /// <summary>
        /// Bit n blocks manual orbiting into heading octant n, where each octant spans π/4 starting
        /// at heading 0.
        /// </summary>
        public void SetCameraOrbitStops(byte mask) => CameraOrbitStopMask = mask;

        public Error OrbitCameraFromInput(int direction)
        {
            if (direction != -1 && direction != 1) return Error.InvalidParameter;
            // Refused while a heading track is still running, so each input waits for the previous
            // step to finish.
            if (!CameraOrbitControlEnabled || CameraTracks[(int)CameraPart.Heading].Active) return Error.Busy;
            // Wraps the would-be heading into [0, 2π) and divides by π/4. The 1e-6 lets a value a
            // hair below a boundary count as the next octant, and & 7 folds 8 back to 0. For
            // example, heading 0 plus a +π/4 step gives octant 1.
            var octant = (int)Math.Floor((Mathf.PosMod(OrbitHeading + direction * _manualOrbitStep, Mathf.Tau) / (Math.PI * 0.25) + 1e-6)) & 7;
            if ((CameraOrbitStopMask & (1 << octant)) != 0) return Error.Unavailable;
            return SetCameraScalar(CameraPart.Heading, direction * _manualOrbitStep, _manualOrbitTicks, true);
        }

        public CameraResponse EyeResponse { get; private set; }
        public CameraResponse TargetResponse { get; private set; }

        /// <summary>
        /// While a response is enabled the goal can lead the current position; otherwise the goal
        /// is the current position.
        /// </summary>
        public Vector3 CameraEyeGoal => EyeResponse.Enabled ? _cameraEyeGoal : CameraEye;
        public Vector3 CameraTargetGoal => TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;

        /// <summary>
        /// Rates must be nonzero and fit between short.MinValue and ushort.MaxValue, quantum must
        /// be positive, and fractionBits must be 0 to 24. Both responses share quantum,
        /// fractionBits and invertY. The goals are seeded from the current pose only when the eye
        /// response was off before.
        /// </summary>
        public Error SetCameraResponse(int eyeRate, int targetRate, double quantum, int fractionBits = 16, bool invertY = false)
        {
            if (eyeRate == 0 || targetRate == 0 || eyeRate < short.MinValue || eyeRate > ushort.MaxValue || targetRate < short.MinValue || targetRate > ushort.MaxValue || !double.IsFinite(quantum) || quantum <= 0.0 || fractionBits < 0 || fractionBits > 24) return Error.InvalidParameter;
            if (!EyeResponse.Enabled) { _cameraEyeGoal = CameraEye; _cameraTargetGoal = CameraTarget; }
            EyeResponse = new CameraResponse(eyeRate, quantum, fractionBits, invertY);
            TargetResponse = new CameraResponse(targetRate, quantum, fractionBits, invertY);
            return Error.Ok;
        }

        public Error SetCameraPoint(CameraPart component, bool end, Vector3 position)
        {
            if (component > CameraPart.Target || !position.IsFinite()) return Error.InvalidParameter;
            // Writes through a ref, so the array element is changed in place.
            ref var point = ref CameraPoints[(int)component];
            if (end) point.End = position; else point.Start = position;
            return Error.Ok;
        }

        /// <summary>
        /// Optionally seeds the interpolation start points from the live pose, and always returns
        /// that pose.
        /// </summary>
        public CameraCapture CaptureCamera(bool target, bool position)
        {
            if (target) CameraPoints[(int)CameraPart.Target].Start = CameraTarget;
            if (position) CameraPoints[(int)CameraPart.Position].Start = CameraEye;
            return new CameraCapture(CameraEye, CameraTarget);
        }

        /// <summary>
        /// Sets goals as well as current values, so response smoothing has no gap to close.
        /// </summary>
        public Error SetCameraView(Vector3 eye, Vector3 target)
        {
            if (!eye.IsFinite() || !target.IsFinite()) return Error.InvalidParameter;
            CameraEye = eye;
            CameraTarget = target;
            _cameraEyeGoal = eye;
            _cameraTargetGoal = target;
            _cameraPoseDirty = true;
            return Error.Ok;
        }

        public void SetCameraScriptMode(bool enabled)
        {
            CameraScriptMode = enabled;
            // Leaving script mode also drops any camera fit.
            if (!enabled) CameraFit = null;
        }

        public Error FollowCamera(string actor, float ticks = 0.0f)
        {
            if (!float.IsFinite(ticks) || ticks < 0.0f) return Error.InvalidParameter;
            if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            CameraFit = null;
            CameraScriptMode = false;
            CameraFollowId = actor;
            CameraFollowTicks = ticks;
            return Error.Ok;
        }

        /// <summary>
        /// Azimuth is taken in radians and pitch in degrees, and distance is clamped to at least
        /// 0.01. The offset lies on a sphere: heading 0 with pitch 0 gives (0,0,1) times distance
        /// and scale, and a pitch of 90° gives (0,1,0) times the same.
        /// </summary>
        public Error SetCameraGeometry(float distance, float verticalFov, float azimuth, float pitchDegrees, float spriteNear = 0.0f)
        {
            if (!float.IsFinite(distance) || !float.IsFinite(verticalFov) || !float.IsFinite(azimuth) || !float.IsFinite(pitchDegrees) || !float.IsFinite(spriteNear) || verticalFov <= 0.0f || verticalFov >= 180.0f || Camera == null) return Error.InvalidParameter;
            SpriteNearClip = Math.Max(0.0f, spriteNear);
            CameraDistance = Math.Max(0.01f, distance);
            Camera.Fov = verticalFov;
            OrbitHeading = azimuth;
            OrbitPitch = Mathf.DegToRad(pitchDegrees);
            CameraOffset = new Vector3(Mathf.Sin(OrbitHeading) * Mathf.Cos(OrbitPitch), Mathf.Sin(OrbitPitch), Mathf.Cos(OrbitHeading) * Mathf.Cos(OrbitPitch)) * CameraDistance * CameraScale;
            return Error.Ok;
        }

        public Error SetCameraLimits(Vector2 minimum, Vector2 maximum, WalkSurface confinement = null, bool invertWalkable = false)
        {
            // Builds a flat XZ box of zero height, with the vector's Y component used as world Z.
            if (!minimum.IsFinite() || !maximum.IsFinite() || minimum.X > maximum.X || minimum.Y > maximum.Y) return Error.InvalidParameter;
            var corner = new Vector3(minimum.X, 0.0f, minimum.Y);
            var opposite = new Vector3(maximum.X, 0.0f, maximum.Y);
            CameraLimits = new Aabb(corner, opposite - corner);
            CameraConfinement = confinement;
            CameraConfinementInverted = invertWalkable;
            return Error.Ok;
        }

        public Error SetCameraBoundsPadding(Vector2 padding)
        {
            if (!padding.IsFinite()) return Error.InvalidParameter;
            CameraBoundsPadding = padding;
            return Error.Ok;
        }

        public void SetCameraHeightCheck(bool enabled) => CameraHeightCheck = enabled;

        public Error SetDepthOfField(float far, float farTransition, float near, float nearTransition, float amount)
        {
            if (!float.IsFinite(far) || !float.IsFinite(farTransition) || !float.IsFinite(near) || !float.IsFinite(nearTransition) || !float.IsFinite(amount) || farTransition < 0.0f || nearTransition < 0.0f || amount < 0.0f || Camera == null) return Error.InvalidParameter;
            // Negative amounts are rejected above, so this branch handles a zero amount or both
            // distances at zero or below, and clears the attributes.
            if (far <= 0.0f && near <= 0.0f || amount <= 0.0f)
            {
                Camera.Attributes = null;
                return Error.Ok;
            }
            // Existing practical attributes are reused; any other attribute type fails the cast
            // and is replaced by a new resource.
            var practical = Camera.Attributes as CameraAttributesPractical;
            if (practical == null) Camera.Attributes = practical = new CameraAttributesPractical();
            practical.DofBlurFarEnabled = far > 0.0f;
            practical.DofBlurFarDistance = Math.Max(far, 0.01f);
            practical.DofBlurFarTransition = farTransition;
            practical.DofBlurNearEnabled = near > 0.0f;
            practical.DofBlurNearDistance = Math.Max(near, 0.01f);
            practical.DofBlurNearTransition = nearTransition;
            practical.DofBlurAmount = Math.Min(amount, 1.0f);
            return Error.Ok;
        }

        /// <summary>
        /// Animates, or sets at once, one of the scalar parts from Scale through Roll.
        /// </summary>
        public Error SetCameraScalar(CameraPart component, float value, int ticks, bool relative = false, in CalnoDex.Flow.PresentationReceipt receipt = default, CameraCompletion completed = null, CameraEase ease = default)
        {
            if (component < CameraPart.Scale || component > CameraPart.Roll || !float.IsFinite(value)) return Error.InvalidParameter;
            _presentation?.RestorePresentationPoses();
            // Zoom is measured as 1/tan(fov/2), so a 90° FOV is zoom 1. The default arm reads the
            // FOV itself.
            var current = component switch { CameraPart.Scale => CameraScale, CameraPart.Heading => OrbitHeading, CameraPart.Pitch => OrbitPitch, CameraPart.Zoom => 1.0f / Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f), CameraPart.Roll => CameraRoll, _ => Camera.Fov };
            var destination = relative ? current + value : value;
            if (!float.IsFinite(destination)) return Error.InvalidParameter;
            if (component == CameraPart.Zoom && destination <= 0.0f) return Error.InvalidParameter;
            // FOV and zoom drive the same property, so starting one cancels the other's track.
            if (component == CameraPart.Fov || component == CameraPart.Zoom) ReplaceCameraTrack(component == CameraPart.Fov ? CameraPart.Zoom : CameraPart.Fov);
            // An absolute heading turns the short way round. For example, current 0.1 and target
            // 6.2 give a delta of about −0.183. An exact half turn is forced positive so it is
            // never ambiguous.
            if (component == CameraPart.Heading && !relative)
            {
                var delta = Mathf.Wrap(destination - current, -Mathf.Pi, Mathf.Pi);
                if (Mathf.IsEqualApprox(delta, -Mathf.Pi)) delta = Mathf.Pi;
                destination = current + delta;
            }
            // A zero-tick roll applies at once, wrapped to [−π, π), and rebuilds the view rotation
            // as a roll about Vector3.Back.
            if (component == CameraPart.Roll && ticks == 0)
            {
                ReplaceCameraTrack(component);
                CameraRoll = Mathf.Wrap(destination, -Mathf.Pi, Mathf.Pi);
                CameraViewRotation = new Quaternion(Vector3.Back, CameraRoll);
                _cameraPoseDirty = true;
                return Error.Ok;
            }
            return ReplaceCameraTrack(component, new CameraTrack(current, destination, PresentationTick, ticks, component == CameraPart.Heading, ease), in receipt, completed);
        }

        /// <summary>
        /// Starts a path-shaped track for the eye or the target. It starts from the goal when that
        /// response is enabled, so the new path continues from where smoothing is heading rather
        /// than from the lagging position.
        /// </summary>
        public Error GuideCamera(CameraPart component, Vector3 end, int ticks, CameraEase ease, CameraPath path, in CalnoDex.Flow.PresentationReceipt receipt = default, CameraCompletion completed = null, bool followsStaged = false)
        {
            if (component > CameraPart.Target || !end.IsFinite()) return Error.InvalidParameter;
            if (path.Kind == CameraPathKind.Actor && !Actors.ContainsKey(path.Actor)) return Error.DoesNotExist;
            var eye = component == CameraPart.Position;
            var start = eye ? EyeResponse.Enabled ? _cameraEyeGoal : CameraEye : TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
            // These path kinds also need the opposite point: the target when moving the eye, the
            // eye when moving the target.
            if (path.Kind is CameraPathKind.Arc or CameraPathKind.Orbit or CameraPathKind.PerspectiveZoom or CameraPathKind.OrthographicZoom) path.Other = eye ? CameraTarget : CameraEye;
            var error = ReplaceCameraTrack(component, new CameraTrack(start, end, PresentationTick, ticks, ease, path, followsStaged), in receipt, completed);
            if (error == Error.Ok) CameraFit = null;
            return error;
        }

        public void SetCameraMomentum(bool eye, bool target)
        {
            // Sets the enabled flags and resets the rest of each entry.
            CameraMomentum[0] = (eye, false, default, default);
            CameraMomentum[1] = (target, false, default, default);
        }

        public void StopCameraPoints()
        {
            ReplaceCameraTrack(CameraPart.Position);
            ReplaceCameraTrack(CameraPart.Target);
            SetCameraMomentum(false, false);
        }

        public Error SetCameraAnchor(string actor)
        {
            if (actor != "" && !Actors.ContainsKey(actor)) return Error.DoesNotExist;
            // Clearing an anchor adds the old anchor actor's position to the eye, the target and
            // both goals. Switching straight to another anchor applies no shift.
            if (actor == "" && CameraAnchor != "" && Actors.TryGetValue(CameraAnchor, out var previous)) { var offset = previous.Position; CameraEye += offset; CameraTarget += offset; _cameraEyeGoal += offset; _cameraTargetGoal += offset; }
            CameraAnchor = actor;
            _cameraPoseDirty = true;
            return Error.Ok;
        }

        /// <summary>
        /// Replays the stored start and end points as a track; if ReplaceCameraTrack fails, nothing
        /// else changes.
        /// </summary>
        public Error InterpolateCamera(CameraPart component, int ticks, bool snapStart = false, in CalnoDex.Flow.PresentationReceipt receipt = default, CameraCompletion completed = null)
        {
            if (component > CameraPart.Target) return Error.InvalidParameter;
            var point = CameraPoints[(int)component];
            if (!point.Start.IsFinite() || !point.End.IsFinite()) return Error.InvalidParameter;
            var error = ReplaceCameraTrack(component, new CameraTrack(point.Start, point.End, PresentationTick, ticks), in receipt, completed);
            if (error != Error.Ok) return error;
            CameraFit = null;
            if (snapStart)
            {
                // snapStart jumps to the start at once and flags a cut.
                CameraCutPending = true;
                if (component == 0) _cameraEyeGoal = CameraEye = point.Start; else _cameraTargetGoal = CameraTarget = point.Start;
            }
            return Error.Ok;
        }

        public Error SnapCamera(CameraPart component, Vector3 destination)
        {
            if (component > CameraPart.Target || !destination.IsFinite()) return Error.InvalidParameter;
            // Cancels any running track on that point before jumping, and flags the move as a cut.
            ReplaceCameraTrack(component);
            CameraFit = null;
            CameraCutPending = true;
            _cameraPoseDirty = true;
            if (component == CameraPart.Position) CameraEye = _cameraEyeGoal = destination;
            else CameraTarget = _cameraTargetGoal = destination;
            return Error.Ok;
        }

        /// <summary>
        /// Builds a speed-driven track whose velocity is the direction to the destination times a
        /// speed clamped at 0. It also carries the total distance, a stop distance clamped at 0 and
        /// a tick cap, and it starts from the goal when a response is enabled.
        /// </summary>
        public Error MoveCamera(CameraPart component, Vector3 destination, float speed, int maximumTicks, float stopDistance = 0.0f, in CalnoDex.Flow.PresentationReceipt receipt = default, CameraCompletion completed = null)
        {
            if (component > CameraPart.Target || !destination.IsFinite() || !float.IsFinite(speed) || !float.IsFinite(stopDistance)) return Error.InvalidParameter;
            var start = component == CameraPart.Position ? EyeResponse.Enabled ? _cameraEyeGoal : CameraEye : TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
            var error = ReplaceCameraTrack(component, new CameraTrack(destination, start.DirectionTo(destination) * Math.Max(0.0f, speed), start.DistanceTo(destination), Math.Max(0.0f, stopDistance), PresentationTick, maximumTicks), in receipt, completed);
            if (error == Error.Ok) CameraFit = null;
            return error;
        }
    }
}
