namespace Bramezo.Field;

/// <summary>
/// The field's movie request block, written by the movie opcodes (fe 60, fe a0, fe 67) and read by
/// the movie loop and the scripts that wait on it. State says how the movie is shown: 0 full
/// screen with the scripts alone running, 1 beside the field with only the first actor running,
/// 2 into a VRAM rectangle while the field goes on.
/// </summary>
public sealed class FieldMovie
{
    /// <summary>Nonzero from the request until the movie has ended.</summary>
    public int Request;

    /// <summary>How the movie is shown; see the class summary. 0 once the movie has ended.</summary>
    public int State;

    /// <summary>Set when playback starts; fe 61 waits for it and clears it.</summary>
    public int Started;

    /// <summary>Stop requests from fe cb since the movie started.</summary>
    public int StopRequests;

    /// <summary>The frame last shown; fe 85 reads it.</summary>
    public int Frame;

    /// <summary>Bits 6 and 7 of the request's control word.</summary>
    public int Flags;

    /// <summary>1 when the video reads in 24-bit colour.</summary>
    public int Depth24;

    /// <summary>The movie file and the sector it starts at.</summary>
    public short File;
    public ushort Sector;

    /// <summary>The frames played: from FirstFrame up to LastFrame.</summary>
    public short FirstFrame, LastFrame;

    /// <summary>The sound cue list played with the movie; 0xFF plays none.</summary>
    public short CueList = 0xFF;

    /// <summary>Nonzero to start again from FirstFrame when the last frame is reached.</summary>
    public short Loop;

    /// <summary>The layout (low nibble of the control word).</summary>
    public short Mode;

    /// <summary>The picture size and the screen or VRAM corners it is shown at.</summary>
    public short Width, Height;
    public short X0, Y0, X1, Y1;
}
