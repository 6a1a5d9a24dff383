// The engine's stand-in (see stubs/README.md): a text scene (.tscn) read into its nodes, built anew by each Instantiate.
using System.Reflection;
using System.Text.RegularExpressions;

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

    /// <summary>One [node] of the scene: its name, class, parent path and property lines.</summary>
    private sealed record SceneNode(string Name, string? Type, string? Parent, List<KeyValuePair<string, object?>> Properties);

    private readonly List<SceneNode> _nodes = new();
    private readonly Dictionary<string, string> _externalPaths = new(StringComparer.Ordinal);

    public PackedScene() { }

    private static readonly Regex Attribute = new("""(\w+)=("(?:[^"\\]|\\.)*"|\S+)""");

    /// <summary>Reads a .tscn text: [ext_resource]s, [node]s and their property lines; other sections are skipped.</summary>
    internal static PackedScene Parse(string text)
    {
        var scene = new PackedScene();
        SceneNode? node = null;
        foreach (VariantText.Entry entry in VariantText.ReadEntries(text))
        {
            if (entry.Key == null)
            {
                node = null;
                string tag = entry.Value.Split(' ', 2)[0];
                var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (Match match in Attribute.Matches(entry.Value[tag.Length..]))
                    attributes[match.Groups[1].Value] = ParseOrNull(match.Groups[2].Value);
                if (tag == "ext_resource" && attributes.GetValueOrDefault("id") is { } id
                    && attributes.GetValueOrDefault("path") is string path)
                    scene._externalPaths[Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture)!] = path;
                else if (tag == "node")
                {
                    node = new SceneNode(attributes.GetValueOrDefault("name") as string ?? "Node",
                        attributes.GetValueOrDefault("type") as string, attributes.GetValueOrDefault("parent") as string, new());
                    scene._nodes.Add(node);
                }
                continue;
            }
            node?.Properties.Add(new(entry.Key, ParseOrNull(entry.Value)));
        }
        return scene;
    }

    /// <summary>The value, or null for a kind of value the stand-in does not read.</summary>
    private static object? ParseOrNull(string text)
    {
        try { return VariantText.Parse(text); }
        catch (FormatException) { return null; }
    }

    public T Instantiate<T>(PackedScene.GenEditState @editState = (PackedScene.GenEditState)(0)) where T : class =>
        (T)(object)Instantiate(@editState);

    /// <summary>
    /// Builds the scene's nodes: each is its script's C# class when it has a script, else the
    /// engine class its type names; children go under their parent paths, and property lines set
    /// the C# properties of the same name.
    /// </summary>
    public Node Instantiate(PackedScene.GenEditState @editState = (PackedScene.GenEditState)(0))
    {
        Node? root = null;
        foreach (SceneNode entry in _nodes)
        {
            Node node = Create(entry);
            if (root == null)
            {
                root = node;
                continue;
            }
            Node parent = entry.Parent is null or "." ? root : root.GetNode(entry.Parent);
            parent.AddChild(node);
            node.Owner = root;
        }
        return root;
    }

    private Node Create(SceneNode entry)
    {
        Type type = typeof(Node);
        object? script = entry.Properties.FirstOrDefault(p => p.Key == "script").Value;
        if (script is VariantText.ResourceReference { External: true } reference && _externalPaths.TryGetValue(reference.Id, out string? path))
            type = ResourceLoader.ScriptType(path) ?? throw new InvalidOperationException("No C# class has [ScriptPath(\"" + path + "\")].");
        else if (entry.Type != null)
            type = typeof(Node).Assembly.GetType("Godot." + entry.Type) ?? throw new InvalidOperationException("No engine class " + entry.Type + ".");
        var node = (Node)Activator.CreateInstance(type)!;
        node.Name = entry.Name;
        foreach ((string key, object? value) in entry.Properties)
        {
            if (key == "script") continue;
            PropertyInfo? property = type.GetProperty(VariantText.PascalCase(key), BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) continue;
            object? resolved = value is VariantText.ResourceReference { External: true } resource && _externalPaths.TryGetValue(resource.Id, out string? file)
                ? ResourceLoader.Load(file)
                : value;
            object? converted = VariantText.ToType(resolved, property.PropertyType);
            if (converted != null) property.SetValue(node, converted);
        }
        return node;
    }
}
