using System;

namespace Bramezo;

// The kind of exit a world-map field offers.
public enum WorldMapExitKind : byte
{
    /// <summary>
    /// Confirm is zero, so a default exit kind asks for confirmation.
    /// </summary>
    Confirm,
    Contact,
    Dock,
    Progress,
    Message,
}
