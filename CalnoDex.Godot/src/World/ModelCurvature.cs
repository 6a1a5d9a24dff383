using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Finds the curved profiles of a welded model: the chains of open or creased edges that lie on
/// a circle (an arc, or a closed outline), or that turn smoothly without being circular (a
/// curve). A profile whose diameter the caller judges to enclose the scene is kept apart as an
/// enclosure. Each connected component is marked with the reason it stays exact: a flat ground
/// piece at least as wide as the ground size, or one with no profile at all. The classification
/// reads only its arguments, so it may run on a worker thread.
/// </summary>
internal static class ModelCurvature
{
    /// <summary>Faces meeting at more than this angle (degrees) form a crease.</summary>
    private const float CreaseDegrees = 20f;
    /// <summary>The largest turn (degrees) between neighbouring segments of a profile; a box
    /// outline turns further and is not curved.</summary>
    private const float ProfileTurnDegrees = 45f;
    /// <summary>How far (as a share of the radius) a vertex may lie off its fitted circle.</summary>
    private const float CircleTolerance = 0.02f;
    /// <summary>A face whose normal is at least this upright counts toward the ground.</summary>
    private const float GroundUpright = 0.98f;

    public static ModelCurvatureReport Classify(List<Vector3> positions, List<(int, int, int)> triangles,
        List<bool> eligible, float groundSize, Func<CurvedProfile, bool> encloses)
    {
        var report = new ModelCurvatureReport();
        int vertexCount = positions.Count;
        var normals = new Vector3[triangles.Count];
        var usable = new bool[triangles.Count];
        var parent = new int[vertexCount];
        for (int vertex = 0; vertex < vertexCount; vertex++) parent[vertex] = vertex;
        var edges = new Dictionary<(int, int), List<int>>();
        for (int face = 0; face < triangles.Count; face++)
        {
            var (a, b, c) = triangles[face];
            if ((uint)a >= vertexCount || (uint)b >= vertexCount || (uint)c >= vertexCount) continue;
            Union(parent, a, b);
            Union(parent, b, c);
            Vector3 cross = (positions[b] - positions[a]).Cross(positions[c] - positions[a]);
            // Degenerate faces join their component but take no part in the profiles.
            if (cross.LengthSquared() <= 1e-24f || a == b || b == c || c == a) continue;
            normals[face] = cross.Normalized();
            usable[face] = face < eligible.Count && eligible[face];
            if (!usable[face]) continue;
            report.EligibleFaces++;
            foreach (var (from, to) in new[] { (a, b), (b, c), (c, a) })
            {
                var key = from < to ? (from, to) : (to, from);
                if (!edges.TryGetValue(key, out var faces)) edges.Add(key, faces = new List<int>(2));
                faces.Add(face);
            }
        }

        // Components number in order of their first vertex.
        report.Component = new int[vertexCount];
        var componentOf = new Dictionary<int, int>();
        var used = new bool[vertexCount];
        foreach (var (a, b, c) in triangles)
            foreach (int vertex in new[] { a, b, c })
                if ((uint)vertex < vertexCount) used[vertex] = true;
        for (int vertex = 0; vertex < vertexCount; vertex++)
        {
            if (!used[vertex]) { report.Component[vertex] = -1; continue; }
            int root = Find(parent, vertex);
            if (!componentOf.TryGetValue(root, out int component))
            {
                componentOf.Add(root, component = componentOf.Count);
                report.Components.Add(ExactReason.NoProfile);
            }
            report.Component[vertex] = component;
        }

        // A flat, wide component is ground: it stays exact whatever profiles it has.
        if (groundSize > 0f)
        {
            int count = report.Components.Count;
            var upright = new bool[count];
            var faceCounts = new int[count];
            var low = new Vector2[count];
            var high = new Vector2[count];
            for (int component = 0; component < count; component++)
            {
                upright[component] = true;
                low[component] = Vector2.Inf;
                high[component] = -Vector2.Inf;
            }
            for (int face = 0; face < triangles.Count; face++)
            {
                var (a, b, c) = triangles[face];
                if ((uint)a >= vertexCount || !used[a]) continue;
                int component = report.Component[a];
                faceCounts[component]++;
                if (normals[face] != Vector3.Zero && Math.Abs(normals[face].Y) < GroundUpright) upright[component] = false;
                foreach (int vertex in new[] { a, b, c })
                {
                    if ((uint)vertex >= vertexCount) continue;
                    var flat = new Vector2(positions[vertex].X, positions[vertex].Z);
                    low[component] = low[component].Min(flat);
                    high[component] = high[component].Max(flat);
                }
            }
            for (int component = 0; component < count; component++)
            {
                Vector2 size = high[component] - low[component];
                if (!upright[component] || Math.Max(size.X, size.Y) < groundSize) continue;
                report.Components[component] = ExactReason.Ground;
                report.GroundFaces += faceCounts[component];
            }
        }

        // Open edges (one face) and creases make up the profile network.
        float crease = Mathf.Cos(Mathf.DegToRad(CreaseDegrees));
        var links = new Dictionary<int, List<int>>();
        foreach (var (key, faces) in edges)
        {
            bool feature = faces.Count == 1
                || faces.Count == 2 && normals[faces[0]].Dot(normals[faces[1]]) < crease;
            if (!feature) continue;
            Link(links, key.Item1, key.Item2);
            Link(links, key.Item2, key.Item1);
        }

        var visited = new HashSet<(int, int)>();
        var profileVertices = new HashSet<int>();
        foreach (var chain in Chains(links, visited))
        {
            if (Fit(positions, chain.Vertices, chain.Closed) is not { } profile) continue;
            if (encloses(profile))
            {
                report.Enclosures.Add(profile);
                continue;
            }
            report.Profiles.Add(profile);
            report.MaxSegmentTurn = Math.Max(report.MaxSegmentTurn, profile.SegmentTurn);
            foreach (int vertex in profile.Vertices)
            {
                profileVertices.Add(vertex);
                int component = report.Component[vertex];
                if (component >= 0 && report.Components[component] == ExactReason.NoProfile)
                    report.Components[component] = ExactReason.None;
            }
        }
        for (int face = 0; face < triangles.Count; face++)
        {
            var (a, b, c) = triangles[face];
            if (usable[face] && (profileVertices.Contains(a) || profileVertices.Contains(b) || profileVertices.Contains(c)))
                report.CurvedFaces++;
        }
        return report;
    }

    private static int Find(int[] parent, int vertex)
    {
        while (parent[vertex] != vertex)
        {
            parent[vertex] = parent[parent[vertex]];
            vertex = parent[vertex];
        }
        return vertex;
    }

    private static void Union(int[] parent, int first, int second)
    {
        int a = Find(parent, first), b = Find(parent, second);
        // The lower root wins, so component numbering does not depend on face order.
        if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
    }

    private static void Link(Dictionary<int, List<int>> links, int from, int to)
    {
        if (!links.TryGetValue(from, out var list)) links.Add(from, list = new List<int>(2));
        if (!list.Contains(to)) list.Add(to);
    }

    /// <summary>
    /// Walks the feature network into chains that run between ends and junctions (vertices not
    /// joined to exactly two others), then into the loops left over. Each edge is walked once.
    /// </summary>
    private static IEnumerable<(List<int> Vertices, bool Closed)> Chains(Dictionary<int, List<int>> links,
        HashSet<(int, int)> visited)
    {
        var starts = new List<int>(links.Keys);
        starts.Sort();
        foreach (bool loops in new[] { false, true })
            foreach (int start in starts)
            {
                // Open chains start at ends and junctions; loops have none and start anywhere.
                if (!loops && links[start].Count == 2) continue;
                foreach (int first in links[start])
                {
                    if (visited.Contains(Key(start, first))) continue;
                    var chain = new List<int> { start };
                    int previous = start, current = first;
                    visited.Add(Key(previous, current));
                    bool closed = false;
                    while (true)
                    {
                        if (current == start) { closed = true; break; }
                        chain.Add(current);
                        if (links[current].Count != 2) break;
                        int next = links[current][0] == previous ? links[current][1] : links[current][0];
                        if (visited.Contains(Key(current, next))) break;
                        visited.Add(Key(current, next));
                        previous = current;
                        current = next;
                    }
                    yield return (chain, closed);
                }
            }
    }

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Fits a profile to a chain: its plane by Newell's method, then a least-squares circle in
    /// that plane. A chain of at least four segments that turns by no more than the profile turn
    /// at any vertex is an arc (or closed outline) when every vertex lies on the circle, and a
    /// curve when it turns the same way throughout without being circular.
    /// </summary>
    private static CurvedProfile Fit(List<Vector3> positions, List<int> chain, bool closed)
    {
        int count = chain.Count;
        int segments = closed ? count : count - 1;
        if (segments < 4) return null;
        Vector3 centroid = Vector3.Zero;
        foreach (int vertex in chain) centroid += positions[vertex];
        centroid /= count;
        Vector3 normal = Vector3.Zero;
        for (int index = 0; index < count; index++)
        {
            if (!closed && index == count - 1) break;
            Vector3 a = positions[chain[index]] - centroid, b = positions[chain[(index + 1) % count]] - centroid;
            normal += a.Cross(b);
        }
        if (normal.LengthSquared() <= 1e-24f) return null;
        normal = normal.Normalized();

        // The largest turn and whether every turn goes the same way round the normal.
        float maxTurn = 0f;
        int sense = 0;
        bool steady = true;
        for (int index = closed ? 0 : 1; index < (closed ? count : count - 1); index++)
        {
            Vector3 before = positions[chain[index]] - positions[chain[(index - 1 + count) % count]];
            Vector3 after = positions[chain[(index + 1) % count]] - positions[chain[index]];
            if (before.IsZeroApprox() || after.IsZeroApprox()) return null;
            maxTurn = Math.Max(maxTurn, Mathf.RadToDeg(before.AngleTo(after)));
            int turn = Math.Sign(before.Cross(after).Dot(normal));
            if (turn != 0 && sense != 0 && turn != sense) steady = false;
            if (turn != 0) sense = turn;
        }
        if (maxTurn > ProfileTurnDegrees) return null;

        Vector3 u = (positions[chain[0]] - centroid).Slide(normal);
        if (u.IsZeroApprox()) u = normal.Cross(Mathf.Abs(normal.Y) < 0.9f ? Vector3.Up : Vector3.Right);
        u = u.Normalized();
        Vector3 v = normal.Cross(u);
        // Kasa's fit: x^2 + y^2 + D x + E y + F = 0 in least squares.
        double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, sxz = 0, syz = 0, sz = 0;
        foreach (int vertex in chain)
        {
            Vector3 offset = positions[vertex] - centroid;
            double x = offset.Dot(u), y = offset.Dot(v), z = x * x + y * y;
            sxx += x * x; sxy += x * y; syy += y * y; sx += x; sy += y;
            sxz += x * z; syz += y * z; sz += z;
        }
        var system = new double[3, 4]
        {
            { sxx, sxy, sx, -sxz },
            { sxy, syy, sy, -syz },
            { sx, sy, count, -sz },
        };
        CurvedProfile profile = null;
        if (Solve(system) is { } solution)
        {
            double cx = -solution[0] / 2, cy = -solution[1] / 2;
            double squared = cx * cx + cy * cy - solution[2];
            if (squared > 0)
            {
                float radius = (float)Math.Sqrt(squared);
                Vector3 centre = centroid + u * (float)cx + v * (float)cy;
                bool circular = true;
                foreach (int vertex in chain)
                {
                    Vector3 offset = positions[vertex] - centre;
                    float height = offset.Dot(normal);
                    float off = Math.Abs((offset - normal * height).Length() - radius);
                    if (Math.Abs(height) > CircleTolerance * radius + 1e-4f || off > CircleTolerance * radius + 1e-4f)
                    {
                        circular = false;
                        break;
                    }
                }
                if (circular)
                    profile = new CurvedProfile(centre, normal, radius, maxTurn,
                        closed ? CurvedProfileKind.Outline : CurvedProfileKind.Arc, closed, chain.ToArray(), Segments(chain, closed));
            }
        }
        if (profile == null && steady && sense != 0)
        {
            float mean = 0f;
            foreach (int vertex in chain) mean += (positions[vertex] - centroid).Length();
            profile = new CurvedProfile(centroid, normal, mean / count, maxTurn, CurvedProfileKind.Curve, closed,
                chain.ToArray(), Segments(chain, closed));
        }
        return profile;
    }

    private static (int A, int B)[] Segments(List<int> chain, bool closed)
    {
        var segments = new (int A, int B)[closed ? chain.Count : chain.Count - 1];
        for (int index = 0; index < segments.Length; index++)
            segments[index] = (chain[index], chain[(index + 1) % chain.Count]);
        return segments;
    }

    /// <summary>Gaussian elimination with partial pivoting on a 3 by 4 augmented matrix; null when
    /// the system is singular.</summary>
    private static double[] Solve(double[,] m)
    {
        for (int column = 0; column < 3; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < 3; row++)
                if (Math.Abs(m[row, column]) > Math.Abs(m[pivot, column])) pivot = row;
            if (Math.Abs(m[pivot, column]) < 1e-12) return null;
            for (int k = 0; k < 4; k++) (m[column, k], m[pivot, k]) = (m[pivot, k], m[column, k]);
            for (int row = 0; row < 3; row++)
            {
                if (row == column) continue;
                double factor = m[row, column] / m[column, column];
                for (int k = column; k < 4; k++) m[row, k] -= factor * m[column, k];
            }
        }
        return new[] { m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2] };
    }
}
