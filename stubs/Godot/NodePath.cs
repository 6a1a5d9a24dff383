namespace Godot;

public partial class NodePath : System.IDisposable
{
    public NodePath(string @path) { }
    public int GetNameCount() => default!;
    public int GetSubNameCount() => default!;
    public virtual string ToString() => default!;
    public static implicit operator NodePath(string @from) => default!;
    public static implicit operator string(NodePath @from) => default!;
    public static bool operator ==(NodePath @left, NodePath @right) => default!;
    public static bool operator !=(NodePath @left, NodePath @right) => default!;
    public void Dispose() { }
}
