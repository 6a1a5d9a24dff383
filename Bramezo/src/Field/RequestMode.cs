namespace Bramezo.Field;

/// <summary>
/// How a script request (opcodes 07, 08 and 09) waits on the actor it asks to run a script.
/// </summary>
public enum RequestMode
{
    /// <summary>07: starts the script in a free slot of the target and goes on at once.</summary>
    Start,

    /// <summary>08: waits until the target is running the requested script.</summary>
    UntilRunning,

    /// <summary>09: waits until the target has finished the requested script.</summary>
    UntilDone,
}
