namespace Godot;

public partial class FileDialog : AcceptDialog
{
    public enum FileModeEnum : long
    {
        OpenFile = 0,
    }

    public enum AccessEnum : long
    {
        Filesystem = 2,
    }

    public delegate void FileSelectedEventHandler(string @path);

    public FileDialog() { }
    public FileDialog.AccessEnum Access { get; set; }
    public FileDialog.FileModeEnum FileMode { get; set; }
    public event FileDialog.FileSelectedEventHandler FileSelected;
    public string[] Filters { get; set; }
    public bool UseNativeDialog { get; set; }
}
