using EvraNix.Evnotro.Eip.Signals;
using EvraNix.WeldingMachine.Evnotro;

namespace EvraNix.Evnotro.Tests;

public class SignalTests
{
    [Fact]
    public void BitsDefaultToTheWireOrderAndIgnoreBitsPastTheBuffer()
    {
        byte[] buf = new byte[2];
        SignalMap.WorkingMode.Write(buf, 1);          // E03 is bit 0 of the field
        Assert.Equal(0x20, buf[0]);
        Assert.True(Bits.Get(buf, 3));
        Assert.False(Bits.Get(buf, 3, BitOrder.LsbFirst));
        Assert.True(Bits.Get([0x01], 1, BitOrder.LsbFirst));

        Bits.Set(buf, 17, true, BitOrder.MsbFirst);
        Assert.False(Bits.Get(buf, 17));
        Assert.Equal([0x20, 0x00], buf);
    }

    [Fact]
    public void SixteenBitFieldsAreSignedOnlyWhenDeclaredSo()
    {
        byte[] buf = new byte[8];
        SignalMap.GivenVoltage.Write(buf, -1);
        SignalMap.GivenCurrent.Write(buf, 0xFFFF);
        Assert.Equal((-1, 0xFFFF), (SignalMap.GivenVoltage.Value(buf), SignalMap.GivenVoltage.Raw(buf)));
        Assert.Equal(0xFFFF, SignalMap.GivenCurrent.Value(buf));
    }

    [Fact]
    public void LabelsNameKnownOptionsAndFallBackToTheNumber()
    {
        byte[] buf = new byte[3];
        SignalMap.WorkingMode.Write(buf, 2);
        SignalMap.JobNumber.Write(buf, 12);
        Assert.Equal("2 — JOB mode", SignalMap.WorkingMode.Label(buf, BitOrder.MsbFirst));
        Assert.Equal("12", SignalMap.JobNumber.Label(buf, BitOrder.MsbFirst));
        SignalMap.WorkingMode.Write(buf, 5);
        Assert.Equal("value 5", SignalMap.WorkingMode.Label(buf, BitOrder.MsbFirst));
    }

    [Fact]
    public void ReservedBitsAreExactlyTheUnnamedOnes()
    {
        var input = SignalMap.InputReservedBits.Select(b => b.DataBit).ToArray();
        Assert.Equal(96 - 7 - 3 - 8 - 32, input.Length);
        Assert.Equal([6, 7, 8, 14, 15, 16, 25], input[..7]);
        var output = SignalMap.OutputReservedBits.Select(b => b.DataBit).ToArray();
        Assert.Equal(96 - 7 - 8 - 48, output.Length);
        Assert.Contains(2, output);
        Assert.DoesNotContain(28, output);
        Assert.Equal("A81–A96 · real-time wire feeding speed", SignalMap.ByteLabel(SignalDirection.Output, 11));
        Assert.Equal("reserved", SignalMap.ByteLabel(SignalDirection.Input, 11));
    }

    [Fact]
    public void ScalingRoundsClampsAndRefusesABadFullScale()
    {
        Assert.Equal(32768, ScalingProfile.ToCounts(275f, 550f));
        Assert.Equal(0, ScalingProfile.ToCounts(-5f, 550f));
        Assert.Equal(0xFFFF, ScalingProfile.ToCounts(600f, 550f));
        Assert.Equal(0xC000, ScalingProfile.ToSignedCounts(-15f, 30f));
        Assert.Equal(-15f, ScalingProfile.FromSignedCounts(0xC000, 30f), 0.01f);
        Assert.Equal(550f, ScalingProfile.FromCounts(0xFFFF, 550f));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScalingProfile.ToCounts(1f, 0f));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScalingProfile.FromCounts(1, float.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScalingProfile.ToSignedCounts(1f, -30f));
    }

    [Fact]
    public void AProducingImageDecodesToUnitsAndStatus()
    {
        byte[] a = new byte[37];
        SignalMap.RealVoltage.Write(a, 0xFFFF);
        SignalMap.RealCurrent.Write(a, 0x8000);
        SignalMap.WireSpeed.Write(a, 0xFFFF);
        SignalMap.ErrorCode.Write(a, 31);
        Bits.Set(a, AImageStatus.PowerSourceFailureBit, true, BitOrder.MsbFirst);
        Bits.Set(a, AImageStatus.CommunicationReadyBit, true, BitOrder.MsbFirst);

        var image = AImageDecoder.Decode(a, ScalingProfile.Assumed with { FeedbackCurrentFullScaleA = 500f }, 2);
        Assert.Equal(100f, (float)image.Voltage);
        Assert.Equal(250f, (float)image.Current, 0.01f);
        Assert.Equal(28_000f, (float)image.WireFeedSpeed);
        Assert.Equal(new AImageStatus(false, false, true, true, 31), image.Status);
        Assert.Equal(2, image.WorkingMode);
        Assert.Throws<ArgumentException>(() => AImageDecoder.Decode(a.AsSpan(0, 36), ScalingProfile.Assumed, 2));
    }
}
