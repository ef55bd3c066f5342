using EvraNix.Drawing;
using EvraNix.Evnotro.Eip.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Decodes a 37-byte producing image — the pure transport→domain function.
/// </summary>
public static class AImageDecoder
{
    /// <summary>
    /// The unit difference over the wire-feed feedback path: the reading is cm/min and the
    /// interface field is mm/min.
    /// </summary>
    public const float CmMinToMmMin = 10f;

    /// <summary>Decodes the span through the profile's producing scaling full scales and the per-message <paramref name="workingMode"/> echo.</summary>
    /// <exception cref="ArgumentException"><paramref name="span"/> is not the producing 37 bytes (<c>A01</c>–<c>A37</c>).</exception>
    public static AImage Decode(ReadOnlySpan<byte> span, ScalingProfile scaling, int workingMode)
    {
        // Scaling is checked first, so a null profile throws ArgumentNullException even when the
        // span length is also wrong.
        ArgumentNullException.ThrowIfNull(scaling);
        // A length check, not a minimum: 36 or 38 bytes both throw, so a short read or a padded
        // buffer never decodes as feedback.
        if (span.Length != SignalMap.AssemblySize)
            throw new ArgumentException(
                $"The producing image is exactly 37 bytes; got {span.Length}.",
                nameof(span));

        float voltage = ScalingProfile.FromCounts(
            (ushort)SignalMap.RealVoltage.Raw(span),
            scaling.FeedbackVoltageFullScaleV);
        float current = ScalingProfile.FromCounts(
            (ushort)SignalMap.RealCurrent.Raw(span),
            scaling.FeedbackCurrentFullScaleA);
        // Full scale is in cm/min, so the result is multiplied after scaling; a reading of 520
        // cm/min becomes 5200 mm/min.
        float wireFeed = ScalingProfile.FromCounts(
            (ushort)SignalMap.WireSpeed.Raw(span),
            scaling.FeedbackWireFeedFullScaleCmMin) * CmMinToMmMin;

        // Working mode comes from the caller, not the span, so it echoes what was requested for
        // this message.
        return new AImage(
            (Amps<float>)current,
            (Volts<float>)voltage,
            (Speed<float>)wireFeed,
            AImageStatus.Read(span),
            workingMode);
    }
}
