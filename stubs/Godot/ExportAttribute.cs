// The engine's stand-in (see stubs/README.md): marks a property the editor shows and a node's copy keeps.
namespace Godot;

[System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
public sealed partial class ExportAttribute : System.Attribute
{
    public ExportAttribute(PropertyHint @hint = PropertyHint.None, string @hintString = "")
    {
        Hint = @hint;
        HintString = @hintString;
    }

    public PropertyHint Hint { get; }
    public string HintString { get; }
}
