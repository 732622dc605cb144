namespace FunctionalProgramming;

/// <summary>
/// A value that may be absent. An option never holds null: null gives an empty option.
/// </summary>
public readonly struct Option<T>
{
    private readonly T _value;
    private readonly bool _isSome;

    internal Option(T? value)
    {
        _value = value!;
        _isSome = value is not null;
    }

    /// <summary>Keeps the value only when it matches the predicate.</summary>
    public Option<T> Where(Func<T, bool> predicate) => _isSome && predicate(_value) ? this : default;

    /// <summary>Transforms the value; an empty option stays empty.</summary>
    public Option<R> Map<R>(Func<T, R> map) => _isSome ? new Option<R>(map(_value)) : default;

    /// <summary>Transforms the value into another option; an empty option stays empty.</summary>
    public Option<R> Bind<R>(Func<T, Option<R>> bind) => _isSome ? bind(_value) : default;

    /// <summary>Runs the action on the value, if any, and returns the same option.</summary>
    public Option<T> Tap(Action<T> action) => If(_ => true, action);

    /// <summary>Runs the action when the value matches the predicate, and returns the same, unfiltered option.</summary>
    public Option<T> If(Func<T, bool> predicate, Action<T> action)
    {
        if (_isSome && predicate(_value))
            action(_value);
        return this;
    }

    /// <summary>Runs the action when the option is empty, and returns the same option.</summary>
    public Option<T> IfNone(Action action)
    {
        if (!_isSome)
            action();
        return this;
    }

    /// <summary>Returns this option when it holds a value, otherwise the alternative.</summary>
    public Option<T> OrElse(Func<Option<T>> alternative) => _isSome ? this : alternative();

    /// <summary>Gives the result of <paramref name="some"/> for a value, otherwise of <paramref name="none"/>.</summary>
    public R Match<R>(Func<T, R> some, Func<R> none) => _isSome ? some(_value) : none();

    /// <summary>Runs <paramref name="some"/> on the value, otherwise <paramref name="none"/>.</summary>
    public void Match(Action<T> some, Action none)
    {
        if (_isSome)
            some(_value);
        else
            none();
    }

    /// <summary>Returns the value; throws when the option is empty.</summary>
    public T Unwrap() => _isSome ? _value : throw new InvalidOperationException("The option holds no value.");

    /// <summary>Wraps a value; null gives an empty option.</summary>
    public static implicit operator Option<T>(T? value) => new(value);

    /// <summary>Converts <see cref="Prelude.None"/> to an empty option.</summary>
    public static implicit operator Option<T>(OptionNone _) => default;
}

/// <summary>
/// The type of <see cref="Prelude.None"/>, which converts to an empty option of any type.
/// </summary>
public readonly struct OptionNone;
