namespace Godot;

public partial class DirAccess : GodotObject
{
    public string[] GetDirectories() => default!;
    public string[] GetFiles() => default!;
    public bool IncludeHidden { get; set; }
    public static DirAccess Open(string @path) => default!;
}
