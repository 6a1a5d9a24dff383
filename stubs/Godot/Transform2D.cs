namespace Godot;

public partial struct Transform2D
{
    public Transform2D AffineInverse() => default!;
    public static Transform2D operator *(Transform2D @left, Transform2D @right) => default!;
    public static Vector2 operator *(Transform2D @transform, Vector2 @vector) => default!;
    public static Vector2 operator *(Vector2 @vector, Transform2D @transform) => default!;
    public static Rect2 operator *(Transform2D @transform, Rect2 @rect) => default!;
    public static Rect2 operator *(Rect2 @rect, Transform2D @transform) => default!;
    public static Vector2[] operator *(Transform2D @transform, Vector2[] @array) => default!;
    public static Vector2[] operator *(Vector2[] @array, Transform2D @transform) => default!;
    public Vector2 Origin;
    public static bool operator ==(Transform2D @left, Transform2D @right) => default!;
    public static bool operator !=(Transform2D @left, Transform2D @right) => default!;
}
