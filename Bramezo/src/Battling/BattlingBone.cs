/*
 * Holds one skeleton bone: a Parent value plus three rotation and three translation shorts.
 */
namespace Bramezo.Battling;

/// <summary>A skeleton bone (<c>FUN_8001F87C</c>).</summary>
public struct BattlingBone
{
    public short Parent;
    public short RotationX, RotationY, RotationZ;
    public short TranslationX, TranslationY, TranslationZ;
}
