// The engine's stand-in (see stubs/README.md): a node path held as its text, "a/b:c:d" being the
// names a and b and the subnames c and d; a leading '/' makes it absolute. Paths are equal when
// their text is.
namespace Godot;

public sealed partial class NodePath : System.IDisposable, System.IEquatable<NodePath>
{
    private readonly string _path;
    private readonly string[] _names;
    private readonly string[] _subNames;

    public NodePath() : this("") { }

    public NodePath(string @path)
    {
        _path = @path ?? "";
        int colon = _path.IndexOf(':');
        string names = colon < 0 ? _path : _path[..colon];
        // Empty names ("a//b") are skipped, as the engine's parser does; an empty subname is
        // only allowed at the end ("a:").
        _names = names.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        _subNames = colon < 0 ? [] : _path[(colon + 1)..].Split(':', System.StringSplitOptions.RemoveEmptyEntries);
    }

    public bool IsEmpty => _path.Length == 0;
    public bool IsAbsolute() => _path.StartsWith('/');
    public int GetNameCount() => _names.Length;
    public string GetName(int @idx) => _names[@idx];
    public int GetSubNameCount() => _subNames.Length;
    public string GetSubName(int @idx) => _subNames[@idx];

    /// <summary>The names joined by '/' (without a leading '/'), as the engine gives them.</summary>
    public string GetConcatenatedNames() => string.Join('/', _names);

    /// <summary>The subnames joined by ':'.</summary>
    public string GetConcatenatedSubNames() => string.Join(':', _subNames);

    public override string ToString() => _path;

    public static implicit operator NodePath(string @from) => new(@from);
    public static implicit operator string(NodePath @from) => @from?._path!;

    public static bool operator ==(NodePath @left, NodePath @right) =>
        @left is null ? @right is null : @left.Equals(@right);
    public static bool operator !=(NodePath @left, NodePath @right) => !(@left == @right);

    public bool Equals(NodePath? @other) => @other is not null && @other._path == _path;
    public override bool Equals(object? @obj) => @obj is NodePath other && Equals(other);
    public override int GetHashCode() => _path.GetHashCode();
    public void Dispose() { }
}
