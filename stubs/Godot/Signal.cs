namespace Godot;

public partial struct Signal
{
}
