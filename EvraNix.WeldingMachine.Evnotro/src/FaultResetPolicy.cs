namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The fault-reset arbitration, as a per-connection state machine driven by a cycle count
/// so timing and decision outcomes are exercisable without live driver timing.
/// </summary>
public sealed class FaultResetPolicy
{
    /// <summary>Fault code: communication disconnected.</summary>
    public const int CommunicationDisconnected = 27;

    /// <summary>Fault code: communication error.</summary>
    public const int CommunicationAbnormal = 28;

    /// <summary>Fault code: the robot side reports not ready.</summary>
    public const int RobotNotReady = 31;

    private readonly EvnotroConnectionOptions _options;
    private int _cyclesHeld;

    public FaultResetPolicy(EvnotroConnectionOptions options)
    {
        // Options are held by reference; changes made to them later affect hold length and
        // auto-reset on later cycles.
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>The arbitration outcome once made; <see cref="FaultResetDecision.Pending"/> until the hold completes.</summary>
    public FaultResetDecision Decision { get; private set; }

    /// <summary>The fault code observed when the decision fired (0 while pending or when no fault was present).</summary>
    public int ObservedFaultCode { get; private set; }

    /// <summary>Whether the one-shot arbitration has run.</summary>
    public bool HasEvaluated => Decision != FaultResetDecision.Pending;

    /// <summary>
    /// Called once per confirmed cycle with the power-source fault flag and the fault code.
    /// Returns true for exactly the cycle on which the single reset pulse must fire. The
    /// decision is made once, after the configured number of hold cycles.
    /// </summary>
    public bool OnCycle(bool powerSourceFault, int faultCode)
    {
        // After any decision, including Disabled or NoFault, later cycles never fire again for
        // this instance.
        if (HasEvaluated) return false;    // hold-once

        // With a hold of 3, cycles one and two return false and the third makes the decision; a
        // hold of 0 or 1 decides on the first call.
        if (++_cyclesHeld < _options.FaultResetHoldCycles)
            return false;

        if (!_options.AutoResetCommsFaults)
        {
            Decision = FaultResetDecision.Disabled;
            // The fault is still recorded when auto-reset is off, so it can be reported without
            // sending a pulse.
            ObservedFaultCode = powerSourceFault ? faultCode : 0;
            return false;
        }

        // ObservedFaultCode stays 0 here, whatever code the welder reports without the fault flag.
        if (!powerSourceFault)
        {
            // Cleared during the hold: the one-shot decision is still consumed.
            Decision = FaultResetDecision.NoFault;
            return false;
        }

        ObservedFaultCode = faultCode;
        // Only the communication codes 27 and 28 are cleared automatically; 31 and every other
        // code are left for the operator.
        if (faultCode is CommunicationDisconnected or CommunicationAbnormal)
        {
            Decision = FaultResetDecision.ClearedCommunicationFault;
            return true;
        }

        Decision = FaultResetDecision.LeftForOperator;
        return false;
    }
}
