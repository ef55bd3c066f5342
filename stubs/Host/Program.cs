// Stand-in for the robot-cell host: loads the plug-in as the host would, builds the welding machine
// from Name=Value settings, and lets a person drive it with typed commands.
using System.Globalization;
using EvraNix.Stubs.Host;
using EvraNix.WeldingMachine.Evnotro;
using EvraNix.WeldingMachine.Evnotro.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Welding;

const string Usage = "commands: arc-on | arc-off | gas-on | gas-off | inch-on | inch-off | job N | mode NAME | working-mode N | reset | status | view | quit";

await using var services = new ServiceCollection()
    .AddLogging(b => b.AddSimpleConsole(o => o.SingleLine = true))
    .AddLocalization()
    .BuildServiceProvider();
var context = new HostContext(services);
new EvnotroPlugin().Configure(context);

var type = context.Registered.Single();
Console.WriteLine($"Device type {type.Key}: {type.DisplayName}");
foreach (var s in type.Schemas)
    Console.WriteLine($"  {s.Name} ({s.Label}): {s.Type}{(s.Required ? ", required" : "")}, default {s.Default}");

var config = HostContext.ReadConfig(type.Schemas, args, out var error);
if (config is null)
{
    Console.Error.WriteLine(error);
    return 2;
}

EvnotroWeldingMachine device;
try { device = (EvnotroWeldingMachine)type.Factory(config, new DeviceId(Guid.NewGuid())); }
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 3;
}

using (device)
{
    Console.WriteLine(Usage);
    while (Console.ReadLine() is { } line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int number = 0;
        bool hasNumber = words.Length == 2 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        switch (words.FirstOrDefault())
        {
            case null: break;
            case "arc-on": await device.ArcOn(); break;
            case "arc-off": await device.ArcOff(); break;
            case "gas-on": await device.GasOn(); break;
            case "gas-off": await device.GasOff(); break;
            case "inch-on": await device.WireInchOn(); break;
            case "inch-off": await device.WireInchOff(); break;
            case "job" when hasNumber: device.JobNumber = number; break;
            case "mode" when words.Length == 2 && Enum.TryParse<WeldingMode>(words[1], true, out var mode): device.Mode = mode; break;
            case "working-mode" when hasNumber: device.SetWorkingMode(number); break;
            case "reset": device.RequestFailureReset(); break;
            case "status":
                Console.WriteLine($"connected {device.IsConnected}, scaling assumed {device.ScalingIsAssumed}");
                foreach (var signal in type.Signals(device))
                    Console.WriteLine($"  {signal.Metadata.Name} = {(signal.HasValue ? signal.Value.ToString(CultureInfo.InvariantCulture) : "—")}");
                break;
            case "view": Console.WriteLine(await HostContext.RenderView(services, type.ViewType, device)); break;
            case "quit": return 0;
            default: Console.WriteLine(Usage); break;
        }
    }
}
return 0;
