// Stand-in for the host SDK's device namespaces, which no registry serves: only the members the
// plug-in uses.
using EvraNix.Drawing;
using EvraNix.Signals;
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Devices.Welding;

/// <summary>The host's welding modes. JOB is the host's name for the standard (stored-recipe) mode.</summary>
public enum WeldingMode
{
    Manual = 0,
    Standard = 1,
    Pulse = 2,
    Job = Standard,
}

/// <summary>A welding machine as the host drives it.</summary>
public interface IWeldingMachine : IDisposable
{
    DeviceId Id { get; }
    bool IsConnected { get; }

    ISignal<Amps<float>> CurrentSignal { get; }
    ISignal<Amps<float>> TargetCurrentSignal { get; }
    ISignal<Speed<float>> WireFeedSpeedSignal { get; }
    ISignal<Volts<float>> WeldingVoltageSignal { get; }

    WritableSignal<WeldingMode> ModeSignal { get; }
    WeldingMode Mode { get; set; }
    WritableSignal<bool> WeldingStartSignal { get; }
    bool WeldingStart { get; set; }
    WritableSignal<bool> GasSignal { get; }
    bool Gas { get; set; }
    bool CanWireInch { get; }
    WritableSignal<bool> WireInchSignal { get; }
    bool WireInch { get; set; }
    WritableSignal<int> JobNumberSignal { get; }
    int JobNumber { get; set; }

    ISignal<bool> ArcStableSignal { get; }
    ISignal<bool> RobotMotionReleaseSignal { get; }
    WritableSignal<bool> FailureResetSignal { get; }
}
