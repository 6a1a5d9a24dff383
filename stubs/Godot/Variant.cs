// The engine's stand-in (see stubs/README.md): Godot's Variant as a tagged managed value. The
// As* conversions follow the engine's Variant operators (numbers convert between int and float,
// AsBool is "not zero", AsString is GDScript's str()); equality is the engine's Dictionary key
// comparison (same type and value, a String equals a StringName of the same text).
using System.Globalization;
using System.Text;

namespace Godot;

public partial struct Variant : System.IDisposable, System.IEquatable<Variant>
{
    public enum Type : long
    {
        Nil = 0,
        Bool = 1,
        Int = 2,
        Float = 3,
        String = 4,
        Vector2 = 5,
        Vector2I = 6,
        Rect2 = 7,
        Rect2I = 8,
        Vector3 = 9,
        Vector3I = 10,
        Transform2D = 11,
        Vector4 = 12,
        Vector4I = 13,
        Plane = 14,
        Quaternion = 15,
        Aabb = 16,
        Basis = 17,
        Transform3D = 18,
        Projection = 19,
        Color = 20,
        StringName = 21,
        NodePath = 22,
        Rid = 23,
        Object = 24,
        Callable = 25,
        Signal = 26,
        Dictionary = 27,
        Array = 28,
        PackedByteArray = 29,
        PackedInt32Array = 30,
        PackedInt64Array = 31,
        PackedFloat32Array = 32,
        PackedFloat64Array = 33,
        PackedStringArray = 34,
        PackedVector2Array = 35,
        PackedVector3Array = 36,
        PackedColorArray = 37,
        PackedVector4Array = 38,
        Max = 39,
    }

    // Bool and Int keep their value in _int, Float in _float; every other type keeps it in _obj
    // (a string, StringName, NodePath, boxed struct, GodotObject, collection or packed array).
    private readonly Type _type;
    private readonly long _int;
    private readonly double _float;
    private readonly object? _obj;

    private Variant(Type type, long @int = 0, double @float = 0, object? obj = null)
    {
        _type = type;
        _int = @int;
        _float = @float;
        _obj = obj;
    }

    public Variant.Type VariantType => _type;

    /// <summary>The value as a managed object (null for Nil), for the stand-in's own use.</summary>
    internal object? Obj => _type switch
    {
        Type.Nil => null,
        Type.Bool => _int != 0,
        Type.Int => _int,
        Type.Float => _float,
        _ => _obj,
    };

    // ---- construction ----

    private static Variant FromBool(bool value) => new(Type.Bool, value ? 1 : 0);
    private static Variant FromInt(long value) => new(Type.Int, value);
    private static Variant FromFloat(double value) => new(Type.Float, 0, value);
    private static Variant FromString(string? value) => new(Type.String, obj: value ?? "");
    private static Variant FromStringName(StringName? value) => new(Type.StringName, obj: value ?? new StringName(""));
    private static Variant FromNodePath(NodePath? value) => new(Type.NodePath, obj: value ?? new NodePath(""));
    private static Variant FromObject(GodotObject? value) => value is null ? default : new(Type.Object, obj: value);
    private static Variant FromArray(Godot.Collections.Array? value) => new(Type.Array, obj: value ?? new Godot.Collections.Array());
    private static Variant FromDictionary(Godot.Collections.Dictionary? value) => new(Type.Dictionary, obj: value ?? new Godot.Collections.Dictionary());
    private static Variant FromStruct<T>(Type type, T value) where T : struct => new(type, obj: value);

    // Packed arrays are copied in, as the engine copies them into its own storage.
    private static Variant FromPacked<T>(Type type, T[]? value) => new(type, obj: value is null ? System.Array.Empty<T>() : (T[])value.Clone());

    public static Variant From<[MustBeVariant] T>(in T @from)
    {
        object? boxed = @from;
        if (boxed != null) return FromBoxed(boxed);
        // A null reference converts as the engine's marshalling does: a null object is Nil, a
        // null string, name, path, collection or packed array is an empty one.
        System.Type t = typeof(T);
        if (typeof(GodotObject).IsAssignableFrom(t)) return default;
        if (t == typeof(string)) return FromString(null);
        if (t == typeof(StringName)) return FromStringName(null);
        if (t == typeof(NodePath)) return FromNodePath(null);
        if (t == typeof(Godot.Collections.Array) || typeof(Godot.Collections.IGodotTypedArray).IsAssignableFrom(t)) return FromArray(null);
        if (t == typeof(Godot.Collections.Dictionary)) return FromDictionary(null);
        if (t.IsArray) return FromPackedObject(t, null);
        throw Unsupported(t);
    }

    private static Variant FromPackedObject(System.Type arrayType, System.Array? array)
    {
        if (arrayType == typeof(byte[])) return FromPacked(Type.PackedByteArray, (byte[]?)array);
        if (arrayType == typeof(int[])) return FromPacked(Type.PackedInt32Array, (int[]?)array);
        if (arrayType == typeof(long[])) return FromPacked(Type.PackedInt64Array, (long[]?)array);
        if (arrayType == typeof(float[])) return FromPacked(Type.PackedFloat32Array, (float[]?)array);
        if (arrayType == typeof(double[])) return FromPacked(Type.PackedFloat64Array, (double[]?)array);
        if (arrayType == typeof(string[])) return FromPacked(Type.PackedStringArray, ((string[]?)array)?.Select(s => s ?? "").ToArray());
        if (arrayType == typeof(Vector2[])) return FromPacked(Type.PackedVector2Array, (Vector2[]?)array);
        if (arrayType == typeof(Vector3[])) return FromPacked(Type.PackedVector3Array, (Vector3[]?)array);
        if (arrayType == typeof(Vector4[])) return FromPacked(Type.PackedVector4Array, (Vector4[]?)array);
        if (arrayType == typeof(Color[])) return FromPacked(Type.PackedColorArray, (Color[]?)array);
        if (arrayType.GetElementType() is { } element && (element == typeof(Variant) || typeof(GodotObject).IsAssignableFrom(element)
            || element == typeof(StringName) || element == typeof(NodePath) || element == typeof(Rid)))
        {
            // Arrays of objects, names, paths and RIDs become an untyped Godot array.
            var result = new Godot.Collections.Array();
            if (array != null)
                foreach (object? item in array) result.Add(FromBoxed(item));
            return FromArray(result);
        }
        throw Unsupported(arrayType);
    }

    /// <summary>A Variant of a boxed managed value (null gives Nil).</summary>
    internal static Variant FromBoxed(object? value) => value switch
    {
        null => default,
        Variant v => v,
        bool b => FromBool(b),
        System.Enum e => FromInt(System.Convert.ToInt64(e, CultureInfo.InvariantCulture)),
        char or sbyte or short or int or long or byte or ushort or uint => FromInt(System.Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        ulong n => FromInt((long)n),
        float or double => FromFloat(System.Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        _ => FromTyped(value),
    };

    private static Variant FromTyped(object value) => value switch
    {
        string s => FromString(s),
        StringName s => FromStringName(s),
        NodePath p => FromNodePath(p),
        Vector2 v => FromStruct(Type.Vector2, v),
        Vector2I v => FromStruct(Type.Vector2I, v),
        Rect2 v => FromStruct(Type.Rect2, v),
        Rect2I v => FromStruct(Type.Rect2I, v),
        Vector3 v => FromStruct(Type.Vector3, v),
        Vector3I v => FromStruct(Type.Vector3I, v),
        Transform2D v => FromStruct(Type.Transform2D, v),
        Vector4 v => FromStruct(Type.Vector4, v),
        Vector4I v => FromStruct(Type.Vector4I, v),
        Plane v => FromStruct(Type.Plane, v),
        Quaternion v => FromStruct(Type.Quaternion, v),
        Aabb v => FromStruct(Type.Aabb, v),
        Basis v => FromStruct(Type.Basis, v),
        Transform3D v => FromStruct(Type.Transform3D, v),
        Projection v => FromStruct(Type.Projection, v),
        Color v => FromStruct(Type.Color, v),
        Rid v => FromStruct(Type.Rid, v),
        Callable v => FromStruct(Type.Callable, v),
        GodotObject o => FromObject(o),
        Godot.Collections.Array a => FromArray(a),
        Godot.Collections.Dictionary d => FromDictionary(d),
        Godot.Collections.IGodotTypedArray a => FromArray(a.Untyped),
        System.Array a => FromPackedObject(a.GetType(), a),
        _ => throw Unsupported(value.GetType()),
    };

    private static System.InvalidOperationException Unsupported(System.Type type) =>
        new($"The type is not supported for conversion to/from Variant: '{type.FullName}'.");

    // ---- conversion ----

    public T As<[MustBeVariant] T>()
    {
        System.Type t = typeof(T);
        if (t == typeof(Variant)) return (T)(object)this;
        if (t == typeof(bool)) return (T)(object)AsBool();
        if (t == typeof(int)) return (T)(object)AsInt32();
        if (t == typeof(long)) return (T)(object)AsInt64();
        if (t == typeof(float)) return (T)(object)AsSingle();
        if (t == typeof(double)) return (T)(object)AsDouble();
        if (t == typeof(string)) return (T)(object)AsString();
        if (t.IsEnum) return (T)System.Enum.ToObject(t, AsInt64());
        if (t == typeof(char)) return (T)(object)(char)AsInt64();
        if (t == typeof(sbyte)) return (T)(object)(sbyte)AsInt64();
        if (t == typeof(short)) return (T)(object)(short)AsInt64();
        if (t == typeof(byte)) return (T)(object)(byte)AsInt64();
        if (t == typeof(ushort)) return (T)(object)(ushort)AsInt64();
        if (t == typeof(uint)) return (T)(object)(uint)AsInt64();
        if (t == typeof(ulong)) return (T)(object)(ulong)AsInt64();
        if (t == typeof(StringName)) return (T)(object)AsStringName();
        if (t == typeof(NodePath)) return (T)(object)AsNodePath();
        if (t == typeof(Vector2)) return (T)(object)AsVector2();
        if (t == typeof(Vector3)) return (T)(object)AsVector3();
        if (t == typeof(Color)) return (T)(object)AsColor();
        if (t == typeof(Godot.Collections.Array)) return (T)(object)AsGodotArray();
        if (t == typeof(Godot.Collections.Dictionary)) return (T)(object)AsGodotDictionary();
        if (typeof(GodotObject).IsAssignableFrom(t)) return (T)(object)AsGodotObject()!;
        if (typeof(Godot.Collections.IGodotTypedArray).IsAssignableFrom(t))
            return (T)t.GetConstructor([typeof(Godot.Collections.Array)])!.Invoke([AsGodotArray()]);
        if (t == typeof(byte[])) return (T)(object)AsByteArray();
        if (t == typeof(int[])) return (T)(object)AsInt32Array();
        if (t == typeof(long[])) return (T)(object)PackedOf(v => v.AsInt64());
        if (t == typeof(float[])) return (T)(object)AsFloat32Array();
        if (t == typeof(double[])) return (T)(object)PackedOf(v => v.AsDouble());
        if (t == typeof(string[])) return (T)(object)PackedOf(v => v.AsString());
        if (t == typeof(Vector2[])) return (T)(object)AsVector2Array();
        if (t == typeof(Vector3[])) return (T)(object)AsVector3Array();
        if (t == typeof(Color[])) return (T)(object)AsColorArray();
        // The other structs (Rect2, Transform3D, Rid...) convert only from their own type.
        if (t.IsValueType && _obj is T same) return same;
        // A struct of a different Variant type gives default here, so a Vector2 read as Vector2I
        // gives (0, 0), where the engine's conversion would truncate the Vector2's components.
        if (t.IsValueType && IsStructType(t)) return default!;
        throw Unsupported(t);
    }

    private static bool IsStructType(System.Type t) =>
        t == typeof(Vector2I) || t == typeof(Rect2) || t == typeof(Rect2I) || t == typeof(Vector3I)
        || t == typeof(Transform2D) || t == typeof(Vector4) || t == typeof(Vector4I) || t == typeof(Plane)
        || t == typeof(Quaternion) || t == typeof(Aabb) || t == typeof(Basis) || t == typeof(Transform3D)
        || t == typeof(Projection) || t == typeof(Rid) || t == typeof(Callable);

    /// <summary>Godot's booleanize: true unless the value is its type's zero.</summary>
    public bool AsBool() => _type switch
    {
        Type.Nil => false,
        Type.Bool or Type.Int => _int != 0,
        Type.Float => _float != 0,
        Type.String => ((string)_obj!).Length != 0,
        Type.StringName => ((StringName)_obj!).ToString().Length != 0,
        Type.NodePath => ((NodePath)_obj!).ToString().Length != 0,
        Type.Object => _obj != null,
        Type.Array => ((Godot.Collections.Array)_obj!).Count != 0,
        Type.Dictionary => ((Godot.Collections.Dictionary)_obj!).Count != 0,
        Type.Color => !_obj!.Equals(new Color(0, 0, 0, 1)),
        _ when _obj is System.Array a => a.Length != 0,
        _ => _obj != null && !_obj.Equals(System.Activator.CreateInstance(_obj.GetType())),
    };

    public long AsInt64() => _type switch
    {
        Type.Bool or Type.Int => _int,
        Type.Float => DoubleToInt64(_float),
        Type.String => StringToInt((string)_obj!),
        Type.StringName or Type.NodePath => StringToInt(_obj!.ToString()!),
        _ => 0,
    };

    public int AsInt32() => unchecked((int)AsInt64());

    public double AsDouble() => _type switch
    {
        Type.Bool or Type.Int => _int,
        Type.Float => _float,
        Type.String => StringToFloat((string)_obj!),
        Type.StringName or Type.NodePath => StringToFloat(_obj!.ToString()!),
        _ => 0,
    };

    public float AsSingle() => (float)AsDouble();

    public string AsString() => Stringify(this, 0);

    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());

    public NodePath AsNodePath() => _type switch
    {
        Type.NodePath => (NodePath)_obj!,
        Type.String or Type.StringName => new NodePath(_obj!.ToString()!),
        _ => new NodePath(""),
    };

    /// <summary>
    /// A Vector3I value gives default here, though the engine's conversion takes its X and Y.
    /// </summary>
    public Vector2 AsVector2() => _obj switch
    {
        Vector2 v => v,
        Vector2I v => new Vector2(v.X, v.Y),
        Vector3 v => new Vector2(v.X, v.Y),
        _ => default,
    };

    /// <summary>
    /// A Vector3I or Vector2I value gives default here, while the engine's conversion turns it into
    /// a Vector3, with Z 0 for a Vector2I.
    /// </summary>
    public Vector3 AsVector3() => _obj switch
    {
        Vector3 v => v,
        Vector2 v => new Vector3(v.X, v.Y, 0),
        _ => default,
    };

    /// <summary>
    /// Any other type, and any string HtmlColor rejects, gives default(Color) here, which is all
    /// zero with alpha 0. The engine gives Color() in those cases, which is opaque black (0, 0, 0,
    /// 1).
    /// </summary>
    public Color AsColor() => _type switch
    {
        Type.Color => (Color)_obj!,
        Type.Int => HexColor((uint)_int),
        Type.String => HtmlColor((string)_obj!),
        _ => default,
    };

    public GodotObject? AsGodotObject() => _obj as GodotObject;

    /// <summary>The array itself (shared, as in the engine); packed arrays convert to a new one.</summary>
    public Godot.Collections.Array AsGodotArray()
    {
        if (_obj is Godot.Collections.Array array) return array;
        var result = new Godot.Collections.Array();
        if (_obj is System.Array packed)
            foreach (object? item in packed) result.Add(FromBoxed(item));
        return result;
    }

    public Godot.Collections.Array<T> AsGodotArray<[MustBeVariant] T>() => new(AsGodotArray());

    /// <summary>The dictionary itself (shared, as in the engine), or a new empty one.</summary>
    public Godot.Collections.Dictionary AsGodotDictionary() => _obj as Godot.Collections.Dictionary ?? new Godot.Collections.Dictionary();

    public byte[] AsByteArray() => PackedOf(v => (byte)v.AsInt64());
    public int[] AsInt32Array() => PackedOf(v => v.AsInt32());
    public float[] AsFloat32Array() => PackedOf(v => v.AsSingle());
    public Vector2[] AsVector2Array() => PackedOf(v => v.AsVector2());
    public Vector3[] AsVector3Array() => PackedOf(v => v.AsVector3());
    public Color[] AsColorArray() => PackedOf(v => v.AsColor());

    // A packed array comes out as a copy; an array or another packed array converts element by
    // element; anything else gives an empty array.
    private T[] PackedOf<T>(System.Func<Variant, T> convert)
    {
        if (_obj is T[] same) return (T[])same.Clone();
        if (_obj is Godot.Collections.Array array)
        {
            var result = new T[array.Count];
            for (int i = 0; i < result.Length; i++) result[i] = convert(array[i]);
            return result;
        }
        if (_obj is System.Array packed && _type >= Type.PackedByteArray)
        {
            var result = new T[packed.Length];
            for (int i = 0; i < result.Length; i++) result[i] = convert(FromBoxed(packed.GetValue(i)));
            return result;
        }
        return System.Array.Empty<T>();
    }

    // ---- Godot's number and colour parsing ----

    private static long DoubleToInt64(double value)
    {
        if (double.IsNaN(value)) return long.MinValue;
        if (value >= 9223372036854775807.0) return long.MinValue; // the x86 conversion's "indefinite" value
        if (value < -9223372036854775808.0) return long.MinValue;
        return (long)value;
    }

    /// <summary>String::to_int: the digits before the first '.', a '-' before them negates.</summary>
    internal static long StringToInt(string text)
    {
        int end = text.IndexOf('.');
        if (end < 0) end = text.Length;
        long integer = 0, sign = 1;
        for (int i = 0; i < end; i++)
        {
            char c = text[i];
            if (c is >= '0' and <= '9')
            {
                if (integer > long.MaxValue / 10 || (integer == long.MaxValue / 10 && ((sign == 1 && c > '7') || (sign == -1 && c > '8'))))
                    return sign == 1 ? long.MaxValue : long.MinValue;
                integer = integer * 10 + (c - '0');
            }
            else if (integer == 0 && c == '-') sign = -sign;
        }
        return integer * sign;
    }

    /// <summary>String::to_float: the longest leading number ("1.5abc" is 1.5), else 0.</summary>
    internal static double StringToFloat(string text)
    {
        string s = text.TrimStart();
        for (int length = s.Length; length > 0; length--)
        {
            if (double.TryParse(s.AsSpan(0, length), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
        }
        if (s.StartsWith("inf", System.StringComparison.Ordinal) || s.StartsWith("+inf", System.StringComparison.Ordinal)) return double.PositiveInfinity;
        if (s.StartsWith("-inf", System.StringComparison.Ordinal)) return double.NegativeInfinity;
        return 0;
    }

    private static Color HexColor(uint rgba) =>
        new((rgba >> 24 & 0xFF) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);

    /// <summary>Color::html: "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa" (the '#' optional).</summary>
    private static Color HtmlColor(string text)
    {
        string s = text.StartsWith('#') ? text[1..] : text;
        if (s.Length is not (3 or 4 or 6 or 8) || !s.All(System.Uri.IsHexDigit)) return default;
        if (s.Length <= 4) s = string.Concat(s.Select(c => new string(c, 2)));
        if (s.Length == 6) s += "ff";
        return HexColor(uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    // ---- str() ----

    private static string Stringify(Variant value, int depth) => value._type switch
    {
        Type.Nil => "<null>",
        Type.Bool => value._int != 0 ? "true" : "false",
        Type.Int => value._int.ToString(CultureInfo.InvariantCulture),
        Type.Float => RealToString(value._float, 14),
        Type.String => (string)value._obj!,
        Type.StringName or Type.NodePath => value._obj!.ToString()!,
        Type.Vector2 => Tuple(RealToString(((Vector2)value._obj!).X, 6), RealToString(((Vector2)value._obj!).Y, 6)),
        Type.Vector3 => Tuple(RealToString(((Vector3)value._obj!).X, 6), RealToString(((Vector3)value._obj!).Y, 6), RealToString(((Vector3)value._obj!).Z, 6)),
        Type.Color => ColorToString((Color)value._obj!),
        Type.Object => value._obj!.ToString() ?? "",
        Type.Array => depth > 100 ? "[...]" : ListToString(((Godot.Collections.Array)value._obj!).Select(v => StringifyClean(v, depth + 1))),
        Type.Dictionary => depth > 100 ? "{...}" : DictionaryToString((Godot.Collections.Dictionary)value._obj!, depth + 1),
        _ when value._obj is System.Array packed => ListToString(packed.Cast<object?>().Select(item => StringifyClean(FromBoxed(item), depth + 1))),
        _ => value._obj?.ToString() ?? "",
    };

    // Inside arrays and dictionaries strings are quoted: "text", &"name", ^"path".
    private static string StringifyClean(Variant value, int depth) => value._type switch
    {
        Type.String => Quote((string)value._obj!),
        Type.StringName => "&" + Quote(value._obj!.ToString()!),
        Type.NodePath => "^" + Quote(value._obj!.ToString()!),
        _ => Stringify(value, depth),
    };

    private static string DictionaryToString(Godot.Collections.Dictionary dictionary, int depth)
    {
        var text = new StringBuilder("{ ");
        bool first = true;
        foreach ((Variant key, Variant entry) in dictionary)
        {
            if (!first) text.Append(", ");
            first = false;
            text.Append(StringifyClean(key, depth)).Append(": ").Append(StringifyClean(entry, depth));
        }
        return text.Append(" }").ToString();
    }

    private static string ListToString(IEnumerable<string> items) => "[" + string.Join(", ", items) + "]";
    private static string Tuple(params string[] items) => "(" + string.Join(", ", items) + ")";

    private static string Quote(string text)
    {
        var escaped = new StringBuilder(text.Length + 2).Append('"');
        foreach (char c in text)
        {
            escaped.Append(c switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\t' => "\\t",
                '\r' => "\\r",
                '\a' => "\\a",
                '\b' => "\\b",
                '\f' => "\\f",
                '\v' => "\\v",
                _ => c.ToString(),
            });
        }
        return escaped.Append('"').ToString();
    }

    private static string ColorToString(Color color) =>
        Tuple(Num(color.R, 4), Num(color.G, 4), Num(color.B, 4), Num(color.A, 4));

    /// <summary>String::num_real with a trailing ".0" on whole numbers, as str() writes floats:
    /// 14 significant decimals for a double, 6 for a float (a vector's component).</summary>
    internal static string RealToString(double value, int precision)
    {
        if (double.IsNaN(value)) return "nan";
        if (double.IsInfinity(value)) return value > 0 ? "inf" : "-inf";
        if (System.Math.Abs(value) < 9.2e18 && value == System.Math.Truncate(value))
            return ((long)value).ToString(CultureInfo.InvariantCulture) + ".0";
        int decimals = precision;
        double magnitude = System.Math.Abs(value);
        if (magnitude > 10) decimals -= (int)System.Math.Floor(System.Math.Log10(magnitude));
        return Num(value, decimals);
    }

    /// <summary>String::num: fixed decimals with the trailing zeros (and a bare '.') removed.</summary>
    private static string Num(double value, int decimals)
    {
        if (double.IsNaN(value)) return "nan";
        if (double.IsInfinity(value)) return value > 0 ? "inf" : "-inf";
        decimals = System.Math.Clamp(decimals, 0, 16);
        string text = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
        if (text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
        return text == "-0" ? "0" : text;
    }

    public override string ToString() => AsString();

    // ---- equality: the engine's Dictionary key comparison ----

    public bool Equals(Variant other)
    {
        if (_type != other._type)
            return IsStringLike(_type) && IsStringLike(other._type) && _obj!.ToString() == other._obj!.ToString();
        return _type switch
        {
            Type.Nil => true,
            Type.Bool or Type.Int => _int == other._int,
            Type.Float => _float.Equals(other._float),
            Type.String => (string)_obj! == (string)other._obj!,
            Type.Object => ReferenceEquals(_obj, other._obj),
            Type.Array => ArraysEqual((Godot.Collections.Array)_obj!, (Godot.Collections.Array)other._obj!),
            Type.Dictionary => DictionariesEqual((Godot.Collections.Dictionary)_obj!, (Godot.Collections.Dictionary)other._obj!),
            _ when _obj is System.Array a && other._obj is System.Array b => PackedEqual(a, b),
            _ => Equals(_obj, other._obj),
        };
    }

    public override bool Equals(object? obj) => obj is Variant other && Equals(other);

    public override int GetHashCode() => Hash(0);

    private int Hash(int depth) => _type switch
    {
        Type.Nil => 0,
        Type.Bool or Type.Int => _int.GetHashCode(),
        Type.Float => _float.GetHashCode(),
        Type.String or Type.StringName or Type.NodePath => _obj!.ToString()!.GetHashCode(),
        Type.Object => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_obj!),
        Type.Array => depth > 8 ? 28 : ((Godot.Collections.Array)_obj!).Aggregate(28, (h, v) => System.HashCode.Combine(h, v.Hash(depth + 1))),
        Type.Dictionary => ((Godot.Collections.Dictionary)_obj!).Count,
        _ when _obj is System.Array a => a.Length,
        _ => _obj?.GetHashCode() ?? 0,
    };

    private static bool IsStringLike(Type type) => type is Type.String or Type.StringName;

    private static bool ArraysEqual(Godot.Collections.Array a, Godot.Collections.Array b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!a[i].Equals(b[i])) return false;
        return true;
    }

    private static bool DictionariesEqual(Godot.Collections.Dictionary a, Godot.Collections.Dictionary b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach ((Variant key, Variant value) in a)
            if (!b.TryGetValue(key, out Variant other) || !value.Equals(other)) return false;
        return true;
    }

    private static bool PackedEqual(System.Array a, System.Array b)
    {
        if (a.Length != b.Length || a.GetType() != b.GetType()) return false;
        for (int i = 0; i < a.Length; i++) if (!Equals(a.GetValue(i), b.GetValue(i))) return false;
        return true;
    }

    /// <summary>
    /// This does nothing here, while Godot's Dispose frees the native value it wraps. The managed
    /// value kept here stays usable afterwards.
    /// </summary>
    public void Dispose() { }

    // ---- operators ----

    public static explicit operator string(Variant @from) => @from.AsString();
    /// <summary>
    /// Godot's Variant has an explicit operator to each supported type and an implicit one from
    /// each, Vector2I and Transform3D among them. Only these few are declared here, so other types
    /// must go through As and From.
    /// </summary>
    public static explicit operator float[](Variant @from) => @from.AsFloat32Array();
    public static explicit operator Vector3[](Variant @from) => @from.AsVector3Array();
    public static explicit operator Godot.Collections.Dictionary(Variant @from) => @from.AsGodotDictionary();
    public static implicit operator Variant(bool @from) => FromBool(@from);
    public static implicit operator Variant(int @from) => FromInt(@from);
    public static implicit operator Variant(long @from) => FromInt(@from);
    public static implicit operator Variant(float @from) => FromFloat(@from);
    public static implicit operator Variant(double @from) => FromFloat(@from);
    public static implicit operator Variant(string @from) => FromString(@from);
    public static implicit operator Variant(Vector2 @from) => FromStruct(Type.Vector2, @from);
    public static implicit operator Variant(Vector3 @from) => FromStruct(Type.Vector3, @from);
    public static implicit operator Variant(Basis @from) => FromStruct(Type.Basis, @from);
    public static implicit operator Variant(Vector4 @from) => FromStruct(Type.Vector4, @from);
    public static implicit operator Variant(Color @from) => FromStruct(Type.Color, @from);
    public static implicit operator Variant(byte[] @from) => FromPacked(Type.PackedByteArray, @from);
    public static implicit operator Variant(int[] @from) => FromPacked(Type.PackedInt32Array, @from);
    public static implicit operator Variant(float[] @from) => FromPacked(Type.PackedFloat32Array, @from);
    public static implicit operator Variant(string[] @from) => FromPackedObject(typeof(string[]), @from);
    public static implicit operator Variant(Vector2[] @from) => FromPacked(Type.PackedVector2Array, @from);
    public static implicit operator Variant(Vector3[] @from) => FromPacked(Type.PackedVector3Array, @from);
    public static implicit operator Variant(Color[] @from) => FromPacked(Type.PackedColorArray, @from);
    public static implicit operator Variant(GodotObject @from) => FromObject(@from);
    public static implicit operator Variant(StringName @from) => FromStringName(@from);
    public static implicit operator Variant(NodePath @from) => FromNodePath(@from);
    public static implicit operator Variant(Rid @from) => FromStruct(Type.Rid, @from);
    public static implicit operator Variant(Godot.Collections.Dictionary @from) => FromDictionary(@from);
    public static implicit operator Variant(Godot.Collections.Array @from) => FromArray(@from);
}
