namespace Godot;

public partial class Font : Resource
{
    public float GetHeight(int @fontSize = 16) => default!;
    public Vector2 GetStringSize(string @text, HorizontalAlignment @alignment = (HorizontalAlignment)(0), float @width = -1f, int @fontSize = 16, TextServer.JustificationFlag @justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction @direction = (TextServer.Direction)(0), TextServer.Orientation @orientation = (TextServer.Orientation)(0)) => default!;
}
