/*
 * Three parameter-only camera commands, each a record deriving from FieldCommand.
 */
using System.Text.Json;

namespace CalnoDex.World;

public sealed record CameraAnchorTo(string Actor) : FieldCommand
{
}

public sealed record CameraMomentumOf(bool Eye, bool Target) : FieldCommand
{
}

public sealed record CameraStop() : FieldCommand
{
}
