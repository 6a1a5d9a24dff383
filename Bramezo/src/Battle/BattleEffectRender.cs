/*
 * Plain data for battle effects: a mutable ribbon with three-element vectors, and an immutable
 * sound request.
 */
namespace Bramezo.Battle;

public sealed class GearRibbon {
  public int Width;
  public int Bone;
  public int Owner = -1;
  public readonly int[] Offset = new int[3], Position = new int[3], Colour = new int[3];
}

public readonly record struct GearSoundRequest(uint Routine, int Identifier, int Sound, int Value, int Ticks);
