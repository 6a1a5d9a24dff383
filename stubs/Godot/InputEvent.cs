namespace Godot;

public partial class InputEvent : Resource
{
    public string AsText() => default!;
    public bool IsActionPressed(StringName @action, bool @allowEcho = false, bool @exactMatch = false) => default!;
    public bool IsEcho() => default!;
    public bool IsPressed() => default!;
}
