// The engine's stand-in (see stubs/README.md): the settings read from the project's project.godot, and the res:// and user:// folders.
namespace Godot;

public static partial class ProjectSettings
{
    private static readonly Dictionary<string, Variant> Settings = new(StringComparer.Ordinal);
    private static string _projectDir = Directory.GetCurrentDirectory();

    /// <summary>Every setting by its "section/key" name; values that are not simple (the input actions' blocks) are their raw text.</summary>
    internal static IReadOnlyDictionary<string, Variant> All => Settings;

    /// <summary>Reads projectDir/project.godot and makes projectDir the res:// folder.</summary>
    internal static void Load(string projectDir)
    {
        _projectDir = System.IO.Path.GetFullPath(projectDir);
        Settings.Clear();
        string section = "";
        foreach (VariantText.Entry entry in VariantText.ReadEntries(File.ReadAllText(System.IO.Path.Combine(_projectDir, "project.godot"))))
        {
            if (entry.Key == null) { section = entry.Value; continue; }
            string name = section.Length > 0 ? section + "/" + entry.Key : entry.Key;
            Settings[name] = entry.Value.StartsWith('{') ? entry.Value : ParseOrText(entry.Value);
        }
    }

    private static Variant ParseOrText(string text)
    {
        try { return VariantText.ToVariant(VariantText.Parse(text)); }
        catch (FormatException) { return text; }
    }

    public static Variant GetSetting(string @name, Variant @defaultValue = default) =>
        Settings.TryGetValue(@name, out Variant value) ? value : @defaultValue;

    public static bool HasSetting(string @name) => Settings.ContainsKey(@name);

    /// <summary>The real path of a res:// or user:// path; other paths come back unchanged.</summary>
    public static string GlobalizePath(string @path)
    {
        if (@path.StartsWith("res://", StringComparison.Ordinal)) return Under(_projectDir, @path["res://".Length..]);
        if (@path.StartsWith("user://", StringComparison.Ordinal)) return Under(OS.GetUserDataDir(), @path["user://".Length..]);
        return @path;
    }

    private static string Under(string folder, string rest)
    {
        rest = rest.TrimStart('/');
        return rest.Length == 0 ? folder : System.IO.Path.Combine(folder, rest);
    }
}
