/*
 * Read-only JSON converter. It buffers the current value as a JsonDocument and passes its root to
 * DimensionSpecParser.Parse. Write throws NotSupportedException, so these values deserialize but
 * never serialize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteVo.Configuration;

internal sealed class DimensionSpecJsonConverter : JsonConverter<DimensionSpec>
{
	public override DimensionSpec Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		using var document = JsonDocument.ParseValue(ref reader);

		return DimensionSpecParser.Parse(document.RootElement);
	}

	public override void Write(Utf8JsonWriter writer, DimensionSpec value, JsonSerializerOptions options)
	{
		throw new NotSupportedException();
	}
}
