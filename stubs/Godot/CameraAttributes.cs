namespace Godot;

public partial class CameraAttributes : Resource
{
    public CameraAttributes() { }
}
