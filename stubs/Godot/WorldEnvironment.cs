namespace Godot;

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }
    public Environment Environment { get; set; }
}
