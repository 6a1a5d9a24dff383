/*
 * Byte-backed turn kinds: Command 0, Automatic 1, Skipped 2.
 */
namespace Bramezo.Combat;

public enum TurnKind : byte { Command, Automatic, Skipped }
