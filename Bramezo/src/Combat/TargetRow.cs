/*
 * Byte-backed row filter for targets: Any 0, Same 1, Other 2.
 */
namespace Bramezo.Combat;

public enum TargetRow : byte { Any, Same, Other }
