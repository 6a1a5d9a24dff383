/*
 * Turns a rig animation request, given either as a JSON element or as a Godot dictionary, into a
 * RigAnimation holding clips, blend and start settings, pose steps, node tracks and root-motion
 * samples. The JSON loader refuses unknown keys and fails by throwing, either its own
 * ArgumentException or the exceptions JsonElement raises for missing or mistyped values. The
 * dictionary loader returns Error.InvalidData instead, and may leave a partly filled request in
 * its out parameter. Both loaders send every node track through LoadNodeTrack; the dictionary path
 * first turns each Variant into plain values with Plain and serializes them to JSON.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Holds one parsed request. Any key the input leaves out keeps its field default: empty arrays,
/// Xyz order and zero or false values. RootDeltas stays null unless root motion is supplied.
/// </summary>
public sealed class RigAnimation
{
    /// <summary>
    /// Clip names in input order. The JSON path accepts an empty list, while the dictionary path
    /// refuses one.
    /// </summary>
    public string[] Clips = [];
    public bool Stop;
    public bool Loop;
    /// <summary>
    /// In the dictionary path a negative value is clamped to zero, so -3 becomes 0. The JSON path
    /// stores the value as given.
    /// </summary>
    public float BlendTicks;
    public float StartSeconds;
    /// <summary>True when a new selection starts from the live Euler pose.</summary>
    public bool PoseTransition;
    public bool PoseRelative;
    public RigPoseStep[] PoseSteps = [];
    public EulerOrder RotationOrder = EulerOrder.Xyz;
    public RigNodeTrackRequest[] NodeTracks = [];
    /// <summary>Root-motion samples in native body axis space.</summary>
    public Vector3[] RootDeltas;
    /// <summary>
    /// Ticks per root sample. It is always above zero when RootDeltas is set, and stays 0
    /// otherwise.
    /// </summary>
    public float RootPeriod;
    public float RootHeading;
    public bool RootLoop;
    internal StringName[] Names = [];
    internal StringName[] PoseTargets = [];
    /// <summary>
    /// Create a detached, schema-checked native request. No content holding,
    /// ownership, actor lookup or reachable action is involved.
    /// </summary>
    public static RigAnimation Load(JsonElement args, bool stop = false)
    {
        // When stop is true, every key except "actor" is refused, so {"actor": 1, "loop": true}
        // throws. When stop is false, the listed animation keys are also allowed.
        foreach (var property in args.EnumerateObject())
            if (property.Name != "actor"
                && (stop || property.Name is not ("clips" or "loop" or "blend_ticks" or "root_motion"
                    or "node_tracks" or "start_seconds" or "pose_relative" or "pose_transition"
                    or "pose_steps" or "rotation_order")))
                throw new ArgumentException($"Unbound rig animation argument: {property.Name}");
        var animation = new RigAnimation { Stop = stop };
        // A stop request carries only the flag, so clips and all other settings keep their
        // defaults.
        if (stop)
            return animation;
        // GetProperty throws KeyNotFoundException when "clips" is absent, so the clip list is
        // required on this path.
        var clips = args.GetProperty("clips");
        animation.Clips = new string[clips.GetArrayLength()];
        for (var i = 0; i < animation.Clips.Length; i++)
            animation.Clips[i] = clips[i].GetString() ?? throw new ArgumentException("A rig clip cannot be null.");
        // An absent key means false. A present value that is not a JSON boolean throws from
        // GetBoolean.
        animation.Loop = args.TryGetProperty("loop", out var loop) && loop.GetBoolean();
        animation.BlendTicks = args.TryGetProperty("blend_ticks", out var blend) ? blend.GetSingle() : 0f;
        animation.StartSeconds = args.TryGetProperty("start_seconds", out var start) ? start.GetSingle() : 0f;
        animation.PoseTransition = args.TryGetProperty("pose_transition", out var transition) && transition.GetBoolean();
        animation.PoseRelative = args.TryGetProperty("pose_relative", out var relative) && relative.GetBoolean();
        // Only "xyz" and "yxz" are accepted. An absent key falls back to Xyz.
        animation.RotationOrder = args.TryGetProperty("rotation_order", out var order)
            ? order.GetString() switch { "xyz" => EulerOrder.Xyz, "yxz" => EulerOrder.Yxz,
                _ => throw new ArgumentException("Invalid rig Euler order.") }
            : EulerOrder.Xyz;
        if (args.TryGetProperty("pose_steps", out var step))
        {
            animation.PoseSteps = new RigPoseStep[step.GetArrayLength()];
            var k = 0;
            foreach (var element in step.EnumerateArray())
            {
                // Each step object is checked against its own key set before any value is read.
                foreach (var property in element.EnumerateObject())
                    if (property.Name is not ("target" or "ticks" or "limit" or "relative"
                            or "rotation_order"))
                        throw new ArgumentException("Unbound rig pose step argument.");
                var ticks = element.TryGetProperty("ticks", out var tick) ? tick.GetSingle() : 0f;
                // A step's order does not inherit the animation's RotationOrder; an absent key
                // gives Xyz.
                var order2 = element.TryGetProperty("rotation_order", out var rotation)
                    ? rotation.GetString() switch
                    {
                        "xyz" => EulerOrder.Xyz,
                        "yxz" => EulerOrder.Yxz,
                        _ => throw new ArgumentException("Invalid pose step Euler order.")
                    }
                    : EulerOrder.Xyz;
                // The array was sized from GetArrayLength, so k fills every slot in order. A
                // missing target becomes an empty string, and a missing limit copies ticks, so
                // {"ticks": 4} gives limit 4.
                animation.PoseSteps[k++] = new RigPoseStep(
                    element.TryGetProperty("target", out var target) ? target.GetString() : "",
                    ticks,
                    element.TryGetProperty("limit", out var limit) ? limit.GetSingle() : ticks,
                    element.TryGetProperty("relative", out var rel) && rel.GetBoolean(),
                    order2);
            }
        }
        if (args.TryGetProperty("node_tracks", out var trackArray))
        {
            animation.NodeTracks = new RigNodeTrackRequest[trackArray.GetArrayLength()];
            var trackIndex = 0;
            foreach (var track in trackArray.EnumerateArray())
                animation.NodeTracks[trackIndex++] = LoadNodeTrack(track);
        }
        if (args.TryGetProperty("root_motion", out var root))
        {
            // Root motion has its own key set; any extra key throws with its name.
            foreach (var property in root.EnumerateObject())
                if (property.Name is not ("deltas" or "ticks_per_sample" or "heading_offset" or "loop"))
                    throw new ArgumentException($"Unbound rig root-motion property: {property.Name}");
            var deltas = root.GetProperty("deltas");
            animation.RootDeltas = new Vector3[deltas.GetArrayLength()];
            for (var i = 0; i < animation.RootDeltas.Length; i++)
            {
                var triple = deltas[i];
                // Every sample must be an array of exactly three numbers, read as x, y, z.
                if (triple.GetArrayLength() != 3) throw new ArgumentException("Root motion needs three coordinates.");
                animation.RootDeltas[i] = new Vector3(triple[0].GetSingle(), triple[1].GetSingle(), triple[2].GetSingle());
            }
            // The period defaults to one tick per sample. The check below runs after the samples
            // are read, so an empty deltas array is refused only here.
            animation.RootPeriod = root.TryGetProperty("ticks_per_sample", out var period) ? period.GetSingle() : 1f;
            if (animation.RootDeltas.Length == 0 || animation.RootPeriod <= 0f)
                throw new ArgumentException("Root motion needs samples and a positive period.");
            animation.RootHeading = root.TryGetProperty("heading_offset", out var heading) ? heading.GetSingle() : 0f;
            animation.RootLoop = root.TryGetProperty("loop", out var rootLoop) && rootLoop.GetBoolean();
        }
        return animation;
    }
    /// <summary>Create one native node track without exposing a Resource or callable.</summary>
    public static RigNodeTrackRequest LoadNodeTrack(JsonElement track)
    {
        // Both track loaders share this list of allowed keys.
        foreach (var property in track.EnumerateObject())
            if (property.Name is not ("node" or "channel" or "quantum" or "curve" or "start" or "steps"
                    or "end" or "period" or "relative_start" or "rotation_order" or "relative_end" or "continue"))
                throw new ArgumentException($"Unbound rig node track argument: {property.Name}");
        static Vector3 Triple(JsonElement value)
        {
            if (value.GetArrayLength() != 3)
                throw new ArgumentException("A rig node track value needs three components.");
            return new Vector3(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
        }
        // node, channel, curve, start, end and steps are read with GetProperty, so each is
        // required.
        var node = track.GetProperty("node").GetString()
            ?? throw new ArgumentException("A rig node track needs a node.");
        var channel = track.GetProperty("channel").GetString() switch
        {
            "rotation" => RigNodeChannel.Rotation,
            "position" => RigNodeChannel.Position,
            "scale" => RigNodeChannel.Scale,
            _ => throw new ArgumentException("Invalid rig node track channel.")
        };
        var curve = track.GetProperty("curve").GetString() switch
        {
            "linear" => RigNodeCurve.Linear,
            "approach" => RigNodeCurve.Approach,
            "accelerate" => RigNodeCurve.Accelerate,
            _ => throw new ArgumentException("Invalid rig node track curve.")
        };
        var start = Triple(track.GetProperty("start"));
        var end = Triple(track.GetProperty("end"));
        var steps = track.GetProperty("steps").GetInt32();
        // An absent period means one tick, and an absent quantum means 0.
        var period = track.TryGetProperty("period", out var rawPeriod) ? rawPeriod.GetInt32() : 1;
        var relativeStart = track.TryGetProperty("relative_start", out var relative) && relative.GetBoolean();
        var relativeEnd = track.TryGetProperty("relative_end", out var relativeTo) && relativeTo.GetBoolean();
        var continueCurve = track.TryGetProperty("continue", out var continues) && continues.GetBoolean();
        var order = track.TryGetProperty("rotation_order", out var rawOrder)
            ? rawOrder.GetString() switch
            {
                "xyz" => EulerOrder.Xyz,
                "yxz" => EulerOrder.Yxz,
                _ => throw new ArgumentException("Invalid rig node track Euler order.")
            }
            : EulerOrder.Xyz;
        var request = new RigNodeTrackRequest(node, channel, curve, start, end, steps, period,
            relativeStart, relativeEnd, continueCurve, order,
            track.TryGetProperty("quantum", out var quantum) ? quantum.GetSingle() : 0f);
        // This validates the built request. For example, steps 0, period 0, a NaN start component
        // or quantum -0.5 each throw.
        if (request.Steps < 1 || request.Period < 1 || !request.Start.IsFinite() || !request.End.IsFinite()
                || !float.IsFinite(request.Quantum) || request.Quantum < 0f)
            throw new ArgumentException("Invalid rig node track length, clock, value or unit.");
        return request;
    }
    /// <summary>
    /// Create a detached, schema-checked native request. No content holding,
    /// ownership, actor lookup or reachable action is involved.
    /// </summary>
    public static Error Load(Godot.Collections.Dictionary args, bool stop,
        out RigAnimation request)
    {
        // The out request is assigned before any check, so callers get a non-null object even when
        // an error is returned.
        request = new RigAnimation { Stop = stop };
        if (stop) return Error.Ok;
        // GetValueOrDefault yields a Nil Variant for a missing key, so an absent clip list fails
        // this type check.
        if (args.GetValueOrDefault("clips").VariantType != Variant.Type.Array)
            return Error.InvalidData;
        using var clips = args["clips"].AsGodotArray();
        if (clips.Count == 0) return Error.InvalidData;
        request.Clips = new string[clips.Count];
        for (var i = 0; i < clips.Count; i++) request.Clips[i] = clips[i].AsString();
        request.Loop = args.GetValueOrDefault("loop", false).AsBool();
        request.BlendTicks = Math.Max(0f, args.GetValueOrDefault("blend_ticks", 0).AsSingle());
        request.StartSeconds = Math.Max(0f, args.GetValueOrDefault("start_seconds", 0).AsSingle());
        request.PoseTransition = args.GetValueOrDefault("pose_transition", false).AsBool();
        request.PoseRelative = args.GetValueOrDefault("pose_relative", false).AsBool();
        // The order string is checked before it is mapped, so any value other than the two names
        // returns InvalidData.
        var order = args.GetValueOrDefault("rotation_order", "xyz").AsString();
        if (order != "xyz" && order != "yxz") return Error.InvalidData;
        request.RotationOrder = order == "xyz" ? EulerOrder.Xyz : EulerOrder.Yxz;
        if (args.TryGetValue("pose_steps", out var poses))
        {
            using var steps = poses.AsGodotArray();
            request.PoseSteps = new RigPoseStep[steps.Count];
            var stepIndex = 0;
            foreach (var variant in steps)
            {
                // Unlike the JSON path, unknown step keys are ignored here. A missing limit
                // defaults to the ticks value read just above.
                using var step = variant.AsGodotDictionary();
                var ticks = step.GetValueOrDefault("ticks", 0).AsSingle();
                var stepOrder = step.GetValueOrDefault("rotation_order", "xyz").AsString();
                if (stepOrder != "xyz" && stepOrder != "yxz") return Error.InvalidData;
                request.PoseSteps[stepIndex++] = new RigPoseStep(
                    step.GetValueOrDefault("target", "").AsString(), ticks,
                    step.GetValueOrDefault("limit", ticks).AsSingle(),
                    step.GetValueOrDefault("relative", false).AsBool(),
                    stepOrder == "xyz" ? EulerOrder.Xyz : EulerOrder.Yxz);
            }
        }
        // Each track goes through the JSON path's LoadNodeTrack, so both paths take and refuse
        // the same tracks.
        if (args.TryGetValue("node_tracks", out var tracks))
        {
            if (tracks.VariantType != Variant.Type.Array) return Error.InvalidData;
            using var list = tracks.AsGodotArray();
            request.NodeTracks = new RigNodeTrackRequest[list.Count];
            try
            {
                for (var i = 0; i < list.Count; i++)
                    request.NodeTracks[i] = LoadNodeTrack(JsonSerializer.SerializeToElement(Plain(list[i])));
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException
                or KeyNotFoundException or FormatException)
            {
                return Error.InvalidData;
            }
        }
        if (args.TryGetValue("root_motion", out var root))
        {
            if (root.VariantType != Variant.Type.Dictionary) return Error.InvalidData;
            using var motion = root.AsGodotDictionary();
            // A missing loop key defaults to a bool, so it passes. A present loop of any other
            // type returns InvalidData.
            if (motion.GetValueOrDefault("deltas").VariantType != Variant.Type.Array
                    || motion.GetValueOrDefault("loop", false).VariantType != Variant.Type.Bool)
                return Error.InvalidData;
            using var deltas = motion["deltas"].AsGodotArray();
            if (deltas.Count == 0) return Error.InvalidData;
            // The defaults are one tick per sample and a zero heading.
            var period = motion.GetValueOrDefault("ticks_per_sample", 1);
            var heading = motion.GetValueOrDefault("heading_offset", 0d);
            // Both values must be Int or Float Variants that are finite as float. The period must
            // also be above zero, so 0 or -1 is refused.
            if ((period.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(period.AsSingle()) || period.AsSingle() <= 0f)
                    || (heading.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(heading.AsSingle())))
                return Error.InvalidData;
            request.RootPeriod = period.AsSingle();
            request.RootHeading = heading.AsSingle();
            request.RootLoop = motion.GetValueOrDefault("loop", false).AsBool();
            request.RootDeltas = new Vector3[deltas.Count];
            for (var i = 0; i < deltas.Count; i++)
            {
                // Each sample must be an array of three finite numbers. For example, [1, 0.5, "x"]
                // returns InvalidData and leaves the remaining samples at zero.
                if (deltas[i].VariantType != Variant.Type.Array) return Error.InvalidData;
                using var coordinates = deltas[i].AsGodotArray();
                if (coordinates.Count != 3) return Error.InvalidData;
                foreach (var coordinate in coordinates)
                    if (coordinate.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(coordinate.AsSingle()))
                        return Error.InvalidData;
                request.RootDeltas[i] = new Vector3(
                    coordinates[0].AsSingle(), coordinates[1].AsSingle(), coordinates[2].AsSingle());
            }
        }
        return Error.Ok;
    }
    /// <summary>A Variant as the plain value that JSON writes; any other type gives its string.</summary>
    private static object? Plain(Variant value) => value.VariantType switch
    {
        Variant.Type.Nil => null,
        Variant.Type.Bool => value.AsBool(),
        Variant.Type.Int => value.AsInt64(),
        Variant.Type.Float => value.AsDouble(),
        Variant.Type.Array => value.AsGodotArray().Select(Plain).ToArray(),
        Variant.Type.Dictionary => value.AsGodotDictionary().ToDictionary(entry => entry.Key.AsString(), entry => Plain(entry.Value)),
        _ => value.AsString(),
    };
    /// <summary>
    /// Reads a three-element JSON array as a Vector3 and throws ArgumentException for any other
    /// length.
    /// </summary>
    internal static Vector3 ReadTriple(JsonElement value)
    {
        if (value.GetArrayLength() != 3)
            throw new ArgumentException("A rig node track value needs three components.");
        return new Vector3(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
    }
}
