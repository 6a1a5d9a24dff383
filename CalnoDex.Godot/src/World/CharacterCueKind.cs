/*
 * Names the eleven kinds of cue that can be issued to a character.
 */
namespace CalnoDex.World;

public enum CharacterCueKind : byte
{
    Style, Rig, Offset, Turn, Face, Visible,
    Owner, Protect, ClearOwned, TransformTrack, Retire
}
