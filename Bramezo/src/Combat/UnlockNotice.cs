/*
 * Pairs physical and ether integer values for one unlock notice.
 */
namespace Bramezo.Combat;

public struct UnlockNotice { public int Physical, Ether; }
