/*
 * One formation row's member count and member mask integer.
 */
namespace Bramezo.Combat;

public struct FormationRow { public int Count, MemberMask; }
