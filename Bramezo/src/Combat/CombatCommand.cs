/*
 * Immutable bundle of operands for one combat operation. It holds the operation selector, optional
 * attacker and target participants, numeric settings, flags, arrays of targets, profiles,
 * categories and reactions, and an item. Each field has a default of zero, false, null or a fixed
 * enum value, so callers name only the fields they set.
 */
using System;

namespace Bramezo.Combat;

/// <summary>
/// Record-struct equality compares every field by value, but the array fields compare by reference.
/// </summary>
public readonly record struct CombatCommand(
    CombatOperation Operation,
    BattleParticipant? Attacker = null,
    BattleParticipant? Target = null,
    int Power = 0,
    int HitModifier = 0,
    int AttackFlags = 0,
    int PowerComponents = 0,
    int PowerMode = 0,
    int DefenceMode = 0,
    int Element = 0,
    bool Party = false,
    bool Distinct = false,
    int StatSelector = 0,
    int AccuracyMode = 0,
    int Accuracy = 0,
    int Group = 0,
    int Mask = 0,
    int Duration = 0,
    BattleParticipant? ModifierTarget = null,
    StatusExpiration? Completion = null,
    int Cursor = 0,
    BattleActionKind ActionKind = BattleActionKind.End,
    int Variable = 0,
    int WordVariable = 0,
    TargetRow TargetRow = TargetRow.Any,
    bool Mounted = false,
    bool AllowProtected = false,
    BattleParticipant[]? Targets = null,
    AttackProfile[]? Profiles = null,
    int[]? Categories = null,
    BattleItem Item = default,
    Func<BramezoWorld, CalnoDex.Combat.CommandResult>[]? Reactions = null);
