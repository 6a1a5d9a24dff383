namespace CalnoDex.World;
/// <summary>A disjoint, independently authored camera property.</summary>
public enum CameraPart : byte { Eye, Target, Scale, Orbit, Pitch, Focal, Projection, Roll }
