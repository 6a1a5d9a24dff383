// The engine's stand-in (see stubs/README.md): loads resources by path (text scenes and PNG/JPEG pictures), at once, keeping each by its path; and finds the C# class of a script path.
using System.Reflection;

namespace Godot;

public static partial class ResourceLoader
{
    public enum ThreadLoadStatus : long
    {
        InvalidResource = 0,
        InProgress = 1,
        Failed = 2,
        Loaded = 3,
    }

    public enum CacheMode : long
    {
        Ignore = 0,
        Reuse = 1,
        Replace = 2,
        IgnoreDeep = 3,
        ReplaceDeep = 4,
    }

    private static readonly Dictionary<string, Resource> Loaded = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Resource> Requested = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Type> Scripts = new(StringComparer.Ordinal);

    /// <summary>
    /// The resource at path: a PackedScene for .tscn, an ImageTexture for .png, .jpg and .jpeg; null
    /// for a missing or unreadable file or another kind. A path loads once and is reused after.
    /// </summary>
    internal static Resource Load(string path)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(path, out Resource? kept)) return kept;
            Resource? resource = Read(path);
            if (resource == null) GD.PushError("Cannot load resource: " + path);
            else Loaded[path] = resource;
            return resource;
        }
    }

    private static Resource? Read(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return null;
        switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
        {
            case ".tscn":
                try { return PackedScene.Parse(File.ReadAllText(file)); }
                catch (FormatException e) { GD.PushError($"{path}: {e.Message}"); return null; }
            case ".png":
            case ".jpg":
            case ".jpeg":
                var image = new Image();
                byte[] bytes = File.ReadAllBytes(file);
                if (image.LoadPngFromBuffer(bytes) != Error.Ok && image.LoadJpgFromBuffer(bytes) != Error.Ok) return null;
                return ImageTexture.CreateFromImage(image);
            default:
                return null;
        }
    }

    /// <summary>The C# class whose [ScriptPath] is resPath, among the loaded assemblies; null when none is.</summary>
    internal static Type? ScriptType(string resPath)
    {
        lock (Scripts)
        {
            if (Scripts.TryGetValue(resPath, out Type? known)) return known;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                Type?[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type? type in types)
                    if (type != null && ScriptPath(type) == resPath)
                        return Scripts[resPath] = type;
            }
            return null;
        }
    }

    /// <summary>The path given to the class's own [ScriptPath], read from the attribute's data.</summary>
    private static string? ScriptPath(Type type) => type.GetCustomAttributesData()
        .FirstOrDefault(a => a.AttributeType == typeof(ScriptPathAttribute) && a.ConstructorArguments.Count == 1)
        ?.ConstructorArguments[0].Value as string;

    /// <summary>Loads at once; the status then reads Loaded, or Failed when the path did not load.</summary>
    public static Error LoadThreadedRequest(string @path, string @typeHint = "", bool @useSubThreads = false, ResourceLoader.CacheMode @cacheMode = (ResourceLoader.CacheMode)(1))
    {
        Resource resource = Load(@path);
        lock (Requested) Requested[@path] = resource;
        return Error.Ok;
    }

    public static ResourceLoader.ThreadLoadStatus LoadThreadedGetStatus(string @path, Godot.Collections.Array @progress = null)
    {
        lock (Requested)
        {
            if (!Requested.TryGetValue(@path, out Resource? resource)) return ThreadLoadStatus.InvalidResource;
            return resource == null ? ThreadLoadStatus.Failed : ThreadLoadStatus.Loaded;
        }
    }

    /// <summary>The requested resource, handed over once.</summary>
    public static Resource LoadThreadedGet(string @path)
    {
        lock (Requested) return Requested.Remove(@path, out Resource? resource) ? resource : null;
    }
}
