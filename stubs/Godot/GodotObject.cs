namespace Godot;

public partial class GodotObject : System.IDisposable
{
    public Variant Call(StringName @method, params Variant[] @args) => default!;
    public Variant Call(StringName @method, System.ReadOnlySpan<Variant> @args) => default!;
    public void Dispose() { }
    public void Free() { }
    public ulong GetInstanceId() => default!;
    public Variant GetMeta(StringName @name, Variant @default = default) => default!;
    public bool HasMeta(StringName @name) => default!;
    public static bool IsInstanceValid(GodotObject @instance) => default!;
    public const long NotificationPredelete = 1;
    public void Set(StringName @property, Variant @value) { }
    public void SetMeta(StringName @name, Variant @value) { }
    public SignalAwaiter ToSignal(GodotObject @source, StringName @signal) => default!;
    public virtual void _Notification(int @what) { }
    public GodotObject() { }
}
