// The engine's stand-in (see stubs/README.md): a node of the scene tree: ordered, named children,
// paths, owners, groups, the lifecycle callbacks (enter, ready, process, input, exit) and freeing.
using System.Collections.Concurrent;
using System.Reflection;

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

    private static readonly ConcurrentDictionary<Type, bool> PhysicsOverridden = new();

    private string _name = "";
    private Node? _parent;
    private readonly List<Node> _children = new();
    private readonly List<Node> _internalChildren = new();
    private bool _isInternal;
    private Node? _owner;
    private readonly HashSet<string> _groups = new(StringComparer.Ordinal);
    private SceneTree? _tree;
    private bool _readied;

    public Node() { }

    public event System.Action TreeExiting;

    public StringName Name
    {
        get => _name;
        set => Rename(ValidName(value is null ? "" : (string)value));
    }

    /// <summary>Only an ancestor can own a node; anything else is refused, as in the engine.</summary>
    public Node Owner
    {
        get => IsInstanceValid(_owner) ? _owner! : null;
        set
        {
            if (value != null && !value.IsAncestorOf(this))
            {
                GD.PushError($"Invalid owner for {_name}: the owner must be an ancestor in the tree.");
                return;
            }
            _owner = value;
        }
    }

    public Node.ProcessModeEnum ProcessMode { get; set; }
    public Node.PhysicsInterpolationModeEnum PhysicsInterpolationMode { get; set; }
    /// <summary>
    /// Does nothing here, while in the engine it makes the next interpolated frame start from the
    /// current transform instead of blending from the last one.
    /// </summary>
    public void ResetPhysicsInterpolation() { }

    // ----- children --------------------------------------------------------------------

    public void AddChild(Node @node, bool @forceReadableName = false, Node.InternalMode @internal = (Node.InternalMode)(0)) =>
        Adopt(@node, @forceReadableName, false);

    /// <summary>A child the class itself makes (a dialog's OK button): left out of GetChildren() unless asked for.</summary>
    internal void AddInternalChild(Node node) => Adopt(node, true, true);

    private void Adopt(Node node, bool readable, bool isInternal)
    {
        if (node == null) { GD.PushError("Can't add a null child."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node._name}' to '{_name}': it already has a parent '{node._parent._name}'.");
            return;
        }
        if (node == this || node.IsAncestorOf(this) || node._tree != null)
        {
            GD.PushError($"Can't add child '{node._name}' to '{_name}': it is this node, an ancestor or already in the tree.");
            return;
        }
        node._name = ChildName(node, node._name, readable);
        node._parent = this;
        node._isInternal = isInternal;
        (isInternal ? _internalChildren : _children).Add(node);
        OnChildrenChanged();
        if (_tree != null) node.EnterTree(_tree);
    }

    public void AddSibling(Node @sibling, bool @forceReadableName = false)
    {
        if (_parent == null) { GD.PushError($"Can't add a sibling to '{_name}': it has no parent."); return; }
        _parent.AddChild(@sibling, @forceReadableName);
        if (@sibling._parent == _parent && !_isInternal) _parent.MoveChild(@sibling, GetIndex() + 1);
    }

    public void RemoveChild(Node @node)
    {
        if (@node == null || @node._parent != this)
        {
            GD.PushError($"Can't remove child '{@node?._name}' from '{_name}': it is not its child.");
            return;
        }
        if (@node._tree != null) @node.ExitTree();
        (@node._isInternal ? _internalChildren : _children).Remove(@node);
        @node._parent = null;
        @node._isInternal = false;
        // Owners outside the removed branch no longer apply.
        @node.ForEachInBranch(n => { if (n._owner != null && n._owner != @node && !@node.IsAncestorOf(n._owner)) n._owner = null; });
        OnChildrenChanged();
    }

    public void MoveChild(Node @childNode, int @toIndex)
    {
        if (@childNode?._parent != this || @childNode._isInternal)
        {
            GD.PushError($"Can't move '{@childNode?._name}' in '{_name}': it is not its child.");
            return;
        }
        _children.Remove(@childNode);
        if (@toIndex < 0) @toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(@toIndex, 0, _children.Count), @childNode);
        OnChildrenChanged();
    }

    /// <summary>Moves the node under newParent; a Node3D keeps its place in the world when asked.</summary>
    public void Reparent(Node @newParent, bool @keepGlobalTransform = true)
    {
        if (@newParent == null || @newParent == _parent) return;
        // Only a Node3D keeps its global transform here; the engine also keeps it for a Node2D,
        // and the position of a Control.
        Transform3D? global = @keepGlobalTransform && this is Node3D spatial ? spatial.GlobalTransform : null;
        var owners = new List<(Node Node, Node Owner)>();
        ForEachInBranch(n => { if (n._owner != null) owners.Add((n, n._owner)); });
        _parent?.RemoveChild(this);
        @newParent.AddChild(this);
        foreach (var (node, owner) in owners)
            if (owner.IsAncestorOf(node)) node._owner = owner;
        if (global is Transform3D pose) ((Node3D)this).GlobalTransform = pose;
    }

    /// <summary>Called when the children change (added, removed, moved); containers that show them react.</summary>
    private protected virtual void OnChildrenChanged() { }

    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;

    public int GetChildCount(bool @includeInternal = false) =>
        _children.Count + (@includeInternal ? _internalChildren.Count : 0);

    public Godot.Collections.Array<Node> GetChildren(bool @includeInternal = false) =>
        new(@includeInternal ? _children.Concat(_internalChildren) : _children);

    public Node GetChild(int @idx, bool @includeInternal = false)
    {
        int count = GetChildCount(@includeInternal);
        if (@idx < 0) @idx += count;
        if (@idx < 0 || @idx >= count) { GD.PushError($"Child index {@idx} is out of range in '{_name}'."); return null; }
        return @idx < _children.Count ? _children[@idx] : _internalChildren[@idx - _children.Count];
    }

    public T GetChild<T>(int @idx, bool @includeInternal = false) where T : class => (T)(object)GetChild(@idx, @includeInternal);

    public int GetIndex(bool @includeInternal = false)
    {
        if (_parent == null) return -1;
        if (!_isInternal) return _parent._children.IndexOf(this);
        return @includeInternal ? _parent._children.Count + _parent._internalChildren.IndexOf(this) : -1;
    }

    public bool IsAncestorOf(Node @node)
    {
        for (Node? at = @node?._parent; at != null; at = at._parent)
            if (at == this) return true;
        return false;
    }

    internal IReadOnlyList<Node> NormalChildren => _children;
    internal IReadOnlyList<Node> InternalChildren => _internalChildren;

    /// <summary>This node and every descendant, parents before children, in child order.</summary>
    internal void CollectBranch(List<Node> into)
    {
        into.Add(this);
        foreach (Node child in _children) child.CollectBranch(into);
        foreach (Node child in _internalChildren) child.CollectBranch(into);
    }

    private void ForEachInBranch(Action<Node> action)
    {
        var branch = new List<Node>();
        CollectBranch(branch);
        foreach (Node node in branch) action(node);
    }

    private List<Node> AllChildren() => [.. _children, .. _internalChildren];

    // ----- names and paths -------------------------------------------------------------

    /// <summary>Characters a node name can't hold become underscores.</summary>
    private static string ValidName(string name)
    {
        foreach (char bad in ".:@/\"%") name = name.Replace(bad, '_');
        return name;
    }

    private void Rename(string name)
    {
        if (name.Length == 0) { GD.PushError("A node name can't be empty."); return; }
        _name = _parent == null ? name : _parent.ChildName(this, name, false);
    }

    /// <summary>
    /// A name unique among this node's children: an unnamed node is named after its class, and a
    /// taken name gets a number, in the engine's "@Name@2" form unless readable names are asked for.
    /// </summary>
    private string ChildName(Node child, string wanted, bool readable)
    {
        bool unnamed = wanted.Length == 0;
        string stem = unnamed ? EngineClassName(child.GetType()) : wanted;
        if (!unnamed && !HasChildNamed(wanted, child)) return wanted;
        if (readable && !HasChildNamed(stem, child)) return stem;
        for (int n = 2; ; n++)
        {
            string name = readable ? stem + n : $"@{stem}@{n}";
            if (!HasChildNamed(name, child)) return name;
        }
    }

    private bool HasChildNamed(string name, Node? except)
    {
        foreach (Node child in _children) if (child != except && child._name == name) return true;
        foreach (Node child in _internalChildren) if (child != except && child._name == name) return true;
        return false;
    }

    private Node? ChildNamed(string name)
    {
        foreach (Node child in _children) if (child._name == name) return child;
        foreach (Node child in _internalChildren) if (child._name == name) return child;
        return null;
    }

    /// <summary>The engine class a type stands on: the nearest one of this assembly (GameHost → Control).</summary>
    internal static string EngineClassName(Type type)
    {
        while (type.Assembly != typeof(Node).Assembly && type.BaseType != null) type = type.BaseType;
        return type.Name;
    }

    public Node GetNode(NodePath @path)
    {
        Node? found = Find(@path);
        if (found == null) GD.PushError($"Node not found: \"{PathText(@path)}\" (relative to \"{_name}\").");
        return found;
    }

    public T GetNode<T>(NodePath @path) where T : class => (T)(object)GetNode(@path);

    public Node GetNodeOrNull(NodePath @path) => Find(@path);

    public T GetNodeOrNull<T>(NodePath @path) where T : class => Find(@path) as T;

    private static string PathText(NodePath? path) => path is null ? "" : (string)path ?? "";

    /// <summary>Follows a path: "/root/A" from the root, "a/b" down, ".." up, "." here; ":sub" names are ignored.</summary>
    private Node? Find(NodePath? path)
    {
        string text = PathText(path);
        int colon = text.IndexOf(':');
        if (colon >= 0) text = text[..colon];
        if (text.Length == 0) return null;
        Node? at = this;
        string[] names = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int first = 0;
        if (text[0] == '/')
        {
            if (_tree == null || names.Length == 0 || names[0] != _tree.Root._name) return null;
            at = _tree.Root;
            first = 1;
        }
        // A "%Name" step is looked up as a plain child name, which ValidName never lets exist, so
        // it finds nothing; the engine resolves it among the scene-unique nodes of the owner.
        for (int i = first; i < names.Length && at != null; i++)
            at = names[i] switch
            {
                "." => at,
                ".." => at._parent,
                _ => at.ChildNamed(names[i]),
            };
        return at;
    }

    public NodePath GetPath()
    {
        if (_tree == null) { GD.PushError($"'{_name}' is not inside the tree, so it has no path."); return new NodePath(""); }
        var names = new List<string>();
        for (Node? at = this; at != null; at = at._parent) names.Add(at._name);
        names.Reverse();
        return new NodePath("/" + string.Join('/', names));
    }

    /// <summary>
    /// useUniquePath is ignored: the path is always child names and "..", while the engine may
    /// shorten it with "%Name" steps when it is true.
    /// </summary>
    public NodePath GetPathTo(Node @node, bool @useUniquePath = false)
    {
        if (@node == this) return new NodePath(".");
        var mine = new List<Node>();
        for (Node? at = this; at != null; at = at._parent) mine.Add(at);
        var down = new List<string>();
        Node? common = @node;
        while (common != null && !mine.Contains(common))
        {
            down.Add(common._name);
            common = common._parent;
        }
        if (common == null) { GD.PushError($"'{@node?._name}' and '{_name}' are not in the same tree."); return new NodePath(""); }
        down.Reverse();
        var parts = Enumerable.Repeat("..", mine.IndexOf(common)).Concat(down);
        return new NodePath(string.Join('/', parts));
    }

    // ----- finding -----------------------------------------------------------------------

    /// <summary>The first descendant whose name matches pattern (* and ?), children before grandchildren.</summary>
    public Node FindChild(string @pattern, bool @recursive = true, bool @owned = true)
    {
        List<Node> children = AllChildren();
        foreach (Node child in children)
            if ((!@owned || child._owner != null) && Matches(@pattern, child._name)) return child;
        if (!@recursive) return null;
        foreach (Node child in children)
            if (child.FindChild(@pattern, true, @owned) is { } found) return found;
        return null;
    }

    /// <summary>Every descendant whose name matches pattern and whose class (or a base class) is named type.</summary>
    public Godot.Collections.Array<Node> FindChildren(string @pattern, string @type = "", bool @recursive = true, bool @owned = true)
    {
        var found = new Godot.Collections.Array<Node>();
        FindInto(found, @pattern, @type, @recursive, @owned);
        return found;
    }

    private void FindInto(Godot.Collections.Array<Node> found, string pattern, string type, bool recursive, bool owned)
    {
        foreach (Node child in AllChildren())
        {
            if ((!owned || child._owner != null) && Matches(pattern, child._name) && (type.Length == 0 || IsClass(child, type)))
                found.Add(child);
            if (recursive) child.FindInto(found, pattern, type, true, owned);
        }
    }

    private static bool IsClass(Node node, string type)
    {
        for (Type? t = node.GetType(); t != null; t = t.BaseType)
            if (t.Name == type) return true;
        return false;
    }

    /// <summary>Godot's String.match: * any run of characters, ? one character, case-sensitive.</summary>
    private static bool Matches(string pattern, string name)
    {
        int p = 0, n = 0, star = -1, resume = 0;
        while (n < name.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == name[n])) { p++; n++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; resume = n; }
            else if (star >= 0) { p = star + 1; n = ++resume; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    // ----- groups, tweens, duplicates ----------------------------------------------------------

    public void AddToGroup(StringName @group, bool @persistent = false) => _groups.Add(@group);

    public Tween CreateTween() => new(this);

    /// <summary>
    /// A copy of this branch: each node made anew from its class, given the engine properties and
    /// [Export] properties and meta of its original; owners inside the branch map to their copies.
    /// </summary>
    public Node Duplicate(int @flags = 15)
    {
        var copies = new Dictionary<Node, Node>();
        Node copy = DuplicateBranch(@flags, copies);
        foreach (var (original, made) in copies)
            if (made != copy && original._owner != null)
                made._owner = copies.TryGetValue(original._owner, out Node? owner) ? owner : copy;
        return copy;
    }

    private Node DuplicateBranch(int flags, Dictionary<Node, Node> copies)
    {
        var copy = (Node)(Activator.CreateInstance(GetType())
            ?? throw new InvalidOperationException($"{GetType().Name} can't be duplicated."));
        foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetSetMethod() == null || property.GetIndexParameters().Length > 0) continue;
            bool engine = property.DeclaringType?.Assembly == typeof(Node).Assembly;
            if (engine ? !CopiesProperty(property) : !property.IsDefined(typeof(ExportAttribute), true)) continue;
            try { property.SetValue(copy, property.GetValue(this)); }
            catch (TargetInvocationException) { }
        }
        CopyStateTo(copy);
        CopyMetaTo(copy);
        // Groups is the only flag read: the copy is always made from the node's own .NET type, so
        // it keeps its script even without Scripts, and no signal connections are copied even with
        // Signals.
        if ((flags & (int)DuplicateFlags.Groups) != 0) copy._groups.UnionWith(_groups);
        copy._name = _name;
        copies[this] = copy;
        foreach (Node child in _children) copy.Adopt(child.DuplicateBranch(flags, copies), false, false);
        return copy;
    }

    /// <summary>Whether Duplicate copies an engine property; views of state copied by CopyStateTo are left out.</summary>
    private protected virtual bool CopiesProperty(PropertyInfo property) => property.Name is not ("Name" or "Owner");

    /// <summary>State Duplicate copies directly (transforms, anchors and offsets).</summary>
    private protected virtual void CopyStateTo(Node copy) { }

    // ----- tree and lifecycle ------------------------------------------------------------

    public SceneTree GetTree() => _tree;

    public bool IsInsideTree() => _tree != null;

    public Viewport GetViewport()
    {
        if (_tree == null) return null;
        for (Node? at = this; at != null; at = at._parent)
            if (at is Viewport viewport) return viewport;
        return null;
    }

    public bool IsPhysicsProcessing() => PhysicsProcessing;

    public void SetPhysicsProcess(bool @enable) => PhysicsProcessing = @enable;

    internal bool PhysicsProcessing { get; private set; }

    /// <summary>The root entering its tree.</summary>
    internal void EnterTreeAsRoot(SceneTree tree) => EnterTree(tree);

    /// <summary>The root leaving its tree, when the tree finishes.</summary>
    internal void ExitTreeAsRoot() { if (_tree != null) ExitTree(); }

    private void EnterTree(SceneTree tree)
    {
        PropagateEnter(tree);
        PropagateReady();
    }

    /// <summary>Parents enter before their children.</summary>
    private void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        SceneTree.Guard(_EnterTree);
        tree.NodeEntered(this);
        foreach (Node child in AllChildren())
            if (child._parent == this && child._tree == null) child.PropagateEnter(tree);
    }

    /// <summary>Children are ready before their parent; a node is ready once in its life.</summary>
    private void PropagateReady()
    {
        foreach (Node child in AllChildren())
            if (child._parent == this && child._tree == _tree) child.PropagateReady();
        if (_readied || _tree == null) return;
        _readied = true;
        // The flag is set from whether _PhysicsProcess is overridden, so a SetPhysicsProcess call
        // made before ready is replaced, and a node that does not override it ends up off; the
        // engine's ready only turns processing on when the method is overridden and otherwise
        // leaves an earlier setting as it was.
        PhysicsProcessing = PhysicsOverridden.GetOrAdd(GetType(), type =>
            type.GetMethod(nameof(_PhysicsProcess), [typeof(double)])?.DeclaringType != typeof(Node));
        SceneTree.Guard(_Ready);
    }

    /// <summary>Children leave first (last child first); then the node's _ExitTree and TreeExiting.</summary>
    private void ExitTree()
    {
        List<Node> children = AllChildren();
        for (int i = children.Count - 1; i >= 0; i--)
            if (children[i]._parent == this && children[i]._tree != null) children[i].ExitTree();
        SceneTree tree = _tree!;
        SceneTree.Guard(_ExitTree);
        SceneTree.Guard(() => TreeExiting?.Invoke());
        tree.NodeExited(this);
        _tree = null;
    }

    /// <summary>Freed at the end of the frame.</summary>
    public void QueueFree() => SceneTree.QueueFree(this);

    private protected override void OnFree()
    {
        if (_parent != null) _parent.RemoveChild(this);
        else if (_tree != null) ExitTree();
        List<Node> children = AllChildren();
        for (int i = children.Count - 1; i >= 0; i--) children[i].Free();
    }

    public virtual void _Ready() { }
    public virtual void _Process(double @delta) { }
    public virtual void _PhysicsProcess(double @delta) { }
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _Input(InputEvent @event) { }
}
