namespace Godot;

public partial class Curve : Resource
{
    public enum TangentMode : long
    {
        Linear = 1,
    }

    public Curve() { }
    public int AddPoint(Vector2 @position, float @leftTangent = 0f, float @rightTangent = 0f, Curve.TangentMode @leftMode = (Curve.TangentMode)(0), Curve.TangentMode @rightMode = (Curve.TangentMode)(0)) => default!;
    public float MaxDomain { get; set; }
    public float MaxValue { get; set; }
    public float MinDomain { get; set; }
    public float MinValue { get; set; }
}
