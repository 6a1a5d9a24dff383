namespace CalnoDex.World;

/// <summary>
/// One walk surface triangle: its three vertex indices, the triangles across its edges (-1 for
/// none; Neighbours[e] lies across the edge from corner e to corner e+1), walkability, the
/// movement classes it blocks, the uphill jump flag and the classes a jump may not land with,
/// its regions, its source material, its slide speed and its push.
/// </summary>
public readonly record struct WalkTriangle(
    int[] Vertices,
    int[] Neighbours,
    bool Walkable,
    int BlockedClasses,
    bool JumpUpHill,
    int JumpBlockedClasses,
    SurfaceRegion[] Regions,
    int MaterialIndex,
    float SlideSpeed,
    SurfacePush Push);
