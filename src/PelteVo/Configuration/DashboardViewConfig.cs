using System.Text.Json.Serialization;

namespace PelteVo.Configuration;

public sealed class DashboardViewConfig
{
	[JsonPropertyName("width")]
	[JsonConverter(typeof(DimensionElementConverter))]
	public DimensionSpec Width { get; set; } = new PercentDimension(100);

	[JsonPropertyName("height")]
	[JsonConverter(typeof(DimensionElementConverter))]
	public DimensionSpec Height { get; set; } = new PercentDimension(100);

	[JsonPropertyName("x")]
	[JsonConverter(typeof(DimensionElementConverter))]
	public DimensionSpec X { get; set; } = new PixelsDimension(0);

	[JsonPropertyName("y")]
	[JsonConverter(typeof(DimensionElementConverter))]
	public DimensionSpec Y { get; set; } = new PixelsDimension(0);

	[JsonPropertyName("visibled")]
	public bool Visibled { get; set; } = true;

	public int ZIndex { get; set; }
}
