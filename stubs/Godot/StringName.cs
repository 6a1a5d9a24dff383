namespace Godot;

public partial class StringName : System.IDisposable
{
    public StringName(string @name) { }
    public static bool operator ==(StringName @left, StringName @right) => default!;
    public static bool operator ==(StringName @left, in Godot.NativeInterop.godot_string_name @right) => default!;
    public static bool operator ==(in Godot.NativeInterop.godot_string_name @left, StringName @right) => default!;
    public static implicit operator StringName(string @from) => default!;
    public static implicit operator string(StringName @from) => default!;
    public static bool operator !=(StringName @left, StringName @right) => default!;
    public static bool operator !=(StringName @left, in Godot.NativeInterop.godot_string_name @right) => default!;
    public static bool operator !=(in Godot.NativeInterop.godot_string_name @left, StringName @right) => default!;
    public void Dispose() { }
}
