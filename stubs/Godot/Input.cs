namespace Godot;

public static partial class Input
{
    public static void ActionPress(StringName @action, float @strength = 1f) { }
    public static void ActionRelease(StringName @action) { }
    public static float GetAxis(StringName @negativeAction, StringName @positiveAction) => default!;
    public static Godot.Collections.Array<int> GetConnectedJoypads() => default!;
    public static Vector2 GetVector(StringName @negativeX, StringName @positiveX, StringName @negativeY, StringName @positiveY, float @deadzone = -1f) => default!;
    public static bool IsActionJustPressed(StringName @action, bool @exactMatch = false) => default!;
    public static bool IsActionPressed(StringName @action, bool @exactMatch = false) => default!;
    public static void StartJoyVibration(int @device, float @weakMagnitude, float @strongMagnitude, float @duration = 0f) { }
}
