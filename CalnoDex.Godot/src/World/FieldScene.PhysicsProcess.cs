/*
 * Runs the field's per-physics-tick work: player movement from input, the follow camera, choosing
 * an interaction target, surface push on walkmesh bodies, and pushing depth-ordering shader
 * parameters to actor models and decorator meshes. Each tick starts by restoring presentation
 * poses so simulation works on real transforms, then moves the player and camera, and finally
 * records poses with the physics frame number. Ordering methods share `_orderedInstances`, a
 * per-mesh record of the last values sent to the shader, so a parameter is only rewritten when its
 * value changes. Setters validate input, update the per-actor dictionaries and then call
 * `PresentOrderingTable`.
 */
using Godot;
using System;
using System.Collections.Generic;
using CalnoDex.Display;

namespace CalnoDex.World {

	public partial class FieldScene {
		/// <summary>
		/// Poses are restored before anything moves, so `MoveActor` and the camera read real
		/// positions. Captures happen last, once this tick's positions are final.
		/// </summary>
		public override void _PhysicsProcess(double delta) {
			_presentation?.RestorePresentationPoses();
			// With no player, even the camera update and pose capture are skipped for this tick.
			if (PlayerId == "") return;
			if (!EventControlledInput && ControlEnabled && (!DialoguesHoldPlayer || Dialogues.Count == 0)) {
				// `GetVector` returns a vector no longer than 1. Up and down map to -Z and +Z,
				// because axis.Y becomes the Z component below.
				Vector2 axis = Input.GetVector(FieldLeftAction, FieldRightAction, FieldUpAction, FieldDownAction);
				// `HasAction` is checked first, so a jump action missing from the InputMap is
				// never queried.
				MoveActor(new Vector3(axis.X, 0.0f, axis.Y), delta, "",
					InputMap.HasAction(FieldJumpAction) && Input.IsActionJustPressed(FieldJumpAction), true, 1.0f, null);
			}
			if (!EventControlledInput && !CameraScriptMode && !EyeResponse.Enabled)
				UpdateFollowCamera((float)(delta * PresentationHz));
			if (_presentation != null && delta > 0.0) {
				// Every capture in this tick is tagged with the same physics frame number.
				ulong frame = Godot.Engine.GetPhysicsFrames();
				if (!EventControlledInput && ControlEnabled) {
					if (CharacterSprites.TryGetValue(PlayerId, out AnimatedSprite3D sprite))
						_presentation.CapturePresentationPose(sprite, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
					if (Rigs.TryGetValue(PlayerId, out RigInstance rig))
						_presentation.CapturePresentationPose(rig, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
					foreach (var (owner, view, _, _) in _modelViews)
						if (owner == PlayerId)
							_presentation.CapturePresentationPose(view, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
				}
				// The snap mark is consumed after one tick, even when control is disabled and
				// nothing was captured.
				if (!EventControlledInput) _presentationSnaps.Remove(PlayerId);
				if (!EventControlledInput && !CameraScriptMode && !EyeResponse.Enabled) {
					// `CameraCutPending` is passed as the snap flag and then cleared, so a cut
					// affects exactly one camera capture.
					_presentation.CapturePresentationPose(Camera, delta, frame, "physics", CameraCutPending, true);
					CameraCutPending = false;
				}
			}
		}

		/// <summary>
		/// Stores input for the player only; any other actor gets `DoesNotExist`. The axis is
		/// clamped to unit length, so (1,1) becomes about (0.707,0.707). Jump is OR-ed in, so a
		/// press is kept until the pending input is consumed. A scale that is zero, negative or
		/// non-finite is rejected.
		/// </summary>
		public Error SetActorControlInput(string actor, Vector2 axis, bool jump = false, float speedScale = 1.0f, string locomotion = null) {
			if (!Actors.ContainsKey(actor) || actor != PlayerId) return Error.DoesNotExist;
			if (!axis.IsFinite() || !float.IsFinite(speedScale) || speedScale <= 0.0f) return Error.InvalidParameter;
			_controlAxis = axis.LimitLength(1.0f);
			_controlJump |= jump;
			_controlSpeed = speedScale;
			_controlAnimation = locomotion;
			_controlPending = true;
			return Error.Ok;
		}

		private void UpdateFollowCamera(float step) {
			// When `CameraFollowId` names no actor, the camera follows the player.
			Node3D followed = Actors.GetValueOrDefault(CameraFollowId, Actors[PlayerId]);
			// Blend is the share of the remaining follow ticks covered by this step. Step 0.5 with
			// 2 ticks left gives 0.25; with no ticks left the camera snaps fully (blend 1).
			float blend = CameraFollowTicks > 0.0f ? Math.Min(1.0f, step / CameraFollowTicks) : 1.0f;
			// While a response is enabled, blending starts from last tick's goal rather than the
			// smoothed camera value.
			Vector3 eye = EyeResponse.Enabled ? _cameraEyeGoal : CameraEye;
			Vector3 target = TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
			Vector3 focus = followed.GlobalPosition + new Vector3(0.0f, CameraFocusHeight.GetValueOrDefault(), 0.0f);
			eye = eye.Lerp(focus + CameraOffset, blend);
			// Without a focus height, the target aims 0.5 above the actor and the eye's focus
			// point gets no lift.
			target = target.Lerp(CameraFocusHeight.HasValue ? focus : followed.GlobalPosition + new Vector3(0.0f, 0.5f, 0.0f), blend);
			if (CameraLimits is { } limits) {
				Vector3 before = target;
				// Limits clamp only X and Z; height is left alone.
				Vector3 clamped = new Vector3(Math.Clamp(target.X, limits.Position.X, limits.End.X), target.Y,
					Math.Clamp(target.Z, limits.Position.Z, limits.End.Z));
				WalkSurface confinement = CameraConfinement;
				if (confinement != null) {
					// Confinement is given both the clamped and the raw target. If it fails,
					// target keeps its previous value.
					SurfaceHit confined = confinement.Constrain(clamped, target, CameraConfinementInverted);
					if (confined.Ok) {
						// `moved` records whether confinement shifted the target horizontally this
						// tick.
						bool moved = !Mathf.IsEqualApprox(confined.Position.X, target.X) || !Mathf.IsEqualApprox(confined.Position.Z, target.Z);
						target = confined.Position;
						if (CameraFollowHeightHold && moved) {
							// The height is captured once, on the first tick confinement moves the
							// target, and held until it stops moving it.
							if (!_cameraHeightHeld) {
								_cameraHeightHeld = true;
								_cameraHeldHeight = followed.GlobalPosition.Y;
								// If the player is mid-jump, the ground height under the player is
								// held instead, so the jump does not lift the held camera height.
								if (ReferenceEquals(followed, Actors[PlayerId]) && PlayerJump.Active) {
									SurfaceHit ground = SurfacePosition(followed.Position, PlayerTriangle, null, null);
									if (ground.Ok) _cameraHeldHeight = ground.Position.Y;
								}
							}
							target.Y = _cameraHeldHeight + CameraFocusHeight.GetValueOrDefault();
						} else {
							_cameraHeightHeld = false;
						}
					}
				} else {
					target = clamped;
				}
				// The eye is shifted by the same amount as the target, keeping the framing while
				// the target is clamped or confined.
				eye += target - before;
			}
			if (CameraHeightCheck && WalkmeshLayers.Length != 0) {
				// Layer -1 plus the last walkmesh layer gives a floor sample. The eye is raised to
				// that floor and never lowered.
				SurfaceHit floor = SurfacePosition(eye, -1, WalkmeshLayers[WalkmeshLayers.Length - 1], null);
				if (floor.Ok) eye.Y = Math.Max(eye.Y, floor.Position.Y);
			}
			// These goals are where the next tick starts blending from while a response is
			// enabled.
			_cameraEyeGoal = eye;
			_cameraTargetGoal = target;
			CameraResponse response = EyeResponse;
			response.Advance(ref CameraEye, eye);
			response = TargetResponse;
			response.Advance(ref CameraTarget, target);
			// Follow ticks count down by the step and stop at zero, after which blend is 1.
			CameraFollowTicks = Math.Max(0.0f, CameraFollowTicks - step);
			Camera.Position = CameraEye + CameraShakeOffset;
			// `LookAt` is skipped when eye and target are within `WarmUpScale` squared distance,
			// so a near-zero look direction is never used.
			if (CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale)
				Camera.LookAt(CameraTarget + CameraShakeTargetOffset);
			// View rotation and a roll of `CameraNudgeRoll` around `Vector3.Back` are applied on
			// top of the look basis.
			Camera.Basis *= new Basis(CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll));
			if (MirrorView && CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale) {
				Vector3 forward = CameraTarget + CameraShakeTargetOffset - Camera.Position;
				// In mirror view the basis is rebuilt from scratch. When the view is within about
				// 0.26° of vertical (|dot| > 0.99999), up switches to Forward so `LookingAt` gets
				// an up vector that is not parallel to the view. `ViewMirror` is applied last.
				Camera.Basis = Basis.LookingAt(forward, Math.Abs(forward.Normalized().Dot(Vector3.Up)) > 0.99999f ? Vector3.Forward : Vector3.Up)
					* new Basis(CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll)) * ViewMirror;
			}
		}

		/// <summary>
		/// Picks the nearest eligible actor by horizontal distance and raises
		/// `InteractionRequested` with false. If nothing qualifies, no event fires.
		/// </summary>
		public void RequestInteraction() {
			if (!ControlEnabled || PlayerId == "") return;
			string nearest = "";
			float nearestDistance = float.PositiveInfinity;
			foreach (KeyValuePair<string, InteractionTarget> entry in InteractionTargets) {
				string actor = entry.Key;
				InteractionTarget candidate = entry.Value;
				if (actor == PlayerId || !candidate.Interact || !Actors.TryGetValue(actor, out Node3D body)) continue;
				// Hidden actors are skipped unless the target supplies an `Eligible` delegate.
				if (candidate.Eligible == null && !body.Visible) continue;
				if (!ActorInteractions.GetValueOrDefault(actor, true) || !candidate.Enabled) continue;
				// The offset runs from the player to the target's interaction point, including any
				// per-actor offset.
				Vector3 offset = body.Position + ActorInteractionOffsets.GetValueOrDefault(actor) - Actors[PlayerId].Position;
				float distance = new Vector2(offset.X, offset.Z).Length();
				ActorBoundsState bounds = ActorBounds.GetValueOrDefault(actor);
				// A box with a margin tests each axis against width or depth plus margin.
				// Otherwise reach is radius plus 0.85; with no bounds that is 0.35 + 0.85 = 1.2.
				bool inReach = bounds != null && bounds.Shape == ActorBoundsShape.Box && InteractionBoxMargin is { } margin
					? Math.Abs(offset.X) <= bounds.Width + margin && Math.Abs(offset.Z) <= bounds.Depth + margin
					: distance <= (bounds?.Radius).GetValueOrDefault(0.35f) + 0.85f;
				// Targets more than 1.5 above or below the player are out of reach.
				if (Math.Abs(offset.Y) > 1.5f || !inReach) continue;
				// A tolerance delegate takes precedence over a stored angle. With neither, facing
				// is not checked.
				float? tolerance = candidate.FacingTolerance != null
					? candidate.FacingTolerance()
					: ActorInteractionAngles.TryGetValue(actor, out float angle) ? angle : (float?)null;
				// Bearing is `Atan2(x, z)`, so a target straight along +Z has bearing 0. At
				// near-zero distance the bearing is undefined, so facing is not tested.
				if (tolerance.HasValue && distance > 0.0001f
					&& Math.Abs(Mathf.AngleDifference(ActorHeadings.GetValueOrDefault(PlayerId), Mathf.Atan2(offset.X, offset.Z))) > tolerance.Value) continue;
				// The comparison is strict, so on a tie the actor enumerated first wins.
				if (distance < nearestDistance) {
					nearest = actor;
					nearestDistance = distance;
				}
			}
			if (nearest != "") InteractionRequested?.Invoke(nearest, false);
		}

		/// <summary>
		/// Null means no lift: the target aims 0.5 above the followed actor and the eye's focus
		/// sits at the actor's position.
		/// </summary>
		public System.Nullable<float> CameraFocusHeight { get; set; }
		private void PushBodies() {
			// Rebuild latches when callers swap layer containers. Readiness is O(triangles),
			// not O(actors): the ordinary authored field should stop here.
			if (!ReferenceEquals(_pushLayers, WalkmeshLayers)) {
				// The scan for push triangles reruns only when a different array is assigned.
				// Edits to triangles in the same array are not rescanned.
				_pushLayers = WalkmeshLayers;
				_pushPresent = false;
				foreach (WalkSurface layer in WalkmeshLayers) {
					foreach (WalkTriangle candidate in layer.Triangles) {
						if (candidate.Push.Speed != 0.0f) {
							_pushPresent = true;
							break;
						}
					}
				}
			}
			// `_pushedBodies` lists actors excluded from push this tick. It is cleared on every
			// exit, so an exclusion lasts one call.
			if (!_pushPresent || SurfacePushScale == 0.0f) {
				_pushedBodies.Clear();
				return;
			}
			// Push distance covers one presentation tick; at 30 Hz that is about 0.0333 s.
			float seconds = (float)(1.0 / PresentationHz);
			foreach (KeyValuePair<string, ActorPhysicsState> entry in ActorPhysics) {
				string actor = entry.Key;
				ActorPhysicsState state = entry.Value;
				bool player = actor == PlayerId;
				if (_pushedBodies.Contains(actor) || !state.Walkmesh || !state.SurfacePushed) continue;
				// Non-player actors that follow the player are never pushed directly.
				if (!player && state.FollowPlayer) continue;
				if (ActorJobs.ContainsKey(actor) || !Actors.TryGetValue(actor, out Node3D body)) continue;
				int layerIndex = ActorWalkmeshes.GetValueOrDefault(actor);
				// The unsigned cast rejects both negative indices and indices past the end in a
				// single comparison.
				if ((uint)layerIndex >= (uint)WalkmeshLayers.Length) continue;
				// The player uses the `WalkLayer` override when it is set.
				WalkSurface walk = player ? (WalkLayer ?? WalkmeshLayers[layerIndex]) : WalkmeshLayers[layerIndex];
				ActorSteering.TryGetValue(actor, out ActorSteeringState steering);
				// The last known triangle is passed as a starting hint for projection; -1 means
				// none is known.
				int hint = player ? PlayerTriangle : steering != null ? steering.Triangle : -1;
				var sample = walk.Project(body.Position, hint);
				if (!sample.Ok) continue;
				var push = walk.Triangles[sample.Triangle].Push;
				// An actor in a jump only responds to airborne push; otherwise only grounded push
				// applies.
				bool needsLight = state.Jump.Active;
				if (push.Speed == 0.0f) continue;
				if (needsLight ? !push.Airborne : !push.Grounded) continue;
				// A grounded player standing on a support is not pushed.
				if (!needsLight && player && PlayerSupport != "") continue;

				float heading = push.Heading + SurfacePushHeading;
				// Heading 0 points along +Z. Speed 3 at scale 1 and 30 Hz moves the body 0.1 units
				// per tick.
				var velocity = new Vector3(Mathf.Sin(heading), 0.0f, Mathf.Cos(heading))
					* (push.Speed * SurfacePushScale * seconds);
				// The pushed point is reprojected from the current triangle under the actor's
				// movement class, or the player or actor class by default. If reprojection fails,
				// the body does not move.
				var target = walk.Project(body.Position + velocity, sample.Triangle, new SurfaceConstraints(
					state.MovementClass.HasValue ? state.MovementClass.GetValueOrDefault() : player ? MovementClasses.Player : MovementClasses.Actor,
					false, false, false));
				if (!target.Ok) continue;
				// Presentation poses are restored before writing `Position`, matching the start of
				// `_PhysicsProcess`.
				_presentation?.RestorePresentationPoses();
				// An airborne body keeps its own height and only slides horizontally.
				body.Position = needsLight
					? new Vector3(target.Position.X, body.Position.Y, target.Position.Z)
					: target.Position;
				// The new triangle is stored so the next projection starts from it.
				if (player) PlayerTriangle = target.Triangle;
				else if (steering != null) steering.Triangle = target.Triangle;
			}
			_pushedBodies.Clear();
		}

		/// <summary>
		/// Passing null clears the table. A table that reports itself invalid is rejected before
		/// anything changes.
		/// </summary>
		public Error SetOrderingTable(OrderingTable? table) {
			if (table is { IsValid: false }) return Error.InvalidParameter;
			_orderingTable = table;
			PresentOrderingTable();
			return Error.Ok;
		}

		public OrderingTable? OrderingTable => _orderingTable;

		public Error SetModelOrder(string actor, ModelOrder order, Vector2? layer = null) {
			// Rejected inputs are an undefined enum value, a non-finite layer, and a layer whose Y
			// is zero or negative.
			if (!Enum.IsDefined(typeof(ModelOrder), order) || layer is { } requested && !requested.IsFinite() || layer is { Y: <= 0.0f }) return Error.InvalidParameter;
			// A field-wide depth policy is an opt-in. Corners are emitted only for
			// authored actor overrides, with sprites, terrain and display paths left
			// untouched. These are geometry prerequisites, not optional diagnostics.
			bool actorModel = false;
			foreach (var (owner, view, _, active) in _modelViews)
				if (owner == actor && active && view is MeshInstance3D mesh) { actorModel = true; if (order != ModelOrder.Depth && !HasOrderCorners(mesh.Mesh)) return Error.Unavailable; }
			if (!actorModel) return Error.DoesNotExist;
			// Depth is stored as the absence of an override, and it also drops any explicit layer.
			if (order == ModelOrder.Depth) _modelOrders.Remove(actor);
			else _modelOrders[actor] = order;
			if (layer is { } explicitLayer && order != ModelOrder.Depth) _modelLayers[actor] = explicitLayer;
			else _modelLayers.Remove(actor);
			PresentOrderingTable();
			return Error.Ok;
		}

		public Error SetModelScreenBound(string actor, ModelScreenBound? bound) {
			// Bound centre, half size and depth must be finite; margins and nearest depth must not
			// be negative. A null bound removes the stored one.
			if (bound is { } requested && (!requested.Centre.IsFinite() || !float.IsFinite(requested.HalfSize)
				|| !requested.Margin.IsFinite() || requested.Margin.X < 0.0f || requested.Margin.Y < 0.0f
				|| !float.IsFinite(requested.NearestDepth) || requested.NearestDepth < 0.0f)) return Error.InvalidParameter;
			bool actorModel = false;
			foreach (var (owner, view, _, active) in _modelViews) if (owner == actor && active && view is MeshInstance3D) { actorModel = true; break; }
			if (!actorModel) return Error.DoesNotExist;
			if (bound is { } bounding) _modelBounds[actor] = bounding;
			else _modelBounds.Remove(actor);
			PresentOrderingTable();
			return Error.Ok;
		}
		public ModelScreenBound? ModelScreenBoundOf(string actor) => _modelBounds.TryGetValue(actor, out ModelScreenBound requested) ? requested : null;

		/// <summary>
		/// When no override is stored, `default(ModelOrder)` is returned.
		/// </summary>
		public ModelOrder ModelOrderOf(string actor) => _modelOrders.GetValueOrDefault(actor);
		/// <summary>
		/// Without an explicit layer, (0, 1) is used, the same default the ordering pass applies.
		/// </summary>
		public Vector2 ModelLayerOf(string actor) => _modelLayers.TryGetValue(actor, out Vector2 requested) ? requested : new Vector2(0.0f, 1.0f);

		private static bool HasOrderCorners(Mesh mesh) {
			// The custom-channel flag already lives on each surface format.
			if (mesh is not ArrayMesh array || array.GetSurfaceCount() == 0) return false;
			for (int surface = 0; surface < array.GetSurfaceCount(); surface++)
				if (((long)array.SurfaceGetFormat(surface) & (long)Mesh.ArrayFormat.FormatCustom3) == 0) return false;
			return true;
		}

		private void PresentOrderingTable() {
			bool display = DisplaySpace.Active;
			bool affine = _affineGrid != Vector2I.Zero;
			// Returns early only when no phase is active and there is no stored ordering state
			// left to undo.
			if (!display && !affine && _modelOrders.Count == 0 && _orderBindings.Count == 0 && _orderedViews.Count == 0 && _affineViews.Count == 0) return;
			if (display) PresentDisplayViews();
			var table = _orderingTable;
			Vector4 configuredAffine = AffineValue;
			foreach (var (owner, view, _, active) in _modelViews) {
				if (!active || view is not MeshInstance3D mesh || !GodotObject.IsInstanceValid(mesh)) continue;
				// An asset must provide its geometry corners before table sorting can use
				// them. Leaving an incapable model on its ordinary route prevents a single
				// POS missing from vanishing sprites, terrain or other actor views.
				var order = table is { } configured ? _modelOrders.GetValueOrDefault(owner) : ModelOrder.Depth;
				if (order != ModelOrder.Depth && !HasOrderCorners(mesh.Mesh)) order = ModelOrder.Depth;
				// Each mesh gets one record of last-sent values, created on first use.
				var coordinates = _orderedInstances.TryGetValue(mesh, out var latch) ? latch : _orderedInstances[mesh] = new OrderedInstance();
				// Apply affine state before the table branch so global AFFINE still
				// works on models when no scene ordering table is configured. Over
				// ordering and display intentionally override it with phase zero.
				if (coordinates.Affine != configuredAffine)
				{
					// Affine is sent before the branch, so it reaches models on both routes.
					mesh.SetInstanceShaderParameter(AffineParameter, configuredAffine);
					coordinates.Affine = configuredAffine;
				}
				if (order == ModelOrder.Depth) {
					bool wasOrdered = _orderedViews.Remove(mesh);
					// AFFINE is intentionally independent of scene over ordering.
					// Removing latched corners while transferring it to an affine table
					// would discard the over state until the model ran again.
					bool wasAffine = affine ? !_affineViews.Add(mesh) : _affineViews.Remove(mesh);
					if (wasOrdered && coordinates.Rule != 0.0f) {
						mesh.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
						coordinates.Rule = 0.0f;
					}
					if (!display && !affine) {
						// With neither display nor affine active, a mesh that was ordered or
						// affine is handed back through `ReleaseOrdering`.
						if (wasOrdered || wasAffine) ReleaseOrdering(mesh);
					} else {
						if (coordinates.Rule != 0.0f) {
							mesh.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
							coordinates.Rule = 0.0f;
						}
						// Neutral limits: a 32767 lateral value, no back-face culling, a last
						// entry of 3e38, and the actor's specular with 1 as the default.
						var limits = new Vector4(32767.0f, 0.0f, 3e38f, _actorSpecular.GetValueOrDefault(owner, 1.0f));
						if (coordinates.Limits != limits) {
							mesh.SetInstanceShaderParameter(OrderLimitsParameter, limits);
							coordinates.Limits = limits;
						}
						BindOrderedSurfaces(mesh);
					}
					continue;
				}
				_affineViews.Remove(mesh);
				// Reaching this point implies a table exists, because a missing table forces Depth
				// above.
				OrderingTable activeTable = table!.Value;
				float rule = (int)order;
				float cullBack = activeTable.CullBackFaces ? 1.0f : 0.0f;
				// The last entry is capped at 3e38, so an infinite value becomes a large finite
				// float for the shader.
				float lastEntry = MathF.Min(activeTable.LastEntry, 3e38f);
				Vector2 layer = _modelLayers.TryGetValue(owner, out Vector2 explicitLayer) ? explicitLayer : new Vector2(0.0f, 1.0f);
				// Without a stored bound, `bound` is default (all zero), and `frame4.Z` = 0 marks
				// it as absent.
				var bounded = _modelBounds.TryGetValue(owner, out ModelScreenBound bound);
				var table4 = new Vector4(activeTable.DepthPerUnit, activeTable.Weight3, activeTable.Weight4, activeTable.ExtremeWeight);
				var entry4 = new Vector4(activeTable.OrderPerEntry, activeTable.EntryDepth, layer.X, layer.Y);
				var screen4 = new Vector4(activeTable.Screen.Position.X, activeTable.Screen.End.X,
					activeTable.Screen.Position.Y, activeTable.Screen.End.Y);
				var touch4 = new Vector4(activeTable.Touch.Position.X, activeTable.Touch.End.X,
					activeTable.Touch.Position.Y, activeTable.Touch.End.Y);
				var limit4 = new Vector4(activeTable.Lateral, cullBack, lastEntry, _actorSpecular.GetValueOrDefault(owner, 1.0f));
				var bound4 = new Vector4(bound.Centre.X, bound.Centre.Y, bound.Centre.Z, bound.HalfSize);
				var frame4 = new Vector4(bound.Margin.X, bound.Margin.Y, bounded ? 1.0f : 0.0f, bound.NearestDepth);
				// Rule changes shader branches. Each parameter is compared with its latch
				// so a per-frame push stops rewriting them once depth becomes stable.
				if (coordinates.Rule != rule) {
					mesh.SetInstanceShaderParameter(OrderRuleParameter, rule);
					coordinates.Rule = rule;
				}
				if (coordinates.Table != table4) { mesh.SetInstanceShaderParameter(OrderTableParameter, table4); coordinates.Table = table4; }
				if (coordinates.Entry != entry4) { mesh.SetInstanceShaderParameter(OrderEntryParameter, entry4); coordinates.Entry = entry4; }
				if (coordinates.Screen != screen4) { mesh.SetInstanceShaderParameter(OrderScreenParameter, screen4); coordinates.Screen = screen4; }
				if (coordinates.Limits != limit4) { mesh.SetInstanceShaderParameter(OrderLimitsParameter, limit4); coordinates.Limits = limit4; }
				if (coordinates.Touch != touch4) { mesh.SetInstanceShaderParameter(OrderTouchParameter, touch4); coordinates.Touch = touch4; }
				if (coordinates.Bound != bound4) { mesh.SetInstanceShaderParameter(OrderBoundParameter, bound4); coordinates.Bound = bound4; }
				if (coordinates.Frame != frame4) { mesh.SetInstanceShaderParameter(OrderFrameParameter, frame4); coordinates.Frame = frame4; }
				// The mesh is recorded as ordered, which the Depth branch later uses to reset its
				// rule.
				_orderedViews.Add(mesh);
				BindOrderedSurfaces(mesh);
			}
		}

		public override void _ExitTree() {
			// The `NodeAdded` handler is removed only if it was added, and the watch flag is reset
			// so a later presentation subscribes again.
			if (_watchingDisplayViews) GetTree().NodeAdded -= WatchDisplayView;
			_watchingDisplayViews = false;
			_displayViews.Clear();
			// The screen twist stops presenting when its host scene leaves the tree.
			StopScreenTwist();
		}

		private void WatchDisplayView(Node node) {
			// Only new meshes that are descendants of this scene are collected.
			if (node is MeshInstance3D view && IsAncestorOf(view)) _displayViews.Add(view);
		}

		private void BindDisplayOverride(MeshInstance3D view) {
			// The key uses -1 as the surface index to stand for the material-override slot.
			var key = (view, -1);
			var material = view.MaterialOverride;
			// If the override is no longer the material this binding installed, the binding is
			// discarded and rebuilt from whatever is there now.
			if (_orderBindings.TryGetValue(key, out var binding) && !ReferenceEquals(material, binding.Ordered)) {
				_orderBindings.Remove(key);
				binding = null;
			}
			if (binding == null) {
				// Ordinary unlit standard materials are also masks. Other display
				// shaders still need their authored sampler, so keep conservative
				// handling until that input can be proved safe in another phase.
				if (!IsDisplayable(material) && !IsLitStandard(material)) return;
				// The original material is kept as `Source` and the replacement `ShaderMaterial`
				// is installed as the view's override.
				binding = new OrderBinding { Source = material, Ordered = new ShaderMaterial(), Override = material, Mesh = view.Mesh };
				_orderBindings[key] = binding;
				view.MaterialOverride = binding.Ordered;
			}
			SyncOrderedMaterial(binding);
		}

		private static bool IsDisplayable(Material material) {
			// Accepts only unshaded standard materials with no next pass. Billboarding is allowed
			// only as Enabled or FixedY, and only while display space is active.
			return material is StandardMaterial3D standard && standard.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded
				&& standard.NextPass == null && (standard.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled
					|| DisplaySpace.Active && standard.BillboardMode is BaseMaterial3D.BillboardModeEnum.Enabled or BaseMaterial3D.BillboardModeEnum.FixedY);
		}

		private void PresentDisplayViews() {
			// Only address the tree while DISPLAY is in presentation. The existing
			// field path remains untouched when the phase is inactive.
			if (!IsInsideTree()) return;
			if (!_watchingDisplayViews) {
				// Discover decorators without walking descendants during steady
				// presentation; subsequent additions are inexpensive notifications.
				_watchingDisplayViews = true;
				GetTree().NodeAdded += WatchDisplayView;
				// The one-time scan covers every descendant `MeshInstance3D`, including nodes this
				// scene does not own. After that, the `NodeAdded` handler adds new ones.
				foreach (Node node in FindChildren("*", "MeshInstance3D", true, false))
					if (node is MeshInstance3D discovered) _displayViews.Add(discovered);
			}
			// Primary actor models are handled by the ordering pass. Collect them
			// lazily so the lookup stays allocation-free when there are none.
			HashSet<MeshInstance3D> primary = null;
			foreach (var (_, view, _, active) in _modelViews) {
				if (!active || view is not MeshInstance3D mesh) continue;
				primary ??= new HashSet<MeshInstance3D>();
				primary.Add(mesh);
			}
			// Ordinary scene removal can retain the view instance while Godot frees
			// its material or mesh. Remove stale bridge state before touching those
			// resources; released latches make the next photograph a full repaint.
			_displayViews.RemoveWhere(view => {
				// A view counts as stale once its instance is freed or it is no longer under this
				// scene.
				bool stale = !GodotObject.IsInstanceValid(view) || !IsAncestorOf(view);
				// A released override can become a new live instance. Do not let its
				// latch hide that replacement from the ordinary decorator path.
				if (stale) _orderedInstances.Remove(view);
				return stale;
			});
			// Decorator views present with no ordering rule and no affine phase.
			foreach (var view in _displayViews) {
				// Actor model meshes are skipped here, since `PresentOrderingTable` sets their
				// parameters.
				if (primary != null && primary.Contains(view)) continue;
				var coordinates = _orderedInstances.TryGetValue(view, out var latch) ? latch : _orderedInstances[view] = new OrderedInstance();
				if (coordinates.Rule != 0.0f) {
					view.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
					coordinates.Rule = 0.0f;
				}
				// Decorators always present with a zero affine phase, whatever `AffineValue` is
				// configured.
				if (coordinates.Affine != Vector4.Zero) {
					view.SetInstanceShaderParameter(AffineParameter, Vector4.Zero);
					coordinates.Affine = Vector4.Zero;
				}
				BindOrderedSurfaces(view);
			}
		}
	}
}
