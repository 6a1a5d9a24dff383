/*
 * Turns a decoded sprite bank into a game-side character definition: nested dictionaries of
 * animations, loop and completion flags, motion, events, physics, locomotion and per-frame model
 * data, plus the projected frames and optional layer images. Build walks each requested
 * animation's clips, collects the frame numbers they use, projects those frames in parallel
 * through Compose, and then adds jump and launch data, layer data and frame models. AddFrameClips
 * runs on a Result that Build returned and adds one-frame clips to that same definition. Markers
 * converts clip cues into event dictionaries.
 */
using System.Runtime.ExceptionServices;

namespace Bramezo.Disc;

/// <summary>Converts prefab sprite bundles into game-owned animation and model definitions.</summary>
public static class SpriteCharacterDefinition
{
    /// <summary>Builds the animation definition, projected frames and optional RGB layer images.</summary>
    public static Result Build(SpriteBank bank, SpriteHost host, IEnumerable<int>? animationIds = null, SpriteSheet? sheet = null, int variant = 0, SpritePresentation? presentation = null)
    {
        // When no presentation is given, a default is built here, so later reads of its members
        // need no null checks.
        presentation ??= new SpritePresentation("camera", false, null);
        SpriteAnimations table = new(bank, host);
        // Number of 60 Hz animation ticks in one motion tick, using integer division; for example,
        // a MotionHz of 30 gives 2.
        int ticksPerMotionTick = 60 / table.MotionHz;
        Dictionary<string, object> animations = [];
        Dictionary<string, object> loops = [];
        Dictionary<string, object> loopStarts = [];
        Dictionary<string, object> motions = [];
        Dictionary<string, object> events = [];
        Dictionary<string, object> completion = [];
        Dictionary<string, object> physics = [];
        Dictionary<string, object> locomotion = [];
        List<object> instantAnimations = [];
        SortedDictionary<int, SpriteFrame> frames = [];
        List<SpriteModelChild> children = [];
        Dictionary<string, object> searchLaunches = [];
        int? walkSpeed = null;
        SortedSet<int> frameNumbers = [];
        // A null id list means every animation from 0 to AnimationCount - 1.
        foreach (int animationId in animationIds ?? Enumerable.Range(0, bank.AnimationCount))
        {
            // Animations 0 and 1 get the aliases idle and walk; every other id uses its numeric
            // name, so both runtime keys below are the same string for those ids.
            string logical = animationId switch
            {
                0 => "idle",
                1 => "walk",
                _ => $"animation.{animationId}"
            };
            // Decode may add entries to the shared children list, which is returned unchanged in
            // the Result.
            SpriteClip[] animation = table.Decode(animationId, children);
            foreach (SpriteClip clip in animation)
            {
                int direction = clip.Direction;
                // Keyed by animation only, not by direction, so each animation has a single
                // physics entry.
                physics[$"animation.{animationId}"] = new Dictionary<string, object>
                {
                    ["hz"] = table.MotionHz,
                    ["gravity_per_tick"] = clip.GravityPerTick
                };
                List<object> frameSequence = [];
                foreach (SpriteSample sample in clip.Samples)
                {
                    // Instant clips always point at frame 0 for one tick, whatever the sample
                    // holds.
                    Dictionary<string, object> sampleDictionary = clip.Instant
                        ? new() { ["frame"] = 0, ["ticks"] = 1 }
                        : new() { ["frame"] = sample.Frame, ["ticks"] = sample.Ticks, ["flip_x"] = sample.FlipX, ["flip_y"] = sample.FlipY };
                    if (sample.Scale is not null)
                        sampleDictionary["scale"] = sample.Scale.Value;
                    frameSequence.Add(sampleDictionary);
                    // Every sampled frame number is collected so it is projected once, no matter
                    // how many clips use it.
                    frameNumbers.Add(sample.Frame);
                }
                List<object> markers = [];
                foreach (SpriteCue cue in clip.Cues) markers.AddRange(Markers(cue));
                // Each direction is published under two names; for example, animation 1 in
                // direction 2 becomes "walk.2" and "animation.1.2". Both keys share the same frame
                // list instance.
                string[] runtimeKeys = [$"{logical}.{direction}", $"animation.{animationId}.{direction}"];
                foreach (string key in runtimeKeys)
                {
                    animations[key] = frameSequence;
                    loops[key] = clip.End == SpriteEnd.Loop;
                    completion[key] = clip.End == SpriteEnd.Hold ? "hold" : "release";
                    if (clip.LoopFrom >= 0) loopStarts[key] = clip.LoopFrom;
                    // Motion is stored only when at least one value is non-zero, and its values
                    // are converted to double.
                    if (clip.Motion.Any(value => value != 0)) motions[key] = clip.Motion.Select(value => (object)(double)value).ToList();
                    if (markers.Count > 0) events[key] = markers;
                    if (clip.Instant) instantAnimations.Add(key);
                }
                // Launch data is read only from direction 0, so each animation gives at most one
                // launch.
                if (direction == 0 && clip.Launch is { } launchCueParameter)
                {
                    // Animation 3 becomes the jump. Its takeoff is a fractional count of motion
                    // ticks; for example, tick 5 with 2 ticks per motion tick gives 2.5.
                    if (animationId == 3)
                    {
                        locomotion["jump"] = new Dictionary<string, object>
                        {
                            ["animation"] = "animation.3",
                            ["hz"] = table.MotionHz,
                            ["takeoff_ticks"] = launchCueParameter.Tick / (double)ticksPerMotionTick,
                            ["velocity_per_tick"] = launchCueParameter.VelocityPerTick,
                            ["gravity_per_tick"] = launchCueParameter.GravityPerTick
                        };
                    }
                    else if (launchCueParameter.Tick % ticksPerMotionTick == 0)
                    {
                        // Other launches are kept only when the cue tick falls on a motion-tick
                        // boundary, so the integer division in takeoff_ticks later is exact.
                        List<int> speeds = [];
                        // Keeps every ticksPerMotionTick-th speed sample; for example, a step of 2
                        // over 7 samples keeps indices 0, 2, 4 and 6.
                        for (int source = 0; source < clip.Speeds.Length; source += ticksPerMotionTick)
                            speeds.Add(clip.Speeds[source]);
                        // The launch and its speeds are stored as a boxed tuple, which the launch
                        // loop below unboxes.
                        searchLaunches[$"animation.{animationId}"] = (launchCueParameter, speeds);
                    }
                }
                // The walk speed is the first speed sample of walk in direction 0. It is the
                // divisor for speed_scale, and it stays null when that clip has no speeds.
                if (direction == 0 && animationId == 1)
                    walkSpeed = clip.Speeds.Length == 0 ? null : clip.Speeds[0];
            }
        }
        // Frame numbers are emitted in ascending order for reproducible host
        // metadata and packed layer indices.
        int[] numbers = [.. frameNumbers];
        // Each projection writes only its own slot in this array.
        SpriteFrame[] composed = new SpriteFrame[numbers.Length];
        // Each projected frame is independent; the fixed results array
        // preserves the frame order.
        Compose(numbers.Length, index => composed[index] = bank.Frame(numbers[index], sheet, variant));
        // Copying into the sorted map keys each frame by its number, so frames can later be looked
        // up by number and iterated in ascending order.
        for (int index = 0; index < numbers.Length; index++)
            frames[numbers[index]] = composed[index];
        // Launches are emitted only when some were kept and the walk speed is a positive divisor;
        // a null speed fails the pattern too.
        if (searchLaunches.Count > 0 && walkSpeed is > 0)
        {
            Dictionary<string, object> launches = [];
            // Trailing runs of equal speeds are trimmed before output, in place on the stored
            // list; for example, 4, 6, 6, 6 becomes 4, 6.
            foreach ((string key, object value) in searchLaunches)
            {
                (SpriteLaunch launch, List<int> speeds) = ((SpriteLaunch, List<int>))value;
                while (speeds.Count > 1 && speeds[^1] == speeds[^2]) speeds.RemoveAt(speeds.Count - 1);
                // Each speed_scale value is that speed divided by the walk speed; for example, 6
                // against a walk speed of 4 gives 1.5.
                launches[key] = new Dictionary<string, object>
                {
                    ["animation"] = key,
                    ["hz"] = table.MotionHz,
                    ["takeoff_ticks"] = launch.Tick / ticksPerMotionTick,
                    ["velocity_per_tick"] = launch.VelocityPerTick,
                    ["gravity_per_tick"] = launch.GravityPerTick,
                    ["speed"] = speeds.Select(item => (object)item).ToList(),
                    ["speed_scale"] = speeds.Select(item => (object)((double)item / walkSpeed.Value)).ToList()
                };
            }
            locomotion["launches"] = launches;
        }
        Dictionary<int, RgbaImage[]> layerImages = [];
        Dictionary<string, object> definition = [];
        SpriteLayering? layering = presentation.Layering;
        if (layering is not null)
        {
            // An ordinal sorted set removes duplicate keys and gives a stable order to
            // layered_animations.
            SortedSet<string> layeredKeys = new(StringComparer.Ordinal);
            foreach (int animationId in layering.Animations)
            {
                // A layered animation is skipped unless it produced a direction-0 clip.
                if (!animations.ContainsKey($"animation.{animationId}.0")) continue;
                string logical = animationId switch { 0 => "idle", 1 => "walk", _ => $"animation.{animationId}" };
                // Collects every direction key of the animation under both its numeric name and
                // its alias.
                foreach (string key in animations.Keys)
                {
                    if (key.StartsWith($"animation.{animationId}.", StringComparison.Ordinal) ||
                        key.StartsWith(logical + ".", StringComparison.Ordinal)) layeredKeys.Add(key);
                }
            }
            // Each distinct frame used by a layered key gets one image per layer, in the order of
            // layering.Layers. Frame 0 gets a 1x1 image instead of a projection.
            foreach (int number in layeredKeys.SelectMany(key => ((List<object>)animations[key])
                         .Select(item => (int)((Dictionary<string, object>)item)["frame"])).Distinct())
                layerImages[number] = [.. layering.Layers.Select(layer =>
                    number == 0 ? new RgbaImage(1, 1) : frames[number].Layer(layer.SubgroupMask))];
            if (layeredKeys.Count > 0)
            {
                // One drawing-layer entry per layer, in the same order as the images in each
                // frame's layer array.
                definition["drawing_layers"] = layering.Layers.Select(layer =>
                    (object)new Dictionary<string, object>
                    {
                        ["tint"] = layer.Secondary ? "secondary" : "primary",
                        ["depth_anchor"] = layer.DepthAnchor.Select(value => (object)value).ToList(),
                        ["depth_bias"] = layer.DepthBias
                    }).ToList();
                // Latent layering still emits drawing_layers and layer images but does not list
                // which animations are layered.
                if (!layering.Latent)
                    definition["layered_animations"] = layeredKeys.Select(item => (object)item).ToList();
            }
        }
        Dictionary<string, object> modelFrames = [];
        // Frames are iterated in ascending number because the map is sorted.
        foreach (var (number, frame) in frames)
        {
            Dictionary<string, object> model = new()
            {
                ["size"] = new List<object> { frame.Image.Width, frame.Image.Height }
            };
            // Empty frames get a zero offset and no source or anchor data.
            if (frame.Empty) model["offset"] = new List<object> { 0, 0 };
            else
            {
                // The offset is the image centre relative to Left and Top, with y negated; for
                // example, Left -8, Width 16, Top -20 and Height 20 give (0, 10).
                model["offset"] = new List<object> { frame.Left + frame.Image.Width / 2d, -frame.Top - frame.Image.Height / 2d };
                model["source_extent"] = frame.SourceExtent;
                model["source_height"] = frame.SourceHeight;
                // Subgroup positions are stored in 1/64 units and negated on y, which matches
                // anchor_quantum.
                model["anchors"] = frame.Subgroups.Select(group => (object)new List<object>
                {
                    group.X / 64d,
                    -group.Y / 64d
                }).ToList();
                model["anchor_quantum"] = 0.015625;
            }
            if (layerImages.ContainsKey(number))
                model["layers"] = Enumerable.Range(0, layerImages[number].Length)
                    .Select(index => (object)$"{number}.layer.{index}").ToList();
            modelFrames[number.ToString()] = model;
        }
        // The view axis is written only when it differs from "camera".
        if (presentation.ViewAxis != "camera")
            definition["view_axis"] = presentation.ViewAxis;
        definition["schema"] = 1;
        definition["frames"] = modelFrames;
        definition["animations"] = animations;
        definition["loops"] = loops;
        definition["loop_starts"] = loopStarts;
        definition["motions"] = motions;
        definition["events"] = events;
        definition["completion"] = completion;
        definition["instant_animations"] = instantAnimations;
        definition["locomotion"] = locomotion;
        definition["physics"] = physics;
        // Matches the 60 Hz base that ticksPerMotionTick is derived from.
        definition["animation_hz"] = 60;
        definition["pixel_size"] = 1.0 / 32.0;
        definition["mirror_positive"] = presentation.MirrorPositive;
        return new Result(definition, frames, layerImages, children);
    }

    /// <summary>
    /// Adds one-frame clips for every frame of a sprite bank.
    /// </summary>
    /// <remarks>
    /// Each frame gets a plain and a mirrored clip for all five directions,
    /// with hold completion and no events. Children remain unchanged.
    /// </remarks>
    public static void AddFrameClips(Result result, SpriteBank bank, string prefix, int numberOffset, SpriteSheet? sheet = null, int variant = 0)
    {
        // These casts need a Definition produced by Build; the new clips are added to its existing
        // maps.
        Dictionary<string, object> animations = (Dictionary<string, object>)result.Definition["animations"];
        Dictionary<string, object> modelFrames = (Dictionary<string, object>)result.Definition["frames"];
        Dictionary<string, object> loops = (Dictionary<string, object>)result.Definition["loops"];
        Dictionary<string, object> completion = (Dictionary<string, object>)result.Definition["completion"];
        // Slot 0 stays unused, so each index equals the bank's 1-based frame number.
        SpriteFrame[] composed = new SpriteFrame[bank.FrameCount + 1];
        // Stand-alone frame clip decodes are independent and may overlap.
        Compose(bank.FrameCount, index => composed[index + 1] = bank.Frame(index + 1, sheet, variant));
        // Populate the shared frame map once; the two mirror directions below
        // differ in animation names and flip state, not in projected resources.
        for (int frameIndex = 1; frameIndex <= bank.FrameCount; frameIndex++)
        {
            SpriteFrame frame = composed[frameIndex];
            // The offset places these frames after existing numbers. A colliding number replaces
            // the earlier frame and model.
            int number = numberOffset + frameIndex;
            result.Frames[number] = frame;
            Dictionary<string, object> model = new()
            {
                ["size"] = new List<object> { frame.Image.Width, frame.Image.Height }
            };
            // The model uses the same offset rule as Build but adds no anchors or layers.
            if (frame.Empty) model["offset"] = new List<object> { 0, 0 };
            else
            {
                model["offset"] = new List<object> { frame.Left + frame.Image.Width / 2d, -frame.Top - frame.Image.Height / 2d };
                model["source_extent"] = frame.SourceExtent;
                model["source_height"] = frame.SourceHeight;
            }
            modelFrames[number.ToString()] = model;
            // Both mirror states share one projected frame and differ only in their key suffix and
            // flip_x.
            foreach (bool mirror in new[] { false, true })
            {
                // For example, prefix "fx", frame 3 and mirror give "fx.3.m", which yields the
                // keys "fx.3.m.0" through "fx.3.m.4".
                string directionKey = $"{prefix}.{frameIndex}{(mirror ? ".m" : "")}";
                for (int direction = 0; direction < 5; direction++)
                {
                    animations[$"{directionKey}.{direction}"] = new List<object>
                    {
                        new Dictionary<string, object>
                        {
                            ["frame"] = number,
                            ["ticks"] = 1,
                            ["flip_x"] = mirror,
                            ["flip_y"] = false
                        }
                    };
                    // Frame clips never loop and hold their last frame, so each one shows a single
                    // static pose.
                    loops[$"{directionKey}.{direction}"] = false;
                    completion[$"{directionKey}.{direction}"] = "hold";
                }
            }
        }
    }

    /// <summary>
    /// Holds the definition built by Build, frames keyed by number, per-frame layer images in layer
    /// order, and the child models collected while decoding; AddFrameClips later adds entries to
    /// the same Definition and Frames.
    /// </summary>
    public sealed record Result(
        Dictionary<string, object> Definition,
        SortedDictionary<int, SpriteFrame> Frames,
        Dictionary<int, RgbaImage[]> Layers,
        List<SpriteModelChild> Children);

    /// <summary>
    /// Runs one frame-composition task per independent index and restores
    /// synchronous first-exception behavior once every started task has finished.
    /// </summary>
    private static void Compose(int count, Action<int> compose)
    {
        try
        {
            // Parallel.For waits for iterations that have already started before it throws, so the
            // array slots the callers fill are no longer being written when control returns. A
            // count of 0 runs nothing.
            Parallel.For(0, count, compose);
        }
        catch (AggregateException exception)
        {
            // Rethrows the first exception in the flattened list and keeps its original stack
            // trace, so callers see a plain exception instead of an AggregateException.
            ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();
        }
    }

    private static IEnumerable<object> Markers(SpriteCue cue)
    {
        // Each cue kind yields zero or more event dictionaries, and all of them carry the cue's
        // tick.
        switch (cue.Kind)
        {
            case SpriteCueKind.Offset:
                Dictionary<string, object> offsetArguments = new()
                {
                    ["offset"] = new Dictionary<string, object>
                    {
                        ["x"] = cue.X,
                        ["y"] = cue.Y,
                        ["z"] = cue.Z
                    }
                };
                // A cue value of exactly 1 adds a mirror_x flag to the offset command.
                if (cue.Value == 1) offsetArguments.Add("mirror_x", true);
                yield return Command("actor.offset", offsetArguments);
                break;
            case SpriteCueKind.Tint:
                yield return Command("sprite.style", new Dictionary<string, object> { ["red"] = cue.X, ["green"] = cue.Y, ["blue"] = cue.Z });
                break;
            case SpriteCueKind.ResetFacing:
                yield return Command("sprite.style", new Dictionary<string, object> { ["transform_mirror"] = false });
                // Clears the mirror style before setting the facing angle to zero.
                yield return Command("actor.face", new Dictionary<string, object> { ["radians"] = 0 });
                break;
            case SpriteCueKind.Control:
                // Control cues become named markers rather than commands; for example, value 7
                // gives "sprite.control.7".
                yield return new Dictionary<string, object>
                {
                    ["tick"] = cue.Tick,
                    ["type"] = "marker",
                    ["name"] = $"sprite.control.{cue.Value}"
                };
                break;
            case SpriteCueKind.SpawnChild:
                // The child id is the cue value as four lowercase hex digits; for example, 42
                // gives "002a". The same string names the child, its track and its protection.
                string child = $"{cue.Value:x4}";
                yield return Command("actor.visible", new Dictionary<string, object> { ["child"] = child, ["visible"] = true });
                yield return Command("actor.transform_track", new Dictionary<string, object> { ["child"] = child, ["track_ref"] = child });
                yield return Command("actor.protect", new Dictionary<string, object> { ["child"] = child, ["protection_ref"] = child });
                break;
            case SpriteCueKind.ClearOwned:
                yield return Command("actor.clear_owned", new Dictionary<string, object>());
                break;
            case SpriteCueKind.Marker:
                yield return new Dictionary<string, object>
                {
                    ["tick"] = cue.Tick,
                    ["type"] = "marker",
                    ["name"] = cue.Value.ToString()
                };
                break;
            // Cue kinds without a case yield no events.
            default:
                break;
        }

        // Wraps a command type and its arguments in the event shape, stamped with the current
        // cue's tick.
        Dictionary<string, object> Command(string type, Dictionary<string, object> arguments) => new()
        {
            ["tick"] = cue.Tick, ["type"] = "command",
            ["command"] = new Dictionary<string, object> { ["type"] = type, ["args"] = arguments }
        };
    }
}
