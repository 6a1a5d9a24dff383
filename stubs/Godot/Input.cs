// The engine's stand-in (see stubs/README.md): the state of the input actions, changed by the events
// the tree receives and by ActionPress/ActionRelease. No joypad is connected; vibration is dropped.
namespace Godot;

public static partial class Input
{
    /// <summary>An action's state: what holds it down (keys, buttons, axes, ActionPress) and when it went down.</summary>
    private sealed class State
    {
        public readonly Dictionary<string, float> HeldBy = new(StringComparer.Ordinal);
        public ulong PressedProcessFrame = ulong.MaxValue;
        public ulong PressedPhysicsFrame = ulong.MaxValue;
    }

    private static readonly Dictionary<string, State> States = new(StringComparer.Ordinal);

    public static bool IsActionPressed(StringName @action, bool @exactMatch = false) =>
        States.TryGetValue(@action, out State? state) && state.HeldBy.Count > 0;

    /// <summary>Pressed during this frame (its process step, or its physics step while in it).</summary>
    public static bool IsActionJustPressed(StringName @action, bool @exactMatch = false) =>
        States.TryGetValue(@action, out State? state) && state.HeldBy.Count > 0
        && (Engine.InPhysicsFrame ? state.PressedPhysicsFrame == Engine.PhysicsFrames : state.PressedProcessFrame == Engine.ProcessFrames);

    public static float GetAxis(StringName @negativeAction, StringName @positiveAction) =>
        Strength(@positiveAction) - Strength(@negativeAction);

    /// <summary>
    /// The four actions' strengths as a vector: nothing within the deadzone (by default the mean of
    /// the actions' deadzones), scaled from the deadzone's edge, never longer than 1.
    /// </summary>
    public static Vector2 GetVector(StringName @negativeX, StringName @positiveX, StringName @negativeY, StringName @positiveY, float @deadzone = -1f)
    {
        if (@deadzone < 0)
            @deadzone = (InputMap.Deadzone(@negativeX) + InputMap.Deadzone(@positiveX)
                + InputMap.Deadzone(@negativeY) + InputMap.Deadzone(@positiveY)) / 4;
        float x = Strength(@positiveX) - Strength(@negativeX), y = Strength(@positiveY) - Strength(@negativeY);
        float length = MathF.Sqrt(x * x + y * y);
        if (length <= @deadzone) return new Vector2(0, 0);
        float scale = length > 1 ? 1 / length : (length - @deadzone) / (1 - @deadzone) / length;
        return new Vector2(x * scale, y * scale);
    }

    public static void ActionPress(StringName @action, float @strength = 1f) => Hold(@action, "ActionPress", @strength);

    public static void ActionRelease(StringName @action)
    {
        if (States.TryGetValue(@action, out State? state)) state.HeldBy.Clear();
    }

    public static Godot.Collections.Array<int> GetConnectedJoypads() => new();

    public static void StartJoyVibration(int @device, float @weakMagnitude, float @strongMagnitude, float @duration = 0f) { }

    private static float Strength(string action) =>
        States.TryGetValue(action, out State? state) && state.HeldBy.Count > 0 ? state.HeldBy.Values.Max() : 0;

    /// <summary>An event reaching the tree: every action it is bound to is held or let go by it (echoes change nothing).</summary>
    internal static void Parse(InputEvent e)
    {
        if (e.IsEcho()) return;
        string? source = e switch
        {
            InputEventKey key => "key " + (long)(key.Keycode != 0 ? key.Keycode : key.PhysicalKeycode),
            InputEventJoypadButton button => "button " + (long)button.ButtonIndex,
            InputEventJoypadMotion motion => "axis " + motion.Axis,
            _ => null,
        };
        if (source == null) return;
        foreach (string action in InputMap.ActionNames)
        {
            if (!InputMap.Matches(action, e, out bool pressed, out float strength)) continue;
            if (pressed) Hold(action, source, strength);
            else if (States.TryGetValue(action, out State? state)) state.HeldBy.Remove(source);
        }
    }

    private static void Hold(string action, string source, float strength)
    {
        if (!States.TryGetValue(action, out State? state)) States[action] = state = new State();
        if (state.HeldBy.Count == 0)
        {
            state.PressedProcessFrame = Engine.ProcessFrames;
            state.PressedPhysicsFrame = Engine.PhysicsFrames;
        }
        state.HeldBy[source] = strength;
    }
}
