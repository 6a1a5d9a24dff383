/*
 * Disc regions, implicitly numbered NorthAmerica 0 and Japan 1.
 */
namespace Bramezo.Disc;

public enum BramezoDiscRegion
{
    NorthAmerica,

    Japan,
}
