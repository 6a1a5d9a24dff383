/*
 * Byte-backed selection progress from Idle 0 through Committed 3; the default is Idle.
 */
namespace Bramezo.Combat;

public enum BattleSelectionStage : byte { Idle, List, Targeting, Committed }
