/*
 * Declares four immutable records that hold depth-of-field, vertex-light, ordering-table and
 * depth-cue settings as floats, vectors and flags; trailing parameters carry defaults, so callers
 * can pass only the leading values.
 */
using System.Collections.Generic;
using System.Numerics;

namespace CalnoDex.World;

public readonly record struct PortableDepthOfField(float FarDistance, float FarTransition = 0f, float NearDistance = 0f, float NearTransition = 0f, float Amount = 0.1f);

/// <summary>
/// As a record class, its generated equality compares Directions and Colours by list reference, not
/// by their elements.
/// </summary>
public sealed record PortableVertexLight(Vector3 Ambient, IReadOnlyList<Vector3> Directions, IReadOnlyList<Vector3> Colours, float NormalStep = 4096f, float ShadeStep = 128f, float Limit = 1.9921875f, bool ColourLimit = false);

public readonly record struct PortableOrderingTable(float DepthPerUnit, float Weight3, float Weight4, float ExtremeWeight, float OrderPerEntry, float EntryDepth, Vector4 ScreenRect, float Lateral, bool CullBackFaces = false, float LastEntry = float.MaxValue, Vector4 TouchRect = default);

public readonly record struct PortableModelDepthCue(Vector3 Near, Vector3 Far, float Bias, float Scale);
