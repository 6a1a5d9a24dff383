/*
 * Plays a movie by showing decoded RGB frames in a 4:3 box and playing its PCM track. Each frame,
 * the picture clock follows the audio playback position, or real elapsed time when audio gives no
 * usable position. Frames are pulled from the movie until the count shown catches up with that
 * clock. Finished turns true once pictures run out and the sound has ended or the clock has
 * reached the sound's length. Start must come after _Ready has created the audio player, and the
 * movie is disposed when the control leaves the tree.
 */
using Godot;

namespace CalnoDex.Media;

/// <summary>Movie center: native MPEG on screen, engine PCM in sound.</summary>
public partial class MoviePlayer : Control
{
    private IMovie? _movie;
    private AudioStreamPlayer? _sound;
    private TextureRect? _picture;
    private ImageTexture? _texture;
    private Image? _image;
    private double _clock;
    private double _soundPosition;
    private double _length;
    /// <summary>
    /// This counts frames read and shown. It doubles as the index of the next frame due.
    /// </summary>
    private int _shown;
    private bool _pictureOver;
    public bool Finished { get; private set; }
    public int PicturesShown => _shown;
    public Vector2I PictureSize => _texture == null ? Vector2I.Zero : new Vector2I(_texture.GetWidth(), _texture.GetHeight());
    public Rect2 PictureRect => _picture!.GetGlobalRect();
    public Image? Picture => _image;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // MPEG has non-square DVD pixels: authored at 100 by 75.  Stretching
        // the square PS2 candidate buffer to 4:3 makes that ratio canonical
        // instead of baking a visible squeeze into the video.
        var container = new AspectRatioContainer
        {
            Ratio = 100f / 75f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            AnchorRight = 1,
            AnchorBottom = 1,
        };
        AddChild(container);
        _picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1,
            AnchorBottom = 1,
        };
        container.AddChild(_picture);
        _sound = new AudioStreamPlayer { Name = "Sound" };
        AddChild(_sound);
    }

    public void Start(IMovie movie)
    {
        _movie = movie;
        // The sound's duration, not the picture count, sets the length used for the finish test.
        _length = movie.Sound.Seconds;
        // The PCM is played as raw 16-bit samples, stereo only for exactly two channels.
        _sound!.Stream = new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = movie.Sound.SampleRate,
            Stereo = movie.Sound.Channels == 2,
            Data = movie.Sound.Pcm,
        };
        _sound.Play();
    }

    public override void _Process(double delta)
    {
        if (_movie == null) { return; }
        // A value of -1 marks that the audio is not playing and gives no position.
        double position = _sound is { Playing: true } ? _sound.GetPlaybackPosition() : -1d;
        // The clock snaps to the audio whenever playback moves forward. A stalled position after
        // audio has started leaves the clock frozen rather than adding delta.
        if (position > _soundPosition)
        {
            _soundPosition = position;
            _clock = position;
        }
        else if (position < 0d || _soundPosition <= 0d)
        {
            // Elapsed time drives the clock while audio is absent or has not yet reported a
            // positive position.
            _clock += delta;
        }
        // At a 1.0 s clock and 29.97 fps, the target is frame 29, so frames keep being read until
        // 30 have been shown.
        int target = (int)(_clock * _movie.FrameRate);
        while (_shown <= target)
        {
            // Several frames may be read in one call when the clock jumps ahead. A failed read, or
            // one with no picture, marks the pictures as exhausted.
            if (_movie.TryReadPicture(out MoviePicture? picture) && picture.HasValue)
            {
                MoviePicture value = picture.Value;
                _shown++;
                Show(value);
            }
            else
            {
                _pictureOver = true;
                break;
            }
        }
        if (_pictureOver && (_sound is not { Playing: true } || _clock >= _length))
        {
            Finished = true;
        }
    }

    public override void _ExitTree()
    {
        _movie?.Dispose();
        _movie = null;
    }

    private void Show(MoviePicture picture)
    {
        // The image and texture are rebuilt on first use, and otherwise only when the frame width
        // changes. Other frames reuse them in place.
        if (_texture == null || _texture.GetWidth() != picture.Width)
        {
            _image = Image.CreateEmpty(picture.Width, picture.Height, false, Image.Format.Rgb8);
            _texture = ImageTexture.CreateFromImage(_image);
            _picture!.Texture = _texture;
        }
        _image!.SetData(picture.Width, picture.Height, false, Image.Format.Rgb8, picture.Rgb);
        _texture.Update(_image);
    }
}
