using EvraNix.WeldingMachine.Evnotro;

namespace EvraNix.Evnotro.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(true, 27, true, FaultResetDecision.ClearedCommunicationFault)]
    [InlineData(true, 31, false, FaultResetDecision.LeftForOperator)]
    [InlineData(false, 27, false, FaultResetDecision.NoFault)]
    public void FaultResetDecidesOnceAfterTheHold(bool fault, int code, bool pulses, FaultResetDecision decision)
    {
        var policy = new FaultResetPolicy(new EvnotroConnectionOptions { FaultResetHoldCycles = 3 });
        Assert.False(policy.OnCycle(fault, code));
        Assert.False(policy.OnCycle(fault, code));
        Assert.Equal(pulses, policy.OnCycle(fault, code));
        Assert.Equal(decision, policy.Decision);
        Assert.False(policy.OnCycle(true, FaultResetPolicy.CommunicationAbnormal));
    }

    [Fact]
    public void FaultResetDisabledRecordsTheFaultWithoutPulsing()
    {
        var policy = new FaultResetPolicy(new EvnotroConnectionOptions { FaultResetHoldCycles = 1, AutoResetCommsFaults = false });
        Assert.False(policy.OnCycle(true, 28));
        Assert.Equal((FaultResetDecision.Disabled, 28), (policy.Decision, policy.ObservedFaultCode));
    }

    [Fact]
    public void TheIgnitionWarningArmsThenReportsOncePerExcursion()
    {
        var diagnostic = new FrontPanelDiagnostic(1000);
        int Cycles()
        {
            for (int n = 1; n <= 50; n++)
                if (diagnostic.Observe(true, false, 100)) return n;
            return 0;
        }
        Assert.Equal(11, Cycles());                  // the arming cycle, then ten of 100 ms
        Assert.Equal(0, Cycles());                   // silent for the rest of the excursion
        Assert.False(diagnostic.Observe(true, true, 100));   // the arc struck: a fresh window
        Assert.Equal(11, Cycles());
        Assert.False(new FrontPanelDiagnostic(0).Observe(true, false, 1e9));
    }

    [Theory]
    [InlineData("10.90", 44818, 20, 4, 0, "Ip")]
    [InlineData("127.0.0.2", 0, 0, 4, 0, "Port")]
    [InlineData("127.0.0.2", 44818, 20, 70, 0, "TimeoutMultiplier")]
    [InlineData("127.0.0.2", 44818, 20, 4, 100, "IgnitionTimeoutMs")]
    public void ValidateNamesTheFirstInvalidField(string ip, int port, int rpiMs, int multiplier, int ignitionMs, string field)
    {
        var options = new EvnotroConnectionOptions
        {
            Ip = ip, Port = port, RpiMs = rpiMs, TimeoutMultiplier = multiplier, IgnitionTimeoutMs = ignitionMs,
        };
        Assert.Equal(field, Assert.Throws<ArgumentException>(options.Validate).ParamName);
        new EvnotroConnectionOptions { Ip = "127.0.0.2", IgnitionTimeoutMs = 500, TimeoutMultiplier = 512 }.Validate();
    }
}
