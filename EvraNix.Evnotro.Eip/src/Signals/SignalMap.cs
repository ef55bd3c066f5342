/*
 * Describes, as static tables, how each bit of the two assemblies is used: single-bit flags,
 * multi-bit fields with a RegKind and optional enum options, and per-byte labels. Input tables
 * cover robot to welder, output tables cover welder to robot. The Reserved lists are not typed
 * out. BuildReserved derives them at type initialization from whichever bits the named flags and
 * fields claim, so adding or moving a flag or field changes the Reserved list automatically.
 * ByteLabel maps a byte offset and a direction to a fixed caption, and any unlisted offset,
 * including a negative one, falls through to "reserved".
 */
using System.Collections.Generic;
using System.Linq;

namespace EvraNix.Evnotro.Eip.Signals;

/// <summary>
/// The vendor-defined data layout of EvnoTro assembly 100 and 150.
///
/// Transcribed from "EtherNet-IP Communication Protocol for EvnoTro Welding
/// Power Source" (device version 3.0, June 2021). The gateway is a pass-thru:
/// each bit the welder emits is wired into a fixed bit of the assemblies, so
/// that layout is the welder's own. Everything here is derived from the
/// manual; nothing is probed on the wire.
/// </summary>
public static class SignalMap
{
    public const string DefaultHost = "192.168.0.2";
    /// <summary>
    /// Producing and consuming are named from the welder's side, as the section headings below
    /// show: 100 carries welder-to-robot data and 150 carries robot-to-welder data.
    /// </summary>
    public const int ProducingAssembly = 100;
    public const int ConsumingAssembly = 150;
    public const int AssemblySize = 37;

    /// <summary>
    /// Build the bits the manual does not name: every data bit not claimed by a
    /// field, across E1..Eend / A1..Aend. The manual spells these out row by
    /// row; we let the table say the same thing without typing 90 entries.
    /// </summary>
    private static BitFlag[] BuildReserved(string prefix, int lastDataBit, IEnumerable<int> named,
                                           IEnumerable<int> fieldBits)
    {
        // A HashSet absorbs duplicates, so a bit claimed by both a named flag and a field is
        // counted once. A named bit outside 1..lastDataBit is simply never matched.
        var taken = new HashSet<int>(named);
        taken.UnionWith(fieldBits);
        // Bit numbering is 1-based, and Range(1, lastDataBit) yields 1 through lastDataBit
        // inclusive. For example, with named bits {1, 2}, a field claiming 3..5 and lastDataBit 8,
        // the result is flags for bits 6, 7 and 8.
        return Enumerable.Range(1, lastDataBit)
            .Where(n => !taken.Contains(n))
            .Select(n => new BitFlag(n, prefix, "Reserved",
                "Documented as Reserved — no defined function."))
            .ToArray();
    }

    /// <summary>
    /// Naming is positional in §5.3 (the manual's "Bit Information Definition"
    /// column is rarely filled in), so the label is chosen by direction.
    /// </summary>
    public static string ByteLabel(SignalDirection dir, int index) =>
        dir == SignalDirection.Input
            ? index switch
            {
                0 => "E01–E08 · start, ready, working mode",
                1 => "E09–E16 · gas, inching, reset, locating",
                2 => "E17–E24 · JOB number",
                3 => "E25–E32 · reserved",
                4 or 5 => "E33–E48 · given current / wire feed speed",
                6 or 7 => "E49–E64 · given voltage / synergy correction",
                _ => "reserved",
            }
            : index switch
            {
                0 => "A01–A08 · arc, welding, failure, comms ready",
                1 => "A09–A16 · error code",
                2 => "A17–A24 · reserved",
                3 => "A25–A32 · locating, wire feeder, range error",
                4 or 5 => "A33–A48 · real-time welding voltage",
                6 or 7 => "A49–A64 · real-time welding current",
                10 or 11 => "A81–A96 · real-time wire feeding speed",
                _ => "reserved",
            };

    // -------------------------------------------------------------------------
    // Robot → welder, assembly 150  (manual paras. 5.3.1 and 5.6)
    // -------------------------------------------------------------------------

    public static readonly EnumOption[] WorkingModeOptions =
    [
        new(0, "0 — DC synergy mode"),
        new(1, "1 — Pulse synergy mode"),
        new(2, "2 — JOB mode"),
        new(3, "3 — Intermittent welding"),
    ];

    /// <summary>
    /// WorkingModeOptions is declared above this field on purpose. Static initializers run in
    /// textual order, so moving it below would hand this field a null option list.
    /// </summary>
    public static readonly BitField WorkingMode = new(3, 5, "E",
        "Welding power source working mode", RegKind.Unsigned, "raw", WorkingModeOptions,
        "E03=bit0, E04=bit1, E05=bit2. Must match the control mode selected on the panel (P02).");

    public static readonly BitField JobNumber = new(17, 24, "E",
        "JOB number", RegKind.Unsigned, "raw", null,
        "Only meaningful in JOB mode (working mode 2, panel P02=DN).");

    public static readonly BitField GivenCurrent = new(33, 48, "E",
        "Given current / wire feeding speed", RegKind.Unsigned, "raw", null,
        "Current setpoint, or wire feed speed when the panel has N08=SPD. " +
        "Note 5 of §5.6: the welder honours the panel's N08 choice, not the protocol's.");

    /// <summary>
    /// This is the only field in the map marked RegKind.Signed. Every other field and value is
    /// Unsigned.
    /// </summary>
    public static readonly BitField GivenVoltage = new(49, 64, "E",
        "Given voltage / synergy correction", RegKind.Signed, "raw", null,
        "Voltage setpoint, or arc-length correction in synergy modes.");

    /// <summary>
    /// Fields and values are kept apart here, but both arrays feed InputReservedBits. A field
    /// listed in neither array would have its bits reported as Reserved.
    /// </summary>
    public static readonly BitField[] InputFields = [WorkingMode, JobNumber];
    public static readonly BitField[] InputValues = [GivenCurrent, GivenVoltage];

    public static readonly BitFlag[] InputBits =
    [
        new(1, "E", "Start welding", "Arc-on request. Level signal, held for the duration of the weld."),
        new(2, "E", "Robot is ready", "Must be set, otherwise the welder reports E31 and it cannot be cleared from the panel."),
        new(9, "E", "Gas test", "Opens the gas valve without striking an arc."),
        new(10, "E", "Inching", "Wire feed forward (jog)."),
        new(11, "E", "Reverse wire-drawing and feeding", "Wire retract (jog)."),
        new(12, "E", "Failure reset", "Clears the power source fault latch."),
        new(13, "E", "Locating enabling", "Touch-sensing / wire-touch locating enable. Response is A25."),
    ];

    /// <summary>
    /// This initializer must stay below InputBits, InputFields and InputValues. Static fields
    /// initialize top to bottom, and reading them earlier would hit null and fail the type's
    /// initialization. The value 96 bounds the scan to E1..E96.
    /// </summary>
    public static readonly BitFlag[] InputReservedBits = BuildReserved(
        "E", 96,
        InputBits.Select(b => b.DataBit),
        (InputFields.Concat(InputValues)).SelectMany(f => Enumerable.Range(f.FirstDataBit, f.BitCount)));

    // -------------------------------------------------------------------------
    // Welder → robot, assembly 100  (manual §5.3.2)
    // -------------------------------------------------------------------------

    public static readonly BitFlag[] OutputBits =
    [
        new(1, "A", "Successful starting arc", "Arc struck / arc stable."),
        new(3, "A", "Welding status", "High while the power source is welding."),
        new(6, "A", "Welding power source failure", "Fault active; the code is in A09–A16."),
        new(7, "A", "Communication ready", "Fieldbus link established. E28 on the panel clears once this is up."),
        new(25, "A", "Locating successfully", "Touch-sensing hit, in response to E13."),
        new(28, "A", "Wire-feeder in normal situation", "Wire feeder healthy."),
        new(32, "A", "Given setting over range", "A setpoint in E33–E64 is outside the machine's accepted range."),
    ];

    /// <summary>
    /// The 8-bit error code occupies byte index 1, which is the byte ByteLabel captions as the
    /// error code for the output direction.
    /// </summary>
    public static readonly BitField ErrorCode = new(9, 16, "A",
        "Error code", RegKind.Unsigned, "raw", null,
        "Power source fault code, valid while A06 is set. Cross-reference with the panel's E-numbers.");

    public static readonly BitField RealVoltage = new(33, 48, "A",
        "Real-time welding voltage", RegKind.Unsigned, "raw", null,
        "Measured arc voltage. Analog full scale is 100 V (manual figure 5-16) — confirm the digital scaling against the front panel.");

    public static readonly BitField RealCurrent = new(49, 64, "A",
        "Real-time welding current", RegKind.Unsigned, "raw", null,
        "Measured welding current. Analog full scale is 1000 A (manual figure 5-15) — confirm the digital scaling against the front panel.");

    /// <summary>
    /// Bits 81..96 fall in byte indexes 10 and 11, matching ByteLabel's A81–A96 caption. The output
    /// bytes in between, at indexes 8 and 9, are labelled reserved.
    /// </summary>
    public static readonly BitField WireSpeed = new(81, 96, "A",
        "Real-time wire feeding speed", RegKind.Unsigned, "raw", null,
        "Table 5-8 prints this row as 'E81-E96', which is a typo in the manual — it sits in the welder→robot table.");

    /// <summary>
    /// OutputFields holds only ErrorCode. The measured quantities sit in OutputValues, and both
    /// arrays together mark the claimed bits for OutputReservedBits.
    /// </summary>
    public static readonly BitField[] OutputFields = [ErrorCode];
    public static readonly BitField[] OutputValues = [RealVoltage, RealCurrent, WireSpeed];

    /// <summary>
    /// This mirrors InputReservedBits and has the same ordering constraint: it must follow
    /// OutputBits, OutputFields and OutputValues, because static initializers run in declaration
    /// order.
    /// </summary>
    public static readonly BitFlag[] OutputReservedBits = BuildReserved(
        "A", 96,
        OutputBits.Select(b => b.DataBit),
        (OutputFields.Concat(OutputValues)).SelectMany(f => Enumerable.Range(f.FirstDataBit, f.BitCount)));
}
