namespace Godot;

/// <summary>Marks a generic parameter whose type must convert to and from Variant.</summary>
[System.AttributeUsage(System.AttributeTargets.GenericParameter)]
public sealed partial class MustBeVariantAttribute : System.Attribute
{
    public MustBeVariantAttribute() { }
}
