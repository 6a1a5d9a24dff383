using System;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.Controls;

/// <summary>
/// The Controls tab: one row per rebindable action, with its label and its current key and pad
/// button. Pressing a row's button waits for the next key or pad button, which replaces the
/// action's binding of that kind (keyboard or pad) and is kept as a preference.
/// </summary>
public partial class ControlsSettings : VBoxContainer
{
    /// <summary>The rebindable actions, by input-map name.</summary>
    public string[] Actions { get; set; } = [];
    /// <summary>The labels shown for <see cref="Actions"/>, in the same order; the action's name where none is given.</summary>
    public string[] Labels { get; set; } = [];

    private Button[] _buttons = [];
    private int _waiting = -1;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 6);
        _buttons = new Button[Actions.Length];
        for (int i = 0; i < Actions.Length; i++)
        {
            int index = i;
            HBoxContainer row = new() { Name = Actions[i] };
            row.AddChild(new Label
            {
                Text = i < Labels.Length ? Labels[i] : Actions[i],
                CustomMinimumSize = new Vector2(200, 0),
            });
            Button button = new() { Name = "Binding", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            button.Pressed += () => Listen(index);
            row.AddChild(button);
            AddChild(row);
            _buttons[i] = button;
            ShowBinding(i);
        }
    }

    private void Listen(int index)
    {
        // Only one row listens at a time; the one that listened before shows its binding again.
        if (_waiting >= 0) ShowBinding(_waiting);
        _waiting = index;
        _buttons[index].Text = "Press a key or a pad button…";
    }

    public override void _Input(InputEvent input)
    {
        if (_waiting < 0 || !input.IsPressed() || input.IsEcho()) return;
        if (input is not (InputEventKey or InputEventJoypadButton)) return;
        string action = Actions[_waiting];
        // A key replaces the action's keys and a pad button its pad buttons; the other kind stays.
        if (InputMap.HasAction(action))
        {
            foreach (InputEvent bound in InputMap.ActionGetEvents(action))
                if (bound.GetType() == input.GetType()) InputMap.ActionEraseEvent(action, bound);
        }
        else InputMap.AddAction(action);
        InputMap.ActionAddEvent(action, input);
        DisplaySettings.SetPreference("controls", action, InputMap.ActionGetEvents(action));
        int done = _waiting;
        _waiting = -1;
        ShowBinding(done);
        GetViewport().SetInputAsHandled();
    }

    private void ShowBinding(int index)
    {
        string action = Actions[index];
        string keys = "", pad = "";
        if (InputMap.HasAction(action))
            foreach (InputEvent bound in InputMap.ActionGetEvents(action))
            {
                if (bound is InputEventKey && keys.Length == 0) keys = bound.AsText();
                else if (bound is InputEventJoypadButton && pad.Length == 0) pad = bound.AsText();
            }
        _buttons[index].Text = keys.Length > 0 && pad.Length > 0 ? keys + "  /  " + pad
            : keys.Length > 0 ? keys : pad.Length > 0 ? pad : "(none)";
    }
}
