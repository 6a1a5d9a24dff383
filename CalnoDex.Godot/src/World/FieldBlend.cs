/*
 * Blend modes Mix, Add and Subtract, each stored in a byte.
 */
namespace CalnoDex.World;

public enum FieldBlend : byte { Mix, Add, Subtract }
