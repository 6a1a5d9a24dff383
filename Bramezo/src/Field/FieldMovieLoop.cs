namespace Bramezo.Field;

/// <summary>
/// Runs the movie a field script requested: it starts the request through the movie screen, steps
/// the movie's sound cues with the frames shown, and ends the movie when the video ends (the
/// screen stops after the request's last frame) or when a script asks it to stop. A looping movie starts again from its
/// first frame instead. Ending clears the request block and re-uploads the field's textures,
/// which the movie's pictures overwrote.
/// </summary>
public sealed class FieldMovieLoop
{
    private readonly FieldMovie _movie;
    private readonly IFieldSound _sound;
    private readonly IFieldMovieScreen _screen;
    private readonly System.Action _restoreTextures;
    private bool _cues;

    /// <param name="pictures">The field's picture layer. The movie leaves it as it is; what the
    /// pictures overwrote in VRAM comes back through <paramref name="restoreTextures"/>.</param>
    public FieldMovieLoop(FieldMovie movie, IFieldSound sound, IFieldMovieScreen screen, FieldPictures pictures,
        System.Action restoreTextures)
    {
        _movie = movie;
        _sound = sound;
        _screen = screen;
        _restoreTextures = restoreTextures;
    }

    /// <summary>True from the start of a requested movie until it ends.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// What the field runs beside each movie frame: the scripts alone under a full-screen movie
    /// (State 0), a whole field frame under the others, and nothing while no movie runs.
    /// </summary>
    public FieldMovieFrame FieldWork => !Running ? FieldMovieFrame.None
        : _movie.State == 0 ? FieldMovieFrame.Scripts : FieldMovieFrame.Field;

    /// <summary>
    /// Starts a pending request at the end of a field frame. Like the field's other handoffs it is
    /// taken on draw buffer 1 only, so a request made on the other buffer starts one frame later.
    /// </summary>
    public void Begin(int drawBuffer)
    {
        if (Running || _movie.Request == 0 || drawBuffer != 1)
            return;
        // A movie into VRAM plays silent; the others take the first audio channel they meet.
        _screen.Play(_movie.File, _movie.Sector, _movie.FirstFrame, _movie.State == 2 ? -2 : -1, _movie);
        // A cue list of 0xFF plays no cues.
        _cues = (_movie.CueList & 0xFF) != 0xFF;
        if (_cues)
            _sound.StartMovieCues(_movie.CueList & 0xFF);
        _movie.Frame = _movie.FirstFrame;
        _movie.StopRequests = 0;
        _movie.Started = 1;
        Running = true;
    }

    /// <summary>
    /// One movie frame. <paramref name="pollPad"/> samples the pad for the frame; with Flags bit
    /// 0x80 set, Start (0x800) skips the movie.
    /// </summary>
    public void Frame(System.Func<int> pollPad)
    {
        if (!Running)
            return;
        int pad = pollPad();
        // Before the first picture the screen reports -1, and the frame stays at FirstFrame.
        int shown = _screen.ShownFrame;
        if (shown >= 0)
            _movie.Frame = shown;
        if (_cues)
            _sound.StepMovieCues(_movie.FirstFrame, _movie.Frame);
        bool stopped = _movie.StopRequests != 0 || ((_movie.Flags & 0x80) != 0 && (pad & 0x800) != 0);
        bool ended = _screen.Ended;
        if (!stopped && !ended)
            return;
        if (!stopped && _movie.Loop != 0)
        {
            // A looping movie starts again from its first frame and keeps its cue list running.
            _screen.Play(_movie.File, _movie.Sector, _movie.FirstFrame, _movie.State == 2 ? -2 : -1, _movie);
            _movie.Frame = _movie.FirstFrame;
            return;
        }
        End();
    }

    private void End()
    {
        _screen.Stop();
        if (_cues)
            _sound.EndMovieCues();
        _cues = false;
        Running = false;
        // State 0 releases the scripts that wait on it (fe cc); Request 0 lets the field change.
        _movie.State = 0;
        _movie.Request = 0;
        _movie.StopRequests = 0;
        _restoreTextures();
    }
}
