/*
 * Value records for animation and projectile types; the content loader keeps arrays of each.
 */
using System;
using System.Buffers.Binary;

namespace Bramezo.Battling;

public readonly record struct BattlingAnimationType(byte Type, sbyte Next);

public readonly record struct BattlingProjectileType(
    short Homing, byte Behaviour, byte Life, byte Speed, byte Mode, byte SpawnEffect);
