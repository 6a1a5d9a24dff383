/*
 * Turns screen touches into presses and releases of named input actions through Input.ActionPress
 * and Input.ActionRelease, and draws one translucent circle per button. A touch-down hit-tests the
 * layout, stores the found action under the touch index and counts it in _held. A lift looks up
 * that index and decrements the count. Any touch shows the pad, while any joypad button or motion
 * hides it and releases every held action. _held decides both when an action is really released
 * and which circles are drawn highlighted.
 */
using Godot;
using System.Collections.Generic;

namespace CalnoDex.Controls;

/// <summary>
/// On-screen D-pad, face buttons (Triangle/Cross/Square/Circle), L1/R1/L2/R2
/// and Start/Select, drawn as circles. Touches press and release the
/// matching ps_* input actions. Shown on touch; hidden while a real pad
/// is being used.
/// </summary>
public partial class TouchPad : Control
{
    /// <summary>
    /// Button centres as fractions of the control size; radii as fractions
    /// of the control height.
    /// </summary>
    private static readonly (string Action, Vector2 Pos, float Radius)[] Layout = {
        ("ps_up",       new Vector2(0.13f, 0.50f), 0.055f),
        ("ps_down",     new Vector2(0.13f, 0.66f), 0.055f),
        ("ps_left",     new Vector2(0.07f, 0.58f), 0.055f),
        ("ps_right",    new Vector2(0.19f, 0.58f), 0.055f),
        ("ps_triangle", new Vector2(0.87f, 0.50f), 0.050f),
        ("ps_cross",    new Vector2(0.87f, 0.66f), 0.050f),
        ("ps_square",   new Vector2(0.81f, 0.58f), 0.050f),
        ("ps_circle",   new Vector2(0.93f, 0.58f), 0.050f),
        ("ps_l1",       new Vector2(0.26f, 0.10f), 0.045f),
        ("ps_r1",       new Vector2(0.74f, 0.10f), 0.045f),
        ("ps_l2",       new Vector2(0.17f, 0.10f), 0.038f),
        ("ps_r2",       new Vector2(0.83f, 0.10f), 0.038f),
        ("ps_select",   new Vector2(0.45f, 0.93f), 0.035f),
        ("ps_start",    new Vector2(0.55f, 0.93f), 0.035f),
    };

    /// <summary>
    /// Number of touches holding each action. The action is released only when its count reaches
    /// zero, so two fingers on one button keep it pressed until both lift.
    /// </summary>
    private readonly Dictionary<string, int> _held = new();

    /// <summary>
    /// Action pressed by each touch index, so a lift releases what that finger pressed.
    /// </summary>
    private readonly Dictionary<int, string> _touchAction = new();

    public bool Showing => Visible;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventScreenTouch touch)
        {
            // A touch that misses every button stores the empty string, which Press and Release
            // ignore, so the later lift still clears that index.
            if (touch.Pressed) Press(_touchAction[touch.Index] = ButtonAt(touch.Position));
            else if (_touchAction.Remove(touch.Index, out var action)) Release(action);
            ShowPad();
        }
        else if (@event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            HidePad();
        }
    }

    private string ButtonAt(Vector2 position)
    {
        foreach (var (action, pos, radius) in Layout)
            if (position.DistanceTo(pos * Size) <= radius * Size.Y)
                return action;
        return "";
    }

    private void Press(string action)
    {
        if (action.Length == 0) return;
        _held[action] = _held.GetValueOrDefault(action) + 1;
        Input.ActionPress(action);
        QueueRedraw();
    }

    private void Release(string action)
    {
        if (action.Length == 0 || !_held.TryGetValue(action, out var count)) return;
        if (--count > 0)
        {
            _held[action] = count;
            return;
        }
        _held.Remove(action);
        Input.ActionRelease(action);
        QueueRedraw();
    }

    private void ShowPad()
    {
        if (Visible) return;
        Visible = true;
        QueueRedraw();
    }

    private void HidePad()
    {
        if (!Visible) return;
        // _touchAction is left as is, so lifts after hiding find no count in _held and change
        // nothing.
        foreach (var action in _held.Keys) Input.ActionRelease(action);
        _held.Clear();
        Visible = false;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Showing) return;
        foreach (var (action, pos, radius) in Layout)
        {
            var c = pos * Size;
            var r = radius * Size.Y;
            bool on = _held.ContainsKey(action);
            // Held buttons are filled more opaquely.
            DrawCircle(c, r, new Color(1, 1, 1, on ? 0.55f : 0.28f));
            DrawArc(c, r, 0, Mathf.Tau, 32, new Color(1, 1, 1, 0.55f), 2f, true);
        }
    }
}
