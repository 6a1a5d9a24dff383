namespace Bramezo.Battling;

/// <summary>A skeleton bone (<c>FUN_8001F87C</c>,
/// <c>ghidra/out/battle/FUN_8001F87C.c:230-249</c>).</summary>
public struct BattlingBone
{
    /// <summary>
    /// Seven shorts per bone; rotation and translation are both 16-bit signed.
    /// </summary>
    public short Parent;
    public short RotationX, RotationY, RotationZ;
    public short TranslationX, TranslationY, TranslationZ;
}
