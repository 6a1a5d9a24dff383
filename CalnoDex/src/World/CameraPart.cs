namespace CalnoDex.World;
/// <summary>A disjoint, independently authored camera property.</summary>
public enum CameraPart : byte
{
    Eye, Target, Scale, Orbit, Pitch, Focal, Projection, Roll,
    // The names the field presentation reads the same parts by.
    Position = Eye, LookAt = Target, Heading = Orbit, Fov = Focal, Zoom = Projection, Field = Projection, Angle = Roll,
}
