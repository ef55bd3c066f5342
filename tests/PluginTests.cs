using System.Collections.Concurrent;
using EvraNix.Evnotro.Eip.Signals;
using EvraNix.Stubs.Welder;
using EvraNix.WeldingMachine.Evnotro;
using EvraNix.WeldingMachine.Evnotro.Plugin;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Evnotro.Tests;

public class PluginTests
{
    [Fact]
    public void ConfigureRegistersTheWelderWithItsSchemasAndView()
    {
        using var services = Loopback.Services(new CapturedLog());
        var type = Loopback.Registered(services);
        Assert.Equal((EvnotroPlugin.DeviceTypeKey, typeof(IWeldingMachine), typeof(EvnotroWelderView)),
            (type.Key, type.InterfaceType, type.ViewType));
        var defaults = type.Schemas.ToDictionary(s => s.Name, s => s.Default);
        Assert.True(type.Schemas.Single(s => s.Name == EvnotroIpProperty.Name).Required);
        Assert.Equal(("Job", "A03", "1000", "20", "true"), (defaults["EvnotroMode"], defaults["EvnotroArcStableSource"],
            defaults["EvnotroFeedbackCurrentFullScaleA"], defaults["EvnotroRpiMs"], defaults["EvnotroAutoResetCommsFaults"]));
    }

    [Theory]
    [InlineData("EvnotroIp", "127.0.0", "Ip")]
    [InlineData("EvnotroRpiMs", 5000, "RpiMs")]
    [InlineData("EvnotroFeedbackCurrentFullScaleA", -500.0, "EvnotroFeedbackCurrentFullScaleA")]
    [InlineData("EvnotroArcStableSource", "A02", "EvnotroArcStableSource")]
    [InlineData("EvnotroMode", "Tig", "EvnotroMode")]
    [InlineData("EvnotroMode", "7", "EvnotroMode")]
    public void TheFactoryRejectsABadSetting(string name, object value, string field)
    {
        using var services = Loopback.Services(new CapturedLog());
        var error = Assert.Throws<ArgumentException>(() => Loopback.Device(services, (name, value)));
        Assert.Equal(field, error.ParamName);
    }
}

[Collection(Class1Collection.Name)]
public class PluginOnLoopbackTests
{
    [Fact]
    public async Task ArcOnReadsTheWeldersFeedbackInUnits()
    {
        var lines = new ConcurrentQueue<string>();
        var settings = new WelderSettings { Volts = 24f, Amps = 180f, WireCmMin = 600f };
        using var welder = Loopback.Welder(settings, lines);
        using var services = Loopback.Services(new CapturedLog());
        using var device = Loopback.Device(services, (EvnotroFeedbackCurrentFullScaleAProperty.Name, 500.0));
        Loopback.Until(() => device.IsConnected, "the registered device connects");

        await device.ArcOn();
        Loopback.Until(() => device.ArcStableSignal is { HasValue: true, Value: true }, "the arc is stable");
        Assert.Equal(24f, (float)device.WeldingVoltageSignal.Value, 0.01f);
        Assert.Equal(6000f, (float)device.WireFeedSpeedSignal.Value, 0.5f);
        Assert.Equal(90f, (float)device.CurrentSignal.Value, 0.02f);

        device.JobNumber = 12;
        device.Mode = WeldingMode.Pulse;
        Loopback.Until(() => SignalMap.JobNumber.Value(welder.LastEImage) == 12
            && SignalMap.WorkingMode.Value(welder.LastEImage) == WeldingModeMap.Intermittent, "JOB and mode reach the welder");
        await device.ArcOff();
        Loopback.Until(() => device.ArcStableSignal.Value == false, "the arc stops");
    }

    [Fact]
    public async Task AWireInchIsReleasedWhenTheFeederIsNotOk()
    {
        using var welder = Loopback.Welder(new WelderSettings { FeederFault = true }, new());
        using var services = Loopback.Services(new CapturedLog());
        using var device = Loopback.Device(services);
        Loopback.Until(() => device.IsConnected, "the device connects");
        var inch = new ConcurrentQueue<bool>();
        using var _ = device.WireInchSignal.Subscribe(s => inch.Enqueue(s.Value));

        await device.WireInchOn();
        Loopback.Until(() => inch.Contains(false), "the inch is released");
        Assert.Equal([true, false], inch.Take(2));
        Assert.False(device.WireInch);
        Loopback.Until(() => !Bits.Get(welder.LastEImage, DesiredEImage.Inching), "the welder sees no inching");
    }

    [Fact]
    public async Task AWireInchIsReleasedOnTheWelderTooWhenItStopsBeingReady()
    {
        using var welder = Loopback.Welder(new WelderSettings(), new());
        using var services = Loopback.Services(new CapturedLog());
        using var device = Loopback.Device(services);
        Loopback.Until(() => device.IsConnected, "the device connects");
        await device.WireInchOn();
        Loopback.Until(() => Bits.Get(welder.LastEImage, DesiredEImage.Inching), "the welder inches");

        welder.CommunicationReady = false;
        Loopback.Until(() => !device.IsConnected && !device.WireInch, "the host sees the link down and no inch");
        Loopback.Until(() => !Bits.Get(welder.LastEImage, DesiredEImage.Inching), "the welder stops inching");
    }

    [Fact]
    public async Task TheViewExplainsAStandingFaultUntilTheHostResetsIt()
    {
        using var welder = Loopback.Welder(new WelderSettings { FaultCode = 31 }, new());
        var log = new CapturedLog();
        using var services = Loopback.Services(log);
        using var device = Loopback.Device(services);
        Loopback.Until(() => device.IsConnected && log.Lines.Any(l => l.Contains("reports fault code 31")), "fault 31 is left standing");

        string html = await Loopback.Render(services, device);
        Assert.Contains("Connected", html);
        Assert.Contains("yes, error code 31", html);
        Assert.Contains("Err31: the robot side reports not ready.", html);

        device.RequestFailureReset();
        Loopback.Until(() => device.PowerSourceFaultSignal.Value == false, "the reset clears the fault");
        int warned = log.Lines.Count;
        Thread.Sleep(200);
        Assert.Equal(warned, log.Lines.Count);       // a cleared fault is no longer reported
        Assert.DoesNotContain("Err31", await Loopback.Render(services, device));
    }

    [Fact]
    public void AConfiguredFalseLeavesACommunicationFaultStanding()
    {
        var lines = new ConcurrentQueue<string>();
        using var welder = Loopback.Welder(new WelderSettings { FaultCode = 27 }, lines);
        using var services = Loopback.Services(new CapturedLog());
        using var device = Loopback.Device(services, (EvnotroAutoResetCommsFaultsProperty.Name, false));
        Loopback.Until(() => device.IsConnected && device.ErrorCodeSignal.Value == 27, "fault 27 is read");

        var options = new EvnotroConnectionOptions();
        Thread.Sleep(options.RpiMs * (options.FaultResetHoldCycles + options.FaultResetPulseCycles) * 4);
        Assert.Equal(27, device.ErrorCodeSignal.Value);
        Assert.DoesNotContain(lines, l => l.Contains("E12"));
    }

    [Fact]
    public async Task AnArcThatNeverStrikesIsWarnedOnce()
    {
        using var welder = Loopback.Welder(new WelderSettings { NoArc = true }, new());
        var log = new CapturedLog();
        using var services = Loopback.Services(log);
        using var device = Loopback.Device(services, (EvnotroIgnitionTimeoutMsProperty.Name, 500));
        Loopback.Until(() => device.IsConnected, "the device connects");

        await device.ArcOn();
        Loopback.Until(() => log.Lines.Any(l => l.Contains("has not struck 500 ms")), "the ignition warning", 3000);
        Thread.Sleep(1000);
        Assert.Single(log.Lines, l => l.Contains("has not struck"));
    }
}
