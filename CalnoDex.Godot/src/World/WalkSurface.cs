/*
 * Holds a triangle mesh and queries it in the XZ plane. The constructor checks each triangle and
 * files it into 4-unit grid cells by its padded bounding box; Load builds the mesh from nested
 * Godot collections. Project finds the surface height under a point, and Constrain slides a
 * movement segment across neighbouring triangles until it would enter a blocked one. Project
 * reuses one candidate queue and one visited-stamp array, so its calls must not overlap.
 */
using System;
using Godot;
using System.Collections.Generic;

namespace CalnoDex.World;

public sealed class WalkSurface
{
    public bool BlocksUnwalkable { get; set; } = true;
    /// <summary>
    /// Maps grid cell (floor(x/4), floor(z/4)) to the indices of every triangle whose padded
    /// bounding box touches it.
    /// </summary>
    private readonly Dictionary<Vector2I, List<int>> _cells = new();
    private readonly Queue<int> _candidates;
    /// <summary>
    /// Holds, per triangle, the generation that last visited it; Project bumps _generation instead
    /// of clearing this array on each call.
    /// </summary>
    private readonly uint[] _visited;
    private uint _generation;

    public Vector3[] Vertices { get; }
    public WalkTriangle[] Triangles { get; }

    public WalkSurface(Vector3[] vertices, WalkTriangle[] triangles)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(triangles);
        Vertices = vertices;
        Triangles = triangles;
        _candidates = new(triangles.Length);
        _visited = new uint[triangles.Length];
        for (int index = 0; index < triangles.Length; index++)
        {
            WalkTriangle t = triangles[index];
            // Project and Constrain read Neighbours[e] as the triangle across the edge from corner
            // e to corner e+1.
            if (t.Vertices.Length != 3 || t.Neighbours.Length != 3)
                throw new ArgumentException("Walk triangles need three corners and neighbours.", nameof(triangles));
            foreach (int corner in t.Vertices) if ((uint)corner >= vertices.Length) throw new ArgumentException("Walk triangle references a missing vertex.", nameof(triangles));
            Vector3 A = vertices[t.Vertices[0]], B = vertices[t.Vertices[1]], C = vertices[t.Vertices[2]];
            // Pads the bounding box by a tiny fraction of the longest edge, so a point on a cell
            // boundary still finds the triangle; for example, X from 3.9 to 8.1 fills cell columns
            // 0 through 2.
            float epsilon = Math.Max(A.DistanceTo(B), Math.Max(A.DistanceTo(C), B.DistanceTo(C))) * 0.00001f + 0.000001f;
            Vector2I minimum = new(Mathf.FloorToInt((Math.Min(A.X, Math.Min(B.X, C.X)) - epsilon) / 4f), Mathf.FloorToInt((Math.Min(A.Z, Math.Min(B.Z, C.Z)) - epsilon) / 4f));
            Vector2I maximum = new(Mathf.FloorToInt((Math.Max(A.X, Math.Max(B.X, C.X)) + epsilon) / 4f), Mathf.FloorToInt((Math.Max(A.Z, Math.Max(B.Z, C.Z)) + epsilon) / 4f));
            for (int z = minimum.Y; z <= maximum.Y; z++) for (int x = minimum.X; x <= maximum.X; x++)
            {
                Vector2I key = new(x, z);
                if (!_cells.TryGetValue(key, out List<int>? list)) _cells[key] = list = [];
                list.Add(index);
            }
        }
    }

    public bool Passable(int index) => Triangles[index].Walkable || !BlocksUnwalkable;

    /// <summary>
    /// Only each triangle's "vertices" entry is required. Neighbours default to -1 (none), regions
    /// to none, masks and flags to 0 or false, and walkable to true. Every Godot collection taken
    /// out is disposed, and the constructor then validates the result.
    /// </summary>
    public static WalkSurface Load(Godot.Collections.Dictionary layer)
    {
        var vertexRows = layer["vertices"].AsGodotArray();
        Vector3[] vertices;
        try
        {
            vertices = new Vector3[vertexRows.Count];
            for (int index = 0; index < vertices.Length; index++)
            {
                using var row = vertexRows[index].AsGodotArray();
                vertices[index] = new(row[0].AsSingle(), row[1].AsSingle(), row[2].AsSingle());
            }
        }
        finally
        {
            vertexRows.Dispose();
        }
        var triangleRows = layer["triangles"].AsGodotArray();
        try
        {
            var triangles = new WalkTriangle[triangleRows.Count];
            for (int index = 0; index < triangles.Length; index++)
            {
                using var dictionary = triangleRows[index].AsGodotDictionary();
                var cornerArray = dictionary["vertices"].AsGodotArray();
                try
                {
                    var neighbourArray = dictionary.GetValueOrDefault("neighbours", new Godot.Collections.Array { -1, -1, -1 }).AsGodotArray();
                    try
                    {
                        var regionArray = dictionary.GetValueOrDefault("regions", new Godot.Collections.Array()).AsGodotArray();
                        try
                        {
                            var regions = new SurfaceRegion[regionArray.Count];
                            for (int regionIndex = 0; regionIndex < regions.Length; regionIndex++)
                            {
                                using var region = regionArray[regionIndex].AsGodotDictionary();
                                var originArray = region["origin"].AsGodotArray();
                            try
                            {
                                var normalArray = region["normal"].AsGodotArray();
                                try
                    {
                        regions[regionIndex] = new(new Vector2(originArray[0].AsSingle(), originArray[1].AsSingle()),
                            new Vector2(normalArray[0].AsSingle(), normalArray[1].AsSingle()), region.GetValueOrDefault("positive_blocked", 0).AsInt32(), region.GetValueOrDefault("negative_blocked", 0).AsInt32());
                    }
                                finally
                                {
                                    normalArray.Dispose();
                                }
                            }
                                finally { originArray.Dispose(); }
                            }
                            SurfacePush push = default;
                            if (dictionary.TryGetValue("surface_push", out var pushValue))
                            {
                                using var pushData = pushValue.AsGodotDictionary();
                                // A triangle without "surface_push" keeps the default push;
                                // grounded defaults to true and airborne to false.
                                push = new(pushData["speed"].AsSingle(), pushData["heading"].AsSingle(), pushData.GetValueOrDefault("grounded", true).AsBool(), pushData.GetValueOrDefault("airborne", false).AsBool());
                            }
                            triangles[index] = new(new[] { cornerArray[0].AsInt32(), cornerArray[1].AsInt32(), cornerArray[2].AsInt32() },
                                new[] { neighbourArray[0].AsInt32(), neighbourArray[1].AsInt32(), neighbourArray[2].AsInt32() }, dictionary.GetValueOrDefault("walkable", true).AsBool(),
                                dictionary.GetValueOrDefault("blocked_classes", 0).AsInt32(), dictionary.GetValueOrDefault("jump_uphill", false).AsBool(),
                                dictionary.GetValueOrDefault("jump_blocked_classes", 0).AsInt32(), regions, dictionary.GetValueOrDefault("material_index", 0).AsInt32(), dictionary.GetValueOrDefault("slide_speed", 0f).AsSingle(), push);
                        }
                        finally { regionArray.Dispose(); }
                    }
                    finally { neighbourArray.Dispose(); }
                }
                finally
                {
                    cornerArray.Dispose();
                }
            }
            return new(vertices, triangles) { BlocksUnwalkable = layer.GetValueOrDefault("unwalkable_blocks", true).AsBool() };
        }
        finally
        {
            triangleRows.Dispose();
        }
    }

    /// <summary>
    /// Returns the hit with the smallest vertical distance to the point, or Missing. With no start
    /// triangle, only the point's grid cell is searched. With a start triangle, the search walks
    /// neighbour links toward the point and returns the first acceptable triangle containing it.
    /// </summary>
    public SurfaceHit Project(Vector3 point, int startTriangle = -1, SurfaceConstraints? movement = null)
    {
        _candidates.Clear();
        // When the counter wraps to 0 the stamps are cleared, so stale ones cannot match the new
        // generation.
        if (++_generation == 0) { Array.Clear(_visited); _generation = 1; }
        if (startTriangle >= Triangles.Length) return SurfaceHit.Missing;
        // A negative start with no grid cell under the point leaves the queue empty, so the result
        // is Missing.
        if (startTriangle < 0 && _cells.TryGetValue(new(Mathf.FloorToInt(point.X / 4f), Mathf.FloorToInt(point.Z / 4f)), out List<int>? cell))
            foreach (int candidate in cell) _candidates.Enqueue(candidate);
        else if (startTriangle >= 0) _candidates.Enqueue(startTriangle);
        SurfaceHit best = SurfaceHit.Missing;
        float bestHeightDifference = float.PositiveInfinity;
        int movementClass = movement?.Class ?? 0;
        bool ignoreMaterial = movement?.IgnoreMaterial ?? false;
        while (_candidates.Count > 0)
        {
            int index = _candidates.Dequeue();
            // Skips out-of-range indices and triangles already tested in this call, which also
            // keeps walks from cycling.
            if ((uint)index >= Triangles.Length || _visited[index] == _generation) continue;
            _visited[index] = _generation;
            ref WalkTriangle triangle = ref Triangles[index];
            bool invertWalkable = movement?.InvertWalkable ?? false;
            // InvertWalkable flips the test so only triangles not marked walkable pass. Any shared
            // bit between BlockedClasses and the movement class rejects the triangle, so class 0
            // is never blocked. A rejected triangle queues no neighbour, which ends a walk.
            if (!ignoreMaterial && ((invertWalkable ? triangle.Walkable : !Passable(index)) || (triangle.BlockedClasses & movementClass) != 0)) continue;
            Vector3 A = Vertices[triangle.Vertices[0]], B = Vertices[triangle.Vertices[1]], C = Vertices[triangle.Vertices[2]];
            float denominator = (B.Z - C.Z) * (A.X - C.X) + (C.X - B.X) * (A.Z - C.Z);
            if (Math.Abs(denominator) < 0.000001f) continue;
            // These are the barycentric weights of A and B in XZ, and C takes the rest. The height
            // blends the corner Y values by these weights.
            float a = ((B.Z - C.Z) * (point.X - C.X) + (C.X - B.X) * (point.Z - C.Z)) / denominator;
            float b = ((C.Z - A.Z) * (point.X - C.X) + (A.X - C.X) * (point.Z - C.Z)) / denominator;
            Vector3 weights = new(a, b, 1f - a - b);
            float height = A.Y * weights.X + B.Y * weights.Y + C.Y * weights.Z;
            // Without AllowUphill, a JumpUpHill triangle whose surface here lies above the point
            // is rejected.
            if (!ignoreMaterial && movement is { } constrainedMovement && !constrainedMovement.AllowUphill && triangle.JumpUpHill && height > point.Y + 0.00001f) continue;
            bool inside = Math.Min(weights.X, Math.Min(weights.Y, weights.Z)) >= -0.00001f;
            bool blockedRegion = false;
            if (!ignoreMaterial) foreach (ref SurfaceRegion region in triangle.Regions.AsSpan())
            {
                Vector2 relative = new(point.X - region.Origin.X, point.Z - region.Origin.Y);
                // The point's side of the region line picks the mask: normal·offset > 0 uses
                // Positive, otherwise Negative.
                if (((relative.Dot(region.Normal) > 0 ? region.Positive : region.Negative) & movementClass) != 0) { blockedRegion = true; break; }
            }
            // With stacked surfaces the nearest height wins; for example, a point at Y 5 over
            // floors at 0 and 4.5 snaps to 4.5.
            if (inside && !blockedRegion && Math.Abs(point.Y - height) < bestHeightDifference)
            {
                bestHeightDifference = Math.Abs(point.Y - height);
                best = new(true, new(point.X, height, point.Z), index);
            }
            if (inside && !blockedRegion && startTriangle >= 0) return best;
            if (!inside && startTriangle >= 0)
            {
                // The smallest weight marks the corner the point lies farthest beyond. The edge
                // opposite corner k is edge (k+1)%3, so the walk moves to that neighbour.
                int outside = weights.X <= weights.Y && weights.X <= weights.Z ? 0 : weights.Y <= weights.Z ? 1 : 2;
                int next = triangle.Neighbours[(outside + 1) % 3];
                if (next >= 0) _candidates.Enqueue(next);
            }
        }
        return best;
    }

    /// <summary>
    /// Locates origin with Project, then repeatedly moves through the first edge the remaining
    /// segment crosses. It returns the destination if reached, or the crossing where the path would
    /// leave for a blocked triangle.
    /// </summary>
    public SurfaceHit Constrain(Vector3 origin, Vector3 destination, bool invertWalkable = false)
    {
        SurfaceHit start = Project(origin, -1, new SurfaceConstraints(0, false, true, invertWalkable));
        if (!start.Ok) return SurfaceHit.Missing;
        int index = start.Triangle;
        Vector3 current = origin;
        // Allows three steps per triangle plus one; running out returns Missing.
        for (int guard = 0; guard < Triangles.Length * 3 + 1; guard++)
        {
            ref WalkTriangle triangle = ref Triangles[index];
            Vector3 A = Vertices[triangle.Vertices[0]], B = Vertices[triangle.Vertices[1]], C = Vertices[triangle.Vertices[2]];
            float orientation = (B.X - A.X) * (C.Z - A.Z) - (B.Z - A.Z) * (C.X - A.X);
            if (Math.Abs(orientation) < 0.000001f) return SurfaceHit.Missing;
            // Normalises winding, so a negative side value always means outside the edge.
            float side = orientation > 0 ? 1f : -1f;
            float earliest = 2;
            int crossing = -1;
            for (int edge = 0; edge < 3; edge++)
            {
                Vector3 a = Vertices[triangle.Vertices[edge]], b = Vertices[triangle.Vertices[(edge + 1) % 3]];
                float currentSide = ((b.X - a.X) * (destination.Z - a.Z) - (b.Z - a.Z) * (destination.X - a.X)) * side;
                if (currentSide >= -0.00001f) continue;
                // Gives the fraction of current→destination at which the edge line is crossed,
                // with a current point already outside clamped to 0. For example, previous 0.3 and
                // destination −0.1 give 0.3 / 0.4 = 0.75.
                float previousSide = ((b.X - a.X) * (current.Z - a.Z) - (b.Z - a.Z) * (current.X - a.X)) * side, amount = Math.Max(0, previousSide) / (Math.Max(0, previousSide) - currentSide);
                if (amount < earliest) { earliest = amount; crossing = edge; }
            }
            if (crossing < 0) return new(true, destination, index);
            Vector3 intersection = current.Lerp(destination, earliest);
            // The returned height is the destination's Y, not the surface height at the crossing.
            intersection.Y = destination.Y;
            int next = triangle.Neighbours[crossing];
            // Stops at the crossing when there is no neighbour (−1 fails the uint check) or when
            // the neighbour's Walkable equals invertWalkable. This reads Walkable directly,
            // without BlocksUnwalkable.
            if ((uint)next >= Triangles.Length || Triangles[next].Walkable == invertWalkable) return new(true, intersection, index);
            index = next;
            current = intersection;
        }
        return SurfaceHit.Missing;
    }
}
