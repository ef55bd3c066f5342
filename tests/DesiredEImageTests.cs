using EvraNix.Evnotro.Eip.Signals;
using EvraNix.WeldingMachine.Evnotro;

namespace EvraNix.Evnotro.Tests;

public class DesiredEImageTests
{
    private static bool Bit(DesiredEImage image, int dataBit) => Bits.Get(image.Snapshot(), dataBit);

    [Fact]
    public void AResetPulseLastsItsCyclesAndARearmInFlightLeavesAGapFirst()
    {
        var image = new DesiredEImage();
        image.PulseFailureReset(2);
        var seen = new List<bool> { image.FailureResetAsserted };
        image.OnTransmitted();
        seen.Add(image.FailureResetAsserted);
        image.PulseFailureReset(2);                  // still in flight: gap of 2, then a pulse of 2
        seen.Add(image.FailureResetAsserted);
        for (int i = 0; i < 5; i++)
        {
            image.OnTransmitted();
            seen.Add(image.FailureResetAsserted);
        }
        Assert.Equal([true, true, false, false, true, true, false, false], seen);
        Assert.False(image.FailureResetPulseActive);
        Assert.Throws<ArgumentOutOfRangeException>(() => image.PulseFailureReset(0));
    }

    [Fact]
    public void InchingIsGatedByStartWelding()
    {
        var image = new DesiredEImage { WireInch = true };
        Assert.True(Bit(image, DesiredEImage.Inching));
        image.WeldingStart = true;
        Assert.False(Bit(image, DesiredEImage.Inching));
        Assert.True(image.WireInch);
        image.WeldingStart = false;
        Assert.True(Bit(image, DesiredEImage.Inching));
    }

    [Fact]
    public void ReturnToSafeDropsOutputsButKeepsReadyAndJob()
    {
        var image = new DesiredEImage { RobotReadyAsserted = true, Gas = true, WireInch = true, JobNumber = 7 };
        image.PulseFailureReset(3);
        image.WeldingStart = true;
        image.ReturnToSafe();
        Assert.False(Bit(image, DesiredEImage.StartWelding) || Bit(image, DesiredEImage.GasTest)
            || Bit(image, DesiredEImage.Inching) || Bit(image, DesiredEImage.FailureReset));
        Assert.False(image.WireInch || image.FailureResetPulseActive);
        Assert.True(image.RobotReadyAsserted);
        Assert.Equal(7, image.JobNumber);
    }

    [Fact]
    public void OutOfRangeJobOrModeLeavesTheImageUntouched()
    {
        var image = new DesiredEImage { JobNumber = 99, WorkingMode = 3 };
        int changes = 0;
        image.Changed += () => changes++;
        Assert.Throws<ArgumentOutOfRangeException>(() => image.JobNumber = 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => image.JobNumber = 100);
        Assert.Throws<ArgumentOutOfRangeException>(() => image.WorkingMode = 4);
        Assert.Equal((99, 3, 0), (image.JobNumber, image.WorkingMode, changes));
    }
}
