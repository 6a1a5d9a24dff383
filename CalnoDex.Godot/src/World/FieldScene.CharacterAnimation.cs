/*
 * Runs sprite character timelines, turns facing into directional clips, and applies each drawn
 * frame's flip, scale, offset and shader values to its sprite. Advancing converts seconds into
 * ticks, fires cues in tick order, then stores `(Clip, Elapsed, Finished)` in `AnimationStates`,
 * which the other methods read or drop. `UpdateCharacterDirection` plays a clip, refreshes the
 * frame through `CharacterFrameChanged`, and starts the timeline with a zero-second advance when
 * no state matches the current clip. Further members resolve anchors and drawings through hidden
 * attachments, attach the player to a walk surface, switch party following, set colour depth, and
 * release every owned resource before deletion.
 */
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
	public Error AdvanceCharacterAnimation(string id, double seconds)
	{
		// Invalid timing arguments and banks lacking an
		// indexed clip have no defined playback result;
		// refusing them leaves the previously presented
		// pose intact. Timeline cues in an otherwise
		// valid bank execute in authored order below;
		// any one returns before the bank is rebased.
		if (!double.IsFinite(seconds) || seconds < 0
			|| !CharacterSprites.TryGetValue(id, out var sprite))
			return Error.InvalidParameter;
		// Stopped actors keep their pose and state untouched, but they still report success.
		if (_stoppedVisualActors.Contains(id)) return Error.Ok;
		// With no stored playback, the timeline starts over from tick 0 on the clip the sprite
		// currently shows.
		var replay = !AnimationStates.TryGetValue(id,
			out var playback);
		if (replay)
			playback = (SpriteStates[id].Clip, 0, false);
		if (!CharacterClips.TryGetValue(id, out var clips)
			|| !clips.TryGetValue(playback.Item1,
				out var loaded) || loaded.Ticks.Length == 0)
			return Error.InvalidData;
		// A finished non-looping playback stays frozen until its state is removed.
		if (playback.Item3) return Error.Ok;
		// Cues at tick 0 fire only on a fresh start; later calls fire only cues strictly after the
		// last whole tick reached, so tick 0 is never repeated. A failing cue command aborts the
		// call and leaves the state already stored.
		if (replay)
		{
			AnimationStates[id] = playback;
			SpriteStates[id].LastMarker = "";
			foreach (var cue in loaded.Cues)
			{
				if (cue.Tick != 0) continue;
				if (cue.Command is { } characterCue)
				{
					var status =
						ApplyCharacterCue(in characterCue, id);
					if (status != Error.Ok) return status;
				}
				else
				{
					SpriteStates[id].LastMarker = cue.Name;
					AnimationMarker?.Invoke(id, cue.Name);
				}
			}
		}
		// If the stored state now names a different clip than the local copy, the local copy
		// follows it, keeps its elapsed ticks and reloads that clip.
		if (AnimationStates.TryGetValue(id, out var polled)
			&& polled.Clip != playback.Clip)
		{
			playback.Clip = polled.Clip;
			if (!clips.TryGetValue(playback.Clip, out loaded)
				|| loaded.Ticks.Length == 0)
				return Error.InvalidData;
		}
		// A single-picture clip ends at once on frame 0 and reports completion without consuming
		// time.
		if (loaded.Single)
		{
			playback.Finished = true;
			AnimationStates[id] = playback;
			sprite.Frame = 0;
			FinishActorAnimation(id,
				ActorAnimationEnd.Finished);
			return Error.Ok;
		}
		// A zero-second call only rewinds the frame on a fresh start; it neither moves the
		// playhead nor fires later cues.
		if (seconds == 0)
		{
			if (replay) sprite.Frame = 0;
			return Error.Ok;
		}
		var looping = sprite.SpriteFrames.GetAnimationLoop(
			loaded.Row);
		// A one-tick looping clip with no cues and no vertical track needs no timing, so only the
		// vertical offset is reset and nothing is stored.
		if (loaded.Ticks.Length == 1 && looping
			&& loaded.Cues.Length == 0
			&& loaded.Meet.Length == 0)
		{
			var repeated = sprite.Position;
			repeated.Y = 0;
			sprite.Position = repeated;
			return Error.Ok;
		}
		// Elapsed and length are in ticks; seconds become ticks through the actor's time scale and
		// rate, which default to 1 and `PresentationHz`.
		var length = loaded.Ticks[^1];
		var previous = (int)playback.Elapsed;
		var position = playback.Elapsed + seconds
			* ActorTimeScales.GetValueOrDefault(id, 1f)
			* CharacterRates.GetValueOrDefault(id, PresentationHz);
		var end = position;
		var reached = previous;
		// Example: elapsed 3.5, First 2, length 10, new position 12.5 on a looping clip. The first
		// pass fires ticks 4 to 10; the wrap sets end to 4.5 and reached to 1, so the second pass
		// fires ticks 2 to 4 and stops.
		while (true)
		{
			var step = (int)System.Math.Min(length, end);
			foreach (var cue in loaded.Cues)
			{
				if (cue.Tick <= reached || cue.Tick > step) continue;
				if (cue.Command is { } characterCue)
				{
					var status =
						ApplyCharacterCue(in characterCue, id);
					if (status != Error.Ok) return status;
				}
				else
				{
					SpriteStates[id].LastMarker = cue.Name;
					AnimationMarker?.Invoke(id, cue.Name);
				}
			}
			if (!looping || end < length) break;
			end = loaded.First + end - length;
			reached = loaded.First - 1;
		}
		if (AnimationStates.TryGetValue(id, out var next)
			&& next.Clip != playback.Clip)
		{
			playback.Clip = next.Clip;
			if (!clips.TryGetValue(playback.Clip, out loaded)
				|| loaded.Ticks.Length == 0)
				return Error.InvalidData;
			length = loaded.Ticks[^1];
			looping = sprite.SpriteFrames.GetAnimationLoop(
				loaded.Row);
		}
		// Looping wraps into the span from First to length: 12.5 becomes 2 + (10.5 % 8) = 4.5. A
		// non-looping clip stops just below its last tick so the frame search still finds the
		// final frame.
		if (position >= length)
		{
			if (looping)
				position = loaded.First
					+ ((position - loaded.First)
						% (length - loaded.First));
			else
			{
				position = length - 0.0001;
				playback.Finished = true;
			}
		}
		playback.Elapsed = position;
		AnimationStates[id] = playback;
		// Ticks hold each frame's end tick. Searching for the whole tick plus one gives the first
		// frame ending after the playhead: with ticks [2,5,9], position 4.5 looks up 5 and finds
		// frame 1; position 5.2 looks up 6 and lands on frame 2. On an exact hit, stepping back
		// over equal ticks picks the earliest of any zero-length frames.
		var index = System.Array.BinarySearch(
			loaded.Ticks, (int)position + 1);
		if (index < 0) index = ~index;
		else
			while (index > 0 && loaded.Ticks[index - 1] == loaded.Ticks[index])
				index--;
		if (index < loaded.Ticks.Length) sprite.Frame = index;
		var offset = sprite.Position;
		// The vertical track is indexed by whole tick and clamped to its last entry; the player is
		// held at zero height while a jump is active.
		offset.Y = loaded.Meet.Length > 0
			&& (id != PlayerId || !PlayerJump.Active)
			? loaded.Meet[System.Math.Min((int)position,
				loaded.Meet.Length - 1)] : 0;
		sprite.Position = offset;
		// Completion is reported only after the final state has been stored.
		if (playback.Finished)
		{
			FinishActorAnimation(id, ActorAnimationEnd.Finished);
		}
		return Error.Ok;
	}
	/// <summary>
	/// Follows hidden actors to their attachment target, for at most as many hops as there are
	/// actors, so a cycle ends in false. A drawing without anchors succeeds with a zero offset.
	/// Otherwise the anchor is scaled, negated on X when mirrored, and truncated toward zero to the
	/// drawing's quantum: with quantum 0.5, X of -1.3 becomes -1.0.
	/// </summary>
	public bool TryGetDrawingAnchor(string actor, int index,
		out Vector3 offset)
	{
		offset = default;
		if (index < 0) return false;
		for (var depth = 0; depth < Actors.Count; depth++)
		{
			if (!Actors.TryGetValue(actor, out var node))
				return false;
			if (!node.Visible
				&& ActorAttachments.TryGetValue(actor,
					out var attachment))
			{
				actor = attachment.Target;
				continue;
			}
			if (!CharacterSprites.TryGetValue(actor, out var sprite)
				|| !CurrentCharacterFrames.TryGetValue(actor,
					out var drawing))
				return false;
			if (drawing.Anchors is null) return true;
			if ((uint)index >= drawing.Anchors.Length)
				return false;
			var local = drawing.Anchors[index];
			var scale = SpriteStates[actor].Scale;
			offset = new Vector3(
				local.X * scale.X
				* (SpriteStates[actor].MirroredTransform ? -1 : 1),
				local.Y * scale.Y, 0);
			var quantum = drawing.AnchorQuantum;
			if (quantum > 0)
			{
				offset = new Vector3(
					(float)System.Math.Truncate(offset.X / quantum)
					* quantum,
					(float)System.Math.Truncate(offset.Y / quantum)
					* quantum, 0);
			}
			return true;
		}
		return false;
	}
	/// <summary>
	/// Reports the picture the bridge presents after its visible
	/// owner and hidden-mount ingress are both resolved.
	/// </summary>
	public CharacterDrawing GetPresentedActorDrawing(string actor)
	{
		// Uses the same bounded hop through hidden mounts as anchor lookup; a missing actor or too
		// many hops yields null.
		for (var depth = 0; depth < Actors.Count; depth++)
		{
			if (!Actors.TryGetValue(actor, out var node)) return null;
			if (node.Visible || !ActorAttachments.TryGetValue(
				actor, out var attachment))
			{
				return CurrentCharacterFrames.GetValueOrDefault(actor);
			}
			actor = attachment.Target;
		}
		return null;
	}
	public float GetRigDrawingHeight(string actor)
	{
		// Missing or hidden rigs report zero height.
		return Rigs.TryGetValue(actor, out var rig) && rig.Visible
			? rig.CurrentDrawingHeight : 0;
	}
	public void CharacterFrameChanged(string id)
	{
		// The cached drawing is cleared first, so an early return below leaves the actor with no
		// current drawing.
		CurrentCharacterFrames.Remove(id);
		var sprite = CharacterSprites[id];
		var character = CharacterDefinitions[id];
		var clip = SpriteStates[id].Clip;
		// State kept for another clip is dropped, so the next advance restarts the new clip from
		// tick 0 and fires its opening cues.
		if (AnimationStates.TryGetValue(id, out var stale)
			&& stale.Clip != clip)
			AnimationStates.Remove(id);
		if (!character.Animations.TryGetValue(clip, out var samples)
			|| sprite.Frame >= samples.Length)
		{
			RefreshSpriteLayers(id);
			return;
		}
		var sample = samples[sprite.Frame];
		var drawing = sample.Drawing;
		CurrentCharacterFrames[id] = drawing;
		var frameTexture = sprite.SpriteFrames.GetFrameTexture(
			CharacterClips[id][clip].Row, sprite.Frame);
		// The ratio of texture width to drawing width converts between drawing units and texture
		// pixels: a 64-wide texture for a 32-wide drawing gives 2. Pixel size is divided by it and
		// the offset multiplied by it, so the world size stays in drawing units.
		var quantumUnits = drawing.Size is { } size
			? frameTexture.GetWidth() / size.X : 1;
		// The direction mirror and the sample's own horizontal flip cancel when both are set.
		sprite.FlipH = SpriteStates[id].DirectionMirror != sample.FlipX;
		sprite.FlipV = sample.FlipY;
		// A sample scale persists for the actor until another sample sets one.
		if (sample.Scale is { } drawingScale)
		{
			CharacterDrawingScales[id] = drawingScale;
		}
		sprite.PixelSize = character.PixelSize
			* CharacterDrawingScales.GetValueOrDefault(id, 1f) / quantumUnits;
		var verticalOrigin = drawing.Offset.Y;
		// Ground-origin characters raise the picture by at least half its height.
		if (character.GroundOrigin) verticalOrigin = System.Math.Max(
			verticalOrigin,
			(drawing.Size?.Y ?? frameTexture.GetHeight()) / 2);
		var crop = drawing.Offset.X;
		// Offsets are negated on flipped axes so the picture keeps its crop and origin after
		// flipping.
		sprite.Offset = new Vector2(
			sprite.FlipH ? -crop : crop,
			sprite.FlipV ? -verticalOrigin : verticalOrigin)
			* quantumUnits;
		var drawingHeight = drawing.Size?.Y ?? frameTexture.GetHeight();
		foreach (var blend in SpriteBlendNames)
		{
			if (!_spriteMaterials.TryGetValue(
				(id, blend), out var material)) continue;
			material.SetShaderParameter(SpriteClipSideParameter,
				_spriteClips.GetValueOrDefault(id).Item1);
			material.SetShaderParameter(SpriteClipHeightParameter,
				_spriteClips.GetValueOrDefault(id).Item2);
			// The clip frame holds the drawing's vertical start and signed height, reversed when
			// flipped vertically.
			material.SetShaderParameter(SpriteClipFrameParameter, sprite.FlipV
				? new Vector2(drawing.Offset.Y + drawingHeight / 2,
					-drawingHeight)
				: new Vector2(-drawing.Offset.Y - drawingHeight / 2,
					drawingHeight));
		}
		if (sprite.MaterialOverride is ShaderMaterial sharp)
		{
			RenderingServer.MaterialSetParam(sharp.GetRid(),
				SpritePictureParameter, frameTexture.GetRid());
			var presentation = SpriteStates[id];
			presentation.StripWidth = frameTexture.GetWidth()
				* sprite.PixelSize;
			presentation.StripCenter = sprite.Offset.X
				* sprite.PixelSize;
			// Strip width reaches the shader only when the picture repeats horizontally; the cull
			// margin then widens to cover every repeat at the current scale.
			sharp.SetShaderParameter(SpriteStripWidthParameter,
				presentation.RepeatX > 1 ? presentation.StripWidth : 0);
			sharp.SetShaderParameter(SpriteStripCenterParameter,
				presentation.StripCenter);
			sprite.ExtraCullMargin = presentation.RepeatX > 1
				? presentation.RepeatX * presentation.StripWidth
					* presentation.Scale.Length() : 0;
		}
		RefreshSpriteLayers(id);
	}
	public override void _Notification(int what)
	{
		// Teardown runs only before deletion: it disposes owned textures, materials and shaders,
		// materials before the shaders they use, and resets pools to empty arrays with -1 heads
		// and zero counts.
		if (what != NotificationPredelete) return;
		EndCurvedModelRounding();
		ParticleRandom.Dispose();
		_orderBindings.Clear();
		_screenWhiteTexture?.Dispose();
		_screenWhiteTexture = null;
		foreach (var material in _screenBlendMaterials.Values)
		{
			material.Dispose();
		}
		_screenBlendMaterials.Clear();
		foreach (var material in _spriteMaterials.Values)
		{
			material.Dispose();
		}
		foreach (var shader in SpriteShaders.Values)
		{
			shader.Dispose();
		}
		_spriteMaterials.Clear();
		SpriteShaders.Clear();
		_blankSpritePicture?.Dispose();
		_blankSpritePicture = null;
		foreach (var state in SpriteStates.Values)
		{
			state.MotionLineMesh?.Dispose();
			foreach (var material in state.MotionLineMaterials)
			{
				material.Dispose();
			}
		}
		CurrentCharacterFrames.Clear();
		SpriteTints.Clear();
		SpriteStates.Clear();
		CameraFrame.Reset();
		CameraFit = null;
		System.Array.Clear(CameraTracks);
		_cameraTrackWaits.Clear();
		_cameraWaits.Clear();
		_cameraWaitAddresses.Clear();
		_cameraWaitCompletions.Clear();
		System.Array.Clear(_actorConditions);
		_actorConditionAddresses.Clear();
		_actorConditionCompletions.Clear();
		_actorConditions = System.Array.Empty<ActorConditionWait>();
		_freeActorConditions = System.Array.Empty<int>();
		_freeActorConditionCount = _actorConditionCount = 0;
		_actorConditionHead = _actorConditionTail = -1;
		_actorTransformStates.Clear();
		ActorTransformTracks.Clear();
		_attachmentStates.Clear();
		ActorAttachments.Clear();
		_orderedAttachments.Clear();
		System.Array.Clear(_rigWaits);
		_rigWaits = System.Array.Empty<RigWait>();
		_freeRigWaits = System.Array.Empty<int>();
		_freeRigWaitCount = 0;
		_rigWaitAddresses.Clear();
		_rigCompletions.Clear();
		System.Array.Clear(_distortionWaits);
		_distortionWaits = System.Array.Empty<DistortionWait>();
		_freeDistortionWaits = System.Array.Empty<int>();
		_freeDistortionWaitCount = 0;
		_distortionWaitHead = _distortionWaitTail = -1;
		_distortionWaitAddresses.Clear();
		_distortionCompletions.Clear();
		_distortionMeshes.Clear();
		RigPoseTransitions.Clear();
		RigSequences.Clear();
		RigRootMotion.Clear();
		Rigs.Clear();
		_rigBanks.Clear();
		_actorDeformations.Clear();
		_actorShadows.Clear();
		_shadowStrengths.Clear();
		_spriteClips.Clear();
		foreach (var rounded in _roundedModels.Values)
		{
			rounded.Item1.Dispose();
		}
		_roundedModels.Clear();
		ClearModelFragments();
		foreach (var surface in _textureStripSurfaces.Values)
		{
			surface.Texture.Dispose();
			surface.Canvas.Dispose();
		}
		_textureStripSurfaces.Clear();
		TextureStripFilter = null;
		_textureStrips.Clear();
		_texturePatches.Clear();
		ActivePanorama = ActiveGradient = null;
		BackdropEnabled = false;
		ParticleEffects.Clear();
		_particleGroups = new ParticleEffect[0, 0];
		_freeParticleGroups = System.Array.Empty<int>();
		_particleGroupBanks = System.Array.Empty<int>();
		_freeParticleCount = 0;
		_particlesOnDemand = false;
		foreach (var material in _particleMaterials.Values)
		{
			material.Dispose();
		}
		foreach (var shader in _particleShaders.Values)
		{
			shader.Dispose();
		}
		_particleMaterials.Clear();
		_particleShaders.Clear();
		ParticleShapes.Clear();
		ActorMotion.Clear();
		_actorMotionStates.Clear();
		foreach (var asset in CharacterAssets)
		{
			asset.Dispose();
		}
		CharacterAssets.Clear();
		SharedCharacterFrames.Clear();
		CharacterClips.Clear();
		CharacterDefinitions.Clear();
		_assignedCharacterAssets.Clear();
		_composedCharacterAssets.Clear();
		_filteredCharacterAssets.Clear();
	}
	public Error AttachPlayer(string id, WalkSurface layer,
		int layerIndex = -1, bool requireSurface = true)
	{
		if (!Actors.ContainsKey(id)) return Error.DoesNotExist;
		// A non-negative layer index replaces the given layer and records the actor's walkmesh;
		// indices past the loaded layers are refused.
		if (layerIndex >= 0)
		{
			if (layerIndex >= WalkmeshLayers.Length)
				return Error.InvalidData;
			layer = WalkmeshLayers[layerIndex];
			ActorWalkmeshes[id] = layerIndex;
		}
		var prepared = PrepareActorMovement(id);
		// Movement must be prepared before the player changes, so a refusal leaves the previous
		// player in place.
		if (prepared != Error.Ok) return prepared;
		PlayerId = id;
		WalkLayer = layer;
		var hit = SurfacePosition(Actors[id].Position, -1, null, null);
		// When no surface lies under the actor, the player and layer stay switched with no
		// triangle, and `requireSurface` only decides whether that is reported as an error.
		if (!hit.Ok)
		{
			PlayerTriangle = -1;
			return requireSurface ? Error.InvalidData : Error.Ok;
		}
		Actors[id].Position = hit.Position;
		PlayerTriangle = hit.Triangle;
		return Error.Ok;
	}
	public void UpdateCharacterDirection(string id, bool walking,
		float? requestedHeading = null, string locomotion = null)
	{
		_presentation?.RestorePresentationPoses();
		if (!Actors.TryGetValue(id, out _)) return;
		if (requestedHeading.HasValue)
			ActorHeadings[id] = requestedHeading.Value;
		// A fixed facing overrides the requested heading when choosing a direction.
		var heading = ActorPhysics.TryGetValue(id, out var physics)
			&& physics.FixedFacing is { } fixedFacing
			? fixedFacing
			: ActorHeadings.GetValueOrDefault(id);
		// The rig turns here only when its animation does not own heading and no turn rate eases
		// it.
		if (Rigs.TryGetValue(id, out var rig)
			&& !rig.AnimationOwnsHeading
			&& !ActorTurnRates.ContainsKey(id))
		{
			var rotation = rig.Rotation;
			rotation.Y = heading;
			rig.Rotation = rotation;
		}
		if (!CharacterSprites.TryGetValue(id, out var sprite)) return;
		// With a turn rate, the sprite shows the heading presented so far instead of snapping to
		// the target.
		if (ActorTurnRates.ContainsKey(id))
			heading = SpriteStates[id].PresentedHeading;
		else
			SpriteStates[id].PresentedHeading = heading;
		var facing = new Vector3(Mathf.Sin(heading), 0,
			Mathf.Cos(heading));
		// Direction is the heading relative to the camera in eighths of a turn, from -4 to 4:
		// facing along the camera's X axis gives atan2(1, 0) / pi * 4 = 2.
		var direction = (int)Mathf.Round(Mathf.Atan2(
			facing.Dot(Camera.Basis.X),
			facing.Dot(Camera.Basis.Z)) / Mathf.Pi * 4);
		var viewAxis = CharacterDefinitions[id].ViewAxis;
		var animation = ActorForcedAnimations.GetValueOrDefault(id,
			walking ? (locomotion ?? "walk") : "idle");
		// An empty idle name means the character has no idle clip, so nothing changes while
		// standing.
		if (animation == "idle" && SpriteStates[id].IdleAnimation == "")
			return;
		if (animation == "idle"
			&& SpriteStates[id].IdleAnimation is { Length: > 0 } idle)
			animation = idle;
		// Run falls back to walk when neither the prepared clips nor the sprite frames have
		// `run.0`.
		if (animation == "run"
			&& (!CharacterClips.TryGetValue(id, out var runClips)
				|| !runClips.ContainsKey("run.0"))
			&& !sprite.SpriteFrames.HasAnimation("run.0"))
			animation = "walk";
		if (!_assignedCharacterAssets[id].Directions.TryGetValue(
			animation, out var directions))
		{
			PresentationFailed?.Invoke(
				"The installed character bank has no prepared animation directions: "
				+ animation);
			return;
		}
		// World view ignores the camera. With 4 directions heading 0 gives 4; with 8, heading pi
		// gives 4 - 4 = 0 and heading 3pi/2 gives 4 - 6 = -2. With 2, only the sign of X counts.
		if (viewAxis == "world")
		{
			var count = CharacterClips.TryGetValue(id, out var worldClips)
				&& worldClips.TryGetValue(directions[0], out var firstClip)
				? firstClip.Item4 : 8;
			if (count == 2)
				direction = facing.X < -1e-6f ? -2 : 2;
			else if (count == 4)
				direction = Mathf.PosMod((int)System.Math.Floor(
					(heading + Mathf.Pi / 4) / (Mathf.Pi / 2)), 4) switch
				{
					0 => 4,
					1 => 2,
					2 => 0,
					_ => -2,
				};
			else
				direction = 4 - Mathf.PosMod((int)System.Math.Floor(
					(heading + Mathf.Pi / 8) / (Mathf.Pi / 4)), 8);
		}
		else if (viewAxis != "camera")
		{
			direction = (viewAxis == "x" ? facing.X : facing.Z) < -1e-6f
				? -2 : 2;
		}
		// Mirroring swaps only side directions; the two ends, 0 and ±4, have no mirror.
		if (MirrorView && viewAxis != "camera")
		{
			var magnitude = System.Math.Abs(direction);
			if (magnitude > 0 && magnitude < 4) direction = -direction;
		}
		// The clip index is 4 minus the magnitude, so each direction and its opposite share a clip
		// and differ only by mirroring.
		var clip = directions[4 - System.Math.Abs(direction)];
		var mirror = ActorSpriteMirrors.TryGetValue(id, out var forcedMirror)
			? forcedMirror
			: CharacterDefinitions[id].MirrorPositive
				? direction > 0 : direction < 0;
		var changed = SpriteStates[id].DirectionMirror != mirror;
		if (changed) SpriteStates[id].DirectionMirror = mirror;
		if (id == PlayerId)
			FacingDirection = 4 - System.Math.Abs(direction);
		var current = AnimationStates.TryGetValue(id, out var state)
			? state.Item1 : SpriteStates[id].Clip;
		var prepared = CharacterClips.TryGetValue(id, out var clips)
			&& clips.ContainsKey(clip);
		if (current != clip
			&& (prepared || sprite.SpriteFrames.HasAnimation(clip)))
		{
			changed = true;
			var previous = current;
			var playback = AnimationStates.GetValueOrDefault(id);
			// The playhead carries over only between clips sharing the part before the last dot,
			// such as `walk.2` to `walk.0`, and only when the stored state belongs to the clip
			// being left.
			var keepPlayhead = playback.Item1 == previous
				&& previous.AsSpan(0,
					System.Math.Max(0, previous.LastIndexOf('.')))
					.SequenceEqual(clip.AsSpan(0,
						System.Math.Max(0, clip.LastIndexOf('.'))));
			var presentation = SpriteStates[id];
			presentation.Clip = clip;
			presentation.SelectingClip = true;
			// The selecting flag is cleared in `finally`, so a failing play call cannot leave it
			// set.
			try
			{
				if (prepared)
					sprite.Play(clips[clip].Row, 1, false);
				else
					sprite.Play(clip, 1, false);
			}
			finally
			{
				presentation.SelectingClip = false;
			}
			current = clip;
			if (keepPlayhead && prepared)
			{
				playback.Item1 = clip;
				AnimationStates[id] = playback;
				var ticks = CharacterClips[id][clip].Ticks;
				// The same end-tick search as in advancing puts the new clip on the frame matching
				// the kept playhead.
				var frame = System.Array.BinarySearch(ticks,
					(int)playback.Item2 + 1);
				if (frame < 0) frame = ~frame;
				else
					while (frame > 0 && ticks[frame - 1] == ticks[frame])
						frame--;
				if (frame < ticks.Length) sprite.Frame = frame;
			}
		}
		// Any change of clip or mirror reapplies the frame; clips that restart then get a
		// zero-second advance to fire their tick-0 cues.
		if (changed) CharacterFrameChanged(id);
		if (!AnimationStates.TryGetValue(id, out var latest)
			|| latest.Item1 != current)
		{
			var status = AdvanceCharacterAnimation(id, 0);
			if (status != Error.Ok)
				PresentationFailed?.Invoke(
					"Character timeline " + id + ": " + status);
		}
	}
	public bool PartyFollowImmediate { get; private set; }

	public void SetPartyFollowMode(bool immediate)
	{
		PartyFollowImmediate = immediate;
		// Leaving immediate mode empties the trail, so following starts over from no recorded
		// steps.
		if (!immediate)
		{
			_trailActor = "";
			_trailCursor = _trailCount = 0;
		}
	}
	public Error SetColourDepth(int bits)
	{
		if (bits < 0 || bits > 8) return Error.InvalidParameter;
		// Both 0 and 8 bits mean full colour and turn quantizing off; polygon materials still
		// receive the updated step.
		_colourDepthBits = bits == 0 || bits == 8 ? 0 : bits;
		foreach (var material in _screenPolygonMaterials.Values)
		{
			material.SetShaderParameter(ColourStepParameter,
				ColourStep);
		}
		if (_colourDepthBits == 0)
		{
			if (_colourDepthView is not null)
			{
				_colourDepthView.Visible
					= _colourDepthCopy.Visible = false;
				_colourDepthFirst.Visible
					= _colourDepthFirstCopy.Visible
					= _colourDepthFirstAfter.Visible = false;
			}
			return Error.Ok;
		}
		if (ScreenLayer is null)
			CreateScreenLayer();
		// Two quantizer passes are built once: the first is placed ahead of `ScreenWarp` with a
		// viewport copy after it, and the second goes right after `ScreenEffect`.
		if (_colourDepthView is null)
		{
			var initial = Quantizer();
			_colourDepthFirstCopy = initial.Item1;
			_colourDepthFirst = initial.Item2;
			var final = Quantizer();
			_colourDepthCopy = final.Item1;
			_colourDepthView = final.Item2;
			_colourDepthFirstAfter = new BackBufferCopy
			{
				CopyMode = BackBufferCopy.CopyModeEnum
					.Viewport,
			};
			ScreenLayer.AddChild(_colourDepthFirstAfter,
				false, Node.InternalMode.Disabled);
			var first = ScreenWarp.GetIndex();
			ScreenLayer.MoveChild(_colourDepthFirstCopy,
				first);
			ScreenLayer.MoveChild(_colourDepthFirst, first + 1);
			ScreenLayer.MoveChild(_colourDepthFirstAfter,
				first + 2);
			var cameraSlot = ScreenEffect.GetIndex()
				+ 1;
			ScreenLayer.MoveChild(_colourDepthCopy, cameraSlot);
			ScreenLayer.MoveChild(_colourDepthView,
				cameraSlot + 1);
		}
		foreach (var pass in new[]
		{
			_colourDepthFirst, _colourDepthView,
		})
		{
			var material = (ShaderMaterial)pass.Material;
			// The kept step is 2 to the power of (8 - bits): 5 bits gives steps of 8.
			material.SetShaderParameter("keep_step",
				(float)(1 << (8 - _colourDepthBits)));
			material.SetShaderParameter("linear_canvas",
				GetViewport()?.UseHdr2D ?? false);
		}
		_colourDepthFirstCopy.Visible = _colourDepthFirst.Visible
			= _colourDepthFirstAfter.Visible
			= _colourDepthCopy.Visible
			= _colourDepthView.Visible = true;
		return Error.Ok;
	}
}
