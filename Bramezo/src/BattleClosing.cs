using System;

namespace Bramezo;

// Progress of a battle's closing sequence.
public enum BattleClosing : byte
{
    /// <summary>
    /// Pending is the zero value, the state before closing starts.
    /// </summary>
    Pending,
    Running,
    Finished,
}
