using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Bramezo;

/// <summary>
/// One static world-map exit: its area, the target field with its flags,
/// the entry, the name and the kind of exit.
/// </summary>
public readonly record struct WorldMapExit(
    int X, int Z, int Width, int Depth,
    int Field, int FieldFlags, int Entry, int Name, WorldMapExitKind Kind);
/// <summary>
/// One staged placement: model, flags, position and rotation.
/// </summary>
public readonly record struct WorldMapPlacement(
    int Model, int Flags,
    int X, int Y, int Z,
    int RotationX, int RotationY, int RotationZ);
