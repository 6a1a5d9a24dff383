// The engine's stand-in (see stubs/README.md): a marker the code generators read; nothing reads it here.
namespace Godot;

/// <summary>Marks a generic parameter whose type must convert to and from Variant.</summary>
[System.AttributeUsage(System.AttributeTargets.GenericParameter)]
public sealed partial class MustBeVariantAttribute : System.Attribute
{
    public MustBeVariantAttribute() { }
}
