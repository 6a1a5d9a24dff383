using System.Text.Json;

namespace CalnoDex.Flow;

/// <summary>
/// The named state of a world that authored data reads and writes: each path is bound once, as a
/// boolean or an integer, to a getter and a setter over the world. Values load from JSON by path,
/// and an integer path is read back as a getter.
/// </summary>
/// <remarks>The apply delegate is the caller's own command effect; the schema keeps it for the
/// caller and does not run it.</remarks>
public class FlowStateSchema<TWorld, TCommand>
    where TWorld : class
    where TCommand : struct
{
    private readonly Dictionary<string, (Func<TWorld, bool> Read, Action<TWorld, bool> Write)> _booleans =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Func<TWorld, long> Read, Action<TWorld, long> Write)> _integers =
        new(StringComparer.Ordinal);

    public FlowStateSchema(Action<TWorld, TCommand>? apply) => Apply = apply;

    /// <summary>The command effect the schema was built with, or null for none.</summary>
    protected Action<TWorld, TCommand>? Apply { get; }

    /// <summary>Binds a boolean path. A path is bound once, whatever its kind.</summary>
    public void Boolean(string path, Func<TWorld, bool> read, Action<TWorld, bool> write)
    {
        Claim(path);
        _booleans.Add(path, (read, write));
    }

    /// <summary>Binds an integer path. A path is bound once, whatever its kind.</summary>
    public void Integer(string path, Func<TWorld, long> read, Action<TWorld, long> write)
    {
        Claim(path);
        _integers.Add(path, (read, write));
    }

    /// <summary>
    /// Writes one JSON value to the world through the path's setter: true or false for a boolean
    /// path, an integer that fits a long for an integer path. An unbound path or a value of the
    /// wrong kind throws before anything is written.
    /// </summary>
    public void LoadValue(TWorld world, string path, JsonElement value)
    {
        if (_booleans.TryGetValue(path, out var flag))
        {
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ArgumentException($"State path '{path}' takes true or false, not {value.ValueKind}.", nameof(value));
            flag.Write(world, value.GetBoolean());
            return;
        }
        if (_integers.TryGetValue(path, out var number))
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long integer))
                throw new ArgumentException($"State path '{path}' takes an integer, not {value}.", nameof(value));
            number.Write(world, integer);
            return;
        }
        throw new ArgumentException($"State path '{path}' is not bound.", nameof(path));
    }

    /// <summary>
    /// The getter of an integer path given as a JSON array of its segments, which join with '.'
    /// into the bound name. An unbound path gives null when <paramref name="optional"/> is set and
    /// throws otherwise.
    /// </summary>
    protected Func<TWorld, long>? IntegerPath(JsonElement path, bool optional)
    {
        if (path.ValueKind != JsonValueKind.Array || path.GetArrayLength() == 0)
            throw new ArgumentException("A state path is a non-empty array of names.", nameof(path));
        var segments = new string[path.GetArrayLength()];
        int index = 0;
        foreach (JsonElement segment in path.EnumerateArray())
        {
            if (segment.ValueKind != JsonValueKind.String)
                throw new ArgumentException("A state path segment is a string.", nameof(path));
            segments[index++] = segment.GetString()!;
        }
        string name = string.Join('.', segments);
        if (_integers.TryGetValue(name, out var number))
            return number.Read;
        if (optional)
            return null;
        throw new ArgumentException($"State path '{name}' is not a bound integer.", nameof(path));
    }

    private void Claim(string path)
    {
        if (_booleans.ContainsKey(path) || _integers.ContainsKey(path))
            throw new ArgumentException($"State path '{path}' is already bound.", nameof(path));
    }
}
