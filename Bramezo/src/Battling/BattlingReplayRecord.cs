/*
 * One replay record: three short coordinates, a ushort Word, and four animation, frame, blend and
 * guard bytes.
 */
namespace Bramezo.Battling;

/// <summary>The 12-byte replay record, <c>FUN_8001EDDC</c>.</summary>
public struct BattlingReplayRecord
{
    public short X;
    public short Y;
    public short Z;
    public ushort Word;
    public byte Animation;
    public byte Frames;
    public byte Blend;
    public byte Guard;
}
