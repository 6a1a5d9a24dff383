using Godot;

namespace CalnoDex.World;

/// <summary>
/// The route a guided camera point takes: its kind; the other camera point, kept for the kinds
/// that turn around it; the eases of heading, distance and height; the turn direction and amount;
/// the distance scale and end height; and, for a focus, the actor, its anchor node and the
/// offset from it.
/// </summary>
public record struct CameraPath(
    CameraPathKind Kind,
    Vector3 Other,
    CameraEase HeadingEase,
    CameraEase DistanceEase,
    CameraEase HeightEase,
    int Direction,
    float Turn,
    float DistanceScale,
    float EndHeight,
    string Actor,
    Node3D? Anchor,
    Vector3 Offset);
