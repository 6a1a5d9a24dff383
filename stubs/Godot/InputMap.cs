namespace Godot;

public static partial class InputMap
{
    public static void ActionAddEvent(StringName @action, InputEvent @event) { }
    public static void ActionEraseEvent(StringName @action, InputEvent @event) { }
    public static void ActionEraseEvents(StringName @action) { }
    public static Godot.Collections.Array<InputEvent> ActionGetEvents(StringName @action) => default!;
    public static void AddAction(StringName @action, float @deadzone = 0.2f) { }
    public static bool HasAction(StringName @action) => default!;
}
