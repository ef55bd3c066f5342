// Stand-in for the maker's EvraNix.Signals package, which no registry serves: only the members the
// plug-in uses. A WritableSignal stores each value and calls every subscriber synchronously on the
// setting thread; a new subscriber is not replayed the current value.
namespace EvraNix.Signals;

/// <summary>What a signal is: its name, where it comes from and its unit.</summary>
public sealed record SignalMetadata(string Name, Uri Source, string? Unit, double? SamplingFrequencyLimit);

/// <summary>One value of a signal, stamped in microseconds since the Unix epoch.</summary>
public readonly record struct Sample<T>(long TimestampUs, T Value);

/// <summary>A readable, observable value.</summary>
public interface ISignal<T>
{
    SignalMetadata Metadata { get; }
    bool HasValue { get; }
    T Value { get; }
    IDisposable Subscribe(Action<Sample<T>> onSample);
}

/// <summary>A signal whose value is set by its owner.</summary>
public sealed class WritableSignal<T>(SignalMetadata metadata) : ISignal<T>
{
    private readonly Lock _gate = new();
    private readonly List<Action<Sample<T>>> _subscribers = [];
    private T _value = default!;
    private bool _hasValue;

    public SignalMetadata Metadata => metadata;
    public bool HasValue { get { lock (_gate) return _hasValue; } }
    public T Value { get { lock (_gate) return _value; } }

    public void Set(T value)
    {
        Action<Sample<T>>[] subscribers;
        lock (_gate)
        {
            _value = value;
            _hasValue = true;
            subscribers = [.. _subscribers];
        }
        var sample = new Sample<T>((DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).Ticks / 10, value);
        foreach (var subscriber in subscribers)
            subscriber(sample);
    }

    public IDisposable Subscribe(Action<Sample<T>> onSample)
    {
        lock (_gate) _subscribers.Add(onSample);
        return new Subscription(() => { lock (_gate) _subscribers.Remove(onSample); });
    }

    private sealed class Subscription(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}
