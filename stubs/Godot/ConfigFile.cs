namespace Godot;

public partial class ConfigFile : GodotObject
{
    public ConfigFile() { }
    public string[] GetSectionKeys(string @section) => default!;
    public Variant GetValue(string @section, string @key, Variant @default = default) => default!;
    public bool HasSection(string @section) => default!;
    public bool HasSectionKey(string @section, string @key) => default!;
    public Error Load(string @path) => default!;
    public Error Save(string @path) => default!;
    public void SetValue(string @section, string @key, Variant @value) { }
}
