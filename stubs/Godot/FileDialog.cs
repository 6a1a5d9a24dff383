// The engine's stand-in (see stubs/README.md): a file picker, hidden until popped up; Choose(paths)
// is the user's pick: the dialog hides and FileSelected is raised.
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

    private FileDialog.FileModeEnum _mode = (FileDialog.FileModeEnum)4; // SaveFile

    public FileDialog() => OkButtonText = "Save";

    public FileDialog.AccessEnum Access { get; set; }

    /// <summary>What is picked; the OK button reads "Open" or "Save" to match.</summary>
    public FileDialog.FileModeEnum FileMode
    {
        get => _mode;
        set
        {
            _mode = value;
            OkButtonText = (long)value == 4 ? "Save" : "Open";
        }
    }

    public string[] Filters { get; set; } = [];
    public bool UseNativeDialog { get; set; }

    public event FileDialog.FileSelectedEventHandler FileSelected;

    /// <summary>The user picking paths (one file: the modes callers use select a single file).</summary>
    internal void Choose(string[] paths)
    {
        if (paths.Length == 0) return;
        Visible = false;
        FileSelected?.Invoke(paths[0]);
    }
}
