namespace CalnoDex.World;
/// <summary>The acceleration profile of an authored camera motion.</summary>
public enum CameraEaseShape : byte { Linear, Out, InOut, In }
