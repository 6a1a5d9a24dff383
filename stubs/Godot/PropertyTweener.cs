// The engine's stand-in (see stubs/README.md): one property of an object moving linearly from its
// value at the start to a final value over a time. The property is the C# property named like the
// Godot one ("modulate" → Modulate); "color:a" moves one component (Color.A) of it.
using System.Reflection;

namespace Godot;

public partial class PropertyTweener : GodotObject
{
    private readonly GodotObject? _target;
    private readonly string _property = "", _component = "";
    private readonly Variant _final;
    private readonly double _duration;
    private double _elapsed;
    private bool _started;
    private PropertyInfo? _info;
    private MemberInfo? _part;
    private object? _from, _to;

    public PropertyTweener() { }

    internal PropertyTweener(GodotObject target, NodePath property, Variant finalValue, double duration)
    {
        _target = target;
        string path = property is null ? "" : (string)property ?? "";
        int colon = path.IndexOf(':');
        (_property, _component) = colon < 0 ? (path, "") : (path[..colon], path[(colon + 1)..]);
        _final = finalValue;
        _duration = duration;
    }

    /// <summary>Moves on by delta; the time left over once finished, or -1 while running.</summary>
    internal double Step(double delta)
    {
        if (!IsInstanceValid(_target)) return delta;
        if (!_started && !Start()) return delta;
        _elapsed += delta;
        // Frame times summed in binary fall a hair short of a whole duration (30 x 1/60 < 0.5).
        bool done = _elapsed >= _duration - 1e-9;
        Apply(done || _duration <= 0 ? 1 : _elapsed / _duration);
        return done ? Math.Max(0, _elapsed - _duration) : -1;
    }

    private bool Start()
    {
        _started = true;
        _info = _target!.FindProperty(_property);
        if (_info == null || !_info.CanRead || !_info.CanWrite)
        {
            GD.PushError($"Can't tween {_target.GetType().Name}.{_property}: there is no such property.");
            return false;
        }
        object? value = _info.GetValue(_target);
        if (_component.Length == 0)
        {
            _from = value;
            _to = FromVariant(_final, _info.PropertyType);
            return true;
        }
        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        _part = (MemberInfo?)_info.PropertyType.GetField(_component, Members) ?? _info.PropertyType.GetProperty(_component, Members);
        if (_part == null)
        {
            GD.PushError($"Can't tween {_target.GetType().Name}.{_property}:{_component}: there is no such component.");
            return false;
        }
        _from = Convert.ToDouble(Read(_part, value));
        _to = _final.AsDouble();
        return true;
    }

    private void Apply(double weight)
    {
        if (_part == null)
        {
            _info!.SetValue(_target, weight >= 1 ? _to : Interpolate(_from, _to, weight));
            return;
        }
        object? whole = _info!.GetValue(_target);
        double from = (double)_from!, to = (double)_to!;
        Write(_part, whole, weight >= 1 ? to : from + (to - from) * weight);
        _info.SetValue(_target, whole);
    }

    /// <summary>Numbers in between; other values through their own Lerp(to, weight), or held until the end.</summary>
    private static object? Interpolate(object? from, object? to, double weight)
    {
        switch (from, to)
        {
            case (float a, float b): return (float)(a + (b - a) * weight);
            case (double a, double b): return a + (b - a) * weight;
            case (int a, int b): return (int)Math.Round(a + (b - a) * weight);
        }
        MethodInfo? lerp = from?.GetType().GetMethod("Lerp", [from.GetType(), typeof(float)]);
        return lerp != null ? lerp.Invoke(from, [to, (float)weight]) : from;
    }

    private static object? Read(MemberInfo member, object? owner) =>
        member is FieldInfo field ? field.GetValue(owner) : ((PropertyInfo)member).GetValue(owner);

    private static void Write(MemberInfo member, object? owner, double value)
    {
        Type type = member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
        object converted = Convert.ChangeType(value, type);
        if (member is FieldInfo f) f.SetValue(owner, converted);
        else ((PropertyInfo)member).SetValue(owner, converted);
    }
}
