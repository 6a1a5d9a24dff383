namespace Godot;

public partial class ExportAttribute : System.Attribute
{
    public ExportAttribute(PropertyHint @hint = (PropertyHint)(0), string @hintString = "") { }
}
