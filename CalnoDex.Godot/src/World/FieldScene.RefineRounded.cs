/*
 * Refines a triangle model into one Godot SurfaceArrays per surface. It first snaps vertices onto
 * exact circle profiles from the curvature report and tags triangles that span a tube between two
 * coaxial circles. It can then derive smoothed corner normals for a band of triangles along the
 * profiles, and runs repeated midpoint subdivision rounds. Each round rebuilds its edge tables
 * from the current triangles and creates one new vertex per split edge, placed by a circle, tube,
 * Bezier or Loop rule. It then splits triangles by how many of their edges were split and swaps in
 * new position, triangle and circle-edge collections for the next round. The final triangles are
 * written out as non-indexed arrays grouped by surface.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CalnoDex.World
{
    public partial class FieldScene : Node3D, IFieldPresentation
    {
        /// <summary>
        /// Returns Error.Ok with one SurfaceArrays per surface index. It returns Error.OutOfMemory
        /// when the refined triangle count times 4 to the power of the remaining rounds still
        /// exceeds 50000, and Error.InvalidData when some surface index ends up with no triangle.
        /// The snap and flag steps change the passed lists in place, but each completed round
        /// rebinds the parameters to new lists, so the caller's lists never receive subdivided
        /// geometry. A strength of zero enables normal smoothing and report-based Refine flags, a
        /// positive strength enables Loop-style averaging, and a negative strength enables neither.
        /// </summary>
        private static Error RefineRounded(
            List<Vector3> positions,
            List<ModelTriangle> triangles,
            int surfaces,
            int subdivisions,
            float strength,
            float maxDisplacement,
            float creaseAngleDegrees,
            ModelCurvatureReport report,
            out SurfaceArrays[] output)
        {
            // Cleared first so that every early return leaves output null.
            output = null;
            // Copying report.Profiles keeps profile indices and circle indices identical, so
            // circleEdges values and tube pairs can index circles directly.
            List<CurvedProfile> circles = new List<CurvedProfile>();
            // Keys are always (smaller, larger) vertex indices. For example, edge (9, 4) is stored
            // as (4, 9).
            Dictionary<(int, int), int> circleEdges = new Dictionary<(int, int), int>();
            // Indexed by a triangle's Tube value; stays empty when report is null.
            List<(CurvedProfile First, CurvedProfile Last)> tubes = new List<(CurvedProfile First, CurvedProfile Last)>();
            if (report != null)
            {
                circles.AddRange(report.Profiles);
                for (int profileIndex = 0; profileIndex < circles.Count; profileIndex++)
                {
                    // Curve profiles still contribute rim vertices below but no exact circle
                    // edges.
                    if (circles[profileIndex].Kind == CurvedProfileKind.Curve) continue;
                    foreach ((int left, int right) in circles[profileIndex].Edges)
                    {
                        (int, int) key = left < right ? (left, right) : (right, left);
                        // TryAdd keeps the first profile when two profiles list the same edge,
                        // e.g. profiles 2 and 5 sharing (4, 9) store 2.
                        circleEdges.TryAdd(key, profileIndex);
                    }
                }
                // With strength zero the report overrides the incoming Refine flags. A triangle is
                // refined only when the component of its A vertex is non-negative and carries no
                // exactness reason; vertices B and C are not consulted.
                if (strength == 0f)
                {
                    for (int index = 0; index < triangles.Count; index++)
                    {
                        ModelTriangle triangle = triangles[index];
                        int component = report.Component[triangle.A.Vertex];
                        triangles[index] = triangle with { Refine = component >= 0 && report.Components[component] == ExactReason.None };
                    }
                }
                // Snapping happens before tube detection and before face normals are taken, so
                // both work on exact circle positions.
                foreach (KeyValuePair<(int, int), int> edge in circleEdges)
                {
                    CurvedProfile circle = circles[edge.Value];
                    foreach (int vertex in new[] { edge.Key.Item1, edge.Key.Item2 })
                    {
                        // Drops the offset along the circle normal, then rescales the in-plane
                        // radial to the radius. For example, with center at the origin, normal +Y
                        // and radius 2, the vertex (1, 0.3, 0) gives radial (1, 0, 0) and lands on
                        // (2, 0, 0). A vertex on several circle edges is snapped once per edge,
                        // and the last edge visited sets its position.
                        Vector3 radial = positions[vertex] - circle.Center;
                        radial -= circle.Normal * radial.Dot(circle.Normal);
                        positions[vertex] = circle.Center + radial.Normalized() * circle.Radius;
                    }
                }
                // A triangle whose three vertices all lie on exact circles
                // spans a tube when two coaxial circles in parallel planes
                // cover its corners.
                Dictionary<int, List<int>> vertexCircles = new Dictionary<int, List<int>>();
                // Builds, per vertex, the list of distinct circles it lies on through some circle
                // edge; a vertex where two circles meet gets both.
                foreach (KeyValuePair<(int, int), int> edge in circleEdges)
                {
                    foreach (int vertex in new[] { edge.Key.Item1, edge.Key.Item2 })
                    {
                        if (!vertexCircles.TryGetValue(vertex, out List<int> incident))
                        {
                            incident = new List<int>();
                            vertexCircles.Add(vertex, incident);
                        }
                        if (!incident.Contains(edge.Value)) incident.Add(edge.Value);
                    }
                }
                Dictionary<(int, int), int> tubeIndices = new Dictionary<(int, int), int>();
                for (int index = 0; index < triangles.Count; index++)
                {
                    ModelTriangle triangle = triangles[index];
                    // Only triangles with all three vertices on some circle can become tube
                    // triangles.
                    if (!vertexCircles.TryGetValue(triangle.A.Vertex, out List<int> firstCircles)) continue;
                    if (!vertexCircles.TryGetValue(triangle.B.Vertex, out List<int> secondCircles)) continue;
                    if (!vertexCircles.TryGetValue(triangle.C.Vertex, out List<int> thirdCircles)) continue;
                    // Union of the three vertices' circles without duplicates, in first-seen
                    // order.
                    List<int> candidates = new List<int>(firstCircles);
                    foreach (int value in secondCircles) if (!candidates.Contains(value)) candidates.Add(value);
                    foreach (int value in thirdCircles) if (!candidates.Contains(value)) candidates.Add(value);
                    int selected = -1;
                    // Pairs are tried in candidate order, and the search stops at the first pair
                    // that passes, even if a later pair would also fit.
                    for (int firstIndex = 0; firstIndex < candidates.Count && selected < 0; firstIndex++)
                    {
                        for (int secondIndex = firstIndex + 1; secondIndex < candidates.Count && selected < 0; secondIndex++)
                        {
                            int first = candidates[firstIndex];
                            int second = candidates[secondIndex];
                            // A pair covers the triangle when each corner lies on at least one of
                            // the two circles. For example, A and B on circle 3 with C on circle 7
                            // is covered by (3, 7).
                            bool covers(List<int> list) => list.Contains(first) || list.Contains(second);
                            if (!covers(firstCircles) || !covers(secondCircles) || !covers(thirdCircles)) continue;
                            CurvedProfile firstProfile = circles[first];
                            CurvedProfile secondProfile = circles[second];
                            Vector3 axis = secondProfile.Center - firstProfile.Center;
                            // A pair forms a tube only when the circles lie
                            // in distinct parallel planes with centers on a
                            // common axis.
                            if (axis.LengthSquared() < 0.02f * 0.02f) continue;
                            Vector3 q = firstProfile.Normal;
                            // A threshold of 0.995 on the absolute cosine allows about 5.7 degrees
                            // between the two normals and accepts opposite normal directions.
                            if (Mathf.Abs(q.Dot(secondProfile.Normal)) < 0.995f) continue;
                            // The center offset must also run along the first normal, which
                            // rejects parallel circles shifted sideways.
                            q = axis.Normalized();
                            if (Mathf.Abs(q.Dot(firstProfile.Normal)) < 0.995f) continue;
                            (int, int) key = first < second ? (first, second) : (second, first);
                            // One tubes entry exists per sorted circle pair, so all triangles of a
                            // tube share one index. The pair is stored in sorted circle order, not
                            // candidate order.
                            if (!tubeIndices.TryGetValue(key, out selected))
                            {
                                selected = tubes.Count;
                                tubes.Add((circles[key.Item1], circles[key.Item2]));
                                tubeIndices.Add(key, selected);
                            }
                        }
                    }
                    // Triangles without a passing pair keep their incoming Tube value.
                    if (selected >= 0) triangles[index] = triangle with { Tube = selected };
                }
            }
            // Curved support yields a crease-free surface.  It uses
            // per-vertex normals from the classified topology after the
            // exact circle snap.
            bool smoothing = report != null && strength == 0f;
            if (smoothing)
            {
                // Unlike circleEdges, rim takes the vertices of every profile, including Curve
                // ones.
                HashSet<int> rim = new HashSet<int>();
                foreach (CurvedProfile profile in report.Profiles)
                {
                    foreach (int vertex in profile.Vertices) rim.Add(vertex);
                }
                // Cosine threshold handed to BandNormal. The angle grows with the largest
                // segment turn and is capped at 75°: a 20° turn gives 30°, cos ≈ 0.866.
                float soft = Mathf.Cos(Mathf.DegToRad(Mathf.Min(75f,
                    report.MaxSegmentTurn * 1.25f + 5f)));
                // Face normals come from the already snapped positions. areas holds the
                // cross-product length, which is twice the triangle area; both arrays are passed
                // to BandNormal.
                Vector3[] faceNormals = new Vector3[triangles.Count];
                float[] areas = new float[triangles.Count];
                // Maps each vertex to the band triangles touching it; non-band triangles are never
                // added.
                Dictionary<int, List<int>> incident =
                    new Dictionary<int, List<int>>();
                for (int index = 0; index < triangles.Count; index++)
                {
                    ModelTriangle triangle = triangles[index];
                    Vector3 edge = positions[triangle.B.Vertex] -
                        positions[triangle.A.Vertex];
                    Vector3 cross = edge.Cross(positions[triangle.C.Vertex] -
                        positions[triangle.A.Vertex]);
                    faceNormals[index] = cross.Normalized();
                    areas[index] = cross.Length();
                    // A refined, non-degenerate triangle touching a rim
                    // vertex belongs to the boundary band.
                    bool band = triangle.Refine && areas[index] > 1e-12f &&
                        (rim.Contains(triangle.A.Vertex) ||
                        rim.Contains(triangle.B.Vertex) ||
                        rim.Contains(triangle.C.Vertex));
                    // Band is recomputed for every triangle here, so any incoming Band flag is
                    // replaced.
                    triangles[index] = triangle with { Band = band };
                    if (!band) continue;
                    foreach (int vertex in new[] { triangle.A.Vertex,
                        triangle.B.Vertex, triangle.C.Vertex })
                    {
                        if (!incident.TryGetValue(vertex, out List<int> faces))
                        {
                            faces = new List<int>();
                            incident.Add(vertex, faces);
                        }
                        faces.Add(index);
                    }
                }
                // A separate pass is needed because BandNormal reads incident, which is complete
                // only after the first loop has seen every triangle. Each corner gets a normal
                // from its vertex and its own triangle index, band or not.
                for (int index = 0; index < triangles.Count; index++)
                {
                    ModelTriangle triangle = triangles[index];
                    triangles[index] = triangle with
                    {
                        A = triangle.A with { Normal = BandNormal(index, triangle.A.Vertex,
                            triangles, faceNormals, areas, incident, soft) },
                        B = triangle.B with { Normal = BandNormal(index, triangle.B.Vertex,
                            triangles, faceNormals, areas, incident, soft) },
                        C = triangle.C with { Normal = BandNormal(index, triangle.C.Vertex,
                            triangles, faceNormals, areas, incident, soft) }
                    };
                }
            }
            // Lower the subdivision count until the refined triangles fit
            // the output budget.
            int before = 0;
            // Counts every refined triangle, or, under smoothing, only refined band triangles.
            foreach (ModelTriangle triangle in triangles)
            {
                if (triangle.Refine) if (!smoothing || triangle.Band) before++;
            }
            // A fully split triangle becomes four each round, so the estimate is before times 4 to
            // the power of subdivisions. For example, 1000 triangles with 3 rounds gives 64000,
            // which is over the limit, so rounds drop to 2 for 16000. The loop never lowers the
            // count below one.
            while (subdivisions > 1 &&
                before * Math.Pow(4d, subdivisions) > 50000d) subdivisions--;
            // Still over budget at one round, or at zero requested rounds: for example, 20000
            // triangles at one round give 80000, and the call returns with output null.
            if (before * Math.Pow(4d, subdivisions) > 50000d) return Error.OutOfMemory;
            // Cosine bound for the dihedral test between faces sharing an edge. A 30 degree crease
            // angle gives about 0.866; any later face whose normal dot with the first face normal
            // falls below it sets the edge's Soft flag.
            float creaseLimit = Mathf.Cos(Mathf.DegToRad(
                creaseAngleDegrees));
            // The cosine of 7.5 degrees, about 0.991, used only as an argument to IsHardEdge.
            float fine = Mathf.Cos(Mathf.DegToRad(7.5f));
            // Inside this loop subdivisions is at least 1, so the maxDisplacement / subdivisions
            // caps below never divide by zero.
            for (int iteration = 0; iteration < subdivisions; iteration++)
            {
                // splitTubes is only checked for null below and passed to IsHardEdge. The
                // flip pass rebuilds the pairing from the split triangles.
                Dictionary<(int, int), (int, int)> splitTubes = report != null && smoothing && tubes.Count > 0 ?
                    PairTubeEdges(triangles, circleEdges) : null;
                // Maps each sorted edge of a refined triangle to First, the vertex opposite it in
                // the first triangle seen, and Second, the opposite vertex in the latest other
                // triangle (-1 until one exists). It also holds the number of incident refined
                // triangles, the first triangle's face normal and the Soft crease flag.
                Dictionary<(int, int), (int First, int Second, int Count, Vector3 Normal,
                    bool Soft)> edges = new Dictionary<(int, int), (int, int, int,
                    Vector3, bool)>();
                // Edges of tube triangles, by tube.
                Dictionary<(int, int), int> tubeEdges =
                    new Dictionary<(int, int), int>();
                // Endpoint normals of each edge.  An edge stays valid only
                // while every incident triangle is a band triangle with
                // matching normals.
                Dictionary<(int, int), (Vector3 Left, Vector3 Right, bool Valid)> smoothEdges =
                    new Dictionary<(int, int), (Vector3 Left, Vector3 Right, bool Valid)>();
                // Adjacency is rebuilt every round from refined triangles only and sized to the
                // current vertex count, which grows each round.
                HashSet<int>[] neighbours = new HashSet<int>[positions.Count];
                for (int i = 0; i < neighbours.Length; i++)
                {
                    neighbours[i] = new HashSet<int>();
                }
                foreach (ModelTriangle triangle in triangles)
                {
                    if (!triangle.Refine) continue;
                    Vector3 normal = (positions[triangle.B.Vertex] -
                        positions[triangle.A.Vertex]).Cross(positions[triangle.C.Vertex] -
                        positions[triangle.A.Vertex]).Normalized();
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int a = corner == 0 ? triangle.A.Vertex : corner == 1 ? triangle.B.Vertex : triangle.C.Vertex;
                        int b = corner == 0 ? triangle.B.Vertex : corner == 1 ? triangle.C.Vertex : triangle.A.Vertex;
                        int c = corner == 0 ? triangle.C.Vertex : corner == 1 ? triangle.A.Vertex : triangle.B.Vertex;
                        // Collapsed edges add neither adjacency nor an edge entry.
                        if (a == b) continue;
                        neighbours[a].Add(b);
                        neighbours[b].Add(a);
                        (int, int) key = a < b ? (a, b) : (b, a);
                        // An edge shared by triangles of different tubes keeps the first tube
                        // seen.
                        if (triangle.Tube >= 0)
                        {
                            tubeEdges.TryAdd(key, triangle.Tube);
                        }
                        if (smoothing)
                        {
                            Vector3 first = corner == 0 ? triangle.A.Normal : corner == 1 ? triangle.B.Normal : triangle.C.Normal;
                            Vector3 second = corner == 0 ? triangle.B.Normal : corner == 1 ? triangle.C.Normal : triangle.A.Normal;
                            // Orders the endpoint normals so that Left belongs to the smaller
                            // vertex index, matching the sorted key whatever the winding.
                            if (a > b) (first, second) = (second, first);
                            if (!smoothEdges.TryGetValue(key, out (Vector3 Left, Vector3 Right, bool Valid) known))
                            {
                                // The first triangle sets the initial validity, so an edge whose
                                // first triangle is not a band triangle stays invalid.
                                smoothEdges.Add(key, (first, second, triangle.Band));
                            }
                            else if (known.Valid && (!triangle.Band ||
                                Mathf.Abs(known.Left.Dot(first)) < 0.999f ||
                                Mathf.Abs(known.Right.Dot(second)) < 0.999f))
                            {
                                smoothEdges[key] = known with { Valid = false };
                            }
                        }
                        // For an edge shared by exactly two triangles, First and Second end up as
                        // the two opposite vertices used by the Loop edge rule below.
                        if (edges.TryGetValue(key, out (int First, int Second, int Count, Vector3 Normal, bool Soft) found))
                        {
                            edges[key] = (found.First, c,
                                found.Count + 1, found.Normal,
                                found.Soft || normal.Dot(found.Normal) < creaseLimit);
                        }
                        else
                        {
                            edges.Add(key, (c, -1, 1, normal, false));
                        }
                    }
                }
                // Never subdivide across an exact open boundary.
                List<(int, int)> subdividable = new List<(int, int)>();
                foreach ((int, int) key in edges.Keys)
                {
                    if (IsHardEdge(key, smoothing, positions, circleEdges, circles, tubes, fine,
                        tubeEdges, splitTubes, smoothEdges))
                    {
                        subdividable.Add(key);
                    }
                }
                // With no edge to split, rounds stop early, and positions, triangles and
                // circleEdges stay as the previous round left them.
                if (subdividable.Count == 0) break;
                // Marks vertices held in place: endpoints of edges without exactly two faces, of
                // Soft edges and of every circle edge.
                bool[] restored = new bool[positions.Count];
                foreach (KeyValuePair<(int, int), (int First, int Second, int Count,
                    Vector3 Normal, bool Soft)> edge in edges)
                {
                    if (edge.Value.Count != 2 || edge.Value.Soft)
                    {
                        restored[edge.Key.Item1] = true;
                        restored[edge.Key.Item2] = true;
                    }
                }
                foreach (KeyValuePair<(int, int), int> edge in circleEdges)
                {
                    restored[edge.Key.Item1] = true;
                    restored[edge.Key.Item2] = true;
                }
                // Copies all current vertices at the same indices, so midpoint vertices appended
                // later get indices from positions.Count upward.
                List<Vector3> smoothed = new List<Vector3>(positions.Count + subdividable.Count);
                for (int index = 0; index < positions.Count; index++)
                {
                    Vector3 current = positions[index];
                    int count = neighbours[index].Count;
                    // A vertex moves only with positive strength, when it is not held and has at
                    // least three neighbours; otherwise it is copied unchanged.
                    if (strength > 0f && !restored[index] && count >= 3)
                    {
                        // Loop subdivision beta.
                        float beta = count == 3 ? 0.1875f : 3f / (8 * count);
                        Vector3 sum = Vector3.Zero;
                        foreach (int neighbour in neighbours[index]) sum += positions[neighbour];
                        Vector3 target = current * (1f - count * beta) + sum * beta;
                        // The move is scaled by strength and capped at maxDisplacement /
                        // subdivisions per round, so across all rounds a vertex moves at most
                        // maxDisplacement. For example, a cap of 0.3 over 3 rounds allows 0.1 per
                        // round.
                        current = current + ((target - current) * strength).LimitLength(maxDisplacement / subdivisions);
                    }
                    smoothed.Add(current);
                }
                Dictionary<(int, int), int> midpoints = new Dictionary<(int, int), int>(subdividable.Count);
                Dictionary<(int, int), int> nextCircleEdges = new Dictionary<(int, int), int>(circleEdges.Count * 2);
                foreach ((int Left, int Right) edge in subdividable)
                {
                    (int First, int Second, int Count, Vector3 Normal, bool Soft) info = edges[edge];
                    // Midpoints start from this round's unsmoothed positions, not from smoothed.
                    Vector3 point = (positions[edge.Left] + positions[edge.Right]) * 0.5f;
                    Vector3 exact = point;
                    if (circleEdges.TryGetValue(edge, out int circleIndex))
                    {
                        CurvedProfile circle = circles[circleIndex];
                        Vector3 radial = point - circle.Center;
                        radial -= circle.Normal * radial.Dot(circle.Normal);
                        exact = circle.Center + radial.Normalized() * circle.Radius;
                        // Once added below, the midpoint becomes vertex smoothed.Count. That index
                        // exceeds every existing one, so both half edges are already in sorted key
                        // order and stay on the same circle next round.
                        int circleVertex = smoothed.Count;
                        nextCircleEdges.Add((edge.Left, circleVertex), circleIndex);
                        nextCircleEdges.Add((edge.Right, circleVertex), circleIndex);
                    }
                    else if (tubeEdges.TryGetValue(edge, out int tubeIndex))
                    {
                        // Edges on a tube between two coaxial profiles are
                        // projected onto the interpolated cross section:
                        // the axis position and the radius are interpolated
                        // between both circles.
                        (CurvedProfile first, CurvedProfile last) = tubes[tubeIndex];
                        Vector3 axis = last.Center - first.Center;
                        // t is the midpoint's projection onto the axis as a fraction measured from
                        // the first center, clamped to the tube's length. For example, radii 1 and
                        // 2 with t = 0.5 place the point at radius 1.5 around the axis point
                        // halfway between the centers.
                        float t = Mathf.Clamp((point - first.Center).Dot(axis) /
                            axis.LengthSquared(), 0f, 1f);
                        Vector3 spine = first.Center.Lerp(last.Center, t);
                        Vector3 radial = point - spine;
                        Vector3 unit = axis.Normalized();
                        radial -= unit * radial.Dot(unit);
                        exact = spine + radial.Normalized() *
                            Mathf.Lerp(first.Radius, last.Radius, t);
                    }
                    else if (smoothing && smoothEdges.TryGetValue(edge,
                        out (Vector3 Left, Vector3 Right, bool Valid) edgeNormals) &&
                        edgeNormals.Valid)
                    {
                        // A smooth edge is a cubic Bezier whose handles lie
                        // in the tangent planes of both endpoint normals.
                        // The midpoint offset is limited by the sagitta of
                        // the circular arc for the turn between the normals.
                        Vector3 first = positions[edge.Left];
                        Vector3 second = positions[edge.Right];
                        // Each handle starts a third of the way along the edge from its endpoint
                        // and loses its component along that endpoint's normal, so it lies in the
                        // endpoint's tangent plane.
                        Vector3 leftHandle = (2f * first + second -
                            (second - first).Dot(edgeNormals.Left) *
                            edgeNormals.Left) / 3f;
                        Vector3 rightHandle = (2f * second + first -
                            (first - second).Dot(edgeNormals.Right) *
                            edgeNormals.Right) / 3f;
                        float turn = Mathf.Acos(Mathf.Clamp(Mathf.Abs(
                            edgeNormals.Left.Dot(edgeNormals.Right)), 0f, 1f));
                        // (P0 + 3P1 + 3P2 + P3) / 8 is the cubic's point at parameter one half.
                        // Only its offset from the straight midpoint is used, capped at half the
                        // chord times tan(turn / 4). For example, a chord of 2 with normals 90
                        // degrees apart caps the offset at about 0.414.
                        Vector3 avgHandle = ((first + 3f * leftHandle +
                            3f * rightHandle + second) / 8f - point).LimitLength(
                            first.DistanceTo(second) / 2f * Mathf.Tan(turn / 4f));
                        exact = point + avgHandle;
                    }
                    else if (strength > 0f && info.Count == 2 && !info.Soft)
                    {
                        Vector3 average = (positions[edge.Left] + positions[edge.Right]) * 0.375f +
                            (positions[info.First] + positions[info.Second]) * 0.125f;
                        exact = exact + ((average - point) * strength).LimitLength(
                            maxDisplacement / subdivisions);
                    }
                    // The index is recorded before the add, so it equals the position of the
                    // appended vertex.
                    midpoints.Add(edge, smoothed.Count);
                    smoothed.Add(exact);
                }
                // Child triangles copy every non-corner field of their parent, such as Surface,
                // Refine, Band and Tube, through the with expressions.
                List<ModelTriangle> next = new List<ModelTriangle>(triangles.Count + subdividable.Count * 2);
                foreach (ModelTriangle triangle in triangles)
                {
                    ModelCorner a = triangle.A;
                    ModelCorner b = triangle.B;
                    ModelCorner c = triangle.C;
                    // Triangles outside the refined set and triangles with
                    // collapsed corners are kept as they are.
                    if (!triangle.Refine || a.Vertex == b.Vertex || b.Vertex == c.Vertex || c.Vertex == a.Vertex)
                    {
                        next.Add(triangle);
                        continue;
                    }
                    // A null result leaves that edge unsplit; the number of non-null results
                    // selects a four-, three- or two-triangle split below.
                    ModelCorner? ab = EdgeMidpoint(a, b, a, midpoints);
                    ModelCorner? bc = EdgeMidpoint(b, c, a, midpoints);
                    ModelCorner? ca = EdgeMidpoint(c, a, a, midpoints);
                    // Three split edges give three corner triangles plus a center triangle, all in
                    // the parent's winding.
                    if (ab.HasValue && bc.HasValue && ca.HasValue)
                    {
                        ModelCorner midAb = ab.Value;
                        ModelCorner midBc = bc.Value;
                        ModelCorner midCa = ca.Value;
                        next.Add(triangle with { A = a, B = midAb, C = midCa });
                        next.Add(triangle with { A = midAb, B = b, C = midBc });
                        next.Add(triangle with { A = midCa, B = midBc, C = c });
                        next.Add(triangle with { A = midAb, B = midBc, C = midCa });
                        continue;
                    }
                    // Two split edges give a corner triangle at their shared vertex plus a quad
                    // cut into two triangles, each listed in the parent's winding.
                    if (ab.HasValue && bc.HasValue)
                    {
                        ModelCorner midAb = ab.Value;
                        ModelCorner midBc = bc.Value;
                        next.Add(triangle with { A = midAb, B = b, C = midBc });
                        next.Add(triangle with { A = a, B = midAb, C = midBc });
                        next.Add(triangle with { A = a, B = midBc, C = c });
                        continue;
                    }
                    if (bc.HasValue && ca.HasValue)
                    {
                        ModelCorner midBc = bc.Value;
                        ModelCorner midCa = ca.Value;
                        next.Add(triangle with { A = midBc, B = c, C = midCa });
                        next.Add(triangle with { A = a, B = b, C = midBc });
                        next.Add(triangle with { A = a, B = midBc, C = midCa });
                        continue;
                    }
                    if (ca.HasValue && ab.HasValue)
                    {
                        ModelCorner midCa = ca.Value;
                        ModelCorner midAb = ab.Value;
                        next.Add(triangle with { A = a, B = midAb, C = midCa });
                        next.Add(triangle with { A = midAb, B = b, C = c });
                        next.Add(triangle with { A = midAb, B = c, C = midCa });
                        continue;
                    }
                    // One split edge halves the triangle through the opposite vertex; with none,
                    // the triangle is kept whole.
                    if (ab.HasValue)
                    {
                        ModelCorner midAb = ab.Value;
                        next.Add(triangle with { A = a, B = midAb, C = c });
                        next.Add(triangle with { A = midAb, B = b, C = c });
                    }
                    else if (bc.HasValue)
                    {
                        ModelCorner midBc = bc.Value;
                        next.Add(triangle with { A = a, B = b, C = midBc });
                        next.Add(triangle with { A = a, B = midBc, C = c });
                    }
                    else if (ca.HasValue)
                    {
                        ModelCorner midCa = ca.Value;
                        next.Add(triangle with { A = a, B = b, C = midCa });
                        next.Add(triangle with { A = midCa, B = b, C = c });
                    }
                    else next.Add(triangle);
                }
                // Circle edges not split this round carry over unchanged, so nextCircleEdges holds
                // every current circle edge or both of its halves.
                foreach (KeyValuePair<(int, int), int> edge in circleEdges)
                {
                    if (!midpoints.ContainsKey(edge.Key)) nextCircleEdges.Add(edge.Key, edge.Value);
                }
                if (splitTubes != null)
                {
                    // Lets each triangle take part in at most one flip per round, so flips never
                    // chain through a shared triangle.
                    bool[] changed = new bool[next.Count];
                    // Flip the diagonal of each tube quad when the flipped
                    // split fits the tube no worse and both new triangles
                    // keep the orientation.  Split edges are the quad
                    // boundary and never alternate.
                    foreach (KeyValuePair<(int, int), (int, int)> pair in PairTubeEdges(next, nextCircleEdges))
                    {
                        (int left, int right) = pair.Key;
                        (int first, int second) = pair.Value;
                        // A negative second index marks an edge with a single tube triangle, which
                        // has no quad to flip.
                        if (second < 0 || changed[first] || changed[second]) continue;
                        ModelTriangle leftTriangle = next[first],
                            rightTriangle = next[second];
                        ModelCorner[] leftCorners = new[] { leftTriangle.A, leftTriangle.B, leftTriangle.C };
                        int start = 0;
                        // Finds the left triangle's side on the paired edge, in either direction.
                        // out0 and out1 are its endpoints in the left triangle's winding, and out2
                        // is the opposite vertex.
                        while (!((leftCorners[start].Vertex == left &&
                            leftCorners[(start + 1) % 3].Vertex == right) ||
                            (leftCorners[start].Vertex == right &&
                            leftCorners[(start + 1) % 3].Vertex == left))) start++;
                        ModelCorner out0 = leftCorners[start],
                            out1 = leftCorners[(start + 1) % 3],
                            out2 = leftCorners[(start + 2) % 3];
                        // The right triangle's vertex that is neither end of the shared edge.
                        ModelCorner in2 = rightTriangle.A.Vertex != out0.Vertex &&
                            rightTriangle.A.Vertex != out1.Vertex ? rightTriangle.A :
                            rightTriangle.B.Vertex != out0.Vertex &&
                            rightTriangle.B.Vertex != out1.Vertex ? rightTriangle.B :
                            rightTriangle.C;
                        // Positions come from smoothed, which already includes this round's
                        // midpoints. p0 to p1 is the current diagonal and p2 to p3 the candidate.
                        Vector3 p0 = smoothed[out0.Vertex], p1 = smoothed[out1.Vertex];
                        Vector3 p2 = smoothed[out2.Vertex], p3 = smoothed[in2.Vertex];
                        // The flip is skipped when the new diagonal fits the tube worse, turning
                        // further around the tube axis by more than 1e-4 in cosine; ties flip.
                        if (TubeAngleCosine(leftTriangle.Tube, p2, p3, tubes) < TubeAngleCosine(leftTriangle.Tube, p0, p1, tubes) - 1e-4f) continue;
                        // Both replacement triangles must face the same side as the left triangle.
                        // A non-positive dot rejects the flip, as happens when the new diagonal
                        // leaves a non-convex quad.
                        Vector3 normal = (p1 - p0).Cross(p2 - p0);
                        Vector3 diagonal = (p3 - p0).Cross(p2 - p0);
                        if (diagonal.Dot(normal) <= 0f) continue;
                        diagonal = (p1 - p3).Cross(p2 - p3);
                        if (diagonal.Dot(normal) <= 0f) continue;
                        // Both new triangles copy the left triangle's non-corner fields and span
                        // the quad across the new diagonal.
                        next[first] = leftTriangle with { A = out0, B = in2, C = out2 };
                        next[second] = leftTriangle with { A = in2, B = out1, C = out2 };
                        changed[first] = changed[second] = true;
                    }
                }
                // Swaps in this round's results; the next round builds its tables from them.
                positions = smoothed;
                triangles = next;
                circleEdges = nextCircleEdges;
            }
            // Every triangle's Surface must lie in 0..surfaces-1, since it indexes this array and
            // the flag arrays below.
            output = new SurfaceArrays[surfaces];
            // A few malformed native field meshes can supply structurally
            // correct topology orders without any contact/no-contact
            // distinction.  Treat such an all-zero order set as absent.
            bool[] hasOrder = new bool[surfaces];
            foreach (ModelTriangle triangle in triangles)
            {
                // Only corner A's Order is checked, and only corner A's Order is written out
                // below.
                if (triangle.A.Order != default) hasOrder[triangle.Surface] = true;
            }
            // Only surfaces with a nonzero highlight on some corner keep
            // an explicit light field.
            bool[] hasHighlight = new bool[surfaces];
            foreach (ModelTriangle triangle in triangles)
            {
                if (triangle.A.Light != Vector3.Zero || triangle.B.Light != Vector3.Zero ||
                    triangle.C.Light != Vector3.Zero) hasHighlight[triangle.Surface] = true;
            }
            // Output is non-indexed: each triangle adds three consecutive entries to every array,
            // so the arrays of one surface line up entry by entry.
            for (int surface = 0; surface < surfaces; surface++)
            {
                List<Vector3> finalVertices = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                List<Color> colors = new List<Color>();
                // Band triangles carry smoothed per-vertex normals; all
                // other triangles are flat.
                List<Vector3> normals = new List<Vector3>();
                // lightOrders holds three floats per vertex. Each optional list stays null, and is
                // passed on as null, when its flag array found nothing on this surface.
                List<float> lightOrders = hasHighlight[surface] ? new List<float>() : null;
                List<float> topologyOrders = hasOrder[surface] ? new List<float>() : null;
                foreach (ModelTriangle triangle in triangles)
                {
                    if (triangle.Surface != surface) continue;
                    Vector3 a = positions[triangle.A.Vertex];
                    Vector3 b = positions[triangle.B.Vertex];
                    Vector3 c = positions[triangle.C.Vertex];
                    Vector3 flat = (b - a).Cross(c - a).Normalized();
                    finalVertices.Add(a); finalVertices.Add(b); finalVertices.Add(c);
                    foreach (ModelCorner corner in new[] { triangle.A, triangle.B, triangle.C })
                    {
                        // Band corners with a nonzero normal keep their smoothed normal, negated
                        // when its dot with the flat face normal is negative (for example, -0.4).
                        // Every other corner uses the flat normal.
                        normals.Add(triangle.Band && !corner.Normal.IsZeroApprox() ?
                            corner.Normal * (corner.Normal.Dot(flat) < 0f ? -1f : 1f) :
                            flat);
                    }
                    uvs.Add(triangle.A.Uv); uvs.Add(triangle.B.Uv); uvs.Add(triangle.C.Uv);
                    colors.Add(triangle.A.Color); colors.Add(triangle.B.Color); colors.Add(triangle.C.Color);
                    if (lightOrders != null)
                    {
                        foreach (ModelCorner corner in new[] { triangle.A, triangle.B, triangle.C })
                        {
                            lightOrders.Add(corner.Light.X);
                            lightOrders.Add(corner.Light.Y);
                            lightOrders.Add(corner.Light.Z);
                        }
                    }
                    if (topologyOrders != null)
                    {
                        // Each of the three vertices carries the triangle's
                        // order corners as twelve floats.
                        for (int i = 0; i < 3; i++)
                        {
                            // All three vertices repeat the same twelve floats taken from corner
                            // A.
                            ModelOrderCorners o = triangle.A.Order;
                            topologyOrders.AddRange(new[]
                            {
                                o.A.X, o.A.Y, o.A.Z, o.A.W,
                                o.B.X, o.B.Y, o.B.Z, o.B.W,
                                o.C.X, o.C.Y, o.C.Z, o.C.W,
                            });
                        }
                    }
                }
                // A surface index with no triangle fails the whole call and discards the surfaces
                // already built.
                if (finalVertices.Count == 0) { output = null; return Error.InvalidData; }
                output[surface] = new SurfaceArrays(finalVertices.ToArray(),
                    normals.ToArray(), uvs.ToArray(), colors.ToArray(), lightOrders?.ToArray(),
                    topologyOrders?.ToArray());
            }
            // Reached only when every surface has vertices; with surfaces equal to zero, output is
            // an empty array.
            return Error.Ok;
        }
    }
}
