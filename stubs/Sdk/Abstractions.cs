// Stand-in for the host SDK's abstractions, which no registry serves: only the members the plug-in uses.
namespace RocketWelder.SDK.Abstractions;

/// <summary>Identifies one configured device in the cell.</summary>
public readonly record struct DeviceId(Guid Value);
