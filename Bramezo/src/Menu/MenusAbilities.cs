using System;
using System.Collections.Generic;

namespace Bramezo.Menu;

/// <summary>
/// One ability row, or a figure inside a multi-slot ability's glyph block.
/// </summary>
public readonly record struct MenuAbilityRow(int Value, Boolean Enabled, int NameWidth, int ValueWidth);

/// <summary>
/// One face of the ability window: which person, which way it is sorted, how to paint the rows, and
/// wherein the cursor rests.
/// </summary>
public sealed record MenuAbilitiesView(
    Int32 Slot,
    Int32 Character,
    Int32 Cell,
    Int32 CursorTicks,
    Int32 MainCursor,
    Int32 ListedMembers,
    MenuAbilityRow?[] Rows,
    (Int32 Row, Int32 Place)? Description,
    IReadOnlyList<MenuAbilityLabel> Labels,
    Int32 Kind = 0);

/// <summary>
/// One multi-slot ability's ` x99` label: which row it is on, where it reaches to, and how wide.
/// </summary>
public readonly record struct MenuAbilityLabel(Int32 Row, Int32 Place, Int32 Width);
