namespace Godot;

public enum VerticalAlignment : long
{
    Center = 1,
}
