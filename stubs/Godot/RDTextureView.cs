namespace Godot;

public partial class RDTextureView : GodotObject
{
    public RDTextureView() { }
}
