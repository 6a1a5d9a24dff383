namespace Bramezo.Field;

/// <summary>
/// The light words field scripts write: the ambient colour (fe 3f), the depth-cue and fog colours
/// with the fog's near and far planes (e5), the two light matrices (fe 3d, fe 3e), the six staged
/// words at 800b21a0 (fe 0c), and the three distance lights' near and far colours, ranges, anchors
/// and actors (fe 88, fe 89). The host reads them back when LightingChanged is raised.
/// </summary>
public sealed class FieldLighting
{
    /// <summary>The ambient colour.</summary>
    public byte AmbientRed, AmbientGreen, AmbientBlue;

    /// <summary>The depth-cue colour.</summary>
    public byte CueRed, CueGreen, CueBlue;

    /// <summary>The fog colour and its near and far planes.</summary>
    public byte FogRed, FogGreen, FogBlue;
    public short FogNear, FogFar;

    /// <summary>1 once e5 has set the fog.</summary>
    public int Fog;

    /// <summary>
    /// 800b221c..800b225b: two GTE matrices of 16 halfwords each (nine entries, then padding). fe
    /// 3d writes the rows of the first, fe 3e the columns of the second, which starts at 16.
    /// </summary>
    public readonly short[] Matrices = new short[32];

    /// <summary>800b21a0: six words fe 0c stores in the order 0, 2, 1, 3, 5, 4.</summary>
    public readonly short[] Words21a0 = new short[6];

    /// <summary>Three rows of three near colours per distance light.</summary>
    public readonly short[] DistanceNear = new short[9];

    /// <summary>Three rows of three far colours per distance light.</summary>
    public readonly short[] DistanceFar = new short[9];

    /// <summary>Each distance light's range.</summary>
    public readonly int[] DistanceRange = new int[3];

    /// <summary>Each distance light's anchor point, three words per row.</summary>
    public readonly short[] DistanceAnchor = new short[9];

    /// <summary>The actor each distance light follows, -1 for none.</summary>
    public readonly short[] DistanceActor = [-1, -1, -1];
}
