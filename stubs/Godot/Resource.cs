// The engine's stand-in (see stubs/README.md): the base of data objects (pictures, materials, meshes...); duplicating copies the object's fields.
namespace Godot;

public partial class Resource : GodotObject
{
    public Resource() { }

    public string ResourceName { get; set; } = "";

    /// <summary>A copy that shares the fields' referenced objects; a type that holds its own data copies it too by overriding this.</summary>
    public virtual Resource Duplicate(bool @subresources = false) => (Resource)MemberwiseClone();

    /// <summary>No rendering server here: resources have no server-side id.</summary>
    public Rid GetRid() => default;
}
