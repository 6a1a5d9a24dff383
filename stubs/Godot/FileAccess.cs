// The engine's stand-in (see stubs/README.md): whole-file reads of res://, user:// and plain paths on the real file system.
namespace Godot;

public partial class FileAccess : GodotObject
{
    public static bool FileExists(string @path) => File.Exists(ProjectSettings.GlobalizePath(@path));

    /// <summary>The file's bytes, or none when it cannot be read.</summary>
    public static byte[] GetFileAsBytes(string @path)
    {
        try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(@path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The file's text as UTF-8, or "" when it cannot be read.</summary>
    public static string GetFileAsString(string @path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(@path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }
}
