namespace Bramezo.Disc;

/// <summary>One bone placement: its model, its parent, and its rest rotation and offset.</summary>
public readonly record struct RigBone(int Model, int Parent, short RotationX, short RotationY, short RotationZ, short X, short Y, short Z);

/// <summary>One sampled pose: a rotation and a translation triple per bone.</summary>
public sealed record RigPoseSample(int[,] Rotations, int[,] Translations);
