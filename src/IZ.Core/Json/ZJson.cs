/*
 * Builds fresh System.Text.Json options on each call. A resolver modifier hides members by
 * attribute when writing, and, when a context is given, sets that context on each model after it
 * is read. Serialization passes no context, and deserialization passes no format.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using IZ.Core.Contexts;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;

namespace IZ.Core.Json;

/// <summary>The app's JSON: System.Text.Json with enums by name, property names in any case, the
/// [OutputIgnore] and [ApiFormat] rules on output, and models bound to a context on input.</summary>
public static class ZJson
{
    public static string SerializeObject(object? value, ZJsonSerializationOpts? opts = null)
    {
        opts ??= new ZJsonSerializationOpts();
        JsonSerializerOptions options = Options(null, opts.ApiFormat);
        options.WriteIndented = opts.PrettyPrint;
        // IgnoreDefaults wins when both flags are set, since dropping defaults also drops nulls
        // for reference types.
        if (opts.IgnoreDefaults) options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault;
        else if (opts.IgnoreNull) options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        // Serializing by the runtime type also writes the members of derived classes; a null value
        // gives "null".
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
    }

    /// <summary>Reads JSON with every model read bound to <paramref name="context"/>.</summary>
    public static T DeserializeObject<T>(IZContext context, string json) => DeserializeObject<T>(json, context);

    public static T DeserializeObject<T>(string json, IZContext? context = null) =>
        JsonSerializer.Deserialize<T>(json, Options(context, null))!;

    public static object DeserializeObject(string json, System.Type type, IZContext? context = null) =>
        JsonSerializer.Deserialize(json, type, Options(context, null))!;

    private static JsonSerializerOptions Options(IZContext? context, string? format)
    {
        DefaultJsonTypeInfoResolver resolver = new();
        resolver.Modifiers.Add(info =>
        {
            // The hook runs once per model object read, after its members are filled, so nested
            // models get the context too.
            if (context != null && typeof(ModelId).IsAssignableFrom(info.Type))
                info.OnDeserialized = model => ((ModelId)model).Context = context;
            foreach (JsonPropertyInfo property in info.Properties)
            {
                ICustomAttributeProvider? member = property.AttributeProvider;
                // A member marked OutputIgnore is never written, whatever format is asked for.
                if (member?.IsDefined(typeof(OutputIgnoreAttribute), true) == true)
                    property.ShouldSerialize = (_, _) => false;
                else if (member?.GetCustomAttributes(typeof(ApiFormatAttribute), true).Cast<ApiFormatAttribute>().FirstOrDefault() is { Format.Length: > 0 } api
                         && api.Format != format)
                    property.ShouldSerialize = (_, _) => false;
            }
        });
        // IgnoreCycles writes null where an object would repeat inside its own chain of parents,
        // so model graphs with back-references can still be written.
        return new JsonSerializerOptions
        {
            TypeInfoResolver = resolver,
            PropertyNameCaseInsensitive = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Converters = { new JsonStringEnumConverter() },
        };
    }
}
