// The engine's stand-in (see stubs/README.md): a button that picks one of its items; its text is
// the selected item's. Setting Selected raises nothing; Choose(index) is the user's pick.
namespace Godot;

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long @index);

    private readonly List<string> _items = new();
    private int _selected = -1;

    public OptionButton() { }

    public event OptionButton.ItemSelectedEventHandler ItemSelected;

    /// <summary>Adds an item; the first one added is selected.</summary>
    public void AddItem(string @label, int @id = -1)
    {
        _items.Add(@label);
        if (_selected < 0) Select(0);
    }

    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    private void Select(int index)
    {
        _selected = index >= 0 && index < _items.Count ? index : -1;
        Text = _selected >= 0 ? _items[_selected] : "";
    }

    /// <summary>The user picking the item at index from the list: it is selected and ItemSelected raised.</summary>
    internal void Choose(int index)
    {
        if (Disabled || index < 0 || index >= _items.Count) return;
        Select(index);
        ItemSelected?.Invoke(index);
    }
}
