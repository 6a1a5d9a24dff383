// The engine's stand-in (see stubs/README.md): a curve resource, as its points in order of X.
namespace Godot;

public partial class Curve : Resource
{
    public enum TangentMode : long
    {
        Free = 0,
        Linear = 1,
    }

    private readonly List<Point> _points = new();

    public float MinDomain { get; set; }
    public float MaxDomain { get; set; } = 1f;
    public float MinValue { get; set; }
    public float MaxValue { get; set; } = 1f;

    // Inserts the point by its X and returns its index.
    public int AddPoint(Vector2 position, float leftTangent = 0f, float rightTangent = 0f,
        TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int index = 0;
        while (index < _points.Count && _points[index].Position.X <= position.X)
            index++;
        _points.Insert(index, new Point(position, leftTangent, rightTangent, leftMode, rightMode));
        return index;
    }

    private readonly record struct Point(
        Vector2 Position, float LeftTangent, float RightTangent, TangentMode LeftMode, TangentMode RightMode);
}
