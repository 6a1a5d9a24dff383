// The engine's stand-in (see stubs/README.md): the base of data objects (pictures, materials, meshes...); duplicating copies the object's fields.
namespace Godot;

public partial class Resource : GodotObject
{
    public Resource() { }

    public string ResourceName { get; set; } = "";

    private Rid _rid;

    /// <summary>A copy that shares the fields' referenced objects, with an id of its own; a type that holds its own data copies it too by overriding this.</summary>
    public virtual Resource Duplicate(bool @subresources = false)
    {
        var copy = (Resource)MemberwiseCopy();
        copy._rid = default;
        return copy;
    }

    /// <summary>The id under which the rendering server's stand-in finds this resource, given on first use.</summary>
    public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.Allocate();
}
