// The engine's stand-in (see stubs/README.md): tabs, one per child control; only the current tab's
// child is visible, and each is given the whole rectangle.
namespace Godot;

public partial class TabContainer : Control
{
    private int _current;

    public TabContainer() { }

    public int CurrentTab
    {
        get => _current;
        set
        {
            if (value < 0 || value >= Tabs().Count) return;
            _current = value;
            ShowCurrent();
        }
    }

    private List<Control> Tabs() => NormalChildren.OfType<Control>().ToList();

    private void ShowCurrent()
    {
        List<Control> tabs = Tabs();
        _current = Math.Clamp(_current, 0, Math.Max(0, tabs.Count - 1));
        for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == _current;
    }

    private protected override void OnChildrenChanged() => ShowCurrent();

    private protected override Rect2? PlaceChild(Control child) => Whole();
}
