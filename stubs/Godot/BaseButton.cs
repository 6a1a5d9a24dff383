namespace Godot;

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool @toggledOn);

    public bool ButtonPressed { get; set; }
    public bool Disabled { get; set; }
    public event System.Action Pressed;
    public void SetPressedNoSignal(bool @pressed) { }
    public event BaseButton.ToggledEventHandler Toggled;
    public BaseButton() { }
}
