namespace Godot;

public partial class MustBeVariantAttribute : System.Attribute
{
    public MustBeVariantAttribute() { }
}
