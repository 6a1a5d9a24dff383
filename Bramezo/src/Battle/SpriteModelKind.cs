/*
 * Byte-backed enum naming three sprite model kinds, with explicit values 0 to 2.
 */
namespace Bramezo.Battle;

public enum SpriteModelKind : byte
{
    Tmd = 0,
    FieldModelBlock = 1,
    FieldModel = 2,
}
