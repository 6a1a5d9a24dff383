/*
 * Control-flow kinds for opcodes, Unknown 0 through Stop 6; the default is Unknown.
 */
namespace Bramezo.Field;

public enum OpcodeFlow
{
    Unknown,
    Next,
    Jump,
    Branch,
    Call,
    Return,
    Stop
}
