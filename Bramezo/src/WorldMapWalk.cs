/*
 * Records for walkable map triangles with neighbour links and optional regions holding blocked
 * values per side.
 */
namespace Bramezo;

public sealed record WorldMapWalkTriangle(int A, int B, int C, int[] Neighbours,
    int Material, int? BlockedClasses, WorldMapWalkRegion? Region);

public sealed record WorldMapWalkRegion(
    double NormalX,
    double NormalZ,
    double OriginX,
    double OriginZ,
    int PositiveBlocked,
    int NegativeBlocked
);
