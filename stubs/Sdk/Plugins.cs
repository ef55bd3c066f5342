// Stand-in for the host SDK's plug-in contract, which no registry serves: only the members the
// plug-in uses. The host (stubs/Host) implements the context.
using EvraNix.Signals;
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Automation.Plugins;

/// <summary>Names a plug-in for the host.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RocketWelderPluginAttribute(string name) : Attribute
{
    public string Name => name;
}

/// <summary>A plug-in the host loads and configures once.</summary>
public interface IPlugin
{
    void Configure(IPluginContext context);
}

/// <summary>What the host hands a plug-in: its device registry and its services.</summary>
public interface IPluginContext
{
    IDeviceRegistry Devices { get; }
    IServiceProvider Services { get; }
}

/// <summary>The host's list of device types.</summary>
public interface IDeviceRegistry
{
    void Register(DeviceTypeInfo deviceType);
}

/// <summary>
/// A device type: its keys and name, the interface it implements, its settings, the factory that
/// builds a device from them, the accessor of a built device's signals and the view that shows it.
/// </summary>
public sealed record DeviceTypeInfo(
    string Key,
    string InterfaceKey,
    string DisplayName,
    Type InterfaceType,
    IReadOnlyList<ConfigPropertySchema> Schemas,
    Func<ConfigSet, DeviceId, object> Factory,
    Func<object, IEnumerable<ISignal<float>>> Signals,
    Type ViewType);
