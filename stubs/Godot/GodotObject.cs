// The engine's stand-in (see stubs/README.md): the base of every engine object: instance ids, meta,
// properties and methods reached by their Godot names, signals awaited with ToSignal, and freeing.
using System.Reflection;

namespace Godot;

public partial class GodotObject : System.IDisposable
{
    private static long _lastInstanceId;

    private ulong _instanceId = NextInstanceId();
    private Dictionary<string, Variant> _meta = new(StringComparer.Ordinal);
    private Dictionary<string, List<SignalAwaiter>> _awaiting = new(StringComparer.Ordinal);
    private bool _freeing, _freed;

    public const long NotificationPredelete = 1;

    public GodotObject() { }

    public ulong GetInstanceId() => _instanceId;

    private static ulong NextInstanceId() => (ulong)Interlocked.Increment(ref _lastInstanceId);

    /// <summary>
    /// A field-by-field copy that is an object of its own: a new instance id, its own copy of the
    /// meta, no awaiters (for Resource.Duplicate).
    /// </summary>
    internal GodotObject MemberwiseCopy()
    {
        var copy = (GodotObject)MemberwiseClone();
        copy._instanceId = NextInstanceId();
        copy._meta = new Dictionary<string, Variant>(_meta, StringComparer.Ordinal);
        copy._awaiting = new Dictionary<string, List<SignalAwaiter>>(StringComparer.Ordinal);
        copy._freeing = copy._freed = false;
        return copy;
    }

    public static bool IsInstanceValid(GodotObject @instance) => @instance != null && !@instance._freed;

    /// <summary>Releases the C# handle only; the object itself lives on, as in the engine.</summary>
    public void Dispose() { }

    /// <summary>Frees the object at once: it hears NotificationPredelete first and is invalid after.</summary>
    public void Free()
    {
        if (_freeing) return;
        _freeing = true;
        _Notification((int)NotificationPredelete);
        OnFree();
        _freed = true;
    }

    /// <summary>What a class lets go of when it is freed (a node leaves its parent and frees its children).</summary>
    private protected virtual void OnFree() { }

    public virtual void _Notification(int @what) { }

    // ----- meta ------------------------------------------------------------------------

    public Variant GetMeta(StringName @name, Variant @default = default) =>
        _meta.TryGetValue(@name, out Variant value) ? value : @default;

    public bool HasMeta(StringName @name) => _meta.ContainsKey(@name);

    public void SetMeta(StringName @name, Variant @value) => _meta[@name] = @value;

    internal void CopyMetaTo(GodotObject other)
    {
        foreach (var (name, value) in _meta) other._meta[name] = value;
    }

    // ----- properties and methods by their Godot names ------------------------------------

    /// <summary>Sets the C# property that stands for the Godot property (snake_case → PascalCase); unknown ones are ignored.</summary>
    public void Set(StringName @property, Variant @value)
    {
        PropertyInfo? info = FindProperty(@property);
        if (info == null || !info.CanWrite) return;
        info.SetValue(this, FromVariant(@value, info.PropertyType));
    }

    /// <summary>Calls the C# method that stands for the Godot method; an unknown method gives nil.</summary>
    public Variant Call(StringName @method, params Variant[] @args)
    {
        string name = PascalCase(@method);
        foreach (MethodInfo info in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            ParameterInfo[] parameters = info.GetParameters();
            if (info.Name != name || parameters.Length != @args.Length || info.IsGenericMethodDefinition) continue;
            var values = new object?[@args.Length];
            for (int i = 0; i < values.Length; i++) values[i] = FromVariant(@args[i], parameters[i].ParameterType);
            object? result = info.Invoke(this, values);
            return info.ReturnType == typeof(void) ? default : ToVariant(result, info.ReturnType);
        }
        GD.PushError($"{GetType().Name} has no method {name}.");
        return default;
    }

    public Variant Call(StringName @method, System.ReadOnlySpan<Variant> @args) => Call(@method, @args.ToArray());

    internal PropertyInfo? FindProperty(string godotName) =>
        GetType().GetProperty(PascalCase(godotName), BindingFlags.Public | BindingFlags.Instance);

    /// <summary>"modulate" → "Modulate", "texture_filter" → "TextureFilter".</summary>
    internal static string PascalCase(string godotName)
    {
        var name = new System.Text.StringBuilder(godotName.Length);
        bool upper = true;
        foreach (char c in godotName)
        {
            if (c == '_') { upper = true; continue; }
            name.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        return name.ToString();
    }

    private static readonly MethodInfo VariantAs = GenericMethod(nameof(Variant.As), BindingFlags.Instance, 0);
    private static readonly MethodInfo VariantFrom = GenericMethod(nameof(Variant.From), BindingFlags.Static, 1);

    private static MethodInfo GenericMethod(string name, BindingFlags kind, int parameters) =>
        typeof(Variant).GetMethods(BindingFlags.Public | kind)
            .First(m => m.Name == name && m.IsGenericMethodDefinition && m.GetParameters().Length == parameters);

    internal static object? FromVariant(Variant value, Type type) =>
        type == typeof(Variant) ? value : VariantAs.MakeGenericMethod(type).Invoke(value, null);

    internal static Variant ToVariant(object? value, Type type) =>
        value is Variant variant ? variant : (Variant)VariantFrom.MakeGenericMethod(type).Invoke(null, [value])!;

    // ----- signals ---------------------------------------------------------------------

    /// <summary>Completes when source next raises the signal.</summary>
    public SignalAwaiter ToSignal(GodotObject @source, StringName @signal)
    {
        var awaiter = new SignalAwaiter();
        if (@source == null) return awaiter;
        string name = @signal;
        if (!@source._awaiting.TryGetValue(name, out List<SignalAwaiter>? list))
            @source._awaiting[name] = list = new List<SignalAwaiter>();
        list.Add(awaiter);
        return awaiter;
    }

    /// <summary>
    /// The engine emitting one of this object's signals: every ToSignal awaiting it completes with
    /// args. Classes raise their C# events themselves where the engine would.
    /// </summary>
    internal virtual void RaiseSignal(StringName signal, params Variant[] args)
    {
        if (signal is null || !_awaiting.Remove(signal, out List<SignalAwaiter>? list)) return;
        foreach (SignalAwaiter awaiter in list) awaiter.Complete(args);
    }
}
