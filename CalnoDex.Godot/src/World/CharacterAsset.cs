/*
 * Reads a character bank document, checks its values, and fills three things in step: a
 * CharacterDefinition with drawings, samples, physics and jump; a SpriteFrames animation per clip;
 * and a clip table of cumulative end ticks, meet heights, cues, view count, loop start and instant
 * flag. Every failed check or caught read error turns into an Error code, not an exception. Clip
 * names then feed a table mapping each animation to five direction slots. Compose rebuilds all of
 * these from one or two existing assets, and the later source wins on equal names. Contains and
 * Dispose rely on the parts recorded there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A loaded character bank: its drawings and animations (the definition an actor offers), the
/// sprite frames that show them, the timing of each clip, and the clip names per direction of
/// each animation. A bank loaded with a prefix names its clips and drawings with that prefix, so
/// it can be laid over another bank with <see cref="Compose"/>; composing with no overlay and a
/// prefix takes that bank out again. Composed assets remember their parts for
/// <see cref="Contains"/>.
/// </summary>
/// <remarks>
/// Document keys: "schema" (1), "pixel_size", "animation_hz" (the presentation rate when absent),
/// "ground_origin", "camera_facing", "view_axis", "mirror_positive", "anchor_depth_bias";
/// "frames": key to {"offset", "size", "anchors", "anchor_quantum", "layers"}; "animations": name
/// to steps {"frame", "ticks", "flip_x", "flip_y", "scale", "layered"}; "loops", "loop_starts",
/// "instant_animations", "views", "meet_heights", "cues" (name to {"tick", "marker"} or a
/// command with "kind"), "physics", "hold_completion" and "jump". Frame pictures come from the
/// images keyed like the frames; a frame without one draws blank.
/// </remarks>
public sealed class CharacterAsset : IDisposable
{
    /// <summary>
    /// The assets this one was composed from, searched recursively by Contains; empty for a loaded
    /// bank.
    /// </summary>
    private readonly CharacterAsset[] _parts;
    private bool _disposed;

    private CharacterAsset(CharacterDefinition definition, SpriteFrames frames,
        Dictionary<string, (int[] Ticks, float[] Meet, AnimationCue[] Cues, int Views, StringName Row, bool Single, int First)> clips,
        Dictionary<string, string[]> directions, string prefix, float? anchorDepthBias, CharacterAsset[] parts)
    {
        Definition = definition;
        Frames = frames;
        Clips = clips;
        Directions = directions;
        Prefix = prefix;
        AnchorDepthBias = anchorDepthBias;
        _parts = parts;
    }

    public CharacterDefinition Definition { get; }
    public SpriteFrames Frames { get; }
    public Dictionary<string, (int[] Ticks, float[] Meet, AnimationCue[] Cues, int Views, StringName Row, bool Single, int First)> Clips { get; }
    /// <summary>Animation name to its clip for each of the five view directions (0 to 4).</summary>
    public Dictionary<string, string[]> Directions { get; }
    public string Prefix { get; }
    public float? AnchorDepthBias { get; }

    /// <summary>Loads a bank from a portable document of plain values and its frame pictures.</summary>
    public static Error Load(IReadOnlyDictionary<string, object> document, IReadOnlyDictionary<string, Texture2D> textures,
        double presentationHz, out CharacterAsset asset, string prefix = "")
    {
        // The plain document is converted recursively first. An unsupported value throws
        // ArgumentException here, outside the other overload's try, so it reaches the caller
        // instead of becoming InvalidData.
        using var definition = (Godot.Collections.Dictionary)ToVariant(document);
        using var images = new Godot.Collections.Dictionary();
        foreach ((string key, Texture2D texture) in textures) images[key] = texture;
        return Load(definition, images, presentationHz, out asset, prefix);
    }

    /// <summary>
    /// Loads a bank. On failure the result is InvalidData (or FileUnrecognized for an unknown
    /// schema) and <paramref name="asset"/> is an empty asset that still has to be disposed.
    /// </summary>
    public static Error Load(Godot.Collections.Dictionary definition, Godot.Collections.Dictionary images,
        double presentationHz, out CharacterAsset asset, string prefix = "")
    {
        // Every clip, drawing, physics and cue key below is this prefix followed by the authored
        // name, so an empty prefix keeps the authored names.
        prefix ??= "";
        var frames = new SpriteFrames();
        // SpriteFrames starts with a "default" animation that no bank uses.
        if (frames.HasAnimation("default")) frames.RemoveAnimation("default");
        var character = new CharacterDefinition { AnimationHz = presentationHz };
        var clips = new Dictionary<string, (int[] Ticks, float[] Meet, AnimationCue[] Cues, int Views, StringName Row, bool Single, int First)>(StringComparer.Ordinal);
        var directions = new Dictionary<string, string[]>(StringComparer.Ordinal);
        float? anchorDepthBias = null;
        // This asset shares the frames and tables filled below, so after a failed load its Dispose
        // still frees the SpriteFrames even if some clips were already added.
        asset = new CharacterAsset(character, frames, clips, directions, prefix, null, Array.Empty<CharacterAsset>());
        try
        {
            // A missing "schema" is accepted; only a present value other than 1 is rejected.
            if (definition.TryGetValue("schema", out Variant schema) && schema.AsInt64() != 1)
                return Error.FileUnrecognized;
            character.PixelSize = definition.GetValueOrDefault("pixel_size", character.PixelSize).AsSingle();
            character.AnimationHz = definition.GetValueOrDefault("animation_hz", presentationHz).AsDouble();
            character.GroundOrigin = definition.GetValueOrDefault("ground_origin", false).AsBool();
            character.CameraFacing = definition.GetValueOrDefault("camera_facing", false).AsBool();
            character.ViewAxis = definition.GetValueOrDefault("view_axis", character.ViewAxis).AsString();
            character.MirrorPositive = definition.GetValueOrDefault("mirror_positive", true).AsBool();
            if (definition.TryGetValue("anchor_depth_bias", out Variant bias)) anchorDepthBias = bias.AsSingle();
            // Checked before any drawing is read: the pixel size and rate must be finite and
            // positive, the view axis one of the four names, and a given depth bias finite.
            if (!float.IsFinite(character.PixelSize) || character.PixelSize <= 0f
                || !double.IsFinite(character.AnimationHz) || character.AnimationHz <= 0
                || character.ViewAxis is not ("camera" or "world" or "x" or "z")
                || anchorDepthBias is { } depthBias && !float.IsFinite(depthBias))
                return Error.InvalidData;

            // Drawings, keyed by prefix and frame key.
            var pictures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            // "frames" is required; a missing key throws KeyNotFoundException, which the catch
            // below turns into InvalidData.
            using (var frameTable = definition["frames"].AsGodotDictionary())
                foreach ((Variant keyValue, Variant entryValue) in frameTable)
                {
                    string key = keyValue.AsString();
                    using var entry = entryValue.AsGodotDictionary();
                    // Pair returns null for an absent value, so the offset falls back to zero
                    // while the size stays null, meaning no authored size.
                    var drawing = new CharacterDrawing
                    {
                        Id = prefix + key,
                        Offset = Pair(entry.GetValueOrDefault("offset", default)) ?? Vector2.Zero,
                        Size = Pair(entry.GetValueOrDefault("size", default)),
                        AnchorQuantum = entry.GetValueOrDefault("anchor_quantum", 0f).AsSingle(),
                    };
                    if (entry.TryGetValue("anchors", out Variant anchorsValue))
                    {
                        using var anchors = anchorsValue.AsGodotArray();
                        drawing.Anchors = new Vector2[anchors.Count];
                        for (int index = 0; index < anchors.Count; index++)
                            drawing.Anchors[index] = Pair(anchors[index]) ?? throw new ArgumentException("A drawing anchor needs two coordinates.");
                    }
                    if (entry.TryGetValue("layers", out Variant layersValue))
                    {
                        using var layers = layersValue.AsGodotArray();
                        drawing.Layers = new SpriteDrawingLayer[layers.Count];
                        for (int index = 0; index < layers.Count; index++)
                        {
                            using var layer = layers[index].AsGodotDictionary();
                            // Unlike a frame's own picture, a layer's picture is required; a
                            // missing one throws and ends the load as InvalidData.
                            Texture2D picture = Picture(images, layer["picture"].AsString())
                                ?? throw new ArgumentException("A drawing layer needs its picture.");
                            drawing.Layers[index] = new SpriteDrawingLayer(picture,
                                layer.GetValueOrDefault("secondary_tint", false).AsBool(),
                                Triple(layer.GetValueOrDefault("depth_anchor", default)) ?? Vector3.Zero,
                                layer.GetValueOrDefault("depth_bias", 0f).AsSingle());
                        }
                    }
                    // A size must have both sides positive and finite, the anchor quantum must be
                    // finite and not negative, and every anchor must be finite.
                    if (!drawing.Offset.IsFinite() || drawing.Size is { } size && (!size.IsFinite() || size.X <= 0f || size.Y <= 0f)
                        || !float.IsFinite(drawing.AnchorQuantum) || drawing.AnchorQuantum < 0f
                        || drawing.Anchors is { } points && !Array.TrueForAll(points, point => point.IsFinite()))
                        return Error.InvalidData;
                    character.Frames[drawing.Id] = drawing;
                    pictures[drawing.Id] = Picture(images, key) ?? Blank(drawing.Size);
                }

            // Absent tables read as empty, so every per-animation lookup below falls back to its
            // default.
            var loops = Table(definition, "loops");
            var loopStarts = Table(definition, "loop_starts");
            var views = Table(definition, "views");
            var meetHeights = Table(definition, "meet_heights");
            var cueTable = Table(definition, "cues");
            var instant = new HashSet<string>(StringComparer.Ordinal);
            if (definition.TryGetValue("instant_animations", out Variant instantValue))
                foreach (Variant name in instantValue.AsGodotArray()) instant.Add(name.AsString());

            using (var animations = definition["animations"].AsGodotDictionary())
                foreach ((Variant nameValue, Variant stepsValue) in animations)
                {
                    string name = nameValue.AsString();
                    string clip = prefix + name;
                    using var steps = stepsValue.AsGodotArray();
                    // A clip with no steps is rejected, which keeps every tick array non-empty.
                    if (steps.Count == 0) return Error.InvalidData;
                    var samples = new CharacterSample[steps.Count];
                    var ticks = new int[steps.Count];
                    var row = new StringName(clip);
                    frames.AddAnimation(row);
                    frames.SetAnimationSpeed(row, character.AnimationHz);
                    int total = 0;
                    for (int index = 0; index < steps.Count; index++)
                    {
                        using var step = steps[index].AsGodotDictionary();
                        Variant frameValue = step["frame"];
                        // A step may name its frame by text or by integer; an integer such as 7
                        // becomes the key "7" with invariant digits before the prefix is added.
                        string key = prefix + (frameValue.VariantType == Variant.Type.String
                            ? frameValue.AsString() : frameValue.AsInt64().ToString(CultureInfo.InvariantCulture));
                        if (!character.Frames.TryGetValue(key, out CharacterDrawing drawing)) return Error.InvalidData;
                        // Step lengths default to 1 and must be at least 1, so the cumulative
                        // ticks rise strictly.
                        int length = step.GetValueOrDefault("ticks", 1).AsInt32();
                        float? scale = step.TryGetValue("scale", out Variant scaleValue) ? scaleValue.AsSingle() : null;
                        if (length < 1 || scale is { } drawingScale && !float.IsFinite(drawingScale)) return Error.InvalidData;
                        // ticks holds each step's cumulative end tick: lengths 2, 3 and 1 give [2,
                        // 5, 6] and total 6. An overflowing sum throws OverflowException, caught
                        // as InvalidData.
                        total = checked(total + length);
                        ticks[index] = total;
                        samples[index] = new CharacterSample(drawing,
                            step.GetValueOrDefault("flip_x", false).AsBool(),
                            step.GetValueOrDefault("flip_y", false).AsBool(),
                            step.GetValueOrDefault("layered", false).AsBool(), scale);
                        // Frame durations in SpriteFrames scale with the animation speed, so a
                        // step of 3 ticks at 30 Hz is shown for 0.1 seconds.
                        frames.AddFrame(row, pictures[key], length);
                    }
                    // Clips loop unless "loops" says false for the unprefixed name.
                    bool loop = loops.GetValueOrDefault(name, true).AsBool();
                    frames.SetAnimationLoop(row, loop);
                    // A loop start is kept only strictly inside the clip; anything else loops from
                    // the start.
                    int first = loopStarts.GetValueOrDefault(name, 0).AsInt32();
                    // With total 6, a start of 5 is kept while 0, 6 or a negative value fall back
                    // to 0.
                    if (first <= 0 || first >= total) first = 0;
                    float[] meet = meetHeights.TryGetValue(name, out Variant meetValue)
                        ? meetValue.AsFloat32Array() : Array.Empty<float>();
                    if (!Array.TrueForAll(meet, float.IsFinite)) return Error.InvalidData;
                    AnimationCue[] cues = cueTable.TryGetValue(name, out Variant cuesValue)
                        ? ReadCues(cuesValue.AsGodotArray(), total) : Array.Empty<AnimationCue>();
                    // Tuple fields: cumulative end ticks, meet heights, cues sorted by tick, view
                    // count (8 when not authored), the SpriteFrames row, whether the animation is
                    // listed as instant, and the loop start tick.
                    clips[clip] = (ticks, meet, cues, views.GetValueOrDefault(name, 8).AsInt32(), row,
                        instant.Contains(name), first);
                    character.Animations[clip] = samples;
                }

            foreach ((Variant nameValue, Variant physicsValue) in Table(definition, "physics"))
            {
                using var physics = physicsValue.AsGodotDictionary();
                var entry = new CharacterAnimationPhysics(physics["gravity_per_tick"].AsDouble(),
                    physics.TryGetValue("hz", out Variant hz) ? hz.AsDouble() : null);
                // Physics gravity must be finite and any given rate finite and positive; the jump
                // entry below takes its values without such checks.
                if (!double.IsFinite(entry.GravityPerTick) || entry.Hz is { } rate && (!double.IsFinite(rate) || rate <= 0))
                    return Error.InvalidData;
                character.Physics[prefix + nameValue.AsString()] = entry;
            }
            foreach ((Variant nameValue, Variant hold) in Table(definition, "hold_completion"))
                character.HoldCompletion[prefix + nameValue.AsString()] = hold.AsBool();
            if (definition.TryGetValue("jump", out Variant jumpValue))
            {
                using var jump = jumpValue.AsGodotDictionary();
                character.Jump = new CharacterJump(prefix + jump["animation"].AsString(),
                    jump.GetValueOrDefault("takeoff_ticks", 0).AsDouble(), jump["velocity_per_tick"].AsDouble(),
                    jump["gravity_per_tick"].AsDouble(), jump.TryGetValue("hz", out Variant hz) ? hz.AsDouble() : null);
            }
            // Runs only after every clip exists, because AddDirection picks the nearest side among
            // the clips already registered; the animation keys it builds keep the prefix.
            foreach (string clip in clips.Keys) AddDirection(directions, clip);
            // Only a complete load replaces the partly filled asset with one that carries the
            // depth bias.
            asset = new CharacterAsset(character, frames, clips, directions, prefix, anchorDepthBias, Array.Empty<CharacterAsset>());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is ArgumentException or KeyNotFoundException
            or InvalidCastException or OverflowException or IndexOutOfRangeException)
        {
            // Missing keys, wrong counts, bad casts, overflow and out-of-range indexes found while
            // reading all end the load as this one result.
            return Error.InvalidData;
        }
    }

    /// <summary>
    /// With an overlay, a new asset holding this bank's clips and drawings with the overlay's laid
    /// over them. Without one, a copy of this asset without the clips named with
    /// <paramref name="removedPrefix"/>.
    /// </summary>
    public CharacterAsset Compose(CharacterAsset? overlay, string? removedPrefix = null)
    {
        // With an overlay everything is kept. Without one and with no prefix given the result is a
        // plain copy; otherwise names starting with that prefix are dropped.
        bool Kept(string name) => overlay is not null || string.IsNullOrEmpty(removedPrefix)
            || !name.StartsWith(removedPrefix, StringComparison.Ordinal);
        var character = new CharacterDefinition
        {
            GroundOrigin = Definition.GroundOrigin, CameraFacing = Definition.CameraFacing,
            ViewAxis = Definition.ViewAxis, MirrorPositive = Definition.MirrorPositive,
            AnimationHz = Definition.AnimationHz, PixelSize = Definition.PixelSize, Jump = Definition.Jump,
        };
        var frames = new SpriteFrames();
        if (frames.HasAnimation("default")) frames.RemoveAnimation("default");
        var clips = new Dictionary<string, (int[] Ticks, float[] Meet, AnimationCue[] Cues, int Views, StringName Row, bool Single, int First)>(StringComparer.Ordinal);
        var directions = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // This asset is copied first and the overlay second, so on equal keys the overlay's
        // drawings, samples, physics, holds and clips replace this asset's.
        foreach (CharacterAsset source in overlay is null ? new[] { this } : new[] { this, overlay })
        {
            foreach ((string key, CharacterDrawing drawing) in source.Definition.Frames)
                if (Kept(key)) character.Frames[key] = drawing;
            foreach ((string name, CharacterSample[] samples) in source.Definition.Animations)
                if (Kept(name)) character.Animations[name] = samples;
            foreach ((string name, CharacterAnimationPhysics physics) in source.Definition.Physics)
                if (Kept(name)) character.Physics[name] = physics;
            foreach ((string name, bool hold) in source.Definition.HoldCompletion)
                if (Kept(name)) character.HoldCompletion[name] = hold;
            foreach (var (name, clip) in source.Clips)
            {
                if (!Kept(name)) continue;
                // An existing row is removed first so an overlay clip replaces the base clip's
                // frames rather than adding to them.
                if (frames.HasAnimation(clip.Row)) frames.RemoveAnimation(clip.Row);
                frames.AddAnimation(clip.Row);
                // Speed, loop flag and each frame's texture and duration are copied from the
                // source asset's own SpriteFrames, so the new asset owns a separate SpriteFrames.
                frames.SetAnimationSpeed(clip.Row, source.Frames.GetAnimationSpeed(clip.Row));
                frames.SetAnimationLoop(clip.Row, source.Frames.GetAnimationLoop(clip.Row));
                for (int index = 0; index < source.Frames.GetFrameCount(clip.Row); index++)
                    frames.AddFrame(clip.Row, source.Frames.GetFrameTexture(clip.Row, index),
                        source.Frames.GetFrameDuration(clip.Row, index));
                clips[name] = clip;
            }
        }
        if (overlay?.Definition.Jump is { } overlayJump) character.Jump = overlayJump;
        foreach (string clip in clips.Keys) AddDirection(directions, clip);
        // The prefix and depth bias come from this asset, and the sources are kept as parts so
        // Contains finds them later.
        return new CharacterAsset(character, frames, clips, directions, Prefix, AnchorDepthBias,
            overlay is null ? new[] { this } : new[] { this, overlay });
    }

    /// <summary>Whether <paramref name="asset"/> is this asset or one it was composed from.</summary>
    public bool Contains(CharacterAsset asset)
    {
        // Parts are searched depth first, so an asset found anywhere in a chain of compositions
        // counts.
        if (ReferenceEquals(this, asset)) return true;
        foreach (CharacterAsset part in _parts)
            if (part.Contains(asset)) return true;
        return false;
    }

    /// <summary>
    /// Prepares the rig requests that this bank's cues play on <paramref name="actor"/>'s rig. An
    /// actor without a rig has nothing to bind yet; its cues are bound when a rig bank arrives.
    /// </summary>
    public Error BindRigCues(FieldScene scene, string actor)
    {
        // Asks nothing of an actor without a rig and reports success.
        if (!scene.Rigs.ContainsKey(actor)) return Error.Ok;
        foreach (var clip in Clips.Values)
            foreach (AnimationCue cue in clip.Cues)
                if (cue.Command is { Kind: CharacterCueKind.Rig, Rig: { } request })
                {
                    // Each rig cue of every clip is prepared in turn; the first request that fails
                    // ends the loop and its error is returned.
                    Error error = scene.PrepareRigAnimation(actor, request);
                    if (error != Error.Ok) return error;
                }
        return Error.Ok;
    }

    public void Dispose()
    {
        // Only this asset's own SpriteFrames is disposed; the parts it was composed from keep
        // theirs.
        if (_disposed) return;
        _disposed = true;
        Frames.Dispose();
    }

    private static AnimationCue[] ReadCues(Godot.Collections.Array entries, int total)
    {
        var cues = new AnimationCue[entries.Count];
        for (int index = 0; index < cues.Length; index++)
        {
            using var entry = entries[index].AsGodotDictionary();
            int tick = entry.GetValueOrDefault("tick", 0).AsInt32();
            // A cue may sit on any tick from 0 to the clip total inclusive, so with total 6 a cue
            // at 6 is kept and one at 7 fails the load.
            if (tick < 0 || tick > total) throw new ArgumentException("A cue lies outside its clip.");
            // An entry with "marker" becomes a marker cue and any "kind" it has is not read.
            if (entry.TryGetValue("marker", out Variant marker))
            {
                cues[index] = new AnimationCue(tick, marker.AsString());
                continue;
            }
            // "kind" is required for a command cue; an unknown kind throws ArgumentException,
            // which Load turns into InvalidData.
            CharacterCueKind kind = entry["kind"].AsString() switch
            {
                "rig" => CharacterCueKind.Rig,
                "offset" => CharacterCueKind.Offset,
                "turn" => CharacterCueKind.Turn,
                "face" => CharacterCueKind.Face,
                "visible" => CharacterCueKind.Visible,
                "owner" => CharacterCueKind.Owner,
                "protect" => CharacterCueKind.Protect,
                "clear_owned" => CharacterCueKind.ClearOwned,
                "transform_track" => CharacterCueKind.TransformTrack,
                "retire" => CharacterCueKind.Retire,
                _ => throw new ArgumentException("Unknown character cue kind."),
            };
            RigAnimation? rig = null;
            if (kind == CharacterCueKind.Rig)
            {
                using var request = entry["rig"].AsGodotDictionary();
                // A rig request that fails to load is turned into ArgumentException so the whole
                // bank load fails with InvalidData.
                if (RigAnimation.Load(request, false, out RigAnimation loaded) != Error.Ok)
                    throw new ArgumentException("A rig cue has an invalid request.");
                rig = loaded;
            }
            cues[index] = new AnimationCue(tick, entry.GetValueOrDefault("name", "").AsString(), new CharacterCue
            {
                Kind = kind,
                Actor = entry.TryGetValue("actor", out Variant actor) ? actor.AsString() : null,
                Rig = rig,
                Offset = Triple(entry.GetValueOrDefault("offset", default)) ?? Vector3.Zero,
                Radians = entry.GetValueOrDefault("radians", 0f).AsSingle(),
                Flag = entry.GetValueOrDefault("flag", false).AsBool(),
                Ticks = entry.GetValueOrDefault("ticks", 0).AsInt32(),
                Target = entry.GetValueOrDefault("target", "").AsString(),
                HeadingActor = entry.GetValueOrDefault("heading_actor", "").AsString(),
                RateActor = entry.TryGetValue("rate_actor", out Variant rate) ? rate.AsString() : null,
            });
        }
        // Cues fire in tick order; OrderBy is stable, so cues on one tick keep their authored
        // order.
        return cues.OrderBy(cue => cue.Tick).ToArray();
    }

    /// <summary>
    /// Registers a clip under its animation: "walk.3" is direction 3 of "walk", and a name
    /// without a direction serves all five. Missing directions borrow the nearest one present.
    /// </summary>
    private static void AddDirection(Dictionary<string, string[]> directions, string clip)
    {
        // A clip is sided only when a single digit 0 to 4 follows its last dot: "walk.3" is side 3
        // of "walk", while "walk.5" and "walk.12" are animations of their own.
        int dot = clip.LastIndexOf('.');
        bool sided = dot > 0 && dot == clip.Length - 2 && clip[^1] is >= '0' and <= '4';
        string animation = sided ? clip[..dot] : clip;
        if (!directions.TryGetValue(animation, out string[]? sides))
            directions[animation] = sides = new string[5];
        if (!sided)
        {
            // An unsided clip fills only empty slots, and a later sided clip replaces it only in
            // that clip's own slot, because its name has a different length and so counts as side
            // -1.
            for (int side = 0; side < 5; side++) sides[side] ??= clip;
            return;
        }
        // The clip always takes its own slot, even one held by another clip.
        int own = clip[^1] - '0';
        sides[own] = clip;
        // Other slots move to this clip when empty or when its side is strictly nearer than the
        // current one. Adding "walk.0" then "walk.4" gives [walk.0, walk.0, walk.0, walk.4,
        // walk.4]; slot 2 is a tie, so the earlier clip stays.
        for (int side = 0; side < 5; side++)
        {
            string? current = sides[side];
            int currentSide = current is not null && current.Length == clip.Length && current[..dot] == animation
                ? current[^1] - '0' : -1;
            if (current is null || currentSide >= 0 && currentSide != side
                && Math.Abs(own - side) < Math.Abs(currentSide - side))
                sides[side] = clip;
        }
    }

    /// <summary>
    /// A missing key gives a new empty dictionary so lookups return their defaults.
    /// </summary>
    private static Godot.Collections.Dictionary Table(Godot.Collections.Dictionary definition, string key) =>
        definition.TryGetValue(key, out Variant value) ? value.AsGodotDictionary() : new Godot.Collections.Dictionary();

    private static Vector2? Pair(Variant value)
    {
        // Nil means absent, so callers choose their own default; any other value must be a
        // two-element array or the load fails.
        if (value.VariantType == Variant.Type.Nil) return null;
        using var pair = value.AsGodotArray();
        if (pair.Count != 2) throw new ArgumentException("A pair needs two coordinates.");
        return new Vector2(pair[0].AsSingle(), pair[1].AsSingle());
    }

    private static Vector3? Triple(Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) return null;
        using var triple = value.AsGodotArray();
        if (triple.Count != 3) throw new ArgumentException("A triple needs three coordinates.");
        return new Vector3(triple[0].AsSingle(), triple[1].AsSingle(), triple[2].AsSingle());
    }

    private static Texture2D? Picture(Godot.Collections.Dictionary images, string key) =>
        images.TryGetValue(key, out Variant picture) ? picture.As<Texture2D>() : null;

    /// <summary>A transparent picture standing in for a frame whose image was not supplied.</summary>
    private static Texture2D Blank(Vector2? size)
    {
        // Sizes round up and never go below one pixel: no size gives 1×1, and 2.5 by 3 gives 3×3.
        int width = Math.Max(1, (int)Math.Ceiling(size?.X ?? 1f));
        int height = Math.Max(1, (int)Math.Ceiling(size?.Y ?? 1f));
        using Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Booleans, integers, floating values, strings and Godot objects map to the matching Variant,
    /// while tables and lists are converted recursively. Any other value throws ArgumentException.
    /// </summary>
    private static Variant ToVariant(object? value) => value switch
    {
        null => default,
        bool flag => flag,
        long number => number,
        int number => number,
        double number => number,
        float number => number,
        string text => text,
        GodotObject instance => instance,
        IReadOnlyDictionary<string, object> table => ToGodotDictionary(table),
        IEnumerable<object> list => ToGodotArray(list),
        _ => throw new ArgumentException("Unsupported character document value."),
    };

    private static Godot.Collections.Dictionary ToGodotDictionary(IReadOnlyDictionary<string, object> table)
    {
        var result = new Godot.Collections.Dictionary();
        foreach ((string key, object value) in table) result[key] = ToVariant(value);
        return result;
    }

    private static Godot.Collections.Array ToGodotArray(IEnumerable<object> list)
    {
        var result = new Godot.Collections.Array();
        foreach (object value in list) result.Add(ToVariant(value));
        return result;
    }
}
