namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Pending is first and so is the default value of the type.
/// </summary>
public enum FaultResetDecision
{
    /// <summary>No decision made yet.</summary>
    Pending,
    /// <summary>There was no fault to acknowledge.</summary>
    NoFault,
    /// <summary>The fault was a communication one and was cleared.</summary>
    ClearedCommunicationFault,
    /// <summary>The fault was left for the operator to clear.</summary>
    LeftForOperator,
    /// <summary>Acknowledgement is disabled.</summary>
    Disabled,
}
