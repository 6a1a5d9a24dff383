/*
 * Defines a damage packet and an inline fixed-size array holding eleven of them.
 */
namespace Bramezo.Combat;

public struct DamagePacket { public int Type; public long Amount; public int Total; public int TotalKind; }

[System.Runtime.CompilerServices.InlineArray(11)]
public struct DamagePackets { private DamagePacket _first; }
