// The engine's stand-in (see stubs/README.md): a resource id; zero is the invalid id.
namespace Godot;

public partial struct Rid : System.IEquatable<Rid>
{
    private static long _last;

    /// <summary>A new id, unique in the process, for the stand-in's servers to hand out.</summary>
    internal static Rid Allocate() => new((ulong)System.Threading.Interlocked.Increment(ref _last));

    internal Rid(ulong @id) => Id = @id;

    public ulong Id { get; }
    public bool IsValid => Id != 0;

    public static bool operator ==(Rid @left, Rid @right) => @left.Id == @right.Id;
    public static bool operator !=(Rid @left, Rid @right) => @left.Id != @right.Id;
    public bool Equals(Rid @other) => Id == @other.Id;
    public override bool Equals(object? @obj) => @obj is Rid other && Equals(other);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"RID({Id})";
}
