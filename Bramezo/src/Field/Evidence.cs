/*
 * Evidence levels from Unknown 0 to Unconfirmed 4; the default is Unknown.
 */
namespace Bramezo.Field;

public enum Evidence
{
    Unknown,
    Sandbox,
    Static,
    Manual,
    Unconfirmed
}
