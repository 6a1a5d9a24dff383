namespace Godot;

public enum Error : long
{
    Ok = 0,
    Unavailable = 2,
    Unconfigured = 3,
    OutOfMemory = 6,
    FileUnrecognized = 15,
    FileMissingDependencies = 17,
    InvalidData = 30,
    InvalidParameter = 31,
    DoesNotExist = 33,
    CyclicLink = 40,
    Busy = 44,
    Bug = 47,
}
