/*
 * Holds full-scale limits for turning engineering values into 16-bit counts and back. The static
 * converters take the full scale or range as an argument and do not read the instance properties.
 */
namespace EvraNix.Evnotro.Eip.Signals;

public sealed record ScalingProfile {
    public const int UnsignedFullScaleCounts = 0xFFFF;
    public const int SignedFullScaleCounts = 0x7FFF;
    public float GivenCurrentFullScaleA { get; init; } = 550f;
    public float GivenWireFeedFullScaleCmMin { get; init; } = 2800f;
    public float SynergyCorrectionRange { get; init; } = 30f;
    public float GivenVoltageFullScaleV { get; init; } = 50f;
    public float FeedbackCurrentFullScaleA { get; init; } = 1000f;
    public float FeedbackVoltageFullScaleV { get; init; } = 100f;
    public float FeedbackWireFeedFullScaleCmMin { get; init; } = 2800f;
    /// <summary>
    /// This is true unless an initializer sets it false, and Assumed is the instance built with
    /// every default.
    /// </summary>
    public bool IsAssumed { get; init; } = true;
    public static ScalingProfile Assumed { get; } = new();

    public static ushort ToCounts(float value, float fullScale) {
        RequirePositive(fullScale);
        // For example, 275 against a full scale of 550 gives 0.5 × 65535 = 32767.5, which rounds
        // to even as 32768. Values below zero clamp to 0 and values above full scale clamp to
        // 65535.
        return (ushort)Math.Clamp(MathF.Round(value / fullScale * UnsignedFullScaleCounts), 0f, UnsignedFullScaleCounts);
    }

    public static float FromCounts(ushort counts, float fullScale) {
        RequirePositive(fullScale);
        // This reverses ToCounts without rounding, so 32768 with a full scale of 550 gives about
        // 275.004.
        return counts / (float)UnsignedFullScaleCounts * fullScale;
    }

    public static ushort ToSignedCounts(float value, float range) {
        RequirePositive(range);
        // The ushort carries the two's-complement pattern. For example, -15 with range 30 gives
        // -16383.5, which rounds to -16384 and is stored as 49152 (0xC000).
        return unchecked((ushort)(short)Math.Clamp(MathF.Round(value / range * SignedFullScaleCounts), short.MinValue, short.MaxValue));
    }

    public static float FromSignedCounts(ushort counts, float range) {
        RequirePositive(range);
        // Casting to short restores the sign, so 49152 with range 30 gives about -15.0005.
        return (short)counts / (float)SignedFullScaleCounts * range;
    }

    static void RequirePositive(float fullScale) {
        // The negated compare rejects NaN as well as zero and negatives.
        if (!(fullScale > 0))
            throw new ArgumentOutOfRangeException(nameof(fullScale), fullScale,
                "A scaling full scale must be greater than zero; a zero or negative scale makes the conversion meaningless.");
    }
}
