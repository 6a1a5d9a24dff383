namespace Godot;

public partial class AudioEffect : Resource
{
    public AudioEffect() { }
}
