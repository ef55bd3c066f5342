using System;
using EvraNix.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Expresses a signal as a value projection through a selector. Subscribing to the projection subscribes
/// to the source and maps every sample.
/// </summary>
internal static class SignalProjection
{
    /// <summary>
    /// The projection holds no state; HasValue and Metadata come from the source.
    /// </summary>
    public static ISignal<TOut> Select<TIn, TOut>(this ISignal<TIn> source, Func<TIn, TOut> selector)
        => new ProjectedSignal<TIn, TOut>(source, selector);

    private sealed class ProjectedSignal<TIn, TOut> : ISignal<TOut>
    {
        private readonly ISignal<TIn> _source;
        private readonly Func<TIn, TOut> _selector;

        public ProjectedSignal(ISignal<TIn> source, Func<TIn, TOut> selector) =>
            (_source, _selector) = (source, selector);

        public SignalMetadata Metadata => _source.Metadata;
        public bool HasValue => _source.HasValue;
        /// <summary>
        /// Returns default while the source has no value, without calling the selector.
        /// </summary>
        public TOut Value => _source.HasValue ? _selector(_source.Value) : default!;

        /// <summary>
        /// Disposing the returned handle unsubscribes from the source; the timestamp passes through
        /// unchanged.
        /// </summary>
        public IDisposable Subscribe(Action<Sample<TOut>> onSample) =>
            _source.Subscribe(sample => onSample(new Sample<TOut>(sample.TimestampUs, _selector(sample.Value))));
    }
}
