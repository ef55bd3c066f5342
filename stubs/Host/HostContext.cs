// Stand-in for the robot-cell host: the plug-in context it hands a plug-in, keeping the device
// types registered, and the reading of a device's settings from Name=Value text.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;

namespace EvraNix.Stubs.Host;

/// <summary>The host's side of <see cref="IPluginContext"/>.</summary>
public sealed class HostContext(IServiceProvider services) : IPluginContext, IDeviceRegistry
{
    public List<DeviceTypeInfo> Registered { get; } = [];
    public IDeviceRegistry Devices => this;
    public IServiceProvider Services => services;

    public void Register(DeviceTypeInfo deviceType) => Registered.Add(deviceType);

    /// <summary>
    /// Builds the settings from <c>Name=Value</c> arguments, each parsed by its schema's type. An
    /// unknown name, a value that does not parse, or a required setting left out gives null and the
    /// reason.
    /// </summary>
    public static ConfigSet? ReadConfig(IReadOnlyList<ConfigPropertySchema> schemas, IEnumerable<string> args, out string error)
    {
        var values = new Dictionary<string, object?>();
        foreach (var arg in args)
        {
            var (name, text) = arg.IndexOf('=') is var eq and > 0 ? (arg[..eq], arg[(eq + 1)..]) : (arg, "");
            var schema = schemas.FirstOrDefault(s => s.Name == name);
            object? value = schema?.Type switch
            {
                null => null,
                "string" => text,
                "int" => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
                "bool" => bool.TryParse(text, out var b) ? b : null,
                "double" => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
                _ => null,
            };
            if (value is null)
            {
                error = schema is null ? $"No setting is named '{name}'." : $"{name}: '{text}' is not of type {schema.Type}.";
                return null;
            }
            values[name] = value;
        }
        if (schemas.FirstOrDefault(s => s.Required && !values.ContainsKey(s.Name)) is { } missing)
        {
            error = $"{missing.Name} ({missing.Label}) is required.";
            return null;
        }
        error = "";
        return new ConfigSet(values);
    }

    /// <summary>Renders a device view to HTML, passing the device as its <c>Device</c> parameter.</summary>
    public static async Task<string> RenderView(IServiceProvider services, Type viewType, object device)
    {
        await using var renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        return await renderer.Dispatcher.InvokeAsync(async () =>
        {
            var parameters = ParameterView.FromDictionary(new Dictionary<string, object?> { ["Device"] = device });
            return (await renderer.RenderComponentAsync(viewType, parameters)).ToHtmlString();
        });
    }
}
