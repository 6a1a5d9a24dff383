/*
 * Groups the minimap's screen rectangle, texture, radar, point and colour settings into one record
 * with init-only properties and no logic of its own.
 */
using System.Collections.Generic;

namespace Bramezo;
/// <summary>
/// Generated equality compares the arrays and dictionary by reference, so two instances built from
/// separate arrays with equal contents are not equal.
/// </summary>
public sealed record WorldMapMinimapRules(
    (int X, int Y, int Width, int Height) Rect,
    int TexturePage,
    int TextureClut,
    (int U, int V, int Width, int Height) TextureUv,
    int Grey,
    (int DeltaX, int DeltaY)[][] RadarTriangles,
    (int X, int Y) RadarOrigin,
    (int X, int Y) RadarDivisors,
    (int R, int G, int B) RadarColor,
    int PointVariable,
    (int X, int Y) PointOrigin,
    (int X, int Y) MovingOrigin,
    IReadOnlyDictionary<int, string> MovingPoints,
    (int U, int V)[] PointTable,
    int PointSize,
    (int R, int G, int B) PointColor
);
