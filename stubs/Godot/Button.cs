namespace Godot;

public partial class Button : BaseButton
{
    public Button() { }
    public string Text { get; set; }
}
