// The engine's stand-in (see stubs/README.md): the node that holds the scene's Environment.
namespace Godot;

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }

    public Environment Environment { get; set; }
}
