/*
 * Bridges the module-level audio sandbox interface to a native Godot class found by name in
 * ClassDB. Every method forwards to that object through a dynamic Call using cached method names
 * and converts the Variant result. Once disposed, the Machine property throws
 * ObjectDisposedException on any call.
 */
using System;
using System.IO;
using Godot;

namespace CalnoDex.Audio;

/// <summary>PS2 IOP audio sandbox bridge implemented by the shared native engine.</summary>
public sealed class GodotPs2IopAudioSandbox : IPs2IopAudioSandbox
{
    /// <summary>
    /// Each StringName must match a method name registered by the native class, or the call fails
    /// at run time.
    /// </summary>
    private static readonly StringName AllocateMethod = "allocate";

    private static readonly StringName CallMethod = "call";

    private static readonly StringName ExportAddressMethod = "export_address";

    private static readonly StringName GetLastErrorMethod = "get_last_error";


    private static readonly StringName LoadModuleMethod = "load_module";

    private static readonly StringName RenderMethod = "render";

    private static readonly StringName WriteMemoryMethod = "write_memory";

    private GodotObject? _sandbox;
    public GodotPs2IopAudioSandbox()
    {
        // Checking first turns a missing native class into a clear exception rather than a null
        // object from Instantiate.
        if (!ClassDB.ClassExists("NativePs2IopAudioSandbox"))
        {
            throw new InvalidDataException(
                "The shared engine's PS2 IOP audio sandbox is unavailable.");
        }

        _sandbox = ClassDB.Instantiate("NativePs2IopAudioSandbox").AsGodotObject();
    }

    /// <summary>
    /// Guard shared by every forwarding method, so use after Dispose throws.
    /// </summary>
    private GodotObject Machine => _sandbox
                                   ?? throw new ObjectDisposedException(
                                       nameof(GodotPs2IopAudioSandbox));

    public long LoadModule(byte[] module, string[] arguments) =>
        Machine.Call(LoadModuleMethod, module, arguments).AsInt64();

    public long ExportAddress(string library, int index) =>
        Machine.Call(ExportAddressMethod, library, index).AsInt64();

    public long Allocate(int bytes) => Machine.Call(AllocateMethod, bytes).AsInt64();

    public void WriteMemory(int address, byte[] data) =>
        Machine.Call(WriteMemoryMethod, address, data);

    /// <summary>
    /// Unlike the other sandbox, the budget here is an int and the result is read back as a 64-bit
    /// value.
    /// </summary>
    public long Call(long address, int[] arguments, int budget) =>
        Machine.Call(CallMethod, address, arguments, budget).AsInt64();

    public byte[] Render(int frames) => Machine.Call(RenderMethod, frames).AsByteArray();

    public string GetLastError() => Machine.Call(GetLastErrorMethod).AsString();

    public void Dispose()
    {
        // Clearing the field makes a second Dispose do nothing and any later call throw.
        _sandbox?.Dispose();
        _sandbox = null;
    }
}
