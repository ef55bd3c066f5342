/*
 * Turns a welding machine into a registered cell device by handing the plugin context one
 * DeviceTypeInfo. That info holds the configuration schema, a factory, a signals accessor and a
 * view type. The schema and Build take their defaults from the same EvnotroConnectionOptions and
 * ScalingProfile.Assumed, so the shown defaults match the fallbacks. Build reads the ConfigSet,
 * treats most zeros as unset and validates the options. It parses the scaling, arc-stable source
 * and mode, and each of these can throw ArgumentException. Only then does it create the logger,
 * the session and the machine.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;
using EvraNix.Evnotro.Eip.Signals;
using EvraNix.WeldingMachine.Evnotro;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Registers the Evnotro Artsen-Plus/Pro 500 as a cell device.
/// </summary>
[RocketWelderPlugin("Evnotro")]
public sealed class EvnotroPlugin : IPlugin
{
	public const string DeviceTypeKey = "EvnotroWeldingMachine_ArtsenPlusPro";
	public const string InterfaceTypeKey = "IWeldingMachine";

	/// <summary>
	/// The factory lambda captures context.Services, so every device resolves its logger factory
	/// from the plugin's provider at build time rather than at registration.
	/// </summary>
	public void Configure(IPluginContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		// The signals accessor casts to EvnotroWeldingMachine, so it holds only for devices made
		// by Build.
		context.Devices.Register(new DeviceTypeInfo(
			DeviceTypeKey,
			InterfaceTypeKey,
			"Evnotro Artsen Plus/Pro 500",
			typeof(RocketWelder.SDK.Devices.Welding.IWeldingMachine),
			BuildSchemas(),
			(config, id) => Build(config, id, context.Services),
			static device =>
				((EvnotroWeldingMachine)device).Signals,
			typeof(EvnotroWelderView)));
	}

	/// <summary>
	/// Doubles are rendered with "0.###" in the invariant culture, so a value such as 1.23456 shows
	/// as "1.235" and always uses a dot. The mode and arc-stable defaults are literals that match
	/// the fallbacks in ParseMode and ParseArcStableSource.
	/// </summary>
	public static ConfigPropertySchema[] BuildSchemas()
	{
		var defaults = new EvnotroConnectionOptions();
		var assumedScaling = ScalingProfile.Assumed;
		return
		[
			new ConfigPropertySchema(EvnotroIpProperty.Name,
				"IP Address", "string", Required: true, Default: defaults.Ip, Group: "Connection"),
			new ConfigPropertySchema(EvnotroPortProperty.Name,
				"Port", "int", Required: false, Default: defaults.Port.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroRpiMsProperty.Name,
				"RPI (ms)", "int", Required: false, Default: defaults.RpiMs.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroTimeoutMultiplierProperty.Name,
				"Watchdog multiplier", "int", Required: false, Default: defaults.TimeoutMultiplier.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroConfigInstanceProperty.Name,
				"Config instance", "int", Required: false, Default: defaults.ConfigInstance.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroConnectTimeoutMsProperty.Name,
				"Connect timeout (ms)", "int", Required: false, Default: defaults.ConnectTimeoutMs.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroReconnectDelayMsProperty.Name,
				"Reconnect delay (ms)", "int", Required: false, Default: defaults.ReconnectDelayMs.ToString(), Group: "Connection"),
			new ConfigPropertySchema(EvnotroModeProperty.Name,
				"Default welding mode", "string", Required: false, Default: "Job", Group: "Behavior"),
			new ConfigPropertySchema(EvnotroArcStableSourceProperty.Name,
				"Arc-stable source", "string", Required: false, Default: "A03", Group: "Behavior"),
			new ConfigPropertySchema(EvnotroIgnitionTimeoutMsProperty.Name,
				"Warn if the arc does not ignite within (ms)", "int", Required: false,
				Default: defaults.IgnitionTimeoutMs.ToString(), Group: "Behavior"),
			new ConfigPropertySchema(EvnotroAutoResetCommsFaultsProperty.Name,
				"Auto-reset Err27/28 on connect", "bool", Required: false, Default: "true", Group: "Behavior"),
			new ConfigPropertySchema(EvnotroFeedbackCurrentFullScaleAProperty.Name,
				"Feedback current full scale (A)", "double", Required: false,
				Default: assumedScaling.FeedbackCurrentFullScaleA.ToString("0.###",
					System.Globalization.CultureInfo.InvariantCulture), Group: "Scaling"),
			new ConfigPropertySchema(EvnotroFeedbackVoltageFullScaleVProperty.Name,
				"Feedback voltage full scale (V)", "double", Required: false,
				Default: assumedScaling.FeedbackVoltageFullScaleV.ToString("0.###",
					System.Globalization.CultureInfo.InvariantCulture), Group: "Scaling"),
			new ConfigPropertySchema(EvnotroFeedbackWireFeedFullScaleCmMinProperty.Name,
				"Feedback wire feed full scale (cm/min)", "double", Required: false,
				Default: assumedScaling.FeedbackWireFeedFullScaleCmMin.ToString("0.###",
					System.Globalization.CultureInfo.InvariantCulture), Group: "Scaling"),
			new ConfigPropertySchema(EvnotroScalingMeasuredProperty.Name,
				"Scaling has been measured on hardware", "bool", Required: false, Default: "false", Group: "Scaling"),
		];
	}

	/// <summary>
	/// Builds the live device from its configuration. A zero falls back to the library default;
	/// the options are validated before the session is created.
	/// </summary>
	public static EvnotroWeldingMachine Build(
		ConfigSet config, RocketWelder.SDK.Abstractions.DeviceId id, IServiceProvider services)
	{
		ArgumentNullException.ThrowIfNull(config);
		ArgumentNullException.ThrowIfNull(services);

		// A zero is the cue for each fallback. A configured port of 0 yields defaults.Port, while
		// any nonzero value, even a negative one, passes through to Validate.
		var defaults = new EvnotroConnectionOptions();
		var options = defaults with
		{
			Ip = config.Get<EvnotroIpProperty, string>() ?? defaults.Ip,
			Port = config.Get<EvnotroPortProperty, int>() is var port && port != 0 ? port : defaults.Port,
			RpiMs = config.Get<EvnotroRpiMsProperty, int>() is var rpiMs && rpiMs != 0 ? rpiMs : defaults.RpiMs,
			TimeoutMultiplier = config.Get<EvnotroTimeoutMultiplierProperty, int>() is var timeout && timeout != 0
				? timeout : defaults.TimeoutMultiplier,
			ConfigInstance = config.Get<EvnotroConfigInstanceProperty, int>(),
			ConnectTimeoutMs = config.Get<EvnotroConnectTimeoutMsProperty, int>() is var connTimeout && connTimeout != 0
				? connTimeout : defaults.ConnectTimeoutMs,
			ReconnectDelayMs = config.Get<EvnotroReconnectDelayMsProperty, int>() is var reconnect && reconnect != 0
				? reconnect : defaults.ReconnectDelayMs,
			IgnitionTimeoutMs = config.Get<EvnotroIgnitionTimeoutMsProperty, int>() is var ignition && ignition != 0
				? ignition : defaults.IgnitionTimeoutMs,
			// Read as bool? so an unset flag keeps the shipped default and a configured false turns
			// auto-reset off.
			AutoResetCommsFaults = config.Get<EvnotroAutoResetCommsFaultsProperty, bool?>() ?? defaults.AutoResetCommsFaults,
		};
		// Validation runs on the merged record, so it checks the values the session will really
		// use, defaults included.
		options.Validate();

		// These parses can throw, and they run before any logger or session exists, so bad text
		// fails the build without opening a connection.
		var scaling = ReadScaling(config);
		var arcStable = ParseArcStableSource(config.Get<EvnotroArcStableSourceProperty, string>());
		var mode = ParseMode(config.Get<EvnotroModeProperty, string>());

		// Without a registered ILoggerFactory, NullLoggerFactory discards all output instead of
		// failing.
		var loggerFactory = services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
			?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
		// The category carries the IP, so logs from several welders stay apart.
		var logger = loggerFactory.CreateLogger($"Evnotro[{options.Ip}]");
		// The session and the machine share one options record and one logger. Mode is set through
		// the initializer after construction.
		var session = new EvnotroSession(options, logger);
		return new EvnotroWeldingMachine(id, session, options, scaling, arcStable, logger)
		{
			Mode = mode
		};
	}

	/// <summary>
	/// A set full scale must be used exactly as given.
	/// </summary>
	static ScalingProfile ReadScaling(ConfigSet config)
	{
		// The unset measured flag reads as false, so the profile stays marked as assumed even when
		// full scales are configured. Only an explicit true clears IsAssumed.
		var defaults = ScalingProfile.Assumed;
		var measured = config.Get<EvnotroScalingMeasuredProperty, bool>();
		return defaults with
		{
			FeedbackCurrentFullScaleA =
				Positive(config.Get<EvnotroFeedbackCurrentFullScaleAProperty, double>(),
					defaults.FeedbackCurrentFullScaleA, EvnotroFeedbackCurrentFullScaleAProperty.Name),
			FeedbackVoltageFullScaleV =
				Positive(config.Get<EvnotroFeedbackVoltageFullScaleVProperty, double>(),
					defaults.FeedbackVoltageFullScaleV, EvnotroFeedbackVoltageFullScaleVProperty.Name),
			FeedbackWireFeedFullScaleCmMin =
				Positive(config.Get<EvnotroFeedbackWireFeedFullScaleCmMinProperty, double>(),
					defaults.FeedbackWireFeedFullScaleCmMin, EvnotroFeedbackWireFeedFullScaleCmMinProperty.Name),
			IsAssumed = !measured
		};
	}

	/// <summary>
	/// A zero means unset and returns the fallback, a negative value throws, and a positive value
	/// is narrowed to float, so 650.0 becomes 650f.
	/// </summary>
	static float Positive(double configured, float fallback, string property)
	{
		if (configured == 0) return fallback;
		if (configured < 0)
		{
			throw new ArgumentException(
				$"{property} is {configured}; a full scale must be greater than zero. A negative scale would " +
				"invert every reading on that channel while every other layer reported success.", property);
		}
		return (float)configured;
	}

	/// <summary>
	/// A blank value falls back to A03, which matches the schema default.
	/// </summary>
	static ArcStableSource ParseArcStableSource(string? configured)
	{
		if (string.IsNullOrWhiteSpace(configured))
			return ArcStableSource.A03;
		// The parse ignores case, so "a01andA03" is accepted as A01AndA03.
		if (!Enum.TryParse<ArcStableSource>(configured, true, out var source))
		{
			throw new ArgumentException(
				$"{EvnotroArcStableSourceProperty.Name} is '{configured}'; it must be A01, A03 or A01AndA03.",
				EvnotroArcStableSourceProperty.Name);
		}
		return source;
	}

	/// <summary>
	/// The value passes two gates: the text must name a WeldingMode, and WeldingModeMap must hold a
	/// wire value for it. A blank value returns Job without either check.
	/// </summary>
	static RocketWelder.SDK.Devices.Welding.WeldingMode ParseMode(string? configured)
	{
		if (string.IsNullOrWhiteSpace(configured))
			return RocketWelder.SDK.Devices.Welding.WeldingMode.Job;
		if (!Enum.TryParse<RocketWelder.SDK.Devices.Welding.WeldingMode>(configured, true, out var mode))
		{
			throw new ArgumentException(
				$"{EvnotroModeProperty.Name} is '{configured}'; it must be Job, MigMagSynergic or MigMagStandard.",
				EvnotroModeProperty.Name);
		}
		// Refuse a mode the machine cannot run rather than store it.
		if (WeldingModeMap.ToWireValue(mode) is null)
		{
			// Tig and Mma parse as WeldingMode names but fail here, so they are rejected at
			// configuration time.
			throw new ArgumentException(
				$"{EvnotroModeProperty.Name} is '{configured}', which this welder has no working mode for. " +
				"The wire carries only DC synergy, pulse synergy, JOB and intermittent — so Tig and Mma " +
				"cannot be commanded at all, and a device configured for one would never weld.",
				EvnotroModeProperty.Name);
		}
		return mode;
	}
}

/// <summary>Configuration property.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroIpProperty(string Value)
	: ConfigProperty<string, EvnotroIpProperty>(Value), IConfigProperty<EvnotroIpProperty>
{
	/// <summary>
	/// Name is the key that the schema entry uses and that Build reads through config.Get. Renaming
	/// it would leave stored values under the old key.
	/// </summary>
	public static string Name => "EvnotroIp";
}

/// <summary>Configuration property.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroPortProperty(int Value)
	: ConfigProperty<int, EvnotroPortProperty>(Value), IConfigProperty<EvnotroPortProperty>
{
	/// <summary>
	/// Like every record here, it wraps a typed value, and ConfigPropertyJsonConverter serializes
	/// it through the attribute.
	/// </summary>
	public static string Name => "EvnotroPort";
}

/// <summary>Configuration property.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroRpiMsProperty(int Value)
	: ConfigProperty<int, EvnotroRpiMsProperty>(Value), IConfigProperty<EvnotroRpiMsProperty>
{
	public static string Name => "EvnotroRpiMs";
}

/// <summary>Configuration property.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroTimeoutMultiplierProperty(int Value)
	: ConfigProperty<int, EvnotroTimeoutMultiplierProperty>(Value), IConfigProperty<EvnotroTimeoutMultiplierProperty>
{
	public static string Name => "EvnotroTimeoutMultiplier";
}

/// <summary>Configuration property.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroConfigInstanceProperty(int Value)
	: ConfigProperty<int, EvnotroConfigInstanceProperty>(Value), IConfigProperty<EvnotroConfigInstanceProperty>
{
	/// <summary>
	/// An int record, so an unset instance reads back through Get as the int value that Build
	/// stores without a fallback.
	/// </summary>
	public static string Name => "EvnotroConfigInstance";
}
