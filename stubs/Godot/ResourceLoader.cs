namespace Godot;

public static partial class ResourceLoader
{
    public enum ThreadLoadStatus : long
    {
        InProgress = 1,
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

    public static Resource LoadThreadedGet(string @path) => default!;
    public static ResourceLoader.ThreadLoadStatus LoadThreadedGetStatus(string @path, Godot.Collections.Array @progress = null) => default!;
    public static Error LoadThreadedRequest(string @path, string @typeHint = "", bool @useSubThreads = false, ResourceLoader.CacheMode @cacheMode = (ResourceLoader.CacheMode)(1)) => default!;
}
