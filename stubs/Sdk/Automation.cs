// Stand-in for the host SDK's configuration types, which no registry serves: only the members the
// plug-in uses.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RocketWelder.SDK.Automation;

/// <summary>A typed configuration property, stored under its static <see cref="Name"/>.</summary>
public interface IConfigProperty<TSelf> where TSelf : IConfigProperty<TSelf>
{
    static abstract string Name { get; }
}

/// <summary>A configuration property's value.</summary>
public abstract record ConfigProperty<TValue, TSelf>(TValue Value) where TSelf : ConfigProperty<TValue, TSelf>;

/// <summary>How the host's settings form shows one property.</summary>
public sealed record ConfigPropertySchema(string Name, string Label, string Type, bool Required, string? Default, string Group);

/// <summary>The configured values of one device, by property name.</summary>
public sealed class ConfigSet(IReadOnlyDictionary<string, object?> values)
{
    /// <summary>The configured value, or <c>default</c> when the property is unset.</summary>
    public TValue? Get<TProperty, TValue>() where TProperty : IConfigProperty<TProperty>
        => values.TryGetValue(TProperty.Name, out var value) ? (TValue?)value : default;
}

/// <summary>Writes and reads a configuration property as its plain value.</summary>
public sealed class ConfigPropertyJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => PropertyBase(typeToConvert) is not null;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(ValueConverter<,>).MakeGenericType(PropertyBase(typeToConvert)!.GetGenericArguments()))!;

    private static Type? PropertyBase(Type? type)
    {
        for (; type is not null; type = type.BaseType)
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ConfigProperty<,>))
                return type;
        return null;
    }

    private sealed class ValueConverter<TValue, TSelf> : JsonConverter<TSelf> where TSelf : ConfigProperty<TValue, TSelf>
    {
        public override TSelf Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => (TSelf)Activator.CreateInstance(typeof(TSelf), JsonSerializer.Deserialize<TValue>(ref reader, options))!;

        public override void Write(Utf8JsonWriter writer, TSelf value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value.Value, options);
    }
}
