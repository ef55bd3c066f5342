namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The silent-no-ignition diagnostic window: <c>E01</c>+<c>E02</c> asserted and no arc after
/// the configured timeout. The host owns elapsed time and reports it per cycle; this type owns
/// only the arm/elapsed/report rules and their reset edges.
/// </summary>
public sealed class FrontPanelDiagnostic
{
    /// <summary>The user-facing line the host shows when the window expires. Tokens: <c>{0}</c> = the timeout in ms.</summary>
    public const string WarningTemplate =
        "The arc has not struck {0} ms after E01 and E02 were both asserted with a valid mode. "
        + "Nothing on the wire reports the front-panel parameters, so check them at the machine: "
        + "N10 = ON (robot control welding mode — the default is OFF and it is absent from most "
        + "vendor guides), P02 = DN (JOB calling — on DF the welder expects setpoints this "
        + "version does not send), and P05 = ON (the robot communication module).";

    /// <summary>
    /// Zero or negative disables the window entirely.
    /// </summary>
    private readonly int _timeoutMs;
    private double _armedForMs;
    private bool _armed;
    private bool _reported;

    /// <summary>
    /// No clamp on the timeout; a negative value behaves like zero and disables the window.
    /// </summary>
    public FrontPanelDiagnostic(int ignitionTimeoutMs) { _timeoutMs = ignitionTimeoutMs; }

    /// <summary>False when the window is disabled — Observe then never reports.</summary>
    public bool IsEnabled => _timeoutMs > 0;

    /// <summary>
    /// With a 5000 ms timeout the message opens with 5000 ms.
    /// </summary>
    public string Warning => string.Format(WarningTemplate, _timeoutMs);

    /// <summary>
    /// One cycle's observation. The window arms on the first cycle the strike is expected
    /// and runs while it stays expected but unanswered; dropping the command or striking
    /// clears all of it, so a later excursion gets a fresh window and report. True exactly
    /// once per excursion, the cycle the window expires.
    /// </summary>
    public bool Observe(bool arcCommanded, bool arcIgnited, double elapsedMs)
    {
        if (!IsEnabled) return false;

        // Checked before arming, so a commanded strike that ignites stops the window and lets a
        // later excursion report again.
        if (!arcCommanded || arcIgnited)
        {
            _armed = false; _armedForMs = 0; _reported = false;
            return false;
        }
        // The arming cycle's elapsed time is not counted; timing starts with the following cycle.
        if (!_armed)
        {
            _armed = true; _armedForMs = 0;
            return false;
        }
        _armedForMs += elapsedMs;
        // Once reported, the window stays silent until the command drops or the arc strikes; e.g.
        // 1000 ms timeout at 100 ms per cycle reports on the eleventh cycle after arming.
        if (_reported || _armedForMs < _timeoutMs) return false;

        _reported = true;
        return true;
    }
}
