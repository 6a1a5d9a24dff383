namespace Godot;

public partial class AcceptDialog : Window
{
    public AcceptDialog() { }
    public event System.Action Canceled;
    public event System.Action Confirmed;
    public string DialogText { get; set; }
    public Button GetOkButton() => default!;
    public string OkButtonText { get; set; }
}
