/*
 * Three reason values, with None first so it is the default.
 */
namespace CalnoDex.World;

public enum ExactReason
{
    None,
    Ground,
    NoProfile,
}
