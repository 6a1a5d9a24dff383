// The engine's stand-in (see stubs/README.md): the input actions, each a deadzone and the events
// bound to it; built from the project's input settings plus the engine's own ui_* actions.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Godot;

public static partial class InputMap
{
    private sealed class Binding(float deadzone)
    {
        public readonly float Deadzone = deadzone;
        public readonly List<InputEvent> Events = new();
    }

    private static readonly Dictionary<string, Binding> Actions = new(StringComparer.Ordinal);

    public static bool HasAction(StringName @action) => Actions.ContainsKey(@action);

    public static void AddAction(StringName @action, float @deadzone = 0.2f)
    {
        if (HasAction(@action)) { GD.PushError($"The action \"{(string)@action}\" already exists."); return; }
        Actions[@action] = new Binding(@deadzone);
    }

    /// <summary>Binds the event to the action, unless an equal binding is there already.</summary>
    public static void ActionAddEvent(StringName @action, InputEvent @event)
    {
        if (!Actions.TryGetValue(@action, out Binding? entry)) { Missing(@action); return; }
        // A null event is skipped without a message, where Godot reports an error.
        if (@event != null && !entry.Events.Any(bound => Same(bound, @event))) entry.Events.Add(@event);
    }

    public static void ActionEraseEvent(StringName @action, InputEvent @event)
    {
        if (!Actions.TryGetValue(@action, out Binding? entry)) { Missing(@action); return; }
        int index = entry.Events.IndexOf(@event);
        if (index < 0) index = entry.Events.FindIndex(bound => Same(bound, @event));
        if (index >= 0) entry.Events.RemoveAt(index);
    }

    public static void ActionEraseEvents(StringName @action)
    {
        if (Actions.TryGetValue(@action, out Binding? entry)) entry.Events.Clear();
        else Missing(@action);
    }

    public static Godot.Collections.Array<InputEvent> ActionGetEvents(StringName @action)
    {
        if (Actions.TryGetValue(@action, out Binding? entry)) return new(entry.Events);
        Missing(@action);
        return new();
    }

    private static void Missing(string action) => GD.PushError($"The InputMap has no action \"{action}\".");

    internal static IEnumerable<string> ActionNames => Actions.Keys;

    internal static float Deadzone(string action) => Actions.TryGetValue(action, out Binding? entry) ? entry.Deadzone : 0.5f;

    // ----- matching ------------------------------------------------------------------

    /// <summary>Whether the event is one of the action's, and if so whether it presses it and how hard.</summary>
    internal static bool Matches(string action, InputEvent e, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0;
        if (e == null || !Actions.TryGetValue(action, out Binding? entry)) return false;
        foreach (InputEvent bound in entry.Events)
            if (Matches(bound, e, entry.Deadzone, out pressed, out strength)) return true;
        return false;
    }

    /// <summary>
    /// Keys match on the key the binding names (its Keycode, or else its PhysicalKeycode; an event
    /// that lacks that code is compared by the other), buttons on their index, axis motion on the
    /// axis: it presses when it goes the binding's way past the deadzone.
    /// </summary>
    private static bool Matches(InputEvent bound, InputEvent e, float deadzone, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0;
        switch (bound, e)
        {
            case (InputEventKey key, InputEventKey other):
                Key wanted = key.Keycode != 0 ? key.Keycode : key.PhysicalKeycode;
                Key given = key.Keycode != 0
                    ? (other.Keycode != 0 ? other.Keycode : other.PhysicalKeycode)
                    : (other.PhysicalKeycode != 0 ? other.PhysicalKeycode : other.Keycode);
                if (wanted == 0 || wanted != given) return false;
                pressed = other.Pressed;
                break;
            case (InputEventJoypadButton button, InputEventJoypadButton other):
                if (button.ButtonIndex != other.ButtonIndex) return false;
                pressed = other.Pressed;
                break;
            case (InputEventJoypadMotion motion, InputEventJoypadMotion other):
                if (motion.Axis != other.Axis) return false;
                bool sameWay = other.AxisValue == 0 || (other.AxisValue < 0) == (motion.AxisValue < 0);
                pressed = sameWay && Math.Abs(other.AxisValue) >= deadzone;
                // Godot scales the strength from the deadzone's edge to 1; here it is the raw
                // value. With a deadzone of 0.5 and an axis value of 0.75, this gives 0.75, where
                // Godot gives 0.5.
                strength = pressed ? Math.Min(1f, Math.Abs(other.AxisValue)) : 0;
                return true;
            default:
                return false;
        }
        strength = pressed ? 1 : 0;
        return true;
    }

    /// <summary>Two bindings of the same input.</summary>
    private static bool Same(InputEvent a, InputEvent b) => (a, b) switch
    {
        (InputEventKey x, InputEventKey y) => x.Keycode == y.Keycode && x.PhysicalKeycode == y.PhysicalKeycode,
        (InputEventJoypadButton x, InputEventJoypadButton y) => x.ButtonIndex == y.ButtonIndex,
        (InputEventJoypadMotion x, InputEventJoypadMotion y) => x.Axis == y.Axis && (x.AxisValue < 0) == (y.AxisValue < 0),
        _ => false,
    };

    // ----- the project's actions -------------------------------------------------------

    /// <summary>
    /// The engine's ui_* actions with their default keys and buttons, then the project's input/*
    /// settings, each a raw block such as {"deadzone": 0.5, "events": [Object(InputEventKey,
    /// "physical_keycode":83), Object(InputEventJoypadButton,"button_index":2)]}; a project action
    /// replaces a built-in one of the same name.
    /// </summary>
    internal static void LoadProjectActions()
    {
        Actions.Clear();
        const long Enter = 4194309, KpEnter = 4194310, Space = 32, Escape = 4194305, Tab = 4194306;
        const long Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322;
        const long PageUp = 4194323, PageDown = 4194324, Home = 4194317, End = 4194318;
        // Godot defines more ui_* actions than these, such as ui_focus_prev and the text-editing
        // ones; only the ones below are created here.
        BuiltIn("ui_accept", [KeyEvent(Enter), KeyEvent(KpEnter), KeyEvent(Space), ButtonEvent(0)]);
        BuiltIn("ui_select", [KeyEvent(Space), ButtonEvent(3)]);
        BuiltIn("ui_cancel", [KeyEvent(Escape), ButtonEvent(1)]);
        BuiltIn("ui_focus_next", [KeyEvent(Tab)]);
        BuiltIn("ui_left", [KeyEvent(Left), ButtonEvent(13), MotionEvent(0, -1)]);
        BuiltIn("ui_right", [KeyEvent(Right), ButtonEvent(14), MotionEvent(0, 1)]);
        BuiltIn("ui_up", [KeyEvent(Up), ButtonEvent(11), MotionEvent(1, -1)]);
        BuiltIn("ui_down", [KeyEvent(Down), ButtonEvent(12), MotionEvent(1, 1)]);
        BuiltIn("ui_page_up", [KeyEvent(PageUp)]);
        BuiltIn("ui_page_down", [KeyEvent(PageDown)]);
        BuiltIn("ui_home", [KeyEvent(Home)]);
        BuiltIn("ui_end", [KeyEvent(End)]);
        foreach (var (name, value) in ProjectSettings.All)
            if (name.StartsWith("input/", StringComparison.Ordinal))
                ReadAction(name["input/".Length..], value.AsString());
    }

    private static void BuiltIn(string name, InputEvent[] events)
    {
        var entry = new Binding(0.5f);
        entry.Events.AddRange(events);
        Actions[name] = entry;
    }

    private static InputEventKey KeyEvent(long keycode) => new() { Keycode = (Key)keycode };
    private static InputEventJoypadButton ButtonEvent(long index) => new() { ButtonIndex = (JoyButton)index };
    private static InputEventJoypadMotion MotionEvent(long axis, float value) => new() { Axis = axis, AxisValue = value };

    private static readonly Regex DeadzoneField = new("\"deadzone\"\\s*:\\s*([-0-9.eE]+)");
    private static readonly Regex EventObject = new("Object\\(\\s*(\\w+)\\s*,([^)]*)\\)");
    private static readonly Regex EventField = new("\"(\\w+)\"\\s*:\\s*([^,]+)");

    private static void ReadAction(string name, string block)
    {
        Match deadzone = DeadzoneField.Match(block);
        var entry = new Binding(deadzone.Success ? Number(deadzone.Groups[1].Value) : 0.5f);
        foreach (Match match in EventObject.Matches(block))
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Match field in EventField.Matches(match.Groups[2].Value))
                fields[field.Groups[1].Value] = field.Groups[2].Value.Trim();
            long Whole(string key) => fields.TryGetValue(key, out string? text) ? (long)Number(text) : 0;
            // Only these fields are read. Modifiers, device and the other properties Godot keeps
            // with a binding are dropped, and events of other classes, mouse buttons among them,
            // are skipped.
            InputEvent? bound = match.Groups[1].Value switch
            {
                "InputEventKey" => new InputEventKey { Keycode = (Key)Whole("keycode"), PhysicalKeycode = (Key)Whole("physical_keycode") },
                "InputEventJoypadButton" => ButtonEvent(Whole("button_index")),
                "InputEventJoypadMotion" => MotionEvent(Whole("axis"), fields.TryGetValue("axis_value", out string? v) ? Number(v) : 0),
                _ => null,
            };
            if (bound != null) entry.Events.Add(bound);
        }
        Actions[name] = entry;
    }

    private static float Number(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0;
}
