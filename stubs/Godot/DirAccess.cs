// The engine's stand-in (see stubs/README.md): a listing of one real folder (res://, user:// or plain path).
namespace Godot;

public partial class DirAccess : GodotObject
{
    private string _folder = "";

    /// <summary>Lists hidden entries too (names starting with a dot, or marked hidden on Windows).</summary>
    public bool IncludeHidden { get; set; }

    /// <summary>The folder, or null when it does not exist.</summary>
    public static DirAccess Open(string @path)
    {
        string folder = ProjectSettings.GlobalizePath(@path);
        return Directory.Exists(folder) ? new DirAccess { _folder = folder } : null;
    }

    /// <summary>The names of the subfolders, sorted, without "." and "..".</summary>
    public string[] GetDirectories() => List(new DirectoryInfo(_folder).GetDirectories());

    /// <summary>The names of the files, sorted.</summary>
    public string[] GetFiles() => List(new DirectoryInfo(_folder).GetFiles());

    private string[] List(FileSystemInfo[] entries) => entries
        .Where(entry => IncludeHidden || !(entry.Name.StartsWith('.') || entry.Attributes.HasFlag(FileAttributes.Hidden)))
        .Select(entry => entry.Name)
        .Order(StringComparer.Ordinal)
        .ToArray();
}
