/*
 * Layout of one dashboard panel. Width, height, x and y go through DimensionSpecJsonConverter and
 * default to full size (100%) at pixel origin 0,0, with Visibled true and ZIndex 0.
 */
using System.Text.Json.Serialization;

namespace PelteVo.Configuration;

public sealed class DashboardViewConfig
{
	[JsonPropertyName("width")]
	[JsonConverter(typeof(DimensionSpecJsonConverter))]
	public DimensionSpec Width { get; set; } = new PercentDimension(100);

	[JsonPropertyName("height")]
	[JsonConverter(typeof(DimensionSpecJsonConverter))]
	public DimensionSpec Height { get; set; } = new PercentDimension(100);

	[JsonPropertyName("x")]
	[JsonConverter(typeof(DimensionSpecJsonConverter))]
	public DimensionSpec X { get; set; } = new PixelsDimension(0);

	[JsonPropertyName("y")]
	[JsonConverter(typeof(DimensionSpecJsonConverter))]
	public DimensionSpec Y { get; set; } = new PixelsDimension(0);

	[JsonPropertyName("visibled")]
	public bool Visibled { get; set; } = true;

	/// <summary>
	/// ZIndex has no explicit JSON name, so SettingsLoader's case-insensitive option matches keys
	/// such as "zIndex".
	/// </summary>
	public int ZIndex { get; set; }
}
