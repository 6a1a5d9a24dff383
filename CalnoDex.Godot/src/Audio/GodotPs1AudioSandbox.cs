/*
 * Bridges the audio sandbox interface to a native Godot class looked up by name in ClassDB. Each
 * method forwards its arguments to the native object through a dynamic Call and converts the
 * returned Variant to a C# type. After Dispose the Machine property throws
 * ObjectDisposedException, so every later call fails, while Dispose itself can run again
 * harmlessly.
 */
using System;
using System.IO;
using Godot;

namespace CalnoDex.Audio;

/// <summary>PS1 audio sandbox bridge implemented by the shared native engine.</summary>
public sealed class GodotPs1AudioSandbox : IPs1AudioSandbox
{
    /// <summary>
    /// Cached StringNames spare a string conversion per call; each value must match a method name
    /// the native class registers.
    /// </summary>
    private static readonly StringName AddFailureMethod = "add_failure";

    private static readonly StringName AddReturnMethod = "add_return";

    private static readonly StringName AddSpuTransferMethod = "add_spu_transfer";

    private static readonly StringName CallMethod = "call";

    private static readonly StringName GetLastErrorMethod = "get_last_error";

    private static readonly StringName LoadExecutableMethod = "load_executable";


    private static readonly StringName ReadMemoryMethod = "read_memory";

    private static readonly StringName ReadWordMethod = "read_word";

    private static readonly StringName RenderMethod = "render";

    private static readonly StringName SpuWriteMethod = "spu_write";

    private static readonly StringName WriteMemoryMethod = "write_memory";

    private GodotObject? _sandbox;
    public GodotPs1AudioSandbox()
    {
        // Checking first turns a missing native class into a clear exception rather than a null
        // object from Instantiate.
        if (!ClassDB.ClassExists("NativePs1AudioSandbox"))
        {
            throw new InvalidDataException("The shared engine's audio sandbox is unavailable.");
        }

        _sandbox = ClassDB.Instantiate("NativePs1AudioSandbox").AsGodotObject();
    }

    /// <summary>
    /// Every forwarding method goes through this guard, so use after Dispose throws instead of
    /// reaching a released object.
    /// </summary>
    private GodotObject Machine => _sandbox
                                   ?? throw new ObjectDisposedException(nameof(GodotPs1AudioSandbox));

    public bool LoadExecutable(byte[] executable) =>
        Machine.Call(LoadExecutableMethod, executable).AsBool();

    public void AddReturn(long address, int value) =>
        Machine.Call(AddReturnMethod, address, value);

    public void AddFailure(long address) => Machine.Call(AddFailureMethod, address);


    public void AddSpuTransfer(long setAddress, long writeSpu, int value) =>
        Machine.Call(AddSpuTransferMethod, setAddress, writeSpu, value);

    /// <summary>
    /// The budget is passed straight through; the native result is read back as a 32-bit int.
    /// </summary>
    public int Call(long address, int[] arguments, long budget) =>
        Machine.Call(CallMethod, address, arguments, budget).AsInt32();

    public string GetLastError() => Machine.Call(GetLastErrorMethod).AsString();

    public void WriteMemory(long address, byte[] data) =>
        Machine.Call(WriteMemoryMethod, address, data);

    /// <summary>
    /// The native call decides how many bytes come back; nothing here checks that the length
    /// matches the request.
    /// </summary>
    public byte[] ReadMemory(long address, int length) =>
        Machine.Call(ReadMemoryMethod, address, length).AsByteArray();

    public long ReadWord(long address) => Machine.Call(ReadWordMethod, address).AsInt64();

    public void SpuWrite(int register, int value) =>
        Machine.Call(SpuWriteMethod, register, value);

    public byte[] Render(int frames) => Machine.Call(RenderMethod, frames).AsByteArray();

    public void Dispose()
    {
        // Clearing the field after disposing makes Machine throw on any later call and makes a
        // second Dispose do nothing.
        _sandbox?.Dispose();
        _sandbox = null;
    }
}
