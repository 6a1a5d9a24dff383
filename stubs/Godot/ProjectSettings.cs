namespace Godot;

public static partial class ProjectSettings
{
    public static Variant GetSetting(string @name, Variant @defaultValue = default) => default!;
    public static string GlobalizePath(string @path) => default!;
    public static bool HasSetting(string @name) => default!;
}
