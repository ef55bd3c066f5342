// Stand-in for the welder: starts the loopback EtherNet/IP adapter and prints what it is asked,
// until Ctrl+C.
using EvraNix.Stubs.Welder;

WelderSettings settings;
try { settings = WelderSettings.Parse(args); }
catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine("usage: welder [--address 127.0.0.2] [--volts V] [--amps A] [--wire CMMIN] [--fault N] [--feeder-fault] [--no-arc] [--identity VENDOR,TYPE,PRODUCT,MAJOR.MINOR,NAME]");
    return 2;
}

using var welder = new WelderStandIn(settings);
welder.Log += line => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
Console.WriteLine($"Welder stand-in on {settings.Address} (TCP 44818, UDP 2222): {settings.Identity}; " +
    $"{settings.Volts} V, {settings.Amps} A, {settings.WireCmMin} cm/min" +
    (settings.FaultCode != 0 ? $", fault {settings.FaultCode}" : "") +
    (settings.FeederFault ? ", feeder fault" : "") + (settings.NoArc ? ", no arc" : ""));
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
