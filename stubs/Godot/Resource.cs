namespace Godot;

public partial class Resource : GodotObject
{
    public Resource Duplicate(bool @subresources = false) => default!;
    public Rid GetRid() => default!;
    public string ResourceName { get; set; }
    public Resource() { }
}
