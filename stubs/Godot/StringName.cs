// The engine's stand-in (see stubs/README.md): an interned name, held here as its text; two names
// are equal when their text is.
namespace Godot;

public sealed partial class StringName : System.IDisposable, System.IEquatable<StringName>
{
    private readonly string _name;

    public StringName() => _name = "";
    public StringName(string @name) => _name = @name ?? "";

    public bool IsEmpty => _name.Length == 0;

    public static implicit operator StringName(string @from) => new(@from);
    public static implicit operator string(StringName @from) => @from?._name!;

    public static bool operator ==(StringName @left, StringName @right) =>
        @left is null ? @right is null : @left.Equals(@right);
    public static bool operator !=(StringName @left, StringName @right) => !(@left == @right);

    public bool Equals(StringName? @other) => @other is not null && @other._name == _name;
    public override bool Equals(object? @obj) => @obj is StringName other && Equals(other);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
    public void Dispose() { }
}
