namespace Godot;

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double @value);

    public double MaxValue { get; set; }
    public double MinValue { get; set; }
    public void SetValueNoSignal(double @value) { }
    public double Step { get; set; }
    public double Value { get; set; }
    public event Range.ValueChangedEventHandler ValueChanged;
    public Range() { }
}
