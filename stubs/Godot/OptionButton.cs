namespace Godot;

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long @index);

    public OptionButton() { }
    public void AddItem(string @label, int @id = -1) { }
    public event OptionButton.ItemSelectedEventHandler ItemSelected;
    public int Selected { get; set; }
}
