namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum : long
    {
        Always = 3,
    }

    public enum PhysicsInterpolationModeEnum : long
    {
        Off = 2,
    }

    public enum DuplicateFlags : long
    {
        Signals = 1,
        Groups = 2,
        Scripts = 4,
        UseInstantiation = 8,
    }

    public enum InternalMode : long
    {
        Disabled = 0,
    }

    public void AddChild(Node @node, bool @forceReadableName = false, Node.InternalMode @internal = (Node.InternalMode)(0)) { }
    public void AddSibling(Node @sibling, bool @forceReadableName = false) { }
    public void AddToGroup(StringName @group, bool @persistent = false) { }
    public Tween CreateTween() => default!;
    public Node Duplicate(int @flags = 15) => default!;
    public Node FindChild(string @pattern, bool @recursive = true, bool @owned = true) => default!;
    public Godot.Collections.Array<Node> FindChildren(string @pattern, string @type = "", bool @recursive = true, bool @owned = true) => default!;
    public T GetChild<T>(int @idx, bool @includeInternal = false) where T : class => default!;
    public Node GetChild(int @idx, bool @includeInternal = false) => default!;
    public int GetChildCount(bool @includeInternal = false) => default!;
    public Godot.Collections.Array<Node> GetChildren(bool @includeInternal = false) => default!;
    public int GetIndex(bool @includeInternal = false) => default!;
    public T GetNode<T>(NodePath @path) where T : class => default!;
    public Node GetNode(NodePath @path) => default!;
    public T GetNodeOrNull<T>(NodePath @path) where T : class => default!;
    public Node GetNodeOrNull(NodePath @path) => default!;
    public T GetParent<T>() where T : class => default!;
    public Node GetParent() => default!;
    public NodePath GetPath() => default!;
    public NodePath GetPathTo(Node @node, bool @useUniquePath = false) => default!;
    public SceneTree GetTree() => default!;
    public Viewport GetViewport() => default!;
    public bool IsAncestorOf(Node @node) => default!;
    public bool IsInsideTree() => default!;
    public bool IsPhysicsProcessing() => default!;
    public void MoveChild(Node @childNode, int @toIndex) { }
    public StringName Name { get; set; }
    public Node Owner { get; set; }
    public Node.PhysicsInterpolationModeEnum PhysicsInterpolationMode { get; set; }
    public Node.ProcessModeEnum ProcessMode { get; set; }
    public void QueueFree() { }
    public void RemoveChild(Node @node) { }
    public void Reparent(Node @newParent, bool @keepGlobalTransform = true) { }
    public void ResetPhysicsInterpolation() { }
    public void SetPhysicsProcess(bool @enable) { }
    public event System.Action TreeExiting;
    public virtual void _Ready() { }
    public virtual void _Process(double @delta) { }
    public virtual void _PhysicsProcess(double @delta) { }
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _Input(InputEvent @event) { }
    public Node() { }
}
