/*
 * Byte-backed selection lists, numbered implicitly from Items 0 through Combo 3.
 */
namespace Bramezo.Combat;

public enum BattleSelectionKind : byte { Items, Techniques, SpecialOptions, Combo }
