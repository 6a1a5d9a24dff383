/*
 * Runs presentation-side actor travel: scripted moves, following another actor, radius-based
 * approaches, heading walks, stops and cancellations. Each start path validates its input, reuses
 * the actor's ActorTravelState (preparing it on first use, except for approaches), retires any job
 * already in ActorJobs as interrupted, and then registers the state in ActorJobs. When a
 * completion callback is supplied, it also registers the state in _travelWaits under its receipt.
 * Every retirement here goes through FinishActorTravel, which clears the receipt and callback and
 * drops both registrations before invoking the callback, so a callback that starts new travel
 * finds no stale entry.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CalnoDex;
using CalnoDex.Display;
using CalnoDex.Flow;
namespace CalnoDex.World;
#pragma warning disable CA1001

public partial class FieldScene : Node3D, IFieldPresentation
{
	/// <summary>Starts presentation travel. <paramref name="receipt" /> identifies integration-owned resume
	/// state. <paramref name="completed" /> fires with that awaited receipt if retirement arrives first.
	/// Both must be supplied together.</summary>
	public Error TravelActor(string actorId, in ActorTravelOptions options,
		in PresentationReceipt receipt = default, ActorTravelCompletion completed = null)
	{
		if (!Actors.TryGetValue(actorId, out Node3D actor))
			return Error.DoesNotExist;
		// Null optional values pass these checks, since "is < 1" is false for null. The unsigned
		// cast also rejects negative layers. A receipt already in _travelWaits is refused because
		// the later Add would throw on a duplicate key.
		if (!options.Destination.IsFinite() || options.ArrivalFacing is { } arrivalFacing && !float.IsFinite(arrivalFacing)
			|| options.Speed is { } speedOption && !float.IsFinite(speedOption) || options.Ticks is < 1
			|| options.MaxTicks is < 1
			|| options.GravityPerTick is { } gravityOption && !double.IsFinite(gravityOption)
			|| options.GroundLayer is int requestedLayer && (uint)requestedLayer >= (uint)WalkmeshLayers.Length
			|| (completed is not null && (!receipt.Awaited || _travelWaits.ContainsKey(receipt))))
			return Error.InvalidParameter;
		// Hand live rendering back so travel starts from the poses players currently own.
		_presentation?.RestorePresentationPoses();
		// Without an explicit height the actor keeps its current height.
		Vector3 destination = options.Destination;
		if (!options.HasHeight)
			destination.Y = actor.Position.Y;
		// The per-actor time scale multiplies even an explicit speed; for example, speed 2 at
		// scale 0.5 travels at 1.
		float speed = (options.Speed ?? ActorSpeeds.GetValueOrDefault(actorId, DefaultActorSpeed)) * ActorTimeScales.GetValueOrDefault(actorId, 1f);
		// Example with PresentationHz at 30: a distance of 3 at speed 1.5 gives ceil(3 / 1.5 * 30)
		// = 60 ticks. The 0.01 floor avoids dividing by a zero speed.
		double steps = options.Ticks
			?? Math.Ceiling((double)actor.Position.DistanceTo(destination) / Math.Max(0.01f, speed) * PresentationHz);
		// A huge distance or a tiny speed can exceed the int range, so this rejects it before the
		// cast.
		if (!double.IsFinite(steps) || steps > int.MaxValue)
			return Error.InvalidParameter;
		// Zero distance gives 0 steps, which is raised to a single tick.
		int ticks = Math.Max(1, (int)steps);
		if (options.GroundLayer is int layer)
		{
			// A miss on the layer's walkmesh leaves the unsnapped destination in place.
			SurfaceHit hit = SurfacePosition(destination, -1, WalkmeshLayers[layer]);
			if (hit.Ok)
				destination = hit.Position;
		}
		if (options.MaxTicks is int truncate)
		{
			int clipped = Math.Min(ticks, truncate);
			// Truncation keeps the speed: with 60 ticks and MaxTicks 20, the actor goes a third of
			// the way in 20 ticks.
			destination = actor.Position.Lerp(destination, (float)clipped / ticks);
			ticks = clipped;
		}
		// Peak height of a parabola spanning the whole travel.
		float arc = 0f;
		if (options.Jump)
		{
			CharacterDefinition physics = CharacterDefinitions.GetValueOrDefault(actorId);
			CharacterAnimationPhysics current = physics is null ? default : physics.Physics.GetValueOrDefault(
				ActorForcedAnimations.GetValueOrDefault(actorId, ""));
			// Gravity per tick is rescaled by the square of the rate ratio, because acceleration
			// in per-tick units scales with tick length squared.
			double gravity = options.GravityPerTick
				?? current.GravityPerTick * Math.Pow((current.Hz ?? PresentationHz) / PresentationHz, 2);
			// A launch speed of g*T/2 peaks at T/2 with height g*T²/8; for example, g 0.5 over 40
			// ticks gives a peak of 100.
			arc = (float)(gravity * ticks * ticks / 8.0);
			if (!float.IsFinite(arc))
				return Error.InvalidParameter;
		}
		if (!_actorTravelStates.TryGetValue(actorId, out ActorTravelState travel))
		{
			PrepareActorTravel(actorId);
			travel = _actorTravelStates[actorId];
		}
		// A row already in travel finishes as neither success nor failure once superseded.
		if (ActorJobs.TryGetValue(actorId, out ActorTravelState outgoing))
			FinishActorTravel(outgoing, ending: ActorTravelEnd.Interrupted, notify: true);
		// Each new travel rebases on the actor's live position, not on the old job's destination.
		travel.Move(actor.Position, destination, ActorPresentationTick, ticks);
		travel.Arc = arc;
		travel.ArrivalFacing = options.ArrivalFacing;
		travel.HideOnArrival = options.HideOnArrival;
		if (options.ShowOnStart)
			actor.Visible = true;
		ActorPhysics.TryGetValue(actorId, out ActorPhysicsState columns);
		// Missing physics columns count as enabled, and surface following needs at least one
		// walkmesh layer.
		travel.FollowSurface = !options.Jump && (options.FollowSurface ?? !options.HasHeight)
			&& (columns?.Elevation ?? true) && (columns?.Walkmesh ?? true) && WalkmeshLayers.Length > 0;
		// The receipt is kept only with a callback, so FinishActorTravel releases only waits that
		// were actually registered.
		travel.Receipt = completed is null ? null : receipt;
		travel.Completion = completed;
		ActorJobs[actorId] = travel;
		if (completed is not null)
			_travelWaits.Add(receipt, travel);
		if (!options.KeepFacing)
		{
			// Atan2(X, Z) measures the heading clockwise from +Z, the same convention that
			// WalkActorHeading uses.
			Vector3 heading = destination - actor.Position;
			ActorHeadings[actorId] = Mathf.Atan2(heading.X, heading.Z);
		}
		_presentationDirty = true;
		UpdateCharacterDirection(actorId, walking: !options.KeepFacing);
		return Error.Ok;
	}

	/// <summary>Travels toward a resolved live body until the optional tick budget expires.</summary>
	public Error FollowActor(string actorId, string targetId, int ticks = -1,
		in PresentationReceipt receipt = default, ActorTravelCompletion completed = null)
	{
		if (!Actors.ContainsKey(actorId) || !Actors.ContainsKey(targetId))
			return Error.DoesNotExist;
		// A budget of -1 is the default and is accepted; lower values are rejected.
		if (actorId == targetId || ticks < -1
			|| completed is not null && (!receipt.Awaited || _travelWaits.ContainsKey(receipt)))
			return Error.InvalidParameter;
		if (!_actorTravelStates.TryGetValue(actorId, out ActorTravelState travel))
		{
			PrepareActorTravel(actorId);
			travel = _actorTravelStates[actorId];
		}
		if (ActorJobs.TryGetValue(actorId, out ActorTravelState outgoing))
			FinishActorTravel(outgoing, ending: ActorTravelEnd.Interrupted, notify: true);
		travel.FollowActor(targetId, ActorPresentationTick, ticks);
		travel.Receipt = completed is null ? null : receipt;
		travel.Completion = completed;
		ActorJobs[actorId] = travel;
		if (completed is not null)
			_travelWaits.Add(receipt, travel);
		return Error.Ok;
	}

	/// <summary>Approaches a destination and completes only on arrival, re-pathing, or blocking.</summary>
	public Error ApproachActor(string actorId, Vector3 destination, float speed, float stopRadius,
		int blockedLimit, float positionQuantum = 0f, in PresentationReceipt receipt = default,
		ActorTravelCompletion completed = null)
	{
		if (!Actors.TryGetValue(actorId, out Node3D actor))
			return Error.DoesNotExist;
		if (!destination.IsFinite() || !float.IsFinite(speed) || speed <= 0f
			|| !float.IsFinite(stopRadius) || stopRadius < 0f || blockedLimit < 1
			|| !float.IsFinite(positionQuantum) || positionQuantum < 0f
			|| completed is not null && (!receipt.Awaited || _travelWaits.ContainsKey(receipt)))
			return Error.InvalidParameter;
		// Unlike the other start paths, an approach never prepares travel state and fails if none
		// exists yet.
		if (!_actorTravelStates.TryGetValue(actorId, out ActorTravelState travel))
			return Error.Unconfigured;
		_presentation?.RestorePresentationPoses();
		if (ActorJobs.TryGetValue(actorId, out ActorTravelState outgoing))
			FinishActorTravel(outgoing, ending: ActorTravelEnd.Interrupted);
		// No tick count is given, because an approach ends on arrival or blocking rather than on a
		// fixed count.
		travel.Move(actor.Position, destination, ActorPresentationTick, 0);
		travel.Approach = true;
		travel.Speed = speed;
		travel.StopRadius = stopRadius;
		travel.BlockedLimit = blockedLimit;
		travel.BlockedTicks = 0;
		travel.PreviousPosition = actor.Position;
		travel.PositionQuantum = positionQuantum;
		travel.Receipt = completed is null ? null : receipt;
		travel.Completion = completed;
		ActorJobs[actorId] = travel;
		if (completed is not null)
			_travelWaits.Add(receipt, travel);
		return Error.Ok;
	}

	/// <summary>Travels a fixed horizontal distance along <paramref name="radians" />, measured
	/// clockwise from +Z.</summary>
	public Error WalkActorHeading(string actorId, float radians, int ticks,
		in PresentationReceipt receipt = default, ActorTravelCompletion completed = null)
	{
		if (!float.IsFinite(radians) || ticks < 1)
			return Error.InvalidParameter;
		if (!Actors.TryGetValue(actorId, out Node3D actor))
			return Error.DoesNotExist;
		_presentation?.RestorePresentationPoses();
		float speed = ActorSpeeds.GetValueOrDefault(actorId, DefaultActorSpeed);
		// Radians 0 walks along +Z and π/2 along +X. With speed 2, 30 ticks and PresentationHz 30,
		// the walk covers 2 units.
		Vector3 destination = actor.Position
			+ new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians))
			* speed * ticks / (float)PresentationHz;
		// KeepFacing preserves the caller's angle, which is applied once travel has started.
		Error result = TravelActor(actorId, new(destination, KeepFacing: true, Ticks: ticks),
			receipt, completed);
		// The caller's heading is written only after TravelActor succeeds, because KeepFacing made
		// TravelActor skip its own heading.
		if (result == Error.Ok)
		{
			ActorHeadings[actorId] = radians;
			UpdateCharacterDirection(actorId, walking: true);
		}
		return result;
	}

	/// <summary>Clears an actor's path and settles its current body.</summary>
	public Error StopActor(string actorId)
	{
		if (!Actors.ContainsKey(actorId))
			return Error.DoesNotExist;
		// Reset steering so the actor stands still.
		if (ActorSteering.TryGetValue(actorId, out ActorSteeringState steering))
		{
			steering.Calls = 0;
			steering.Walking = false;
			steering.Triangle = -1;
		}
		// Motion is removed before the job retires, so the settled pose does not keep moving.
		ActorMotion.Remove(actorId);
		// Ordinary travel retires as interrupted.
		if (ActorJobs.TryGetValue(actorId, out ActorTravelState travel))
			FinishActorTravel(travel, ending: ActorTravelEnd.Interrupted, notify: true);
		return Error.Ok;
	}

	/// <summary>Abandons travel by receipt without firing completion. False is safe: retirement owns cleanup already.</summary>
	public bool CancelActorTravel(in PresentationReceipt receipt)
	{
		// An unknown receipt returns false here; a receipt whose travel already retired has also
		// left _travelWaits.
		if (!_travelWaits.TryGetValue(receipt, out ActorTravelState travel))
			return false;
		FinishActorTravel(travel, ending: ActorTravelEnd.Interrupted, notify: false);
		return true;
	}
	private void FinishActorTravel(ActorTravelState travel, ActorTravelEnd ending, bool notify = true)
	{
		// The receipt and callback are captured, then cleared before anything runs, so a reentrant
		// callback cannot retire this job twice.
		PresentationReceipt? wait = travel.Receipt;
		ActorTravelCompletion callback = travel.Completion;
		travel.Receipt = null;
		travel.Completion = null;
		ActorJobs.Remove(travel.Actor);
		if (wait is { } released)
			_travelWaits.Remove(released);
		if (ending == ActorTravelEnd.Arrived && travel.ArrivalFacing is { } facing)
			SetActorFacing(travel.Actor, facing);
		// The actor may have been removed while travelling, so direction updates and hiding look
		// it up first.
		if (Actors.ContainsKey(travel.Actor))
			UpdateCharacterDirection(travel.Actor, walking: false);
		if (ending == ActorTravelEnd.Arrived && travel.HideOnArrival && Actors.TryGetValue(travel.Actor, out Node3D body))
			body.Visible = false;
		// The callback receives the caller's receipt along with the way travel ended.
		if (notify && wait is { } completed && callback is not null)
			callback(completed, ending);
	}
}
