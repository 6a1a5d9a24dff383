namespace Godot;

public partial class Tween : GodotObject
{
    public partial class SignalName
    {
        public static readonly StringName Finished;
    }

    public void Kill() { }
    public PropertyTweener TweenProperty(GodotObject @object, NodePath @property, Variant @finalVal, double @duration) => default!;
    public Tween() { }
}
