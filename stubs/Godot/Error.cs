// The engine's stand-in (see stubs/README.md): Godot's error codes, with Godot's numbers.
namespace Godot;

public enum Error : long
{
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    Unconfigured = 3,
    OutOfMemory = 6,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
    FileUnrecognized = 15,
    FileCorrupt = 16,
    FileMissingDependencies = 17,
    InvalidData = 30,
    InvalidParameter = 31,
    DoesNotExist = 33,
    CyclicLink = 40,
    ParseError = 43,
    Busy = 44,
    Bug = 47,
}
