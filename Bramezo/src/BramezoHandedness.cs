using System;
using System.Numerics;

namespace Bramezo;

// The engine draws the field, the world map and the battle stages at exact
// mirror image of the PlayStation screen: every view puts its terms through
// PsxGte.MirrorView, the one place the reflection is defined. The day the
// reflection turns out wrong, the change is in that method and here.
//
// Battle effect rotations compose from the trig tables in the opposite order
// so the mirrored image is the mirrored motion of the left-handed image —
// the hidden-surface flags and the snapshot order stay self-consistent.
// Action lines cross the screen's middle, so they reverse direction and
// offset instead, and the cel's twisted end turns face with the strike.
public static class BramezoHandedness
{
    // Gate for retirement: when false, every rotation and view
    // reflection collapses back to the literal composition order, and the
    // projection rhs flips with it, the standard battle as before.
    public const bool MirrorView = true;
}
