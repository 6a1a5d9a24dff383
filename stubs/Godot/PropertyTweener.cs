namespace Godot;

public partial class PropertyTweener : GodotObject
{
    public PropertyTweener() { }
}
