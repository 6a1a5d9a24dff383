/*
 * Checks WalkSurface on a two-triangle square and on two stacked triangles. Project finds the
 * triangle under a point and its height there, honouring walkability, movement classes and
 * regions. Constrain moves from a start towards a target across shared edges.
 */
using CalnoDex.World;
using Godot;

namespace Bramezo.Tests;

/// <summary>The field presentation's walk surface: plain maths over Godot's Vector3, no engine.</summary>
public class WalkSurfaceTests
{
    // An 8 by 8 square in XZ cut along x + z = 8: triangle 0 is flat at height 0, triangle 1 rises
    // to 4 at (8, 8). Neighbours[e] lies across the edge from corner e to corner e + 1.
    private static readonly Vector3[] Square = [new(0, 0, 0), new(8, 0, 0), new(0, 0, 8), new(8, 4, 8)];

    private static WalkTriangle Triangle(int a, int b, int c, int[] neighbours, bool walkable = true, int blocked = 0,
        params SurfaceRegion[] regions) =>
        new([a, b, c], neighbours, walkable, blocked, false, 0, regions, 0, 0, default);

    /// <summary>
    /// Triangle 0 meets triangle 1 across its edge 1, the diagonal from corner 1 to corner 2.
    /// Triangle 1 meets triangle 0 across its edge 2. A value of -1 marks an edge with nothing
    /// beyond it.
    /// </summary>
    private static WalkSurface Surface(bool secondWalkable = true, int secondBlocks = 0, params SurfaceRegion[] firstRegions) =>
        new(Square, [Triangle(0, 1, 2, [-1, 1, -1], regions: firstRegions), Triangle(1, 3, 2, [-1, -1, 0], secondWalkable, secondBlocks)]);

    // Job 77: a field's actors stand on its walkmesh (WalkSurface.Project); the camera is confined by Constrain.
    [Fact]
    public void PointFindsItsTriangleAndHeightFromTheGridOrByWalking()
    {
        var surface = Surface();

        // On triangle 1 the height is 0.5x + 0.5z - 4, so (6, 6) gives 2. The query's height of 10
        // is dropped, with or without a start triangle.
        Assert.Equal(new SurfaceHit(true, new Vector3(6, 2, 6), 1), surface.Project(new Vector3(6, 10, 6)));
        Assert.Equal(new SurfaceHit(true, new Vector3(6, 2, 6), 1), surface.Project(new Vector3(6, 10, 6), startTriangle: 0));
        Assert.Equal(new SurfaceHit(true, new Vector3(2, 0, 2), 0), surface.Project(new Vector3(2, 5, 2)));
        Assert.False(surface.Project(new Vector3(-3, 0, 2)).Ok);
        // Only triangles 0 and 1 exist, so a start index of 2 fails even though the point lies on
        // triangle 0.
        Assert.False(surface.Project(new Vector3(2, 0, 2), startTriangle: 2).Ok);
    }

    [Fact]
    public void StackedSurfacesGiveTheVerticallyNearestOne()
    {
        Vector3[] vertices = [new(0, 0, 0), new(8, 0, 0), new(0, 0, 8), new(0, 10, 0), new(8, 10, 0), new(0, 10, 8)];
        var surface = new WalkSurface(vertices, [Triangle(0, 1, 2, [-1, -1, -1]), Triangle(3, 4, 5, [-1, -1, -1])]);

        // Both planes lie under (2, 2). Height 9 is 1 from the upper plane, and height 1 is 1 from
        // the lower.
        Assert.Equal(1, surface.Project(new Vector3(2, 9, 2)).Triangle);
        Assert.Equal(0, surface.Project(new Vector3(2, 1, 2)).Triangle);
    }

    [Fact]
    public void MaterialsClassesAndRegionsRefuseAPoint()
    {
        var mover = new SurfaceConstraints(2, false, true, false);
        var blocked = Surface(secondBlocks: 2);
        // Triangle 1 carries blocked value 2, which turns this class-2 mover away unless it
        // ignores materials.
        Assert.False(blocked.Project(new Vector3(6, 0, 6), 0, mover).Ok);
        Assert.True(blocked.Project(new Vector3(6, 0, 6), 0).Ok); // no constraints: class 0
        Assert.True(blocked.Project(new Vector3(6, 0, 6), 0, mover with { IgnoreMaterial = true }).Ok);

        var unwalkable = Surface(secondWalkable: false);
        Assert.False(unwalkable.Project(new Vector3(6, 0, 6)).Ok);
        // Inverting walkability accepts the unwalkable triangle 1.
        Assert.Equal(1, unwalkable.Project(new Vector3(6, 0, 6), -1, mover with { InvertWalkable = true }).Triangle);
        unwalkable.BlocksUnwalkable = false;
        Assert.True(unwalkable.Project(new Vector3(6, 0, 6)).Ok);

        // The line x = 1 blocks class 2 on its positive (+X) side only.
        var split = Surface(firstRegions: new SurfaceRegion(new Vector2(1, 0), new Vector2(1, 0), 2, 0));
        Assert.False(split.Project(new Vector3(2, 0, 2), -1, mover).Ok);
        Assert.True(split.Project(new Vector3(0.5f, 0, 2), -1, mover).Ok);
    }

    [Fact]
    public void ConstrainStopsAtAnEdgeWithNothingWalkableAcrossIt()
    {
        // Constrain crosses the diagonal into triangle 1 and keeps the target's height of 3 rather
        // than the surface height of 2.
        Assert.Equal(new SurfaceHit(true, new Vector3(6, 3, 6), 1), Surface().Constrain(new Vector3(2, 0, 2), new Vector3(6, 3, 6)));

        var hit = Surface(secondWalkable: false).Constrain(new Vector3(2, 0, 2), new Vector3(6, 3, 6));
        Assert.Equal((true, 0), (hit.Ok, hit.Triangle));
        // The diagonal x + z = 8 meets the segment from (2, 2) to (6, 6) at (4, 4), so the move
        // stops there in triangle 0.
        Assert.Equal(new Vector3(4, 3, 4), hit.Position, new Vector3Near());
        hit = Surface(secondWalkable: false).Constrain(new Vector3(6, 0, 6), new Vector3(2, 0, 2), invertWalkable: true);
        Assert.Equal((true, 1), (hit.Ok, hit.Triangle)); // inverted: only unwalkable ground is followed
        Assert.Equal(new Vector3(4, 0, 4), hit.Position, new Vector3Near());
        hit = Surface().Constrain(new Vector3(2, 0, 2), new Vector3(2, 1, -4)); // edge 0 has no neighbour
        Assert.Equal((true, 0), (hit.Ok, hit.Triangle));
        // The path from (2, 2) towards z = -4 crosses edge 0, the line z = 0, at (2, 0).
        Assert.Equal(new Vector3(2, 1, 0), hit.Position, new Vector3Near());
        Assert.False(Surface().Constrain(new Vector3(-2, 0, 2), new Vector3(2, 0, 2)).Ok);
    }

    private sealed class Vector3Near : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => a.DistanceTo(b) < 1e-4f;
        /// <summary>
        /// Every value gets the same hash, so vectors that the tolerance calls equal still agree on
        /// hash codes.
        /// </summary>
        public int GetHashCode(Vector3 value) => 0;
    }
}
