namespace Bramezo;

// A stream's looping behaviour. Default keeps the channel's prepared
// descriptor; None selects a play-once loop descriptor; Samples replaces the
// descriptors with the caller's own table for that voice (skip and end
// samples as the music VAB defines them).
public enum AudioLoopMode : byte
{
    /// <summary>
    /// Default is zero, so an unset mode keeps the channel's prepared descriptor.
    /// </summary>
    Default,
    None,
    Samples,
}
