// The engine's stand-in (see stubs/README.md): a dialog window, hidden until popped up, with a
// message and an OK button (an internal child): OK hides it and raises Confirmed; closing it
// otherwise (ui_cancel) hides it and raises Canceled.
namespace Godot;

public partial class AcceptDialog : Window
{
    private readonly Button _ok = new() { Name = "OkButton", Text = "OK" };

    public AcceptDialog()
    {
        StartHidden();
        _ok.Pressed += () =>
        {
            Visible = false;
            Confirmed?.Invoke();
        };
        AddInternalChild(_ok);
    }

    public event System.Action Canceled;
    public event System.Action Confirmed;

    public string DialogText { get; set; } = "";

    public string OkButtonText
    {
        get => _ok.Text;
        set => _ok.Text = value;
    }

    public Button GetOkButton() => _ok;

    /// <summary>Closed without OK, as by the Escape key or the title bar's close button.</summary>
    internal void Cancel()
    {
        Visible = false;
        Canceled?.Invoke();
    }

    /// <summary>The OK button has the focus when the dialog shows, so ui_accept confirms it.</summary>
    private protected override void OnPopup() => _ok.GrabFocus();
}
