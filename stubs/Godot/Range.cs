// The engine's stand-in (see stubs/README.md): a value kept within a range and snapped to a step;
// ValueChanged is raised when it changes.
namespace Godot;

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double @value);

    private double _min, _max = 100, _step = 0.01, _value;

    public Range() { }

    public event Range.ValueChangedEventHandler ValueChanged;

    public double MinValue
    {
        get => _min;
        set { _min = value; _max = Math.Max(_max, _min); Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = value; _min = Math.Min(_min, _max); Value = _value; }
    }

    public double Step
    {
        get => _step;
        set { _step = value; Value = _value; }
    }

    public double Value
    {
        get => _value;
        set
        {
            double fitted = Fit(value);
            if (fitted == _value) return;
            _value = fitted;
            ValueChanged?.Invoke(_value);
        }
    }

    public void SetValueNoSignal(double @value) => _value = Fit(@value);

    private double Fit(double value)
    {
        // Godot also applies Rounded, Page, AllowGreater and AllowLesser when fitting. This stub
        // only snaps to Step and clamps.
        if (_step > 0) value = _min + Math.Round((value - _min) / _step) * _step;
        return Math.Clamp(value, _min, _max);
    }
}
