// The engine's stand-in (see stubs/README.md): a key press or release, by the key's label
// (Keycode) or its place on the keyboard (PhysicalKeycode, which project bindings use).
namespace Godot;

public partial class InputEventKey : InputEvent
{
    public InputEventKey() { }

    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    internal Key PhysicalKeycode { get; set; }

    private static readonly Dictionary<long, string> Names = new()
    {
        [4194305] = "Escape", [4194306] = "Tab", [4194308] = "Backspace", [4194309] = "Enter",
        [4194310] = "Kp Enter", [4194311] = "Insert", [4194312] = "Delete", [4194317] = "Home",
        [4194318] = "End", [4194319] = "Left", [4194320] = "Up", [4194321] = "Right", [4194322] = "Down",
        [4194323] = "PageUp", [4194324] = "PageDown", [4194325] = "Shift", [4194326] = "Ctrl",
        [4194328] = "Alt", [32] = "Space",
    };

    /// <summary>A key's name: a printable key is its character, the others are named.</summary>
    internal static string KeyName(Key key)
    {
        long code = (long)key;
        if (Names.TryGetValue(code, out string? name)) return name;
        if (code is >= 4194332 and <= 4194343) return "F" + (code - 4194331);
        return code is > 32 and < 127 ? ((char)code).ToString() : "Unknown";
    }
}
