namespace Godot;

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
}
