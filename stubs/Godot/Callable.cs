namespace Godot;

public partial struct Callable
{
    public void CallDeferred(params Variant[] @args) { }
    public static Callable From(System.Action @action) => default!;
    public static Callable From<T0>(System.Action<T0> @action) => default!;
    public static Callable From<T0, T1>(System.Action<T0, T1> @action) => default!;
    public static Callable From<T0, T1, T2>(System.Action<T0, T1, T2> @action) => default!;
    public static Callable From<T0, T1, T2, T3>(System.Action<T0, T1, T2, T3> @action) => default!;
    public static Callable From<T0, T1, T2, T3, T4>(System.Action<T0, T1, T2, T3, T4> @action) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5>(System.Action<T0, T1, T2, T3, T4, T5> @action) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6>(System.Action<T0, T1, T2, T3, T4, T5, T6> @action) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7>(System.Action<T0, T1, T2, T3, T4, T5, T6, T7> @action) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, T8>(System.Action<T0, T1, T2, T3, T4, T5, T6, T7, T8> @action) => default!;
    public static Callable From<TResult>(System.Func<TResult> @func) => default!;
    public static Callable From<T0, TResult>(System.Func<T0, TResult> @func) => default!;
    public static Callable From<T0, T1, TResult>(System.Func<T0, T1, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, TResult>(System.Func<T0, T1, T2, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, TResult>(System.Func<T0, T1, T2, T3, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, T4, TResult>(System.Func<T0, T1, T2, T3, T4, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, TResult>(System.Func<T0, T1, T2, T3, T4, T5, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6, TResult>(System.Func<T0, T1, T2, T3, T4, T5, T6, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, TResult>(System.Func<T0, T1, T2, T3, T4, T5, T6, T7, TResult> @func) => default!;
    public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, T8, TResult>(System.Func<T0, T1, T2, T3, T4, T5, T6, T7, T8, TResult> @func) => default!;
}
