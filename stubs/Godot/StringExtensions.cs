// The engine's stand-in (see stubs/README.md): the string helpers the layer calls.
namespace Godot;

public static partial class StringExtensions
{
    /// <summary>Joins a path and a file with one '/': "a".PathJoin("b") is "a/b", "a/".PathJoin("b")
    /// is "a/b", "".PathJoin("b") is "b".</summary>
    public static string PathJoin(this string @instance, string @file)
    {
        if (@instance.Length == 0) return @file;
        if (@instance[^1] == '/' || (@file.Length > 0 && @file[0] == '/')) return @instance + @file;
        return @instance + "/" + @file;
    }
}
