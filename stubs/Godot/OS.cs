namespace Godot;

public static partial class OS
{
    public static string[] GetCmdlineUserArgs() => default!;
    public static string GetDataDir() => default!;
    public static string GetExecutablePath() => default!;
    public static string GetUserDataDir() => default!;
    public static bool HasFeature(string @tagName) => default!;
}
