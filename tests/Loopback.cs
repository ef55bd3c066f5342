using System.Collections.Concurrent;
using EvraNix.Stubs.Host;
using EvraNix.Stubs.Welder;
using EvraNix.WeldingMachine.Evnotro;
using EvraNix.WeldingMachine.Evnotro.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;

namespace EvraNix.Evnotro.Tests;

/// <summary>Everything that opens a class-1 connection shares UDP 2222, so it runs one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Class1Collection
{
    public const string Name = "class-1 on loopback";
}

/// <summary>Test helpers: the welder stand-in on 127.0.0.2, waiting, captured logs, the plug-in as the host joins it.</summary>
internal static class Loopback
{
    public const string Ip = "127.0.0.2";

    public static WelderStandIn Welder(WelderSettings settings, ConcurrentQueue<string> lines)
    {
        var welder = new WelderStandIn(settings);
        welder.Log += lines.Enqueue;
        return welder;
    }

    public static void Until(Func<bool> condition, string what, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        Assert.True(condition(), $"Timed out waiting until {what}.");
    }

    public static ServiceProvider Services(CapturedLog log) => new ServiceCollection()
        .AddLogging(b => b.AddProvider(log))
        .AddLocalization()
        .BuildServiceProvider();

    public static DeviceTypeInfo Registered(IServiceProvider services)
    {
        var context = new HostContext(services);
        new EvnotroPlugin().Configure(context);
        return context.Registered.Single();
    }

    /// <summary>Builds the device through the registered factory, its IP on the welder stand-in.</summary>
    public static EvnotroWeldingMachine Device(IServiceProvider services, params (string Name, object Value)[] settings)
    {
        var values = new Dictionary<string, object?> { [EvnotroIpProperty.Name] = Ip };
        foreach (var (name, value) in settings)
            values[name] = value;
        return (EvnotroWeldingMachine)Registered(services).Factory(new ConfigSet(values), new DeviceId(Guid.NewGuid()));
    }

    public static Task<string> Render(IServiceProvider services, EvnotroWeldingMachine device)
        => HostContext.RenderView(services, Registered(services).ViewType, device);
}

/// <summary>Keeps every log line written through it.</summary>
internal sealed class CapturedLog : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose() { }
}
