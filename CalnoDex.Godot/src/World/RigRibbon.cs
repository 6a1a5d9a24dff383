using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A ribbon trailing from a rig: a strip drawn through up to Capacity pairs of edge points.
/// Preparing it again clears the trail.
/// </summary>
public partial class RigRibbon : MeshInstance3D
{
    private (Vector3 Top, Vector3 Bottom)[] _samples = Array.Empty<(Vector3, Vector3)>();
    private ImmediateMesh? _mesh;

    public int Capacity => _samples.Length;

    /// <summary>Sizes the trail for <paramref name="capacity"/> samples (2 to 1024) and clears it.</summary>
    public Error Prepare(int capacity)
    {
        if (capacity < 2 || capacity > 1024) return Error.InvalidParameter;
        if (_samples.Length != capacity) _samples = new (Vector3, Vector3)[capacity];
        if (_mesh is null)
        {
            _mesh = new ImmediateMesh();
            Mesh = _mesh;
        }
        _mesh.ClearSurfaces();
        return Error.Ok;
    }
}
