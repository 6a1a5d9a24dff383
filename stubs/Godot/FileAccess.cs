namespace Godot;

public partial class FileAccess : GodotObject
{
    public static bool FileExists(string @path) => default!;
    public static byte[] GetFileAsBytes(string @path) => default!;
    public static string GetFileAsString(string @path) => default!;
}
