// The engine's stand-in (see stubs/README.md): a button's state and signals; Press() is a click
// (toggle buttons flip and raise Toggled, then every button raises Pressed).
namespace Godot;

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool @toggledOn);

    private bool _pressed;

    public BaseButton() { }

    public event System.Action Pressed;
    public event BaseButton.ToggledEventHandler Toggled;

    public bool Disabled { get; set; }

    /// <summary>Toggle buttons (CheckButton) stay pressed between clicks.</summary>
    private protected bool ToggleMode { get; init; }

    /// <summary>The toggled state; setting it raises Toggled when it changes.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            QueueRedraw();
            Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool @pressed)
    {
        if (ToggleMode) _pressed = @pressed;
    }

    /// <summary>A click by the user: nothing when disabled.</summary>
    internal void Press()
    {
        if (Disabled) return;
        if (ToggleMode)
        {
            _pressed = !_pressed;
            Toggled?.Invoke(_pressed);
        }
        Pressed?.Invoke();
    }
}
