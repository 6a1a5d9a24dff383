namespace Bramezo.Field;

/// <summary>The movie's video presentation surface; the host draws the
/// video area through <see cref="IFieldWindowSink"/>.</summary>
public interface IFieldMovieScreen
{
    /// <summary>
    /// Starts the video the request describes; poll ShownFrame and Ended afterwards.
    /// </summary>
    void Play(int file, int sector, int firstFrame, int audioChannel, FieldMovie request);

    /// <summary>The frame most recently shown.</summary>
    int ShownFrame { get; }

    /// <summary>True once the video reached its ending.</summary>
    bool Ended { get; }

    void Stop();
}
