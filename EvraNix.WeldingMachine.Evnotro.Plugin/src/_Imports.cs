/*
 * Declares an empty public class with a protected `Execute` method that does nothing, and turns
 * analyzer warning CA1050 off around it.
 */
#pragma warning disable CA1050
namespace EvraNix.WeldingMachine.Evnotro.Plugin;

public class _Imports
{
    protected void Execute()
    {
    }
}

#pragma warning restore CA1050
