// The engine's stand-in (see stubs/README.md): the operating system as an exported player sees it.
namespace Godot;

public static partial class OS
{
    /// <summary>The arguments after "--" on the command line; the runner sets them at launch.</summary>
    internal static string[] UserArgs { get; set; } = [];

    public static string[] GetCmdlineUserArgs() => (string[])UserArgs.Clone();

    /// <summary>The folder where programs keep their data: the XDG data folder on Linux.</summary>
    public static string GetDataDir()
    {
        if (OperatingSystem.IsWindows())
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS()) return System.IO.Path.Combine(home, "Library", "Application Support");
        string? xdg = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrEmpty(xdg) ? System.IO.Path.Combine(home, ".local", "share") : xdg;
    }

    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";

    /// <summary>The project's user:// folder, app_userdata/&lt;project name&gt; under the data folder; created when asked for.</summary>
    public static string GetUserDataDir()
    {
        string name = ProjectSettings.GetSetting("application/config/name", "").AsString();
        if (string.IsNullOrEmpty(name)) name = "[unnamed project]";
        string folder = System.IO.Path.Combine(GetDataDir(), OperatingSystem.IsLinux() ? "godot" : "Godot", "app_userdata", name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The features of a 64-bit exported PC player on this platform; never "editor".</summary>
    public static bool HasFeature(string @tagName) => @tagName switch
    {
        "pc" or "64" or "template" => true,
        "linuxbsd" => OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD(),
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        _ => false,
    };
}
