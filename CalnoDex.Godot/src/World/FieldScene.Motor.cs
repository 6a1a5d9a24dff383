/*
 * Keeps actors in the field scene and watches them, and lets callers set each actor's movement,
 * physics, lighting, colour, visibility and skin. Condition waits fire a callback when an actor's
 * position, velocity, pending turn, ground clearance or distance to a point or actor meets a
 * threshold. The waits live in a fixed array used as a pool, linked head to tail through
 * Previous/Next indices, with a stack of free slots and a dictionary from receipt to slot.
 * AdvanceActorConditions walks that list on ActorPresentationTick, unlinks satisfied waits through
 * CancelActorCondition and queues their results, and NotifyActorConditions then hands the queued
 * results to the callbacks after the walk ends. The lighting methods record each material's albedo
 * in _litMaterials the first time they touch it, so later light and colour calls scale that
 * recorded value rather than the last result.
 */
namespace CalnoDex.World;

using Godot;
using System;
using System.Collections.Generic;
using CalnoDex.Flow;

public partial class FieldScene: IFieldPresentation
{
	/// <summary>
	/// Registers a wait that is met when one measured quantity of the actor passes the threshold,
	/// checked every period-th presentation tick. It returns InvalidData for a bad argument or a
	/// receipt already in use, DoesNotExist for an unknown actor, and OutOfMemory when the pool is
	/// full.
	/// </summary>
	public Error WaitForActorMotion(
		string actor, MotionMeasure measure,
		ThresholdCondition threshold,
		in PresentationReceipt receipt, ActorConditionCompletion completed,
		int layer = -1, int period = 1, bool outsideSurfaceContact = false)
	{
		ArgumentNullException.ThrowIfNull(completed);
		// The uint casts make negative enum values large, so one upper-bound test rejects both
		// ends; a receipt may own only one wait at a time.
		if (period < 1 || !receipt.Awaited || _actorConditionAddresses.ContainsKey(receipt)
			|| (byte)measure > 7
			|| (uint)threshold.Comparison > 3
			|| !float.IsFinite(threshold.Threshold))
		{
			return Error.InvalidData;
		}
		if (!Actors.TryGetValue(actor, out var source))
		{
			return Error.DoesNotExist;
		}
		// -1 means the walkmesh the actor is on now, or layer 0 if none is recorded; the layer is
		// fixed at registration.
		layer = layer == -1 ? ActorWalkmeshes.GetValueOrDefault(actor) : layer;
		// Only ground clearance reads WalkmeshLayers[Layer], so only that measure needs a layer in
		// range; the unsigned compare also rejects other negative layers.
		if (measure == MotionMeasure.GroundClearance
			&& (uint)layer >= (uint)WalkmeshLayers.Length)
		{
			return Error.InvalidData;
		}
		// Completions that are queued but not yet delivered count against the array length along
		// with live waits.
		if (_actorConditionCount + _actorConditionCompletions.Count
			>= _actorConditions.Length)
		{
			return Error.OutOfMemory;
		}
		// Pops a free slot off the stack; the capacity check above ensures the stack is not empty.
		var address = _freeActorConditions[--_freeActorConditionCount];
		_actorConditionAddresses.Add(receipt, address);
		// Target is empty because motion waits follow only their own actor.
		_actorConditions[address] = new ActorConditionWait
		{
			Actor = actor,
			Target = "",
			Source = source,
			Receipt = receipt,
			Completed = completed,
			Measure = measure,
			Threshold = threshold,
			Layer = layer,
			Period = period,
			OutsideSurfaceContact = outsideSurfaceContact,
			Previous = _actorConditionTail,
			Next = -1,
		};
		// Appends at the tail so waits are checked in the order they were registered; an empty
		// list gets the slot as its head as well.
		if (_actorConditionTail >= 0)
		{
			_actorConditions[_actorConditionTail].Next = address;
		}
		else
		{
			_actorConditionHead = address;
		}
		_actorConditionTail = address;
		_actorConditionCount++;
		return Error.Ok;
	}

	/// <summary>
	/// Registers a wait on the distance from the actor to another actor, a fixed point, or the
	/// actor's current motion destination. The same pool, capacity and receipt rules apply as for
	/// WaitForActorMotion.
	/// </summary>
	public Error WaitForActorDistance(
		string actor, in ActorDistanceCondition condition,
		in PresentationReceipt receipt, ActorConditionCompletion completed)
	{
		ArgumentNullException.ThrowIfNull(completed);
		// The threshold must be non-negative because a distance never is; Axes is a three-bit mask
		// that must select at least one axis, and a quantum of 0 turns snapping off.
		if (!receipt.Awaited
			|| _actorConditionAddresses.ContainsKey(receipt)
			|| (uint)condition.Threshold.Comparison > 3
			|| !float.IsFinite(condition.Threshold.Threshold)
			|| condition.Threshold.Threshold < 0
			|| condition.Period < 1
			|| (byte)condition.Axes is 0 or > 7
			|| !float.IsFinite(condition.Quantum)
			|| condition.Quantum < 0
			|| condition.Position is { } point && !point.IsFinite())
		{
			return Error.InvalidData;
		}
		if (!Actors.TryGetValue(actor, out var source))
		{
			return Error.DoesNotExist;
		}
		Node3D target = null;
		var targetActor = condition.Target ?? "";
		if (targetActor != "" && !Actors.TryGetValue(targetActor, out target))
		{
			return Error.DoesNotExist;
		}
		var position = condition.Position ?? Vector3.Zero;
		// The destination is copied once, here, and stays fixed; it replaces any target actor or
		// point the caller gave.
		if (condition.MotionDestination)
		{
			if (!ActorMotion.TryGetValue(actor, out var state)
				|| state.Destination is not { } destination)
			{
				return Error.InvalidData;
			}
			position = destination;
			targetActor = "";
			target = null;
		}
		else if (targetActor == "" && condition.Position == null)
		{
			return Error.InvalidData;
		}
		if (_actorConditionCount + _actorConditionCompletions.Count
			>= _actorConditions.Length)
		{
			return Error.OutOfMemory;
		}
		var address = _freeActorConditions[--_freeActorConditionCount];
		_actorConditionAddresses.Add(receipt, address);
		_actorConditions[address] = new ActorConditionWait
		{
			Actor = actor,
			Target = targetActor,
			Source = source,
			Destination = target,
			Distance = true,
			Position = position,
			Receipt = receipt,
			Completed = completed,
			Threshold = condition.Threshold,
			Period = condition.Period,
			Axes = condition.Axes,
			Quantum = condition.Quantum,
			OrIncreasing = condition.OrIncreasing,
			PreviousDistance = float.PositiveInfinity,
			Previous = _actorConditionTail,
			Next = -1,
		};
		if (_actorConditionTail >= 0)
		{
			_actorConditions[_actorConditionTail].Next = address;
		}
		else
		{
			_actorConditionHead = address;
		}
		_actorConditionTail = address;
		_actorConditionCount++;
		return Error.Ok;
	}

	/// <summary>
	/// Unlinks the receipt's wait and returns its slot to the free stack. It returns false when the
	/// receipt is unknown, as it is after a wait has been satisfied or removed, so cancelling twice
	/// is harmless.
	/// </summary>
	public bool CancelActorCondition(in PresentationReceipt receipt)
	{
		if (!_actorConditionAddresses.Remove(receipt, out var address))
		{
			return false;
		}
		ref var node = ref _actorConditions[address];
		if (node.Previous >= 0)
		{
			_actorConditions[node.Previous].Next = node.Next;
		}
		else
		{
			_actorConditionHead = node.Next;
		}
		if (node.Next >= 0)
		{
			_actorConditions[node.Next].Previous = node.Previous;
		}
		else
		{
			_actorConditionTail = node.Previous;
		}
		// Clearing the slot drops its references to the actor node and the callback while it sits
		// free.
		node = default;
		_freeActorConditions[_freeActorConditionCount++] = address;
		_actorConditionCount--;
		return true;
	}

	/// <summary>
	/// Checks each live wait whose period divides the current tick, removes the ones that are met,
	/// and then delivers every queued completion.
	/// </summary>
	private void AdvanceActorConditions()
	{
		var address = _actorConditionHead;
		while (address >= 0)
		{
			ref var waiting = ref _actorConditions[address];
			// Next is read before the wait can be cancelled, because cancelling wipes the slot and
			// its links.
			var next = waiting.Next;
			if (ActorPresentationTick % waiting.Period != 0)
			{
				address = next;
				continue;
			}
			float value;
			bool satisfied;
			if (waiting.Distance)
			{
				// A target actor is read live on every check; otherwise the stored point is used.
				var destination = waiting.Destination?.Position ?? waiting.Position;
				var sourcePoint = waiting.Source.Position;
				// Axes that are not selected are zeroed in both points. With mask 0b101 (X and Z),
				// for example, height differences are ignored.
				for (var axis = 0; axis < 3; axis++)
				{
					if (((byte)waiting.Axes & (1 << axis)) == 0)
					{
						sourcePoint[axis] = 0;
						destination[axis] = 0;
					}
				}
				// Snaps each coordinate down to the grid and then floors the distance. With
				// quantum 0.5, a raw distance of 1.3 gives 1.0.
				if (waiting.Quantum > 0)
				{
					for (var axis = 0; axis < 3; axis++)
					{
						sourcePoint[axis] = Mathf.Floor(sourcePoint[axis] / waiting.Quantum) * waiting.Quantum;
						destination[axis] = Mathf.Floor(destination[axis] / waiting.Quantum) * waiting.Quantum;
					}
				}
				value = sourcePoint.DistanceTo(destination);
				if (waiting.Quantum > 0)
				{
					value = Mathf.Floor(value / waiting.Quantum) * waiting.Quantum;
				}
				// OrIncreasing also ends the wait as soon as the distance grows between two
				// checks, even if the threshold is not met.
				satisfied = waiting.Threshold.Matches(value)
					|| (waiting.OrIncreasing && value > waiting.PreviousDistance);
				waiting.PreviousDistance = value;
			}
			else if (waiting.Measure == MotionMeasure.TurnPending)
			{
				// Reads 1 while the actor has a heading job that has not settled and 0 otherwise,
				// so the threshold is tested against a flag.
				value = ActorHeadingJobs.TryGetValue(waiting.Actor, out var heading) && !heading.Settled ? 1 : 0;
				satisfied = waiting.Threshold.Matches(value);
			}
			else if (waiting.Measure == MotionMeasure.GroundClearance)
			{
				var point = waiting.Source.Position;
				var surface = SurfacePosition(point, -1, WalkmeshLayers[waiting.Layer]);
				// When no walkmesh surface is found under the actor, the wait is skipped this tick
				// unless OutsideSurfaceContact is set, in which case the clearance counts as 0.
				if (!surface.Ok && !waiting.OutsideSurfaceContact)
				{
					address = next;
					continue;
				}
				value = surface.Ok ? point.Y - surface.Position.Y : 0;
				satisfied = waiting.Threshold.Matches(value);
			}
			else
			{
				// Measures below 3 read the position and the rest read the velocity (zero if the
				// actor has no motion state); measure % 3 picks X, Y or Z. Measure 4, for example,
				// reads velocity Y.
				var point = (byte)waiting.Measure >= 3
					? ActorMotion.TryGetValue(waiting.Actor, out var state)
						? state.Velocity : Vector3.Zero
					: waiting.Source.Position;
				value = point[(byte)waiting.Measure % 3];
				satisfied = waiting.Threshold.Matches(value);
			}
			if (!satisfied)
			{
				address = next;
				continue;
			}
			var receipt = waiting.Receipt;
			var completed = waiting.Completed;
			// The wait is unlinked before its completion is queued, so a callback sees it as gone
			// and may reuse the same receipt.
			CancelActorCondition(in receipt);
			_actorConditionCompletions.Enqueue((receipt, completed, new(
				value, ActorPresentationTick, ActorConditionEnd.Satisfied)));
			address = next;
		}
		// Callbacks run only after the walk ends, so any waits they add or cancel cannot disturb
		// the list traversal above.
		NotifyActorConditions();
	}

	/// <summary>
	/// Ends every wait in which the actor is the watched actor or the target, and queues Removed
	/// results with value 0. It does not deliver them; they go out with the next
	/// NotifyActorConditions.
	/// </summary>
	private void RemoveActorConditions(string actor)
	{
		var address = _actorConditionHead;
		while (address >= 0)
		{
			ref var waiting = ref _actorConditions[address];
			var next = waiting.Next;
			if (waiting.Actor != actor && waiting.Target != actor)
			{
				address = next;
				continue;
			}
			var receipt = waiting.Receipt;
			var completed = waiting.Completed;
			CancelActorCondition(in receipt);
			_actorConditionCompletions.Enqueue((receipt, completed, new(
				0, ActorPresentationTick, ActorConditionEnd.Removed)));
			address = next;
		}
	}

	private void NotifyActorConditions()
	{
		// The guard stops a nested call from a callback draining the queue twice; the outer loop
		// delivers anything queued during its callbacks.
		if (_notifyingActorConditions)
		{
			return;
		}
		_notifyingActorConditions = true;
		try
		{
			while (_actorConditionCompletions.TryDequeue(out var pending))
			{
				pending.Completed(in pending.Receipt, in pending.Result);
			}
		}
		finally { _notifyingActorConditions = false; }
	}

	/// <summary>
	/// Creates the actor's node under Geometry, optionally with a model mesh, and widens the scene
	/// bounds to include that mesh. Model -1 means no mesh; a duplicate or empty id returns
	/// InvalidData.
	/// </summary>
	public Error AddActor(
		string actorId, int model, Vector3 position, Basis? body = null)
	{
		if (actorId.Length <= 0 || Actors.ContainsKey(actorId))
		{
			return Error.InvalidData;
		}
		else if (model < -1 || model >= ModelMeshes.Count)
		{
			return Error.InvalidData;
		}
		else if (!position.IsFinite())
		{
			return Error.InvalidParameter;
		}
		var actor = new Node3D
		{
			Name = $"Actor{actorId}",
			Position = position,
		};
		if (body is { } rotation)
		{
			actor.Basis = rotation;
		}
		Geometry.AddChild(actor, false, Node.InternalMode.Disabled);
		Actors[actorId] = actor;
		if (model >= 0)
		{
			var mesh = new ModelInstance { Name = "Model", Mesh = ModelMeshes[model] };
			actor.AddChild(mesh, false, Node.InternalMode.Disabled);
			// Registered as the actor's primary model view, which SetActorSurfaceVisible looks up
			// later.
			_modelViews.Add((actorId, mesh, mesh.Basis, true));
			// Puts the mesh's local AABB into scene space through the actor and mesh transforms;
			// the first model's bounds become Bounds outright.
			var modelBounds = actor.Transform * mesh.Transform
				* mesh.Mesh.GetAabb();
			Bounds = HasBounds ? Bounds.Merge(modelBounds) : modelBounds;
			HasBounds = true;
		}
		PrepareActorPresentation(actorId);
		_presentation?.PreparePresentationPose(actor, true);
		return Error.Ok;
	}

	/// <summary>
	/// Creates the actor's heading state if it is missing and grows the heading dictionaries to
	/// hold every current actor.
	/// </summary>
	public Error PrepareActorAim(string actorId)
	{
		if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		_actorHeadingStates.TryAdd(actorId, new());
		ActorHeadingJobs.EnsureCapacity(Actors.Count);
		ActorHeadings.EnsureCapacity(Actors.Count);
		return Error.Ok;
	}

	/// <summary>
	/// Creates physics and steering state if missing and grows the per-actor movement dictionaries
	/// to the current actor count.
	/// </summary>
	public Error PrepareActorMovement(string actorId)
	{
		if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		ActorPhysics.TryAdd(actorId, new());
		ActorSteering.TryAdd(actorId, new());
		ActorSpeeds.EnsureCapacity(Actors.Count);
		ActorTurnRates.EnsureCapacity(Actors.Count);
		ActorHeadings.EnsureCapacity(Actors.Count);
		ActorInteractionOffsets.EnsureCapacity(Actors.Count);
		ActorZones.EnsureCapacity(Actors.Count);
		return Error.Ok;
	}

	/// <summary>
	/// Changes only the flags that are passed as non-null and creates physics state for the actor
	/// if it has none. Restitution must lie in [0, 1] and the movement class must be non-negative.
	/// </summary>
	public Error SetActorPhysics(
		string actorId, bool? ground = null, bool? elevation = null,
		bool? walkmesh = null, bool? collision = null,
		int? movementClass = null, float? restitution = null)
	{
		if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		else if (restitution is { } coefficient
			&& (!float.IsFinite(coefficient) || coefficient < 0 || coefficient > 1)
			|| movementClass is < 0)
		{
			return Error.InvalidParameter;
		}
		if (!ActorPhysics.TryGetValue(actorId, out var state))
		{
			state = new();
			ActorPhysics.Add(actorId, state);
		}
		if (ground is { } enabled)
		{
			state.Ground = enabled;
		}
		if (elevation is { } use)
		{
			state.Elevation = use;
		}
		if (walkmesh is { } testMesh)
		{
			state.Walkmesh = testMesh;
		}
		if (collision is { } testCollision)
		{
			state.Collision = testCollision;
		}
		if (movementClass is { } movement)
		{
			state.MovementClass = movement;
		}
		if (restitution is { } elasticity)
		{
			state.Restitution = elasticity;
		}
		return Error.Ok;
	}

	public Error SetActorSpeed(string actorId, float speed)
	{
		if (!float.IsFinite(speed))
		{
			return Error.InvalidParameter;
		}
		else if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		// Speeds below 0.01, including zero and negative values, are raised to 0.01.
		ActorSpeeds[actorId] = Math.Max(0.01f, speed);
		return Error.Ok;
	}

	public Error SetActorTurnRate(string actorId, float radiansPerTick)
	{
		if (!float.IsFinite(radiansPerTick) || radiansPerTick < 0)
		{
			return Error.InvalidParameter;
		}
		else if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		ActorTurnRates[actorId] = radiansPerTick;
		return Error.Ok;
	}

	public Error SetActorInteractionOffset(
		string actorId, Vector3 direction, float distance)
	{
		if (!direction.IsFinite() || !float.IsFinite(distance))
		{
			return Error.InvalidParameter;
		}
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		// Poses are restored before actor.Basis is read below.
		_presentation?.RestorePresentationPoses();
		// The direction is turned into the actor's frame and scaled. With an identity basis,
		// direction (0,0,1) and distance 2 give (0,0,2).
		var offset = actor.Basis * direction * distance;
		// Finite inputs can still overflow to infinity in the product, so the result is checked
		// again.
		if (!offset.IsFinite())
		{
			return Error.InvalidParameter;
		}
		ActorInteractionOffsets[actorId] = offset;
		return Error.Ok;
	}

	public Error SetActorMovementZone(string actorId, PolygonRegion polygon)
	{
		if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		else if (polygon == null || polygon.PlaneHeight != null)
		{
			return Error.InvalidParameter;
		}
		ActorZones[actorId] = polygon;
		return Error.Ok;
	}

	/// <summary>
	/// Advances one step of random wandering for the actor; each call counts as one tick. On every
	/// period-th call it turns by ±turnRadians with probability turnProbability, and it moves the
	/// actor along its heading while walking.
	/// </summary>
	public Error SteerActor(
		string actorId, int period, float turnRadians,
		float turnProbability, bool stopWhenStraight)
	{
		if (period < 1 || !float.IsFinite(turnRadians)
			|| !float.IsFinite(turnProbability)
			|| turnProbability < 0 || turnProbability > 1)
		{
			return Error.InvalidParameter;
		}
		else if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		if (!ActorSteering.TryGetValue(actorId, out var state))
		{
			state = new();
			ActorSteering.Add(actorId, state);
		}
		_presentation?.RestorePresentationPoses();
		_presentationDirty = true;
		// Calls is kept per actor, so with period 3 the turn decision is made on calls 3, 6, 9 and
		// so on.
		if (++state.Calls % period == 0)
		{
			if (ParticleRandom.Randf() < turnProbability)
			{
				ActorHeadings[actorId] = ActorHeadings.GetValueOrDefault(actorId)
					+ turnRadians * (ParticleRandom.Randi() % 2 != 0 ? -1 : 1);
				state.Walking = true;
			}
			else if (stopWhenStraight)
			{
				state.Walking = false;
			}
		}
		if (state.Walking)
		{
			var heading = ActorHeadings.GetValueOrDefault(actorId);
			// The heading is measured in the XZ plane, so heading 0 moves the actor along +Z. The
			// step covers one presentation tick of time.
			MoveActor(new(Mathf.Sin(heading), 0, Mathf.Cos(heading)), 1.0 / PresentationHz, actorId);
		}
		UpdateCharacterDirection(actorId, state.Walking);
		return Error.Ok;
	}

	public Error SetActorCollisionLayers(string actorId, CollisionLayerRules rules)
	{
		if (rules == null)
		{
			return Error.InvalidParameter;
		}
		else if (!Actors.ContainsKey(actorId))
		{
			return Error.DoesNotExist;
		}
		ActorCollisionLayers[actorId] = rules;
		return Error.Ok;
	}

	/// <summary>
	/// Scales the RGB of each StandardMaterial3D surface under the actor by the light, starting
	/// from the recorded unlit albedo, and keeps alpha. Light (0.5,0.5,0.5) on albedo (1,0.8,0.6)
	/// gives (0.5,0.4,0.3).
	/// </summary>
	public Error SetActorLight(string actorId, Color light)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		else if (!float.IsFinite(light.R) || !float.IsFinite(light.G)
			|| !float.IsFinite(light.B))
		{
			return Error.InvalidParameter;
		}
		foreach (var node in actor.FindChildren("*", "MeshInstance3D", true, false))
		{
			var instance = (MeshInstance3D)node;
			var mesh = instance.Mesh;
			if (mesh == null)
			{
				continue;
			}
			for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
			{
				if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D standard)
				{
					// The first albedo seen is kept as the source, so repeated calls do not
					// compound; light (1,1,1) gives the recorded colour back.
					if (!_litMaterials.TryGetValue(standard, out var source))
					{
						_litMaterials.Add(standard, source = standard.AlbedoColor);
					}
					// The mesh's material is shared by every actor with the model, so the light
					// goes on this actor's own copy, kept as its surface override.
					if (instance.GetSurfaceOverrideMaterial(surface) is not StandardMaterial3D own)
					{
						instance.SetSurfaceOverrideMaterial(surface, own = (StandardMaterial3D)standard.Duplicate(false));
					}
					own.AlbedoColor = new(
						source.R * light.R, source.G * light.G, source.B * light.B,
						source.A);
				}
			}
		}
		return Error.Ok;
	}

	/// <summary>
	/// Tints the actor's surfaces by the colour, alpha included. The first call builds and caches
	/// one entry per surface, and later calls reuse those entries.
	/// </summary>
	public Error SetActorColour(string actorId, Color colour)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		else if (!float.IsFinite(colour.R) || !float.IsFinite(colour.G)
			|| !float.IsFinite(colour.B) || !float.IsFinite(colour.A))
		{
			return Error.InvalidParameter;
		}
		if (!_actorColours.TryGetValue(actorId, out var materials))
		{
			materials = new();
			foreach (var node in actor.FindChildren(
				"*", "MeshInstance3D", true, false))
			{
				var mesh = (MeshInstance3D)node;
				if (mesh.Mesh == null)
				{
					continue;
				}
				for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
				{
					// Each StandardMaterial3D surface gets a private duplicate as its override.
					// Its source colour is the recorded unlit albedo when one exists, so any field
					// light in the authored colour is not baked in.
					var active = mesh.GetActiveMaterial(surface);
					if (active is StandardMaterial3D authored)
					{
						var duplicate = (StandardMaterial3D)authored.Duplicate(false);
						mesh.SetSurfaceOverrideMaterial(surface, duplicate);
						materials.Add((mesh, surface, duplicate,
							_litMaterials.TryGetValue(authored, out var source)
								? source : authored.AlbedoColor,
							authored.Transparency, null));
					}
					else
					{
						// Other surfaces get no duplicate and are tinted through an instance
						// shader parameter instead.
						materials.Add((
							mesh, surface, null, new Color(1, 1, 1),
							BaseMaterial3D.TransparencyEnum.Disabled, null));
					}
				}
			}
			_actorColours[actorId] = materials;
		}
		for (var index = 0; index < materials.Count; index++)
		{
			var (mesh, surface, material, source, transparency, overlay) =
				materials[index];
			if (material == null)
			{
				mesh.SetInstanceShaderParameter(RigTintParameter, new Vector3(
					colour.R, colour.G, colour.B));
				// For vertex-lit shader surfaces, alpha below 1 swaps in a two-pass overlay built
				// from the source material, at render priorities 126 and 127.
				if (colour.A < 1
					&& mesh.Mesh?.SurfaceGetMaterial(surface)
						is ShaderMaterial vertexLit
					&& VertexLitSource(vertexLit) is { } sourceMaterial)
				{
					if (overlay == null)
					{
						var shader = VertexLightShader(
							sourceMaterial, true, true, true);
						overlay = new() { Shader = shader, RenderPriority = 126 };
						overlay.NextPass = new ShaderMaterial
						{
							Shader = shader, RenderPriority = 127,
						};
					}
					var back = (ShaderMaterial)overlay.NextPass;
					// Every uniform is copied on each call so both passes match the mesh's current
					// shader parameters.
					foreach (Godot.Collections.Dictionary uniform in vertexLit.Shader
						.GetShaderUniformList())
					{
						var name = (string)uniform["name"];
						var value = vertexLit.GetShaderParameter(name);
						overlay.SetShaderParameter(name, value);
						back.SetShaderParameter(name, value);
					}
					overlay.SetShaderParameter(VertexLightAlpha, 0F);
					back.SetShaderParameter(VertexLightAlpha, colour.A);
					if (mesh.GetSurfaceOverrideMaterial(surface) != overlay)
					{
						mesh.SetSurfaceOverrideMaterial(surface, overlay);
					}
				}
				else if (overlay != null
					&& mesh.GetSurfaceOverrideMaterial(surface) == overlay)
				{
					mesh.SetSurfaceOverrideMaterial(surface, null);
				}
				// The tuple is a value, so it is written back to keep an overlay that was just
				// created.
				materials[index] = (
					mesh, surface, material, source, transparency, overlay);
				continue;
			}
			material.AlbedoColor = new(
				source.R * colour.R, source.G * colour.G,
				source.B * colour.B, source.A * colour.A);
			// A surface that was authored opaque switches to alpha blending only while alpha is
			// below 1, and goes back to its authored transparency afterwards.
			var translucent = colour.A < 1
				&& transparency == BaseMaterial3D.TransparencyEnum.Disabled;
			material.Transparency = translucent
				? BaseMaterial3D.TransparencyEnum.Alpha : transparency;
			var original = mesh.Mesh?.SurfaceGetMaterial(surface)
				as BaseMaterial3D;
			// Translucent surfaces draw at priority 127 with depth always written. Otherwise the
			// mesh material's own settings are used, falling back to 0 and OpaqueOnly. Colour
			// (1,0.5,0.5,0.5) on white gives albedo (1,0.5,0.5,0.5) with Alpha transparency.
			material.RenderPriority = translucent
				? 127 : original?.RenderPriority ?? 0;
			material.DepthDrawMode = translucent
				? BaseMaterial3D.DepthDrawModeEnum.Always
				: original?.DepthDrawMode
					?? BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly;
		}
		return Error.Ok;
	}

	/// <summary>
	/// Applies a pixel-dither distance fade at the given distance to every scene material that no
	/// rig uses; a distance of 0 or less turns the fade off.
	/// </summary>
	public void SetFieldNearCut(float distance)
	{
		var rigged = new HashSet<StandardMaterial3D>();
		foreach (var rig in Rigs.Values)
		{
			rigged.UnionWith(rig.Materials);
		}
		foreach (var material in Materials)
		{
			if (!rigged.Contains(material))
			{
				material.DistanceFadeMode = distance > 0
					? BaseMaterial3D.DistanceFadeModeEnum.PixelDither
					: BaseMaterial3D.DistanceFadeModeEnum.Disabled;
				material.DistanceFadeMinDistance = distance;
				// The 0.001 band makes the fade an almost hard cut at the distance instead of a
				// gradual one.
				material.DistanceFadeMaxDistance = distance + 0.001F;
			}
		}
	}

	/// <summary>
	/// Scales the RGB of every scene material by the light, starting from its recorded unlit albedo
	/// and keeping alpha. Rig materials and the mesh materials of actors listed in keepLit are left
	/// unchanged.
	/// </summary>
	public Error SetFieldLight(
		Color light, IEnumerable<string> keepLit = null)
	{
		if (!float.IsFinite(light.R) || !float.IsFinite(light.G)
			|| !float.IsFinite(light.B))
		{
			return Error.InvalidParameter;
		}
		var rigged = new HashSet<StandardMaterial3D>();
		foreach (var rig in Rigs.Values)
		{
			rigged.UnionWith(rig.Materials);
		}
		if (keepLit != null)
		{
			foreach (var actorId in keepLit)
			{
				// Unknown actor ids in keepLit are ignored.
				if (Actors.TryGetValue(actorId, out var actor))
				{
					foreach (var node in actor.FindChildren(
						"*", "MeshInstance3D", true, false))
					{
						var mesh = ((MeshInstance3D)node).Mesh;
						if (mesh != null)
						{
							for (var surface = 0;
								surface < mesh.GetSurfaceCount(); surface++)
							{
								if (mesh.SurfaceGetMaterial(surface)
									is StandardMaterial3D standard)
								{
									rigged.Add(standard);
								}
								else if (mesh.SurfaceGetMaterial(surface)
									is ShaderMaterial vertexLit
									&& VertexLitSource(vertexLit) is { } source)
								{
									rigged.Add(source);
								}
							}
						}
					}
				}
			}
		}
		foreach (var material in Materials)
		{
			if (!rigged.Contains(material))
			{
				if (!_litMaterials.TryGetValue(material, out var source))
				{
					_litMaterials.Add(material, source = material.AlbedoColor);
				}
				material.AlbedoColor = new(
					source.R * light.R, source.G * light.G, source.B * light.B,
					source.A);
			}
		}
		return Error.Ok;
	}

	/// <summary>
	/// The presentation is marked dirty only when visibility actually changes.
	/// </summary>
	public Error SetActorVisible(string actorId, bool visible)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		if (actor.Visible != visible)
		{
			actor.Visible = visible;
			_presentationDirty = true;
		}
		return Error.Ok;
	}

	/// <summary>
	/// Sets the skin on the first MeshInstance3D that is a direct child of the actor. It returns
	/// DoesNotExist when the actor has no such child.
	/// </summary>
	public Error SetActorSkin(string actorId, Skin skin, NodePath skeleton)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		foreach (var child in actor.GetChildren())
		{
			if (child is MeshInstance3D mesh)
			{
				mesh.Skin = skin;
				// If the path resolves from the mesh, it is stored relative to the mesh; otherwise
				// it is stored as given.
				mesh.Skeleton = mesh.GetNodeOrNull(skeleton) is { } node
					? mesh.GetPathTo(node) : skeleton;
				return Error.Ok;
			}
		}
		return Error.DoesNotExist;
	}

	/// <summary>
	/// Forwards to the ModelInstance that AddActor registered as the actor's primary model. Actors
	/// created without a model return DoesNotExist.
	/// </summary>
	public Error SetActorSurfaceVisible(
		string actorId, int surface, bool visible)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
		{
			return Error.DoesNotExist;
		}
		foreach (var model in _modelViews)
		{
			if (model.Actor == actorId && model.Primary
				&& model.Node is ModelInstance scene)
			{
				return scene.SetSurfaceVisible(surface, visible);
			}
		}
		return Error.DoesNotExist;
	}
}
