namespace Godot;

public partial class SceneTree : GodotObject
{
    public delegate void NodeAddedEventHandler(Node @node);

    public partial class SignalName
    {
        public static readonly StringName ProcessFrame;
    }

    public Error ChangeSceneToFile(string @path) => default!;
    public Node CurrentScene { get; set; }
    public event SceneTree.NodeAddedEventHandler NodeAdded;
    public void Quit(int @exitCode = 0) { }
    public Window Root { get; private set; }
    public SceneTree() { }
}
