// The engine's stand-in (see stubs/README.md): Godot's ConfigFile, [section] then key=value lines of values in Godot's text form, read and written as text.
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Godot;

public partial class ConfigFile : GodotObject
{
    private readonly OrderedDictionary<string, OrderedDictionary<string, Variant>> _sections = new(StringComparer.Ordinal);

    public ConfigFile() { }

    /// <summary>
    /// A missing section gives an empty array here with no message. The engine's ConfigFile also
    /// returns an empty array, but it reports an error for a section that does not exist.
    /// </summary>
    public string[] GetSectionKeys(string @section) =>
        _sections.TryGetValue(@section, out var keys) ? keys.Keys.ToArray() : [];

    /// <summary>The stored value, or the default when the section or key is missing.</summary>
    public Variant GetValue(string @section, string @key, Variant @default = default) =>
        _sections.TryGetValue(@section, out var keys) && keys.TryGetValue(@key, out Variant value) ? value : @default;

    public bool HasSection(string @section) => _sections.ContainsKey(@section);

    public bool HasSectionKey(string @section, string @key) =>
        _sections.TryGetValue(@section, out var keys) && keys.ContainsKey(@key);

    /// <summary>Sets a value; a null value erases the key, and a section left without keys goes too.</summary>
    public void SetValue(string @section, string @key, Variant @value)
    {
        if (@value.VariantType == Variant.Type.Nil)
        {
            if (!_sections.TryGetValue(@section, out var keys)) return;
            keys.Remove(@key);
            if (keys.Count == 0) _sections.Remove(@section);
            return;
        }
        if (!_sections.TryGetValue(@section, out var found))
            _sections[@section] = found = new OrderedDictionary<string, Variant>(StringComparer.Ordinal);
        found[@key] = @value;
    }

    /// <summary>Replaces the contents with the file's; the file is a res://, user:// or plain path.</summary>
    public Error Load(string @path)
    {
        string text;
        try { text = File.ReadAllText(ProjectSettings.GlobalizePath(@path)); }
        catch (FileNotFoundException) { return Error.FileNotFound; }
        catch (DirectoryNotFoundException) { return Error.FileNotFound; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
        _sections.Clear();
        try
        {
            string section = "";
            foreach (VariantText.Entry entry in VariantText.ReadEntries(text))
            {
                if (entry.Key == null) { section = entry.Value; continue; }
                SetValue(section, entry.Key, VariantText.ToVariant(VariantText.Parse(entry.Value)));
            }
        }
        catch (FormatException)
        {
            return Error.ParseError;
        }
        return Error.Ok;
    }

    public Error Save(string @path)
    {
        var text = new StringBuilder();
        foreach ((string section, var keys) in _sections)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append('[').Append(section).Append("]\n\n");
            foreach ((string key, Variant value) in keys)
                text.Append(VariantText.WriteKey(key)).Append('=').Append(VariantText.Write(value)).Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(@path), text.ToString()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
        return Error.Ok;
    }
}

/// <summary>
/// Godot's text form of values, as in project.godot, ConfigFile files and .tscn scenes: reads
/// sections and key=value entries (a value may run over several lines while a bracket is open),
/// parses a value to plain C# values (null, bool, long, double, string, packed arrays, List of values,
/// ordered dictionaries, objects, Vector2, Vector3, Color, resource references), and writes a Variant back.
/// </summary>
internal static class VariantText
{
    /// <summary>A "[...]" header (Key null, Value the text inside the brackets) or a key=value entry with its value's text.</summary>
    internal readonly record struct Entry(string? Key, string Value);

    /// <summary>ExtResource("id") or SubResource("id") in a scene.</summary>
    internal sealed record ResourceReference(bool External, string Id);

    internal static IEnumerable<Entry> ReadEntries(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c is ';' or '#') { i = LineEnd(text, i); continue; }
            if (c == '[')
            {
                int end = ValueEnd(text, i);
                string header = text[i..end].Trim();
                if (!header.EndsWith(']')) throw new FormatException("Unclosed section header.");
                yield return new Entry(null, header[1..^1].Trim());
                i = end;
                continue;
            }
            string key;
            if (c == '"')
            {
                int close = StringEnd(text, i);
                key = (string)new Parser(text[i..close]).ParseValue()!;
                i = close;
                while (i < text.Length && text[i] is ' ' or '\t') i++;
                if (i >= text.Length || text[i] != '=') throw new FormatException("A key without '='.");
            }
            else
            {
                int equals = text.IndexOf('=', i);
                if (equals < 0 || equals > LineEnd(text, i)) throw new FormatException("A line without '='.");
                key = text[i..equals].Trim();
                i = equals;
            }
            int valueEnd = ValueEnd(text, i + 1);
            yield return new Entry(key, text[(i + 1)..valueEnd].Trim());
            i = valueEnd;
        }
    }

    private static int LineEnd(string text, int i)
    {
        int end = text.IndexOf('\n', i);
        return end < 0 ? text.Length : end;
    }

    private static int StringEnd(string text, int open)
    {
        for (int i = open + 1; i < text.Length; i++)
        {
            if (text[i] == '\\') i++;
            else if (text[i] == '"') return i + 1;
        }
        throw new FormatException("Unclosed string.");
    }

    /// <summary>Where the value starting at start ends: the first line break outside brackets and strings.</summary>
    private static int ValueEnd(string text, int start)
    {
        int depth = 0;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') i = StringEnd(text, i) - 1;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == '\n' && depth <= 0) return i;
        }
        return text.Length;
    }

    /// <summary>Parses one value; throws FormatException when the text is not one.</summary>
    internal static object? Parse(string text)
    {
        var parser = new Parser(text);
        object? value = parser.ParseValue();
        parser.ExpectEnd();
        return value;
    }

    /// <summary>A parsed value as a Variant; a resource reference becomes null.</summary>
    internal static Variant ToVariant(object? value)
    {
        switch (value)
        {
            case null: return default;
            case bool b: return b;
            case long l: return l;
            case double d: return d;
            case string s: return s;
            case string[] strings: return strings;
            case byte[] bytes: return bytes;
            case int[] ints: return ints;
            case float[] floats: return floats;
            case Vector2 v: return v;
            case Vector3 v: return v;
            case Color c: return c;
            case GodotObject o: return o;
            case List<object?> list:
                var array = new Godot.Collections.Array();
                foreach (object? item in list) array.Add(ToVariant(item));
                return array;
            case OrderedDictionary<object, object?> entries:
                var dictionary = new Godot.Collections.Dictionary();
                foreach ((object key, object? item) in entries) dictionary[ToVariant(key)] = ToVariant(item);
                return dictionary;
            default: return default;
        }
    }

    /// <summary>A parsed value as the given C# type (for setting a property), or null when it does not fit.</summary>
    internal static object? ToType(object? value, Type type)
    {
        if (value == null) return null;
        if (type.IsInstanceOfType(value)) return value;
        if (type == typeof(Variant)) return ToVariant(value);
        if (type == typeof(StringName) && value is string name) return new StringName(name);
        if (type == typeof(NodePath) && value is string path) return new NodePath(path);
        try
        {
            if (type.IsEnum && value is long or double) return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
        }
        return null;
    }

    internal static string WriteKey(string key) =>
        key.Length > 0 && key.All(c => char.IsLetterOrDigit(c) || c is '_' or '/' or '.' or '-') ? key : Quote(key);

    /// <summary>A Variant in Godot's text form: null, bools, numbers, strings, arrays, dictionaries and objects.</summary>
    internal static string Write(Variant value)
    {
        switch (value.VariantType)
        {
            case Variant.Type.Nil: return "null";
            case Variant.Type.Bool: return value.AsBool() ? "true" : "false";
            case Variant.Type.Int: return value.AsInt64().ToString(CultureInfo.InvariantCulture);
            case Variant.Type.Float: return WriteFloat(value.AsDouble());
            case Variant.Type.String: return Quote(value.AsString());
            case Variant.Type.Array:
                return "[" + string.Join(", ", value.AsGodotArray().Select(Write)) + "]";
            case Variant.Type.Dictionary:
                var entries = value.AsGodotDictionary().Select(entry => Write(entry.Key) + ": " + Write(entry.Value));
                return "{\n" + string.Join(",\n", entries) + "\n}";
            // Any type without a case above, such as vectors, colours or packed arrays, is written
            // as Object(...) only when it converts to an object, and otherwise as null. The engine
            // writes each such value in its own form, for example Vector2(1, 2).
            default:
                GodotObject? obj;
                try { obj = value.AsGodotObject(); }
                catch (InvalidCastException) { obj = null; }
                return obj == null ? "null" : WriteObject(obj);
        }
    }

    private static string WriteFloat(double value)
    {
        if (double.IsNaN(value)) return "nan";
        if (double.IsInfinity(value)) return value > 0 ? "inf" : "inf_neg";
        string text = value.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant();
        return text.Contains('.') || text.Contains('e') ? text : text + ".0";
    }

    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Object(Class,"property":value,...) with the object's plain public properties, in snake_case.</summary>
    private static string WriteObject(GodotObject obj)
    {
        // Only public read-write properties of primitive, enum, string or StringName type are
        // written (see StoredProperties), each under its C# name in snake_case, so ModulateAlpha
        // becomes "modulate_alpha". The engine writes the object's stored properties under their
        // engine names.
        var text = new StringBuilder("Object(").Append(obj.GetType().Name);
        foreach (PropertyInfo property in StoredProperties(obj.GetType()))
        {
            object? item = property.GetValue(obj);
            string written = item switch
            {
                bool b => b ? "true" : "false",
                Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                float or double => WriteFloat(Convert.ToDouble(item, CultureInfo.InvariantCulture)),
                string s => Quote(s),
                StringName s => Quote(s),
                IConvertible c => c.ToString(CultureInfo.InvariantCulture),
                _ => "null",
            };
            text.Append(',').Append(Quote(SnakeCase(property.Name))).Append(':').Append(written);
        }
        return text.Append(')').ToString();
    }

    private static IEnumerable<PropertyInfo> StoredProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && p.GetGetMethod() != null && p.GetSetMethod() != null
                && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum
                    || p.PropertyType == typeof(string) || p.PropertyType == typeof(StringName)));

    private static string SnakeCase(string name)
    {
        var text = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) text.Append('_');
            text.Append(char.ToLowerInvariant(name[i]));
        }
        return text.ToString();
    }

    internal static string PascalCase(string name) =>
        string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    /// <summary>A new object of the stand-in's class of that name, with the given properties set where they exist.</summary>
    private static GodotObject MakeObject(string className, IEnumerable<KeyValuePair<object, object?>> properties)
    {
        Type type = typeof(GodotObject).Assembly.GetTypes().FirstOrDefault(t =>
                t.Namespace == "Godot" && typeof(GodotObject).IsAssignableFrom(t) && !t.IsAbstract
                && string.Equals(t.Name, className, StringComparison.OrdinalIgnoreCase))
            ?? throw new FormatException("Unknown class " + className);
        var obj = (GodotObject)Activator.CreateInstance(type)!;
        foreach ((object key, object? value) in properties)
        {
            PropertyInfo? property = type.GetProperty(PascalCase(key.ToString()!), BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) continue;
            object? converted = ToType(value, property.PropertyType);
            if (converted != null) property.SetValue(obj, converted);
        }
        return obj;
    }

    private sealed class Parser(string text)
    {
        private int _at;

        public void ExpectEnd()
        {
            SkipSpace();
            if (_at < text.Length) throw Fail("Unexpected text after the value");
        }

        public object? ParseValue()
        {
            SkipSpace();
            if (_at >= text.Length) throw Fail("A value is missing");
            char c = text[_at];
            if (c == '"') return ParseString();
            // A &"..." or ^"..." value is read here as a plain string, while the engine reads it
            // as a StringName or NodePath. ToType turns such a string into either one when a
            // property of that type is set.
            if (c is '&' or '^' && _at + 1 < text.Length && text[_at + 1] == '"') { _at++; return ParseString(); }
            if (c == '[') return ParseArray();
            if (c == '{') return ParseDictionary();
            if (c is '-' or '+' or '.' || char.IsDigit(c)) return ParseNumber();
            if (char.IsLetter(c) || c == '_') return ParseWord();
            throw Fail("Unexpected '" + c + "'");
        }

        private void SkipSpace()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at])) _at++;
        }

        private void Expect(char c)
        {
            SkipSpace();
            if (_at >= text.Length || text[_at] != c) throw Fail("'" + c + "' expected");
            _at++;
        }

        private bool TryTake(char c)
        {
            SkipSpace();
            if (_at >= text.Length || text[_at] != c) return false;
            _at++;
            return true;
        }

        private FormatException Fail(string message) => new(message + " at " + _at + " in: " + text);

        private string ParseString()
        {
            _at++;
            var value = new StringBuilder();
            while (true)
            {
                if (_at >= text.Length) throw Fail("Unclosed string");
                char c = text[_at++];
                if (c == '"') return value.ToString();
                if (c != '\\') { value.Append(c); continue; }
                if (_at >= text.Length) throw Fail("Unclosed string");
                char escaped = text[_at++];
                switch (escaped)
                {
                    case 'n': value.Append('\n'); break;
                    case 't': value.Append('\t'); break;
                    case 'r': value.Append('\r'); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'u' when _at + 4 <= text.Length:
                        value.Append((char)int.Parse(text.AsSpan(_at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _at += 4;
                        break;
                    default: value.Append(escaped); break;
                }
            }
        }

        private List<object?> ParseArray()
        {
            _at++;
            var items = new List<object?>();
            if (TryTake(']')) return items;
            do
            {
                if (TryTake(']')) return items;
                items.Add(ParseValue());
            } while (TryTake(','));
            Expect(']');
            return items;
        }

        private OrderedDictionary<object, object?> ParseDictionary()
        {
            _at++;
            var entries = new OrderedDictionary<object, object?>();
            if (TryTake('}')) return entries;
            do
            {
                if (TryTake('}')) return entries;
                object key = ParseValue() ?? throw Fail("A null key");
                Expect(':');
                entries[key] = ParseValue();
            } while (TryTake(','));
            Expect('}');
            return entries;
        }

        private object ParseNumber()
        {
            int start = _at;
            if (text[_at] is '-' or '+') _at++;
            if (string.CompareOrdinal(text, _at, "inf", 0, 3) == 0) { _at += 3; return text[start] == '-' ? double.NegativeInfinity : double.PositiveInfinity; }
            bool real = false;
            while (_at < text.Length && (char.IsDigit(text[_at]) || text[_at] is '.' or 'e' or 'E'
                       || (text[_at] is '-' or '+' && text[_at - 1] is 'e' or 'E')))
            {
                if (text[_at] is '.' or 'e' or 'E') real = true;
                _at++;
            }
            string number = text[start.._at];
            if (!real && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole)) return whole;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
            throw Fail("Bad number '" + number + "'");
        }

        private object? ParseWord()
        {
            int start = _at;
            while (_at < text.Length && (char.IsLetterOrDigit(text[_at]) || text[_at] == '_')) _at++;
            string word = text[start.._at];
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null" or "nil": return null;
                case "inf": return double.PositiveInfinity;
                case "inf_neg": return double.NegativeInfinity;
                case "nan": return double.NaN;
            }
            Expect('(');
            if (word == "Object") return ParseObject();
            var args = new List<object?>();
            if (!TryTake(')'))
            {
                do args.Add(ParseValue()); while (TryTake(','));
                Expect(')');
            }
            float F(int i) => Convert.ToSingle(args[i], CultureInfo.InvariantCulture);
            try
            {
                // Only the constructors listed here are recognised. Any other that the engine
                // parses, such as Vector2i or Transform3D, fails here with a FormatException.
                return word switch
                {
                    "PackedStringArray" => args.Select(a => (string)a!).ToArray(),
                    "PackedByteArray" when args is [string base64] => Convert.FromBase64String(base64),
                    "PackedByteArray" => args.Select(a => Convert.ToByte(a, CultureInfo.InvariantCulture)).ToArray(),
                    "PackedInt32Array" => args.Select(a => Convert.ToInt32(a, CultureInfo.InvariantCulture)).ToArray(),
                    "PackedFloat32Array" => args.Select(a => Convert.ToSingle(a, CultureInfo.InvariantCulture)).ToArray(),
                    "Vector2" when args.Count == 2 => new Vector2(F(0), F(1)),
                    "Vector3" when args.Count == 3 => new Vector3(F(0), F(1), F(2)),
                    "Color" when args.Count is 3 or 4 => new Color(F(0), F(1), F(2), args.Count == 4 ? F(3) : 1f),
                    "ExtResource" when args is [string id] => new ResourceReference(true, id),
                    "SubResource" when args is [string id] => new ResourceReference(false, id),
                    _ => throw Fail("Unknown value " + word + "(...)"),
                };
            }
            catch (Exception e) when (e is InvalidCastException or OverflowException or NullReferenceException)
            {
                throw Fail("Bad arguments for " + word);
            }
        }

        private GodotObject ParseObject()
        {
            SkipSpace();
            int start = _at;
            while (_at < text.Length && (char.IsLetterOrDigit(text[_at]) || text[_at] == '_')) _at++;
            string className = text[start.._at];
            var properties = new List<KeyValuePair<object, object?>>();
            while (TryTake(','))
            {
                object key = ParseValue() ?? throw Fail("A null property name");
                Expect(':');
                properties.Add(new(key, ParseValue()));
            }
            Expect(')');
            return MakeObject(className, properties);
        }
    }
}
