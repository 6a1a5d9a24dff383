/*
 * Packs one combo-table entry into four byte fields.
 */
namespace Bramezo.Battling;

/// <summary>One combo-table entry, <c>FUN_8001CF68</c>.</summary>
public struct BattlingComboEntry
{
    public byte Attack;
    public byte Lunge;
    public byte Trail;
    public byte Class;
}
