using System.Collections.Concurrent;
using EvraNix.Evnotro.Eip;
using EvraNix.Stubs.Welder;
using EvraNix.WeldingMachine.Evnotro;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvraNix.Evnotro.Tests;

[Collection(Class1Collection.Name)]
public class SessionTests
{
    private static readonly EvnotroConnectionOptions Options = new() { Ip = Loopback.Ip, ReconnectDelayMs = 250 };

    [Fact]
    public void TheSessionConnectsDespiteAForeignIdentityAndReconnectsAfterTheWelderGoes()
    {
        var lines = new ConcurrentQueue<string>();
        var log = new CapturedLog();
        using var welder = Loopback.Welder(new WelderSettings { Identity = EvnotroIdentity.Expected with { ProductCode = 56 } }, lines);
        using var session = new EvnotroSession(Options, log.CreateLogger("session"));
        Loopback.Until(() => session.IsConnected, "communication-ready is read");
        Assert.Contains(log.Lines, l => l.StartsWith("Warning: Evnotro identity mismatch"));
        Loopback.Until(() => lines.Contains("E image: [E02] working mode 0, JOB 0"), "robot-ready reaches the welder");

        welder.Dispose();
        Loopback.Until(() => !session.IsConnected, "the watchdog drops the connection");
        using var again = Loopback.Welder(new WelderSettings(), lines);
        Loopback.Until(() => session.IsConnected && session.ConnectionCount == 2, "the session reconnects");
    }

    [Fact]
    public void AnOwnershipConflictIsRetriedUntilTheWelderReapsTheStaleConnection()
    {
        using var welder = Loopback.Welder(new WelderSettings(), new());
        using var stale = new EipClient();
        stale.Connect(Loopback.Ip, EipClient.DefaultPort, 3000);
        // Opened and never fed: the welder drops it after its 100 ms x 8 watchdog.
        stale.ForwardOpen(ForwardOpenSpec.ExclusiveOwner() with { RpiMicroseconds = 100_000, TimeoutMultiplierCode = 1 }, 1, 1, 255, 1);
        var log = new CapturedLog();
        using var session = new EvnotroSession(Options, log.CreateLogger("session"));
        Loopback.Until(() => session.IsConnected, "the session connects once the stale connection is gone");
        Assert.Contains(log.Lines, l => l.Contains("ownership conflict (0x0106)"));
    }

    [Theory]
    [InlineData(27, false)]
    [InlineData(31, true)]
    public void OnlyACommunicationFaultIsResetAutomatically(int code, bool standing)
    {
        var lines = new ConcurrentQueue<string>();
        using var welder = Loopback.Welder(new WelderSettings { FaultCode = code }, lines);
        using var session = new EvnotroSession(Options, NullLogger.Instance);
        Loopback.Until(() => session.IsConnected, "the session is connected");
        Thread.Sleep(Options.RpiMs * (Options.FaultResetHoldCycles + Options.FaultResetPulseCycles) * 4);
        Loopback.Until(() => session.Status.PowerSourceFailure == standing, "the fault settles");
        Assert.Equal(standing ? code : 0, session.Status.FaultCode);
        Assert.Equal(!standing, lines.Any(l => l.StartsWith("E image: [E02 E12]")));
    }

    [Fact]
    public void DisposeSendsTheSafeImageBeforeForwardClose()
    {
        var lines = new ConcurrentQueue<string>();
        using var welder = Loopback.Welder(new WelderSettings(), lines);
        var session = new EvnotroSession(Options, NullLogger.Instance);
        Loopback.Until(() => session.IsConnected, "the session is connected");
        session.Desired.Gas = true;
        session.Desired.WeldingStart = true;
        Loopback.Until(() => lines.Any(l => l.StartsWith("E image: [E01 E02 E09]")), "the welder is welding");

        session.Dispose();
        var seen = lines.ToArray();
        int close = Array.FindIndex(seen, l => l.StartsWith("Forward_Close"));
        Assert.True(close > 0);
        Assert.StartsWith("E image: [E02]", seen[..close].Last(l => l.StartsWith("E image:")));
    }
}
