using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// An actor's deformation weights, one per channel, shown through the blend shapes of the mesh it
/// is bound to. Weights are kept while unbound and applied when a mesh is bound; channels beyond
/// the mesh's blend shapes are stored but not shown.
/// </summary>
public sealed class ActorDeformationState
{
    private readonly float[] _weights;
    private MeshInstance3D? _mesh;

    public ActorDeformationState(int channels) => _weights = new float[channels];

    public int Channels => _weights.Length;

    /// <summary>Binds the mesh that shows the weights and applies them to it.</summary>
    public void Bind(MeshInstance3D mesh)
    {
        _mesh = mesh;
        for (int channel = 0; channel < _weights.Length; channel++) Show(channel);
    }

    /// <summary>Sets one channel's weight.</summary>
    public Error Set(int channel, float weight)
    {
        if ((uint)channel >= (uint)_weights.Length || !float.IsFinite(weight)) return Error.InvalidParameter;
        _weights[channel] = weight;
        Show(channel);
        return Error.Ok;
    }

    private void Show(int channel)
    {
        if (_mesh is null || !GodotObject.IsInstanceValid(_mesh) || _mesh.Mesh is null) return;
        if (channel < _mesh.GetBlendShapeCount()) _mesh.SetBlendShapeValue(channel, _weights[channel]);
    }
}
