namespace Godot;

public partial class PackedScene : Resource
{
    public enum GenEditState : long
    {
        Disabled = 0,
        Instance = 1,
        Main = 2,
        MainInherited = 3,
    }

    public T Instantiate<T>(PackedScene.GenEditState @editState = (PackedScene.GenEditState)(0)) where T : class => default!;
    public Node Instantiate(PackedScene.GenEditState @editState = (PackedScene.GenEditState)(0)) => default!;
    public PackedScene() { }
}
