/*
 * A disposable movie yields pictures one at a time and may expose its whole soundtrack as PCM.
 */
namespace CalnoDex.Media;

public interface IMovie : IDisposable
{
    double FrameRate { get; }
    bool TryReadPicture(out MoviePicture? picture);
    IMovieSound? Sound { get; }
}

public interface IMovieSound
{
    int SampleRate { get; }
    int Channels { get; }
    byte[] Pcm { get; }
    double Seconds { get; }
}
