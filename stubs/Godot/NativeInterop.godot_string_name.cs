namespace Godot.NativeInterop;

public partial struct godot_string_name
{
    public static bool operator ==(Godot.NativeInterop.godot_string_name @left, Godot.NativeInterop.godot_string_name @right) => default!;
    public static bool operator !=(Godot.NativeInterop.godot_string_name @left, Godot.NativeInterop.godot_string_name @right) => default!;
}
